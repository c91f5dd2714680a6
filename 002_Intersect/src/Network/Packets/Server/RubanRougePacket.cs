/*
 * Server summary that bundles reputation, Bounty and Zeni, the black-market Articles, a Place
 * string, the ribbon Contracts, and counts of held and daily-taken contracts.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class RubanRougePacket : IntersectPacket
{
    public RubanRougePacket()
    {
    }

    [Key(0)]
    public int Reputation { get; set; }

    [Key(1)]
    public long Bounty { get; set; }

    [Key(2)]
    public long Zeni { get; set; }

    [Key(3)]
    public BlackMarketArticlePacket[] Articles { get; set; } = System.Array.Empty<BlackMarketArticlePacket>();

    [Key(4)]
    public string Place { get; set; } = string.Empty;

    [Key(5)]
    public RibbonContractEntryPacket[] Contracts { get; set; } = System.Array.Empty<RibbonContractEntryPacket>();

    [Key(6)]
    public int Held { get; set; }

    /// <summary>
    /// MaxHeld and PerDay default to 1 and 3. Those are the values sent when the sender does not
    /// set them.
    /// </summary>
    [Key(7)]
    public int MaxHeld { get; set; } = 1;

    [Key(8)]
    public int TakenToday { get; set; }

    [Key(9)]
    public int PerDay { get; set; } = 3;

}
