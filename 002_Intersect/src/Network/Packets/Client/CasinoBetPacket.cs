/*
 * Client packet carrying a single integer bet amount under MessagePack key 0.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class CasinoBetPacket : IntersectPacket
{
    [Key(0)]
    public int BetAmount { get; set; }

    public CasinoBetPacket() { }

    public CasinoBetPacket(int betAmount)
    {
        BetAmount = betAmount;
    }
}
