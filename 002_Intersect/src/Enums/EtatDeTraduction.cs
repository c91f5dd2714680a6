/*
 * Byte-backed translation states, numbered explicitly from Normal 0 to Phrase 4.
 */
namespace Intersect.Enums;

public enum EtatDeTraduction : byte
{
    Normal = 0,

    Traduit = 1,

    TraduitEnAttente = 2,

    NonTraduit = 3,

    Phrase = 4,
}
