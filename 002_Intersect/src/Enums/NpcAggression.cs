namespace Intersect.Enums;

/// <summary>How a monster or non-player character behaves toward players.</summary>
public enum NpcAggression
{
    Aggressive = 0,

    /// <summary>Fights only those who attack it or its own.</summary>
    Guard = 1,

    Neutral = 2,

    /// <summary>Cannot be fought; talking to it runs its event.</summary>
    Interact = 3,
}
