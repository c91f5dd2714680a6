using MessagePack;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Maps;

/// <summary>One tile of a map layer: the tileset it comes from, its place there, and its autotile kind.</summary>
public struct Tile
{
    public Guid TilesetId;

    public int X;

    public int Y;

    public byte Autotile;

    /// <summary>The tileset's texture, set by the client once the map is read; never sent.</summary>
    [JsonIgnore]
    [IgnoreMember]
    public object? TilesetTexture;
}
