/*
 * Server packet reporting one bet's outcome: reel values, winnings and the resulting gold total.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Passing false keeps integer keys, matching each property's Key attribute.
/// </summary>
[MessagePackObject(false)]
public class CasinoResultPacket : IntersectPacket
{
    [Key(0)]
    public int[] Reels { get; set; } = [];

    [Key(1)]
    public int Winnings { get; set; }

    [Key(2)]
    public long NewGold { get; set; }

    public CasinoResultPacket() { }

    public CasinoResultPacket(int[] reels, int winnings, long newGold)
    {
        Reels = reels;
        Winnings = winnings;
        NewGold = newGold;
    }
}
