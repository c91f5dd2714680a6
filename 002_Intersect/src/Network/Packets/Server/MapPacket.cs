using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends a map: its settings (<see cref="Data"/>, a JSON object: name, music, sound, brightness, indoors,
/// lights), its tile layers (<see cref="TileData"/>, UTF-8 JSON: each layer's name to its tiles by column then
/// row) and its tile attributes (<see cref="AttributeData"/>, UTF-8 JSON: an array of attributes, each with its
/// X, Y and Type), and its place in the grid.
/// </summary>
[MessagePackObject]
public class MapPacket : IntersectPacket
{
    public MapPacket() { }

    public MapPacket(Guid mapId, string data, byte[] tileData, byte[] attributeData, int gridX, int gridY, bool[] cameraHolds, int revision, int cacheVersion)
    {
        MapId = mapId;
        Data = data;
        TileData = tileData;
        AttributeData = attributeData;
        GridX = gridX;
        GridY = gridY;
        CameraHolds = cameraHolds;
        Revision = revision;
        CacheVersion = cacheVersion;
    }

    [Key(0)]
    public Guid MapId { get; set; }

    [Key(1)]
    public new string Data { get; set; } = string.Empty;

    [Key(2)]
    public byte[] TileData { get; set; } = [];

    [Key(3)]
    public byte[] AttributeData { get; set; } = [];

    [Key(4)]
    public int GridX { get; set; }

    [Key(5)]
    public int GridY { get; set; }

    /// <summary>Whether the camera stops at each edge: up, down, left, right.</summary>
    [Key(6)]
    public bool[]? CameraHolds { get; set; }

    [Key(7)]
    public int Revision { get; set; }

    [Key(8)]
    public int CacheVersion { get; set; }
}
