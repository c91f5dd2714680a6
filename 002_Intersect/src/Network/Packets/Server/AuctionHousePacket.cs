/*
 * Server packet that opens or closes the auction house UI, carrying listings, completed sales and
 * the currency item under MessagePack integer keys.
 */
using Intersect.GameObjects.AuctionHouse;
using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Sent from server to open the auction house UI on the client.
/// </summary>
[MessagePackObject]
public class AuctionHousePacket : IntersectPacket
{
    /// <summary>
    /// Both arrays lack initializers, so they are null after the parameterless constructor.
    /// </summary>
    [Key(0)]
    public AuctionListingData[] Listings { get; set; }

    [Key(3)]
    public CompletedSaleData[] CompletedSales { get; set; }

    [Key(1)]
    public Guid CurrencyItemId { get; set; }

    [Key(2)]
    public bool Close { get; set; }

    public AuctionHousePacket() { }

    public AuctionHousePacket(AuctionListingData[] listings, CompletedSaleData[] completedSales, Guid currencyItemId, bool close)
    {
        Listings = listings;
        CompletedSales = completedSales;
        CurrencyItemId = currencyItemId;
        Close = close;
    }
}
