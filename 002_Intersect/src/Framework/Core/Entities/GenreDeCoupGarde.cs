/*
 * Byte-backed guard-hit kinds. The five unnumbered ones take 0 to 4, and LourdElyrien is 5.
 */
namespace Intersect.Framework.Core.Entities;

public enum GenreDeCoupGarde : byte
{
    Aucun,

    Leger,

    Lourd,

    Boule,

    Rayon,

    LourdElyrien = 5,
}
