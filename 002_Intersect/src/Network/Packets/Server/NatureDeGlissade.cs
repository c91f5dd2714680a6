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

    // The names the client's combat code reads, for the values above (same numbers).
    Glissade = Ordinaire,
    Lancee = Projection,
    GlissadeBallante = Projection,
    FrapperPourSoulever = Projection,
    Dodge = Poursuite,
    Clignement = Poursuite,
    Rush = Ruee,
    VersLaCible = Ruee,
    FlatChargeHit = Ruee,
    Bounce = Bond,
    Roll = Dash,
    Rafale = Dash,
    PitBoss = Chute,
    LeCoupLourd = Pousse,
    Direction = Pousse,
    FuiteHeraldique = Fauche,
}
