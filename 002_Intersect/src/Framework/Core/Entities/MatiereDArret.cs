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

    Fer = 10,
    // Decor plays the tree's sounds for it.
    Bois = Arbre,
    // Decor plays the rock's sounds for it.
    Pierre = Rocher,
    // Heritage.Creux cuts marks in it as in rock.
    Rocheuse = Rocher,
    // Decor plays the cliff's sounds for it.
    Roche = Falaise,
    // Marques: the wall a strike marks, the cliff face.
    Cloison = Falaise,
    // HeritageCoups breaks it with the body's shards (EclatsCorps).
    Mur = Corps,
    // Marques: the ground a strike marks.
    Dalle = Sol,
    // Chiffres puts the number of a strike on a step, the edge.
    Marche = Bord,
}
