namespace Intersect.Config;

/// <summary>
/// L'état d'un élément du décor.
/// </summary>
public enum CasseEtat : byte
{
    /// <summary>
    /// Untouched, and the first state.
    /// </summary>
    Intact,

    /// <summary>
    /// Coupé, troué, bousculé.
    /// </summary>
    Abime,

    /// <summary>
    /// Il brûle encore.
    /// </summary>
    Feu,

    /// <summary>
    /// Réduit en miettes.
    /// </summary>
    Casse,

    // Casse.Reception times the fire of a Feu part and Casse.Feux and Casse.Peinture draw the flames of an EnFeu one: one burning state.
    EnFeu = Feu,

    Abattu = 4,

    Accompli = 5,

    Brise = 6,

    Brule = 7,

    Brulee = 8,

    Calcinee = 9,

    Encaisse = 10,

    Gratte = 11,

    Ouvert = 12,

    Paquet = 13,

    Repousse = 14,

    Rompue = 15,

    Tombe = 16,
}
