namespace Intersect.Framework.Core.Entities;

[Flags]
public enum MomentHeritage : byte
{
    /// <summary>
    /// Flags combine; Moments builds them.
    /// </summary>
    Aucun = 0,

    Boule = 1 << 0,

    Kiai = 1 << 1,

    Onde = 1 << 2,

    Signature = 1 << 3,

    // The names the client's combat code reads, for the values above (same numbers).
    HorsHeritage = Aucun,
    BouleHydro = Boule,
    OndeDeChoc = Onde,
    HachoirDeCanon = Signature,
}
