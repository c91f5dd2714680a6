/*
 * Defines a ranking profile for one player and a computed ranking page. The page packet pairs the
 * RankingQuery it answers with its entries, the requester's own entry and gap, the total, and
 * timing counters in seconds.
 */
using MessagePack;

using Intersect.Framework.Core.GameObjects.Rankings;

namespace Intersect.Network.Packets.Server;

// One player's ranking profile.
[MessagePackObject]
public class RankingProfilePacket : IntersectPacket
{
    [Key(0)]
    public Guid PlayerId { get; set; }

    // False when the player was not found.
    [Key(1)]
    public bool Found { get; set; }

    [Key(2)]
    public string Name { get; set; } = string.Empty;

    [Key(3)]
    public Guid ClassId { get; set; }

    [Key(4)]
    public string Sprite { get; set; } = string.Empty;

    [Key(5)]
    public int Level { get; set; }

    [Key(6)]
    public long Power { get; set; }

    [Key(7)]
    public int AchievementPoints { get; set; }

    [Key(8)]
    public string GuildName { get; set; } = string.Empty;

    [Key(9)]
    public Guid TitleId { get; set; }

    // Every ranking the player places in.
    [Key(10)]
    public RankingPlaceInfo[] Places { get; set; } = [];

    [Key(11)]
    public bool Online { get; set; }

    public RankingProfilePacket()
    {
    }
}

// A computed ranking page.
[MessagePackObject]
public class RankingPacket : IntersectPacket
{
    /// <summary>
    /// Starts as a new RankingQuery rather than null, so even an empty packet carries a query.
    /// </summary>
    [Key(0)]
    public RankingQuery Query { get; set; } = new();

    [Key(1)]
    public RankingEntryInfo[] Entries { get; set; } = [];

    // The requester's own standing.
    [Key(2)]
    public RankingEntryInfo? Me { get; set; }

    /// <summary>
    /// A long that stays 0 unless set, whether or not Me is present.
    /// </summary>
    [Key(3)]
    public long MeGap { get; set; }

    [Key(4)]
    public int Total { get; set; }

    /// <summary>
    /// ComputedSecondsAgo and NextInSeconds are int counts of seconds, while WeekResetInSeconds
    /// below is a long.
    /// </summary>
    [Key(5)]
    public int ComputedSecondsAgo { get; set; }

    [Key(6)]
    public int NextInSeconds { get; set; }

    [Key(7)]
    public long WeekResetInSeconds { get; set; }

    // All the requester's ranking places.
    [Key(8)]
    public RankingPlaceInfo[] Places { get; set; } = [];

    [Key(9)]
    public bool Ready { get; set; }
}
