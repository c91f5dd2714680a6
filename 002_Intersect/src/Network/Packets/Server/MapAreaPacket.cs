using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends several maps at once (the maps around the player).
/// </summary>
[MessagePackObject]
public class MapAreaPacket : IntersectPacket
{
    public MapAreaPacket() { }

    public MapAreaPacket(MapPacket[] maps)
    {
        Maps = maps;
    }

    [Key(0)]
    public MapPacket[] Maps { get; set; } = [];
}
