/*
 * Client request for an auction house action, serialized by MessagePack under integer keys 0
 * through 6; one packet type serves every action, and the full constructor sets all seven fields
 * at once.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Packet sent from client to request auction house actions.
/// </summary>
[MessagePackObject]
public class AuctionHouseActionPacket : IntersectPacket
{
    /// <summary>
    /// Keys 5 and 6 are declared before keys 0 to 4, but MessagePack orders fields by Key value, so
    /// existing key numbers must not change or client and server will disagree.
    /// </summary>
    [Key(5)]
    public string SearchTerm { get; set; }= string.Empty;

    [Key(6)]
    public int ItemTypeFilter { get; set; } = -1; // -1 = all types

    public AuctionHouseActionPacket() { }

    public AuctionHouseActionPacket(AuctionHouseAction action, Guid listingId, int inventorySlot, int quantity, long price, string searchTerm, int itemTypeFilter)
    {
        Action = action;
        ListingId = listingId;
        InventorySlot = inventorySlot;
        Quantity = quantity;
        Price = price;
        SearchTerm = searchTerm;
        ItemTypeFilter = itemTypeFilter;
    }

    [Key(0)]
    public AuctionHouseAction Action { get; set; }

    [Key(1)]
    public Guid ListingId { get; set; }

    [Key(2)]
    public int InventorySlot { get; set; }

    [Key(3)]
    public int Quantity { get; set; }

    [Key(4)]
    public long Price { get; set; }
}
