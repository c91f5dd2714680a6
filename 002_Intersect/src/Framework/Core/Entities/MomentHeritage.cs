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

    // Heritage.Moment masks HeritageRegles.Moments with it, Aucun.
    HorsHeritage = Aucun,
    // Heritage.Moment masks HeritageRegles.Moments, which sets Boule, with it.
    BouleHydro = Boule,
    // Heritage.Moment masks HeritageRegles.Moments, which sets Onde, with it.
    OndeDeChoc = Onde,
    // Heritage.Moment masks HeritageRegles.Moments, which sets Signature, with it.
    HachoirDeCanon = Signature,
}
