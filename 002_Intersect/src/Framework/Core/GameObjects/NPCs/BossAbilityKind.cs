/*
 * Byte-backed boss ability kinds. Every value is explicit, so Rockfall at 15 stays distinct from
 * RockFall at 1.
 */
namespace Intersect.Framework.Core.GameObjects.NPCs;

public enum BossAbilityKind : byte
{
    Charge = 0,

    RockFall = 1,

    Shockwave = 2,

    EyeBeam = 3,

    Fissures = 4,

    GoldRain = 5,

    Rockfall = 15,

    Barrage = 6,

    Beam = 7,

    Boulders = 8,

    Hail = 9,

    Laser = 10,

    Lightning = 11,

    OrbitalStrike = 12,

    RapidFire = 13,

    Rocks = 14,
}
