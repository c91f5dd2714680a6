using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Tests;

/// <summary>A texture of a name and a size with no image behind it, for the tests' renderers and content.</summary>
internal class BlankTexture(string name, int width, int height) : IGameTexture
{
    public string Name { get; } = name;

    public int Width { get; } = width;

    public int Height { get; } = height;

    public AtlasReference? AtlasReference => null;

    public object? GetTexture() => null;

    public Stream? OuvrirSource() => null;

    public bool TryGetPixels(out Color[] pixels)
    {
        pixels = [];

        return false;
    }

    public virtual void Dispose()
    {
    }
}
