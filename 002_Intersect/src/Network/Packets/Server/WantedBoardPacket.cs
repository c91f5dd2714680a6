/*
 * Server contents of the wanted board: arrays of criminal entries and police bounty entries,
 * Reputation, Contracts and MaxContracts, minutes until reset, a Behind flag and an array of
 * Saboteurs ids. Every array starts empty rather than null.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class WantedBoardPacket : IntersectPacket
{
    public WantedBoardPacket()
    {
    }

    [Key(0)]
    public WantedCriminalEntryPacket[] Criminals { get; set; } = System.Array.Empty<WantedCriminalEntryPacket>();

    [Key(1)]
    public PoliceBountyEntryPacket[] Bounties { get; set; } = System.Array.Empty<PoliceBountyEntryPacket>();

    [Key(2)]
    public int Reputation { get; set; }

    [Key(3)]
    public int Contracts { get; set; }

    [Key(4)]
    public int MaxContracts { get; set; }

    [Key(5)]
    public int ResetInMinutes { get; set; }

    [Key(6)]
    public bool Behind { get; set; }

    [Key(7)]
    public Guid[] Saboteurs { get; set; } = System.Array.Empty<Guid>();
}
