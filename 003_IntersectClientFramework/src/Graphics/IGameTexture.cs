using Intersect.Client.Framework.Content;

namespace Intersect.Client.Framework.Graphics;

/// <summary>A texture the renderer draws: loaded from a file, made from pixels, or a render texture.</summary>
public interface IGameTexture : IAsset, IDisposable
{
    int Width { get; }

    int Height { get; }

    /// <summary>Where the texture lies on an atlas sheet, or null when it stands alone.</summary>
    AtlasReference? AtlasReference { get; }

    /// <summary>The engine's own texture object behind this one, loaded at the first call; null when it cannot be.</summary>
    object? GetTexture();

    /// <summary>The engine's own texture object, or null when it is not of that type or cannot be loaded.</summary>
    T? GetTexture<T>() where T : class => GetTexture() as T;

    /// <summary>Opens the encoded image the texture was made from (its PNG), or returns null when it has none.</summary>
    Stream? OuvrirSource();

    /// <summary>Reads the texture's pixels back, row by row; false when they cannot be read.</summary>
    bool TryGetPixels(out Color[] pixels);
}
