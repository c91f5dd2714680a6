using Intersect.Client.Framework.GenericClasses;

namespace Intersect.Client.Framework.Graphics;

/// <summary>
/// A texture drawn into: draws given it as their target land on it until <see cref="End"/>, after which it is
/// drawn like any texture.
/// </summary>
public interface IGameRenderTexture : IGameTexture
{
    /// <summary>The whole texture, from (0, 0) to its size.</summary>
    FloatRect Bounds => new(0, 0, Width, Height);

    /// <summary>Fills the whole texture with one colour.</summary>
    void Clear(Color color);

    /// <summary>Finishes the draws into the texture, so it can be drawn.</summary>
    void End();
}
