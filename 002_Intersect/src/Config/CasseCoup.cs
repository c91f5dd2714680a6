/*
 * Byte-backed list of hit kinds. The first eight count 0 to 7 by order, so the explicit values
 * from 8 continue without a gap.
 */
namespace Intersect.Config;

/// <summary>
/// Ce qui touche le décor.
/// </summary>
public enum CasseCoup : byte
{
    Boule,

    Rayon,

    Feu,

    Retour,

    Repare,

    Tranche,

    Corps,

    Balle,

    ChuteArbre = 8,

    Crate = 9,

    Eclats = 10,

    Fendu = 11,

    Fissure = 12,

    Fleche = 13,

    Hache = 14,

    HeavyAxeHit = 15,

    LightAxeHit = 16,

    MagieMusique = 17,

    Tombe = 18,

    TonerreFeu = 19,

    VerIFeu = 20,
}
