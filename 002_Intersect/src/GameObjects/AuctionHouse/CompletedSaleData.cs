using MessagePack;

namespace Intersect.GameObjects.AuctionHouse;

/// <summary>
/// Data sent to the seller about a listing that was purchased while they were offline,
/// or about a listing that expired and was returned.
/// </summary>
[MessagePackObject]
public class CompletedSaleData
{
    /// <summary>
    /// Id of the listing this sale or return came from.
    /// </summary>
    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public string BuyerName { get; set; } = string.Empty;

    [Key(2)]
    public Guid ItemId { get; set; }

    [Key(3)]
    public int Quantity { get; set; }

    [Key(4)]
    public long Price { get; set; }

    /// <summary>
    /// UTC ticks, like the times in AuctionListingData.
    /// </summary>
    [Key(5)]
    public long SoldAt { get; set; }

    /// <summary>
    /// True once the seller has taken the proceeds or returned items.
    /// </summary>
    [Key(6)]
    public bool Collected { get; set; }

    /// <summary>
    /// Needed by MessagePack to build the object before setting its keys.
    /// </summary>
    public CompletedSaleData() { }
}
