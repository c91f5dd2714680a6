using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends the grid of maps around the local player's map: each map's id at its place, empty
/// where there is none.
/// </summary>
[MessagePackObject]
public class MapGridPacket : IntersectPacket
{
    public MapGridPacket() { }

    public MapGridPacket(Guid[,] grid)
    {
        Grid = grid;
    }

    [Key(0)]
    public Guid[,] Grid { get; set; } = new Guid[0, 0];
}
