/*
 * Defines the guild directory payload and the records that go with it: directory entries, weekly
 * objectives, join applications, activity-feed entries and a detailed guild profile.
 * GuildDirectoryPacket carries an array of GuildDirectoryEntry rows with the query, page, total
 * and applied-to name. It can also carry one GuildProfile, whose Members array holds GuildMember
 * values. Every type keys its members with integers, so the wire layout follows the key numbers.
 * Changing or reusing a key breaks compatibility with peers built against the old layout.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

// One guild in the public directory.
[MessagePackObject]
public class GuildDirectoryEntry
{
    [Key(0)]
    public string Name = string.Empty;

    [Key(1)]
    public int Members;

    [Key(2)]
    public string Leader = string.Empty;

    [Key(3)]
    public long FoundedAt;

    /// <summary>
    /// Starts at 1 rather than 0, so an entry built without a level reports level 1.
    /// </summary>
    [Key(4)]
    public int Level = 1;

    // Banner short name; empty when not set.
    [Key(5)]
    public string Tag = string.Empty;

    [Key(6)]
    public int Emblem;

    [Key(7)]
    public int Color;

    public GuildDirectoryEntry()
    {
    }

    /// <summary>
    /// A null name or leader becomes an empty string. Tag, Emblem and Color are not parameters, so
    /// they keep their defaults of empty, 0 and 0.
    /// </summary>
    public GuildDirectoryEntry(string name, int members, string leader, long foundedAt, int level = 1)
    {
        Name = name ?? string.Empty;
        Members = members;
        Leader = leader ?? string.Empty;
        FoundedAt = foundedAt;
        Level = level;
    }
}

// One weekly guild objective.
[MessagePackObject]
public class GuildObjective
{
    [Key(0)]
    public int Kind { get; set; }

    [Key(1)]
    public Guid TargetId { get; set; }

    [Key(2)]
    public string TargetName { get; set; } = string.Empty;

    /// <summary>
    /// Goal and Progress are both longs. Done is a separate flag and is not derived from them here.
    /// </summary>
    [Key(3)]
    public long Goal { get; set; }

    [Key(4)]
    public long Progress { get; set; }

    [Key(5)]
    public bool Done { get; set; }

    [Key(6)]
    public long RewardExperience { get; set; }

    [Key(7)]
    public long RewardZeni { get; set; }

    [Key(8)]
    public int Participants { get; set; }

    /// <summary>
    /// This is the only constructor, so objectives are filled by setting properties one by one.
    /// </summary>
    public GuildObjective()
    {
    }
}

// One pending join request.
[MessagePackObject]
public class GuildApplication
{
    [Key(0)]
    public Guid Id;

    [Key(1)]
    public string Name = string.Empty;

    [Key(2)]
    public int Level;

    [Key(3)]
    public string ClassName = string.Empty;

    [Key(4)]
    public long When;

    public GuildApplication()
    {
    }

    /// <summary>
    /// A null name or class name becomes empty; the id, level and timestamp are stored as given.
    /// </summary>
    public GuildApplication(Guid id, string name, int level, string className, long when)
    {
        Id = id;
        Name = name ?? string.Empty;
        Level = level;
        ClassName = className ?? string.Empty;
        When = when;
    }
}

// One guild activity-feed entry.
[MessagePackObject]
public class GuildActivityEntry
{
    [Key(0)]
    public long TimeStamp;

    [Key(1)]
    public int Type;

    [Key(2)]
    public string Actor = string.Empty;

    [Key(3)]
    public string Target = string.Empty;

    [Key(4)]
    public string Meta = string.Empty;

    public GuildActivityEntry()
    {
    }

    /// <summary>
    /// Each string argument falls back to empty when null, so readers of the entry see empty text
    /// rather than null.
    /// </summary>
    public GuildActivityEntry(long timeStamp, int type, string actor, string target, string meta)
    {
        TimeStamp = timeStamp;
        Type = type;
        Actor = actor ?? string.Empty;
        Target = target ?? string.Empty;
        Meta = meta ?? string.Empty;
    }
}

// Detailed profile of a single guild.
[MessagePackObject]
public class GuildProfile
{
    [Key(0)]
    public string Name = string.Empty;

    [Key(1)]
    public string Leader = string.Empty;

    [Key(2)]
    public long FoundedAt;

    /// <summary>
    /// Starts as an empty array, and the constructor also replaces a null members argument with an
    /// empty array.
    /// </summary>
    [Key(3)]
    public GuildMember[] Members = [];

    /// <summary>
    /// Keys here do not follow declaration order. Tag uses key 7 while Experience and
    /// ExperienceToNext use 5 and 6, and MessagePack places each member by its key number, not by
    /// its position in the class.
    /// </summary>
    [Key(4)]
    public int Level = 1;

    // Banner short name; empty when not set.
    [Key(7)]
    public string Tag = string.Empty;

    // Accumulated guild experience.
    [Key(5)]
    public long Experience;

    // Experience still needed to reach the next level.
    [Key(6)]
    public long ExperienceToNext;

    [Key(8)]
    public int Emblem;

    [Key(9)]
    public int Color;

    [Key(10)]
    public int Rank;

    // Experience earned this week.
    [Key(11)]
    public long WeekExperience;

    /// <summary>
    /// ObjectivesDone and ObjectivesTotal are plain counts, for example 3 of 5. They are not
    /// computed from any GuildObjective array in this type.
    /// </summary>
    [Key(12)]
    public int ObjectivesDone;

    [Key(13)]
    public int ObjectivesTotal;

    public GuildProfile()
    {
    }

    /// <summary>
    /// Sets only the identity fields and members. Level stays 1, experience, rank and the objective
    /// counts stay 0, and Tag stays empty.
    /// </summary>
    public GuildProfile(string name, string leader, long foundedAt, GuildMember[] members)
    {
        Name = name ?? string.Empty;
        Leader = leader ?? string.Empty;
        FoundedAt = foundedAt;
        Members = members ?? [];
    }
}

// A page of guilds from the public directory and, optionally, one detailed profile.
[MessagePackObject]
public class GuildDirectoryPacket : IntersectPacket
{
    [Key(0)]
    public GuildDirectoryEntry[] Entries { get; set; } = [];

    [Key(1)]
    public string Query { get; set; } = string.Empty;

    [Key(2)]
    public int Page { get; set; }

    [Key(3)]
    public int Total { get; set; }

    /// <summary>
    /// Empty by default, and the constructor also turns a null appliedTo into empty.
    /// </summary>
    [Key(4)]
    public string AppliedTo { get; set; } = string.Empty;

    // Detailed profile of a single guild, or null when this is just a search result.
    [Key(5)]
    public GuildProfile? Profile { get; set; }

    public GuildDirectoryPacket()
    {
    }

    /// <summary>
    /// Entries, query, page and total are stored exactly as passed, and Profile is left null.
    /// </summary>
    public GuildDirectoryPacket(GuildDirectoryEntry[] entries, string query, int page, int total, string appliedTo = "")
    {
        Entries = entries;
        Query = query;
        Page = page;
        Total = total;
        AppliedTo = appliedTo ?? string.Empty;
    }
}
