using MessagePack;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Maps;

/// <summary>
/// A tile of a map layer: the cell (<see cref="X"/>, <see cref="Y"/>, in tiles) of a tileset it shows, and
/// its autotile kind (0 for a plain tile).
/// </summary>
public struct Tile
{
    public Guid TilesetId { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public byte Autotile { get; set; }

    /// <summary>The tileset's texture, set by the client once the map is read; never sent.</summary>
    [JsonIgnore]
    [IgnoreMember]
    public object? TilesetTexture { get; set; }
}
