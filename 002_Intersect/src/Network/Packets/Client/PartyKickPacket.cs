using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client, party leader, removes a member from the party.
/// </summary>
[MessagePackObject]
public class PartyKickPacket : IntersectPacket
{
    public PartyKickPacket() { }

    public PartyKickPacket(Guid memberId)
    {
        MemberId = memberId;
    }

    [Key(0)]
    public Guid MemberId { get; set; }
}
