namespace Intersect.Client.Maps;

/// <summary>
/// Genre de végétation d'un élément de décor.
/// </summary>
internal enum GenreVent : byte
{
    Aucun,
    Arbre,
    Fleur,
    Plante,
}
