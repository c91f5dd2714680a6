/*
 * Names an entity by id and the direction it now faces; MessagePack packs them under keys 0 and 1,
 * in that order.
 */
using Intersect.Enums;
using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server turns an entity.
/// </summary>
[MessagePackObject]
public class EntityDirectionPacket : IntersectPacket
{
    public EntityDirectionPacket() { }

    public EntityDirectionPacket(Guid id, Direction direction)
    {
        Id = id;
        Direction = direction;
    }

    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public Direction Direction { get; set; }
}
