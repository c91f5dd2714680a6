namespace Intersect.Framework.Core.Entities;

/// <summary>
/// La raison d'un refus de lancer l'attaque.
/// </summary>
public enum RaisonDeRefus : byte
{
    /// <summary>
    /// Le coup de cette main retombe encore.
    /// </summary>
    Cadence = 1,

    /// <summary>
    /// Ni debout ni en l'air.
    /// </summary>
    Etat = 2,

    /// <summary>
    /// Il tient un bloc levé, le coup ne part pas.
    /// </summary>
    Garde = 3,

    /// <summary>
    /// Stunned: the attack is refused.
    /// </summary>
    Sonne = 4,

    /// <summary>
    /// The target stands out of reach.
    /// </summary>
    HorsDePortee = 5,
}
