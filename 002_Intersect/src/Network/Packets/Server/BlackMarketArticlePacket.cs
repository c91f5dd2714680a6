/*
 * Server description of one black-market article. It gives the Config.BlackMarketArticle, a linked
 * item id, name and icon strings, a long Price, a Grade and a Carried count, under keys 0 to 6.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class BlackMarketArticlePacket : IntersectPacket
{
    public BlackMarketArticlePacket()
    {
    }

    [Key(0)]
    public Config.BlackMarketArticle Article { get; set; }

    [Key(1)]
    public Guid ItemId { get; set; }

    [Key(2)]
    public string Name { get; set; } = string.Empty;

    [Key(3)]
    public string Icon { get; set; } = string.Empty;

    [Key(4)]
    public long Price { get; set; }

    [Key(5)]
    public int Grade { get; set; }

    [Key(6)]
    public int Carried { get; set; }
}
