namespace Intersect.GameObjects;

/// <summary>What a spell is aimed at.</summary>
public enum SpellTargetType
{
    Self = 0,

    Single = 1,

    AoE = 2,

    Projectile = 3,
}
