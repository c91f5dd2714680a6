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

    Algorithme = 4,

    Contre = 5,

    Parade = 6,
}
