using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client, guild leader, hands the guild to a member.
/// </summary>
[MessagePackObject]
public class GuildTransferPacket : IntersectPacket
{
    public GuildTransferPacket() { }

    public GuildTransferPacket(Guid memberId)
    {
        MemberId = memberId;
    }

    [Key(0)]
    public Guid MemberId { get; set; }
}
