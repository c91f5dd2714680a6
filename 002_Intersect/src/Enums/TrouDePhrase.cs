/*
 * Byte-backed kinds of gap in a phrase, with Aucun as 0.
 */
namespace Intersect.Enums;

public enum TrouDePhrase : byte
{
    Aucun = 0,

    Lieu = 1,

    Pnj = 2,

    Objet = 3,
}
