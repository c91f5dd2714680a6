namespace Intersect.Config;

/// <summary>
/// Le lieu de détention retenu pour un joueur.
/// Hell est la prison dure, Prison l'enfermement civil des audiences.
/// La valeur est inscrite en base, ne pas la changer.
/// </summary>
public enum DetentionPlace
{
    /// <summary>
    /// Stored in the database; Hell must stay 0.
    /// </summary>
    Hell = 0,

    Prison = 1,
}
