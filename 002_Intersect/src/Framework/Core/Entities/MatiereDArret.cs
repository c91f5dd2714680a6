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

    Bois = 10,

    Cloison = 11,

    Dalle = 12,

    Fer = 13,

    Marche = 14,

    Mur = 15,

    Pierre = 16,

    Roche = 17,

    Rocheuse = 18,
}
