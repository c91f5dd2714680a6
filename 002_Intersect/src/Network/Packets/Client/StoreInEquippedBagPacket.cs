using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client requests to store an item from the player's main inventory into an equipped bag.
/// </summary>
[MessagePackObject]
public class StoreInEquippedBagPacket : IntersectPacket
{
    /// <summary>
    /// Needed by MessagePack to build the object before setting its keys.
    /// </summary>
    public StoreInEquippedBagPacket() { }

    /// <summary>
    /// Argument order differs from key order only in names; each argument lands in its own key.
    /// </summary>
    public StoreInEquippedBagPacket(int bagEquipIndex, int inventorySlot, int bagSlot)
    {
        BagEquipIndex = bagEquipIndex;
        InventorySlot = inventorySlot;
        BagSlot = bagSlot;
    }

    // Which bag equip slot the bag is in (0, 1, 2).
    [Key(0)]
    public int BagEquipIndex { get; set; }

    // Slot index in the main inventory where the source item is.
    [Key(1)]
    public int InventorySlot { get; set; }

    // Slot index inside the equipped bag's inventory to store into.
    [Key(2)]
    public int BagSlot { get; set; }
}
