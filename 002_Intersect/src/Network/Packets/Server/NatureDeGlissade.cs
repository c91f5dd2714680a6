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

    Bounce = 9,

    Clignement = 10,

    Direction = 11,

    Dodge = 12,

    FlatChargeHit = 13,

    FrapperPourSoulever = 14,

    FuiteHeraldique = 15,

    Glissade = 16,

    GlissadeBallante = 17,

    Lancee = 18,

    LeCoupLourd = 19,

    PitBoss = 20,

    Rafale = 21,

    Roll = 22,

    Rush = 23,

    VersLaCible = 24,
}
