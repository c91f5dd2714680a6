namespace Intersect.Config;

/// <summary>The size of maps and tiles, and the layers a map is drawn in.</summary>
public class MapOptions
{
    public int MapWidth { get; set; } = 32;

    public int MapHeight { get; set; } = 26;

    public int TileWidth { get; set; } = 32;

    public int TileHeight { get; set; } = 32;

    public bool EnableDiagonalMovement { get; set; } = true;

    public LayerOptions Layers { get; set; } = new();
}
