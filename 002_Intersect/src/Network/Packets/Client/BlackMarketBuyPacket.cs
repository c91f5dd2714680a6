/*
 * Client request to buy one Config.BlackMarketArticle, serialized under key 0.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class BlackMarketBuyPacket : IntersectPacket
{
    /// <summary>
    /// Lets MessagePack build the object before it assigns Article.
    /// </summary>
    public BlackMarketBuyPacket()
    {
    }

    public BlackMarketBuyPacket(Config.BlackMarketArticle article)
    {
        Article = article;
    }

    [Key(0)]
    public Config.BlackMarketArticle Article { get; set; }
}
