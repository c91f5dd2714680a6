namespace Intersect.Framework.Core.Entities;

public enum SortDeLAppui : byte
{
    /// <summary>
    /// Le coup n'était pas au bon moment.
    /// </summary>
    Rien = 0,

    /// <summary>
    /// Il attend le prochain coup de sa main.
    /// </summary>
    Attend = 1,

    /// <summary>
    /// Il repart comme un coup qui tombe juste.
    /// </summary>
    Rejoue = 2,

    /// <summary>
    /// Il est rejoué sitôt le combo brisé.
    /// </summary>
    PerimeDit = 3,

    /// <summary>
    /// Il est effacé sitôt le combo brisé.
    /// </summary>
    PerimeMuet = 4,
}
