namespace Intersect.Config;

/// <summary>
/// Ce qu'un arbre couché laisse derrière lui dans le sol.
/// </summary>
public enum CasseTrace : byte
{
    /// <summary>
    /// Marks stored as a byte.
    /// </summary>
    Tranchee,

    Glissade,

    /// <summary>
    /// Craquelée, elle se referme doucement.
    /// </summary>
    Fissure,

    Empreinte,

    Coupure = 4,

    Effondrement = 5,

    Gravats = 6,

    Marque = 7,

    Trou = 8,
}
