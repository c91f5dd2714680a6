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

    // Lisere.Porte answers it for no state, Aucun.
    AucunTel = Aucun,
    // HeritageRegles.Moments reads the Front state as its repousse.
    Front = Repousse,
    // Lisere's tint of the state the Boule's moment reads as Front.
    Gele = Repousse,
    // HeritageRegles.Moments reads the Contre state as its flanc.
    Contre = Flanc,
    // PiedCritique reads it for a target taken on the flank.
    DeFlanc = Flanc,
    // Lisere's tint for it is the flank's (TeinteDeFlanc).
    Ebranle = Flanc,
    // HeritageRegles.Moments reads the Emporte state as its souleve.
    Emporte = Souleve,
    // Lisere's tint of the state the Kiai's moment reads as Emporte.
    Enracine = Souleve,
    // HeritageRegles.Moments reads the Lance state as its plante.
    Lance = Plante,
    // EtatsVus starts the parry's riposte (Riposte.SurRiposte) on it.
    Parade = Riposte,
}
