/*
 * Server list of wanted contract entries. Entries starts empty, and the constructor stores the
 * given array as it is.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class WantedContractsPacket : IntersectPacket
{
    public WantedContractsPacket()
    {
    }

    public WantedContractsPacket(WantedContractEntryPacket[] entries)
    {
        Entries = entries;
    }

    [Key(0)]
    public WantedContractEntryPacket[] Entries { get; set; } = System.Array.Empty<WantedContractEntryPacket>();
}
