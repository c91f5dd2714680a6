namespace Intersect.Framework.Core.GameObjects.Maps;

/// <summary>One tile of a map layer: the tileset it comes from, its place there, and its autotile kind.</summary>
public struct Tile
{
    public Guid TilesetId;

    public int X;

    public int Y;

    public byte Autotile;
}
