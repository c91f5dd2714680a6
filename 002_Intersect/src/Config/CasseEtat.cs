namespace Intersect.Config;

/// <summary>
/// L'état d'un élément du décor.
/// </summary>
public enum CasseEtat : byte
{
    /// <summary>
    /// Untouched, and the first state.
    /// </summary>
    Intact,

    /// <summary>
    /// Coupé, troué, bousculé.
    /// </summary>
    Abime,

    /// <summary>
    /// Il brûle encore.
    /// </summary>
    Feu,

    /// <summary>
    /// Réduit en miettes.
    /// </summary>
    Casse,
}
