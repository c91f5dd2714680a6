namespace Intersect.Framework.Core.Entities;

public enum MatiereDArret : byte
{
    /// <summary>
    /// Aucune and anything past Sol give a zero share in PartDuDecor.
    /// </summary>
    Aucune = 0,

    Arbre = 1,

    Rocher = 2,

    Falaise = 3,

    Corps = 4,

    /// <summary>
    /// Un caillou, un bout de tuile, n'importe quoi qui n'arrête pas grand-chose.
    /// </summary>
    Petit = 5,

    Sol = 6,

    Eau = 7,

    Ligne = 8,

    Bord = 9,

    // The names the client's combat code reads, for the values above (same numbers).
    Fer = Aucune,
    Bois = Arbre,
    Pierre = Rocher,
    Rocheuse = Rocher,
    Roche = Falaise,
    Cloison = Falaise,
    Mur = Corps,
    Dalle = Sol,
    Marche = Bord,
}
