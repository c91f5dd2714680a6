namespace Intersect.Network.Packets.Server;

/// <summary>
/// Implicit byte numbering from Ordinaire at zero; append new kinds at the end.
/// </summary>
public enum NatureDeGlissade : byte
{
    Ordinaire = 0,

    Projection,

    Poursuite,

    Ruee,

    Bond,

    Dash,

    Chute,

    Pousse,

    Fauche,

    // Heritage.Moment reads the plain slide, Ordinaire, as Glissade.
    Glissade = Ordinaire,
    // Heritage.Moment reads the projection that Echanges keeps in MesProjections as Lancee.
    Lancee = Projection,
    GlissadeBallante = 9,
    FrapperPourSoulever = 10,
    // Echanges keeps it in Poursuites.
    Dodge = Poursuite,
    Clignement = 11,
    // Echanges keeps it as the rush (_rueeGlissade).
    Rush = Ruee,
    // Heritage.SurGlissadeDeRuee reads the rush's slide as VersLaCible.
    VersLaCible = Ruee,
    FlatChargeHit = 12,
    // Echanges keeps it as the bound (Bond).
    Bounce = Bond,
    // Echanges starts the dash animation (DashAnime) on it.
    Roll = Dash,
    Rafale = 13,
    // Echanges starts the fall (ChuteDansLeVide) on it.
    PitBoss = Chute,
    LeCoupLourd = 14,
    Direction = 15,
    // Heritage.Moment turns it a quarter, as HeritageRegles.QuartDeTour turns the sweeps.
    FuiteHeraldique = Fauche,
}
