/*
 * Tuning values for one difficulty, with defaults that leave health, damage, experience and
 * telegraphs at 100 percent.
 */
namespace Intersect.Framework.Core.GameObjects.Dungeons;

/// <summary>
/// The settings a dungeon uses at one difficulty.
/// </summary>
public sealed class DungeonDifficultySettings
{
    public int LevelMin { get; set; } = 1;

    public int LevelMax { get; set; } = 10;

    public int HealthPercent { get; set; } = 100;

    public int DamagePercent { get; set; } = 100;

    public int ExperiencePercent { get; set; } = 100;

    public int Beans { get; set; } = 2;

    public DungeonEnragedAbilities EnragedAbilities { get; set; } = DungeonEnragedAbilities.WhenEnraged;

    public int TelegraphPercent { get; set; } = 100;

    public long ChestZeni { get; set; }

    public long ChestExperience { get; set; }

    /// <summary>
    /// Every member is an int, long or enum, so the shallow MemberwiseClone copy shares nothing
    /// with the original.
    /// </summary>
    public DungeonDifficultySettings Clone() => (DungeonDifficultySettings)MemberwiseClone();
}
