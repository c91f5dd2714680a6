using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client promotes or demotes a guild member to a rank (0 is the leader's).
/// </summary>
[MessagePackObject]
public class GuildMemberRankPacket : IntersectPacket
{
    public GuildMemberRankPacket() { }

    public GuildMemberRankPacket(Guid memberId, int rank)
    {
        MemberId = memberId;
        Rank = rank;
    }

    [Key(0)]
    public Guid MemberId { get; set; }

    [Key(1)]
    public int Rank { get; set; }
}
