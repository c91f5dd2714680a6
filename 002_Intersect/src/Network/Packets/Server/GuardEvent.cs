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

    Aucun = None,

    Broken = Break,

    Rebuffade = Break,

    Hit = Blocked,

    Coup = Blocked,

    Released = 4,

    Ecourte = 5,

    BreakLine = 6,
}
