/*
 * Byte-backed phrase families, numbered explicitly 0 to 3.
 */
namespace Intersect.Enums;

public enum FamilleDePhrase : byte
{
    Groupe = 0,

    Aide = 1,

    Commerce = 2,

    Politesse = 3,
}
