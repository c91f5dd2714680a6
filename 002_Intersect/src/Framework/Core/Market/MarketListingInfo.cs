using System;

using Intersect.Framework.Core.GameObjects.Items;

using MessagePack;

namespace Intersect.Framework.Core.Market;

/// <summary>One offer on the market board, as seen by the client browser.
/// <see cref="SellerName"/> is inlined so the client needs no name cache.</summary>
[MessagePackObject]
public class MarketListingInfo
{
    /// <summary>
    /// Keys are the MessagePack wire layout; changing or reusing one breaks peers built on the old
    /// layout.
    /// </summary>
    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public Guid ItemId { get; set; }

    [Key(2)]
    public int Quantity { get; set; }

    /// <summary>
    /// Price per unit; a listing's total is UnitPrice times Quantity.
    /// </summary>
    [Key(3)]
    public long UnitPrice { get; set; }

    [Key(4)]
    public string SellerName { get; set; } = string.Empty;

    /// <summary>The exact row offered — roll, bonuses and sockets.</summary>
    [Key(5)]
    public ItemProperties Properties { get; set; } = default!;

    /// <summary>Ticks, UTC.</summary>
    [Key(6)]
    public long ExpiresAt { get; set; }

    /// <summary>
    /// Read with PendingProceeds to know whether coin or the item is owed.
    /// </summary>
    [Key(7)]
    public MarketListingState State { get; set; }

    /// <summary>What a finished listing yields — coin owed (Sold) or item returned (Expired).</summary>
    [Key(8)]
    public long PendingProceeds { get; set; }

    /// <summary>The asker's own listing.</summary>
    [Key(9)]
    public bool IsMine { get; set; }
}
