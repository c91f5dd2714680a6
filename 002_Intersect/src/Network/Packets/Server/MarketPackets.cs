/*
 * Defines the market payloads: opening the window, price info for one inventory slot, a page of
 * listings, the requester's own listings and the result of an operation. The price and listing
 * packets each repeat the sale tax percentage. Both listing packets also carry the currency item
 * id, so each one stands alone. Arrays start empty rather than null.
 */
using MessagePack;

using Intersect.Framework.Core.Market;

namespace Intersect.Network.Packets.Server;

// Opens the market window, or reports that it could not be opened.
[MessagePackObject]
public class MarketOpenPacket : IntersectPacket
{
    public MarketOpenPacket()
    {
    }

    /// <summary>
    /// Stores both flags as given; nothing here ties TooFar to Open being false.
    /// </summary>
    public MarketOpenPacket(bool open, bool tooFar)
    {
        Open = open;
        TooFar = tooFar;
    }

    [Key(0)]
    public bool Open { get; set; }

    // The requesting player is too far away to open the window.
    [Key(1)]
    public bool TooFar { get; set; }
}

// Price information for one inventory slot.
[MessagePackObject]
public class MarketPricesResultPacket : IntersectPacket
{
    [Key(0)]
    public MarketPriceInfo[] Prices { get; set; } = [];

    /// <summary>
    /// Defaults to -1, which is outside any zero-based slot index, until a slot is set.
    /// </summary>
    [Key(1)]
    public int Slot { get; set; } = -1;

    [Key(2)]
    public int SaleTaxPercent { get; set; }

    public MarketPricesResultPacket()
    {
    }

    public MarketPricesResultPacket(MarketPriceInfo[] prices, int slot, int saleTaxPercent)
    {
        Prices = prices;
        Slot = slot;
        SaleTaxPercent = saleTaxPercent;
    }
}

// A page of matching listings.
[MessagePackObject]
public class MarketListingsPacket : IntersectPacket
{
    [Key(0)]
    public MarketListingInfo[] Listings { get; set; } = [];

    /// <summary>
    /// Page, PageCount and TotalCount are stored as given. Nothing here checks that Page stays
    /// within PageCount.
    /// </summary>
    [Key(1)]
    public int Page { get; set; }

    [Key(2)]
    public int PageCount { get; set; }

    [Key(3)]
    public int TotalCount { get; set; }

    [Key(4)]
    public Guid CurrencyItemId { get; set; }

    [Key(5)]
    public int SaleTaxPercent { get; set; }

    public MarketListingsPacket()
    {
    }

    public MarketListingsPacket(
        MarketListingInfo[] listings,
        int page,
        int pageCount,
        int totalCount,
        Guid currencyItemId,
        int saleTaxPercent
    )
    {
        Listings = listings;
        Page = page;
        PageCount = pageCount;
        TotalCount = totalCount;
        CurrencyItemId = currencyItemId;
        SaleTaxPercent = saleTaxPercent;
    }
}

// The requester's own listings.
[MessagePackObject]
public class MarketMyListingsResultPacket : IntersectPacket
{
    [Key(0)]
    public MarketListingInfo[] Listings { get; set; } = [];

    [Key(1)]
    public Guid CurrencyItemId { get; set; }

    [Key(2)]
    public int SaleTaxPercent { get; set; }

    /// <summary>
    /// The packet carries this cap alongside the listings, but it does not trim Listings to that
    /// cap.
    /// </summary>
    [Key(3)]
    public int MaxListings { get; set; }

    public MarketMyListingsResultPacket()
    {
    }

    public MarketMyListingsResultPacket(
        MarketListingInfo[] listings,
        Guid currencyItemId,
        int saleTaxPercent,
        int maxListings
    )
    {
        Listings = listings;
        CurrencyItemId = currencyItemId;
        SaleTaxPercent = saleTaxPercent;
        MaxListings = maxListings;
    }
}

// How one market operation turned out.
[MessagePackObject]
public class MarketResultPacket : IntersectPacket
{
    public MarketResultPacket()
    {
    }

    public MarketResultPacket(MarketResult result, Guid itemId, int quantity, long amount)
    {
        Result = result;
        ItemId = itemId;
        Quantity = quantity;
        Amount = amount;
    }

    [Key(0)]
    public MarketResult Result { get; set; }

    [Key(1)]
    public Guid ItemId { get; set; }

    [Key(2)]
    public int Quantity { get; set; }

    [Key(3)]
    public long Amount { get; set; }
}
