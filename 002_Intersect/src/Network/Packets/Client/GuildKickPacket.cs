using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client removes a member from its guild.
/// </summary>
[MessagePackObject]
public class GuildKickPacket : IntersectPacket
{
    public GuildKickPacket() { }

    public GuildKickPacket(Guid memberId)
    {
        MemberId = memberId;
    }

    [Key(0)]
    public Guid MemberId { get; set; }
}
