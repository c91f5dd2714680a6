using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>A map as the server sends it: its place in the world grid, its data, tiles and attributes.</summary>
[MessagePackObject]
public class MapPacket : IntersectPacket
{
    [Key(0)]
    public Guid MapId { get; set; }

    [Key(1)]
    public int GridX { get; set; }

    [Key(2)]
    public int GridY { get; set; }

    /// <summary>The map's edit number, and the version the client's cache of it must carry.</summary>
    [Key(3)]
    public int Revision { get; set; }

    [Key(4)]
    public int CacheVersion { get; set; }

    /// <summary>Whether the camera stops at each edge: up, down, left, right.</summary>
    [Key(5)]
    public bool[] CameraHolds { get; set; } = new bool[4];

    /// <summary>The map's settings, as JSON.</summary>
    [Key(6)]
    public new string Data { get; set; } = string.Empty;

    /// <summary>The layers' tiles and the tiles' attributes, serialized.</summary>
    [Key(7)]
    public byte[] TileData { get; set; } = [];

    [Key(8)]
    public byte[] AttributeData { get; set; } = [];
}
