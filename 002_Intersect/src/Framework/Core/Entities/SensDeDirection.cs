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

    // Choix.Demande reads HeritageRegles.Sens, which answers VersLui.
    Parade = VersLui,
    // Choix.Demande reads HeritageRegles.Sens, which answers Oppose.
    Contre = Oppose,
    // Choix.Demande gives it to FaucheDuCote, which sweeps only for DeCote.
    Algorithme = DeCote,
}
