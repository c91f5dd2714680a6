/*
 * Client request to claim a daily reward, holding one bool at key 0.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class DailyRewardClaimPacket : IntersectPacket
{

    public DailyRewardClaimPacket()
    {
    }

    [Key(0)]
    public bool Unused { get; set; }

}
