namespace Intersect.Framework.Core.GameObjects.Items;

/// <summary>A bonus an item gives, in percent; EXP is the experience bonus under its short name.</summary>
public enum ItemEffect : byte
{
    None = 0,

    AttackPercentage = 1,

    AbilityPowerPercentage = 2,

    DefensePercentage = 3,

    MagicResistPercentage = 4,

    SpeedPercentage = 5,

    ExperienceGained = 6,

    ResourceYield = 7,

    EXP = ExperienceGained,
}
