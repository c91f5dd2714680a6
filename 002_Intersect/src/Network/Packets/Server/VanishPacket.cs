/*
 * Server vanish event for one entity. It carries a VanishEvent kind, an attacker id, from and to
 * coordinates as bytes, a byte direction, window and cooldown times in milliseconds, and two Jeton
 * fields.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class VanishPacket : IntersectPacket
{
    public VanishPacket()
    {
    }

    /// <summary>
    /// Sets keys 0 to 9 only. Jetons and JetonProchainMs keep their defaults of 255 and 0 unless
    /// they are assigned afterwards.
    /// </summary>
    public VanishPacket(
        Guid entityId,
        VanishEvent vanishEvent,
        Guid attackerId,
        byte fromX,
        byte fromY,
        byte toX,
        byte toY,
        byte direction,
        int windowMs,
        int cooldownMs
    )
    {
        EntityId = entityId;
        Event = vanishEvent;
        AttackerId = attackerId;
        // Coordinates are bytes, so each axis holds 0 to 255 only.
        FromX = fromX;
        FromY = fromY;
        ToX = toX;
        ToY = toY;
        Direction = direction;
        WindowMs = windowMs;
        CooldownMs = cooldownMs;
    }

    [Key(0)]
    public Guid EntityId { get; set; }

    [Key(1)]
    public VanishEvent Event { get; set; }

    [Key(2)]
    public Guid AttackerId { get; set; }

    [Key(3)]
    public byte FromX { get; set; }

    [Key(4)]
    public byte FromY { get; set; }

    [Key(5)]
    public byte ToX { get; set; }

    [Key(6)]
    public byte ToY { get; set; }

    [Key(7)]
    public byte Direction { get; set; }

    [Key(8)]
    public int WindowMs { get; set; }

    [Key(9)]
    public int CooldownMs { get; set; }

    /// <summary>
    /// Defaults to 255, the largest byte value, rather than 0.
    /// </summary>
    [Key(10)]
    public byte Jetons { get; set; } = 255;

    [Key(11)]
    public int JetonProchainMs { get; set; }
}
