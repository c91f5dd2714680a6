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

    // The names the client's combat code reads, for the values above (same numbers).
    Aucun = None,
    Ecourte = Perfect,
    BreakLine = Perfect,
    Rebuffade = Break,
    Broken = Break,
    Coup = Blocked,
    Hit = Blocked,
}
