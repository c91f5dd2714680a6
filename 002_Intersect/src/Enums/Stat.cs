namespace Intersect.Enums;

/// <summary>
/// The five stats, in the order of the character sheet. The game's own names (force, finesse,
/// lignée, vigueur, sagesse) are the same stats under other names.
/// </summary>
public enum Stat
{
    Attack = 0,

    AbilityPower = 1,

    Defense = 2,

    MagicResist = 3,

    Speed = 4,

    /// <summary>Force: attack.</summary>
    Strength = Attack,

    /// <summary>Sagesse: the ki power; each point adds to the ki pool.</summary>
    Intelligence = AbilityPower,

    /// <summary>Lignée: each point adds to health.</summary>
    Vitality = Defense,

    /// <summary>Vigueur.</summary>
    Willpower = MagicResist,

    /// <summary>Finesse.</summary>
    Endurance = Speed,
}
