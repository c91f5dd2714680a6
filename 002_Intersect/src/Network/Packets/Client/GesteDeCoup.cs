/*
 * Byte-backed gestures whose implicit values run 0 to 3, followed by the explicit 4 and 5.
 */
namespace Intersect.Network.Packets.Client;

public enum GesteDeCoup : byte
{
    Ordinaire = 0,

    ChargeDebut,

    ChargeLacher,

    ChargeAnnulee,

    FrappeDeClash = 4,

    CancelChargedStrike = 5,
}
