/*
 * Server result of a turn-in: a Paid flag, Zeni and Experience amounts, and reputation before and
 * after. For example, 40 before and 55 after gives a change of 15.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class WantedTurnInResultPacket : IntersectPacket
{
    public WantedTurnInResultPacket()
    {
    }

    [Key(0)]
    public bool Paid { get; set; }

    [Key(1)]
    public long Zeni { get; set; }

    [Key(2)]
    public long Experience { get; set; }

    [Key(3)]
    public int ReputationBefore { get; set; }

    [Key(4)]
    public int ReputationAfter { get; set; }
}
