namespace Intersect.Framework.Core.Entities;

public enum GenreDeCoupGarde : byte
{
    /// <summary>
    /// Zero-valued default, no guard hit.
    /// </summary>
    Aucun,

    Leger,

    Lourd,

    Boule,

    Rayon,

    // The names the client's combat code reads, for the values above (same numbers).
    LourdElyrien = Lourd,
}
