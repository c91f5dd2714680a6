/*
 * Reports a guard event for one entity: whether it is blocking, a guard percentage held in a byte
 * (0 to 255), the attacker's id and a duration in milliseconds.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class GuardPacket(
    Guid entityId,
    bool isBlocking,
    byte guardPercent,
    GuardEvent guardEvent,
    Guid attackerId,
    int durationMs
) : IntersectPacket
{
    [Key(0)]
    public Guid EntityId { get; set; } = entityId;

    [Key(1)]
    public bool IsBlocking { get; set; } = isBlocking;

    [Key(2)]
    public byte GuardPercent { get; set; } = guardPercent;

    [Key(3)]
    public GuardEvent Event { get; set; } = guardEvent;

    [Key(4)]
    public Guid AttackerId { get; set; } = attackerId;

    [Key(5)]
    public int DurationMs { get; set; } = durationMs;

    /// <summary>
    /// Genre is not a primary-constructor parameter, so it stays 0 unless set after construction.
    /// </summary>
    [Key(6)]
    public byte Genre { get; set; }

    /// <summary>
    /// Chains to the primary constructor with defaults, giving Guid.Empty ids, false, 0 and the
    /// default GuardEvent.
    /// </summary>
    public GuardPacket() : this(
        entityId: default,
        isBlocking: default,
        guardPercent: default,
        guardEvent: default,
        attackerId: default,
        durationMs: default
    )
    {
    }
}
