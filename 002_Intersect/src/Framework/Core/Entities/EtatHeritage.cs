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

    DeFlanc = Flanc,

    AucunTel = 8,

    Contre = 9,

    Ebranle = 10,

    Emporte = 11,

    Enracine = 12,

    Front = 13,

    Gele = 14,

    Lance = 15,

    Parade = 16,
}
