namespace Intersect.Framework.Core.GameObjects.Dungeons;

/// <summary>
/// When a Heroic boss uses his enraged abilities.
/// </summary>
public enum DungeonEnragedAbilities : byte
{
    /// <summary>
    /// He fights like any other boss, only harder.
    /// </summary>
    Never = 0,

    /// <summary>
    /// From the start of the fight.
    /// </summary>
    FromStart = 2,

    /// <summary>
    /// Only once he is enraged.
    /// </summary>
    WhenEnraged = 1,

    // DungeonRules sets Never and Dungeon reads it as None.
    None = Never,

    // The settings default to WhenEnraged and Dungeon reads it as FromFight.
    FromFight = WhenEnraged,
}
