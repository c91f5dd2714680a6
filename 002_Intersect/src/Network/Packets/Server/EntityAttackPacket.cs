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

    /// <summary>
    /// The strike's step in its series, 0 to keep the one the striker counts.
    /// </summary>
    [Key(3)]
    public byte Pas { get; set; }

    /// <summary>
    /// The martial-arts move (CoupHeritage) struck; 0 for none, or, to the striker, a move refused.
    /// </summary>
    [Key(4)]
    public byte Coup { get; set; }
}
