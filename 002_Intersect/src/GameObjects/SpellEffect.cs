namespace Intersect.GameObjects;

/// <summary>The state a spell puts its target in.</summary>
public enum SpellEffect
{
    None = 0,

    Stun = 1,

    Sleep = 2,

    Transform = 3,
}
