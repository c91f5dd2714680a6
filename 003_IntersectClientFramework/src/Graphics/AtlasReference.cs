using Intersect.Client.Framework.GenericClasses;

namespace Intersect.Client.Framework.Graphics;

/// <summary>Where a texture lies inside a shared atlas sheet.</summary>
public sealed class AtlasReference(string filename, Rectangle bounds, bool isRotated)
{
    /// <summary>The atlas sheet holding the texture.</summary>
    public string Filename { get; } = filename;

    /// <summary>The texture's area on the sheet, in pixels.</summary>
    public Rectangle Bounds { get; } = bounds;

    /// <summary>True when the texture is stored turned a quarter on the sheet.</summary>
    public bool IsRotated { get; } = isRotated;
}
