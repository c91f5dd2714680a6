/*
 * Carries one entity's sprint state change, identified by entity id, entity type and map id.
 * MessagePack serializes it with integer keys, and each key fixes that field's position on the
 * wire.
 */
using MessagePack;

using Intersect.Enums;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class EntitySprintPacket : IntersectPacket
{
    public EntitySprintPacket() { }
    public EntitySprintPacket(Guid id, EntityType type, Guid mapId, bool sprinting)
    {
        Id = id;
        Type = type;
        MapId = mapId;
        Sprinting = sprinting;
    }

    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public EntityType Type { get; set; }

    [Key(2)]
    public Guid MapId { get; set; }

    // true when sprinting, false when sprint ended or disabled.
    [Key(3)]
    public bool Sprinting { get; set; }
}
