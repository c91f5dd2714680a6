using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends the local player's guild: its identity, its members, objectives, applicants and
/// activity; an empty name when the player has no guild.
/// </summary>
[MessagePackObject]
public class GuildPacket : IntersectPacket
{
    public GuildPacket() { }

    public GuildPacket(string name, int rank, string tag, int emblem, int color, string motd, int level, long experience, long experienceToNext, long weekExperience, GuildMember[] members, GuildObjective[] objectives, long objectivesRemainingMs, GuildApplication[] applications, GuildActivityEntry[] activity)
    {
        Name = name;
        Rank = rank;
        Tag = tag;
        Emblem = emblem;
        Color = color;
        Motd = motd;
        Level = level;
        Experience = experience;
        ExperienceToNext = experienceToNext;
        WeekExperience = weekExperience;
        Members = members;
        Objectives = objectives;
        ObjectivesRemainingMs = objectivesRemainingMs;
        Applications = applications;
        Activity = activity;
    }

    [Key(0)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The local player's rank in it, 0 for the leader.
    /// </summary>
    [Key(1)]
    public int Rank { get; set; }

    [Key(2)]
    public string Tag { get; set; } = string.Empty;

    [Key(3)]
    public int Emblem { get; set; }

    [Key(4)]
    public int Color { get; set; }

    [Key(5)]
    public string Motd { get; set; } = string.Empty;

    [Key(6)]
    public int Level { get; set; }

    [Key(7)]
    public long Experience { get; set; }

    [Key(8)]
    public long ExperienceToNext { get; set; }

    [Key(9)]
    public long WeekExperience { get; set; }

    [Key(10)]
    public GuildMember[] Members { get; set; } = [];

    [Key(11)]
    public GuildObjective[] Objectives { get; set; } = [];

    /// <summary>
    /// Time left before the objectives renew.
    /// </summary>
    [Key(12)]
    public long ObjectivesRemainingMs { get; set; }

    [Key(13)]
    public GuildApplication[] Applications { get; set; } = [];

    [Key(14)]
    public GuildActivityEntry[] Activity { get; set; } = [];
}
