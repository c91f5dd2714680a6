namespace Intersect.Config;

/// <summary>
/// Où en est une affaire du Centre.
/// </summary>
public enum RechercheEtat : byte
{
    /// <summary>
    /// Rien, ou tout juste refroidi.
    /// </summary>
    Calme,

    /// <summary>
    /// Quelqu'un l'a vu.
    /// </summary>
    Vu,

    /// <summary>
    /// Il est parti.
    /// </summary>
    TemoinParti,

    /// <summary>
    /// Plus personne ne l'a revu.
    /// </summary>
    PersonneVu,

    /// <summary>
    /// Une patrouille en tient le compte.
    /// </summary>
    Police,

    /// <summary>
    /// L'affaire est ouverte.
    /// </summary>
    Enquete,

    /// <summary>
    /// L'audience n'en sort pas indemne.
    /// </summary>
    Poursuite,

    /// <summary>
    /// Prononcée, à payer au guichet.
    /// </summary>
    Amende,

    /// <summary>
    /// Le retenu part au poste et il y reste.
    /// </summary>
    Prison,

    /// <summary>
    /// L'affaire est tombée sans suite.
    /// </summary>
    Semee,

    Arrete = 10,

    Indifferent = 11,

    LveTot = 12,

    Note = 13,

    Surveillance = 14,
}
