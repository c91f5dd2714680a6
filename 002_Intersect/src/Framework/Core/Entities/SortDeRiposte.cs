/*
 * Byte-backed riposte outcomes: Armee 0, Portee 1 and Paree 2.
 */
namespace Intersect.Framework.Core.Entities;

public enum SortDeRiposte : byte
{
    Armee = 0,

    Portee = 1,

    Paree = 2,
}
