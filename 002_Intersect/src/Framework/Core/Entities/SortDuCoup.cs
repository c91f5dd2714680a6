namespace Intersect.Framework.Core.Entities;

public enum SortDuCoup : byte
{
    /// <summary>
    /// Zero is a landed hit.
    /// </summary>
    Frappe = 0,

    /// <summary>
    /// Nothing happened.
    /// </summary>
    Rien = 1,

    /// <summary>
    /// Le coup est parti, la direction n'a rien touché.
    /// </summary>
    SansCible = 2,

    /// <summary>
    /// Ni debout ni en l'air, il a voulu frapper quand même.
    /// </summary>
    RefusSonne = 3,

    /// <summary>
    /// Déjà à terre il ne peut pas frapper.
    /// </summary>
    RefusEtat = 4,

    /// <summary>
    /// Son corps l'a planté en route comme un coup coupé.
    /// </summary>
    Abandonne = 5,
}
