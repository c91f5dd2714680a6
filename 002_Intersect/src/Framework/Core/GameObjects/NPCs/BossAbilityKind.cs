namespace Intersect.Framework.Core.GameObjects.NPCs;

public enum BossAbilityKind : byte
{
    /// <summary>
    /// Values stored as bytes.
    /// </summary>
    Charge = 0,

    RockFall = 1,

    Shockwave = 2,

    EyeBeam = 3,

    Fissures = 4,

    GoldRain = 5,
}
