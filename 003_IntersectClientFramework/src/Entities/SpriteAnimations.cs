namespace Intersect.Client.Framework.Entities;

/// <summary>The poses of a sprite, each drawn from its own sheet beside the sprite's own.</summary>
public enum SpriteAnimations
{
    Normal,
    Idle,
    Run,
    Attack,
    Stunned,
    Floating,
    VaEtVient,
}
