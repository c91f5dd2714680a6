namespace Intersect.Config;

/// <summary>
/// Ce que l'élément devient quand il casse.
/// </summary>
public enum CasseGenre
{
    /// <summary>Tant qu'il tient.</summary>
    Fixe,

    /// <summary>Un caillou, une tuile, un détail.</summary>
    Petit,

    /// <summary>Herbe, fleurs, mousse.</summary>
    Buisson,

    /// <summary>Un arbre.</summary>
    Arbre,

    /// <summary>Un arbre qui tombe et traîne au sol.</summary>
    Foret,

    /// <summary>Un mur, une vitre.</summary>
    Muret,

    /// <summary>Un pont, une palissade.</summary>
    Bois,

    /// <summary>Un pan de façade.</summary>
    Ville,

    /// <summary>Un feu rouge, un générateur de secours.</summary>
    Service,

    /// <summary>Une poubelle qu'on a frappée.</summary>
    Poubelle,
}
