/*
 * Server message saying whether a ribbon contract is held. When there is one, it is given in the
 * nullable Entry.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class RibbonContractHeldPacket : IntersectPacket
{
    public RibbonContractHeldPacket()
    {
    }

    [Key(0)]
    public bool Has { get; set; }

    [Key(1)]
    public RibbonContractEntryPacket? Entry { get; set; }

}
