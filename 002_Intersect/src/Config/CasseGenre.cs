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

    Charbon = 10,

    Colonne = 11,

    Decor = 12,

    DuVocable = 13,

    Feuillage = 14,

    France = 15,

    Fruitier = 16,

    GrandArbre = 17,

    Haie = 18,

    Hardial = 19,

    Herbe = 20,

    Indestructible = 21,

    Lampadaire = 22,

    Lave = 23,

    MagieFeu = 24,

    MagieTonnerre = 25,

    Metal = 26,

    Mur = 27,

    Neige = 28,

    Orgue = 29,

    Palissade = 30,

    Pierre = 31,

    PotGemmeChampignon = 32,

    PotGemmeChampignonVert = 33,

    Roche = 34,

    Rocher = 35,

    Ruine = 36,

    Sapin = 37,

    SmallZone = 38,

    Sol = 39,

    Tree = 40,

    Vigne = 41,

    Vigneron = 42,
}
