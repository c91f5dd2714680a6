/*
 * Server turn-in list: an array of WantedTurnInEntryPacket, empty by default, plus the current
 * Reputation.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class WantedTurnInPacket : IntersectPacket
{
    public WantedTurnInPacket()
    {
    }

    [Key(0)]
    public WantedTurnInEntryPacket[] Entries { get; set; } = System.Array.Empty<WantedTurnInEntryPacket>();

    [Key(1)]
    public int Reputation { get; set; }
}
