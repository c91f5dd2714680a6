namespace Intersect.Framework.Core.Entities;

public enum EtatHeritage : byte
{
    /// <summary>
    /// Stored as a byte; zero means no state.
    /// </summary>
    Aucun = 0,

    Repousse = 1,

    Flanc = 2,

    Souleve = 3,

    Plante = 4,

    Titube = 5,

    Tenace = 6,

    Riposte = 7,

    // The names the client's combat code reads, for the values above (same numbers).
    AucunTel = Aucun,
    Front = Repousse,
    Gele = Repousse,
    Contre = Flanc,
    DeFlanc = Flanc,
    Ebranle = Flanc,
    Emporte = Souleve,
    Enracine = Souleve,
    Lance = Plante,
    Parade = Riposte,
}
