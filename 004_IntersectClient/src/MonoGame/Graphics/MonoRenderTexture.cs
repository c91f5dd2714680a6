using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics;

namespace Intersect.Client.MonoGame.Graphics;

/// <summary>A texture drawn into; its content is kept from one frame to the next.</summary>
public sealed class MonoRenderTexture : MonoTexture, IGameRenderTexture
{
    private readonly MonoRenderer _owner;

    public MonoRenderTexture(MonoRenderer renderer, int width, int height)
        : this(renderer, new RenderTarget2D(renderer.GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents))
    {
    }

    private MonoRenderTexture(MonoRenderer renderer, RenderTarget2D target) : base(renderer, "toile", target)
    {
        _owner = renderer;
        Target = target;
    }

    public RenderTarget2D Target { get; }

    public FloatRect Bounds => new(0, 0, Target.Width, Target.Height);

    public void Clear(Color color) => _owner.Clear(this, color);

    /// <summary>What was drawn into the texture is done: it can now be drawn itself.</summary>
    public void End() => _owner.Flush();
}
