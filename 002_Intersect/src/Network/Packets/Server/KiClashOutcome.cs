/*
 * Byte-backed clash outcomes with explicit values 0 through 4, with Tie as the default.
 */
namespace Intersect.Network.Packets.Server;

public enum KiClashOutcome : byte
{
    Tie = 0,
    FirstWins = 1,
    SecondWins = 2,

    FirstStronger = 3,

    SecondStronger = 4,
}
