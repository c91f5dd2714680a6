using MessagePack;

namespace Intersect.GameObjects.AuctionHouse;

/// <summary>
/// Lightweight data structure sent to clients to display active auction listings.
/// </summary>
[MessagePackObject]
public class AuctionListingData
{
    /// <summary>
    /// Id identifies the listing in buy and cancel requests.
    /// </summary>
    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public Guid SellerId { get; set; }

    [Key(2)]
    public string SellerName { get; set; } = string.Empty;

    /// <summary>The base item ID of the listed item.</summary>
    [Key(3)]
    public Guid ItemId { get; set; }

    /// <summary>JSON-serialized item properties for full item data on the client.</summary>
    [Key(4)]
    public string ItemPropertiesJson { get; set; } = string.Empty;

    /// <summary>
    /// Number of items in the listing, sold together for Price.
    /// </summary>
    [Key(5)]
    public int Quantity { get; set; }

    /// <summary>
    /// Price is for the whole listing, in the auction house currency item.
    /// </summary>
    [Key(6)]
    public long Price { get; set; }

    /// <summary>UTC ticks when the listing was created.</summary>
    [Key(7)]
    public long ListedAt { get; set; }

    /// <summary>UTC ticks when the listing expires and auto-returns to the seller.</summary>
    [Key(8)]
    public long ExpiresAt { get; set; }

    /// <summary>
    /// Needed by MessagePack to build the object before setting its keys.
    /// </summary>
    public AuctionListingData() { }
}
