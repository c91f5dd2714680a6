namespace Intersect.Config;

/// <summary>
/// Which family of scenery a map belongs to.
/// </summary>
public enum CasseCarteGenre
{
    /// <summary>Une forêt, une vallée, une falaise.</summary>
    Nature,

    /// <summary>Une maison, un pont, un bord de mer arrangé.</summary>
    Village,

    /// <summary>Une rue, un feu rouge, un distributeur.</summary>
    Ville,

    RuePassante = 3,
}
