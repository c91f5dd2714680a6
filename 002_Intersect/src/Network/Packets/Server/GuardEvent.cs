namespace Intersect.Network.Packets.Server;

/// <summary>
/// Explicit byte values; None at zero is the default for an unset field.
/// </summary>
public enum GuardEvent : byte
{
    None = 0,
    Perfect = 1,
    Break = 2,
    Blocked = 3,

    /// <summary>The guard is let down.</summary>
    Released = 4,

    // Heritage.Garde reads an unset event, None, as Aucun.
    Aucun = None,
    // Heritage.Garde plays the parry's sound (SonParade) for the Perfect that CombatFeedback reads.
    Ecourte = Perfect,
    BreakLine = 5,
    // Heritage.Garde breaks the guard (SonBrisee) on the Break that CombatFeedback reads as Broken.
    Rebuffade = Break,
    // CombatFeedback breaks the guard on it (Strings.Guard.Break).
    Broken = Break,
    // Heritage.Garde sparks the blocked hit that CombatFeedback reads as Hit.
    Coup = Blocked,
    // CombatFeedback: the blocked hit.
    Hit = Blocked,
}
