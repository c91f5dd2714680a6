using Intersect.Enums;
using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client turned its player without moving.
/// </summary>
[MessagePackObject]
public class DirectionPacket : IntersectPacket
{
    public DirectionPacket() { }

    public DirectionPacket(Direction direction)
    {
        Direction = direction;
    }

    [Key(0)]
    public Direction Direction { get; set; }
}
