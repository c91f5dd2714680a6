namespace Intersect.Config;

/// <summary>
/// Ce qui touche le décor.
/// </summary>
public enum CasseCoup : byte
{
    /// <summary>
    /// Kinds of hit that can reach the scenery.
    /// </summary>
    Boule,

    Rayon,

    Feu,

    Retour,

    Repare,

    Tranche,

    Corps,

    Balle,
}
