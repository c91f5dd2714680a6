using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Packet that syncs a player's profession data with the client.
/// </summary>
[MessagePackObject]
public class PlayerProfessionsPacket : IntersectPacket
{
    public PlayerProfessionsPacket()
    {
        // This constructor is for MessagePack
    }

    /// <summary>
    /// The per-profession arrays are indexed by profession, so they are expected to have matching
    /// lengths.
    /// </summary>
    public PlayerProfessionsPacket(
        int[] levels,
        long[] experience,
        long[] nextLevel,
        int maximumLevel,
        double speedPerLevel,
        double rarityPerLevel,
        int gainedProfession,
        long gained
    )
    {
        Levels = levels;
        Experience = experience;
        NextLevel = nextLevel;
        MaximumLevel = maximumLevel;
        SpeedPerLevel = speedPerLevel;
        RarityPerLevel = rarityPerLevel;
        GainedProfession = gainedProfession;
        Gained = gained;
    }

    /// <summary>
    /// The level of each profession.
    /// </summary>
    [Key(0)]
    public int[] Levels { get; set; } = [];

    /// <summary>
    /// The experience of each profession.
    /// </summary>
    [Key(1)]
    public long[] Experience { get; set; } = [];

    /// <summary>
    /// The experience needed for the next level of each profession.
    /// </summary>
    [Key(2)]
    public long[] NextLevel { get; set; } = [];

    /// <summary>
    /// The maximum profession level.
    /// </summary>
    [Key(3)]
    public int MaximumLevel { get; set; }

    /// <summary>
    /// The speed bonus multiplier per level.
    /// </summary>
    [Key(4)]
    public double SpeedPerLevel { get; set; }

    /// <summary>
    /// The rarity bonus multiplier per level.
    /// </summary>
    [Key(5)]
    public double RarityPerLevel { get; set; }

    /// <summary>
    /// The profession that gained experience, or -1.
    /// </summary>
    [Key(6)]
    public int GainedProfession { get; set; } = -1;

    /// <summary>
    /// The amount of experience gained.
    /// </summary>
    [Key(7)]
    public long Gained { get; set; }

    /// <summary>
    /// The abundance bonus multiplier per level.
    /// </summary>
    [Key(8)]
    public double AbundancePerLevel { get; set; }

    /// <summary>
    /// The base precise cut chance.
    /// </summary>
    [Key(9)]
    public double PreciseBase { get; set; }

    /// <summary>
    /// The precise cut chance bonus per level.
    /// </summary>
    [Key(10)]
    public double PrecisePerLevel { get; set; }

    /// <summary>
    /// Crafting experience gained per second.
    /// </summary>
    [Key(11)]
    public double CraftExperiencePerSecond { get; set; } = 10;
}
