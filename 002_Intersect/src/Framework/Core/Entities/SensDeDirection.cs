namespace Intersect.Framework.Core.Entities;

public enum SensDeDirection : byte
{
    /// <summary>
    /// No direction held.
    /// </summary>
    Aucun,

    VersLui,

    Oppose,

    /// <summary>
    /// Tout à fait de côté : ni l'un ni l'autre.
    /// </summary>
    DeCote,

    // The names the client's combat code reads, for the values above (same numbers).
    Parade = VersLui,
    Contre = Oppose,
    Algorithme = DeCote,
}
