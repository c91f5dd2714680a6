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
}
