using Intersect.Framework.Core.GameObjects.Items;

using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// One inventory slot: the item in it and how many.
/// </summary>
[MessagePackObject]
public class InventorySlotPacket : IntersectPacket
{
    public InventorySlotPacket() { }

    public InventorySlotPacket(int slot, Guid itemId, int quantity, ItemProperties? properties = null)
    {
        Slot = slot;
        ItemId = itemId;
        Quantity = quantity;
        Properties = properties;
    }

    [Key(0)]
    public int Slot { get; set; }

    [Key(1)]
    public Guid ItemId { get; set; }

    [Key(2)]
    public int Quantity { get; set; }

    /// <summary>
    /// The item's rolls; null when it carries none.
    /// </summary>
    [Key(3)]
    public ItemProperties? Properties { get; set; }
}
