using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server shows an entity striking, with how long its strike lasts.
/// </summary>
[MessagePackObject]
public class EntityAttackPacket : IntersectPacket
{
    public EntityAttackPacket() { }

    public EntityAttackPacket(Guid id, Guid targetId, int attackTimeMs)
    {
        Id = id;
        TargetId = targetId;
        AttackTimeMs = attackTimeMs;
    }

    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public Guid TargetId { get; set; }

    [Key(2)]
    public int AttackTimeMs { get; set; }
}
