/*
 * Defines two karma payloads. The first carries a bare karma int; the second carries a player id,
 * an int tier and the aggressor time left in milliseconds as a long.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

// The player's karma value.
[MessagePackObject]
public class KarmaPacket : IntersectPacket
{
    public KarmaPacket()
    {
    }

    public KarmaPacket(int karma)
    {
        Karma = karma;
    }

    [Key(0)]
    public int Karma { get; set; }
}

// Current karma state for one player.
[MessagePackObject]
public class KarmaStatusPacket : IntersectPacket
{
    public KarmaStatusPacket()
    {
    }

    public KarmaStatusPacket(Guid playerId, int tier, long aggressorRemainingMs)
    {
        PlayerId = playerId;
        Tier = tier;
        AggressorRemainingMs = aggressorRemainingMs;
    }

    [Key(0)]
    public Guid PlayerId { get; set; }

    /// <summary>
    /// Tier is a plain int, and no range is enforced on it here.
    /// </summary>
    [Key(1)]
    public int Tier { get; set; }

    // Aggressor time remaining in ms.
    [Key(2)]
    public long AggressorRemainingMs { get; set; }
}
