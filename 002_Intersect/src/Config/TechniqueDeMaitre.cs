namespace Intersect.Config;

/// <summary>
/// La forme qu'un joueur a tirée un jour de montée à la technique max.
/// </summary>
public enum TechniqueDeMaitre : byte
{
    /// <summary>
    /// Zero means no master technique drawn yet.
    /// </summary>
    Aucune = 0,

    Eblouissement = 1,

    Kienzan = 2,

    Makankosappo = 3,

    // Maitres notes the charge as Makanko and Player.Ki reads it back as Makankosappo.
    Makanko = Makankosappo,

    Kihogeki = 4,
}
