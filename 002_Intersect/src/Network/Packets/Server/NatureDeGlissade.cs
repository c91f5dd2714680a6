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
}
