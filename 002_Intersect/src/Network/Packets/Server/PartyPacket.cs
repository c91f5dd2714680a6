using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends the local player's party, leader first; empty when it has none.
/// </summary>
[MessagePackObject]
public class PartyPacket : IntersectPacket
{
    public PartyPacket() { }

    public PartyPacket(PartyMemberPacket[] members)
    {
        Members = members;
    }

    [Key(0)]
    public PartyMemberPacket[] Members { get; set; } = [];
}
