using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Animations;

namespace Intersect.Client.Entities;

/// <summary>
/// Une animation jouée dans le monde (un sort, la boule d'un projectile) : ses deux couches, sous et sur les
/// corps, image après image, à une place.
/// </summary>
public sealed class Animation
{
    private readonly long _startedAt = Timing.Global.Milliseconds;

    private bool _hidden;

    public Animation(AnimationDescriptor descriptor, bool loop = false)
    {
        Descriptor = descriptor;
        Loop = loop;
    }

    public AnimationDescriptor Descriptor { get; }

    /// <summary>Elle recommence à la fin, tant qu'on ne la défait pas.</summary>
    public bool Loop { get; set; }

    public bool IsDisposed { get; private set; }

    /// <summary>Le milieu de l'animation dans le monde.</summary>
    public float X { get; private set; }

    public float Y { get; private set; }

    public void SetPosition(float x, float y)
    {
        X = x;
        Y = y;
    }

    /// <summary>On l'a cachée : elle ne se dessine pas.</summary>
    public bool Hidden => _hidden;

    public void Hide() => _hidden = true;

    public void Show() => _hidden = false;

    /// <summary>Les deux couches ont joué toutes leurs images.</summary>
    public bool Finished => !Loop && Elapsed >= Math.Max(Duration(Descriptor.Lower), Duration(Descriptor.Upper));

    private long Elapsed => Timing.Global.Milliseconds - _startedAt;

    private static long Duration(AnimationLayer layer) =>
        string.IsNullOrWhiteSpace(layer.Sprite) ? 0 : (long)Math.Max(1, layer.FrameCount) * Math.Max(1, layer.FrameSpeed) * Math.Max(1, layer.LoopCount + 1);

    /// <summary>
    /// Dessine une couche : celle du dessus (<paramref name="upper"/>) ou celle du dessous. Une animation qui
    /// suit une boule se dessine même quand elle a fini (<paramref name="alternate"/>).
    /// </summary>
    public void Draw(bool upper, bool alternate = false)
    {
        if (IsDisposed || _hidden)
        {
            return;
        }

        var layer = upper ? Descriptor.Upper : Descriptor.Lower;
        if (string.IsNullOrWhiteSpace(layer.Sprite) ||
            Globals.ContentManager?.GetTexture(TextureType.Animation, layer.Sprite) is not { } texture)
        {
            return;
        }

        var frames = Math.Max(1, layer.FrameCount);
        var elapsed = Elapsed / Math.Max(1, layer.FrameSpeed);
        if (!Loop && !alternate && elapsed >= frames * (long)Math.Max(1, layer.LoopCount + 1))
        {
            return;
        }

        var frame = (int)(elapsed % frames);
        var columns = Math.Max(1, layer.XFrames);
        var rows = Math.Max(1, layer.YFrames);
        var width = texture.Width / columns;
        var height = texture.Height / rows;
        var source = new FloatRect(frame % columns * width, frame / columns % rows * height, width, height);
        var destination = new FloatRect(X - width / 2f, Y - height / 2f, width, height);
        Graphics.DrawGameTexture(texture, source, destination, Color.White);
    }

    public void Dispose() => IsDisposed = true;
}
