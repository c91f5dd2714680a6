namespace Intersect.Network.Packets.Server;

/// <summary>
/// Values are explicit, so members can move without renumbering.
/// </summary>
public enum VanishEvent : byte
{
    Started = 0,

    Evaded = 1,

    Refused = 2,

    Poursuite = 3,

    Jetons = 4,

    Cast = 7,

    Denied = 8,

    // Heritage.Rang keeps the rank on the dodge that Vanish reads as Evaded.
    Escape = Evaded,

    Blocked = 5,

    Perfect = 6,
}
