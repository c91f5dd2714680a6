using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client requests to equip a bag item from a main inventory slot into a bag equip slot (0-2).
/// </summary>
[MessagePackObject]
public class EquipBagSlotPacket : IntersectPacket
{
    /// <summary>
    /// Needed by MessagePack to build the object before setting its keys.
    /// </summary>
    public EquipBagSlotPacket() { }

    /// <summary>
    /// The item in inventorySlot must be a bag for the equip to succeed.
    /// </summary>
    public EquipBagSlotPacket(int inventorySlot, int bagEquipIndex)
    {
        InventorySlot = inventorySlot;
        BagEquipIndex = bagEquipIndex;
    }

    // Main inventory slot containing the bag item.
    [Key(0)]
    public int InventorySlot { get; set; }

    // Which bag equip slot to fill (0, 1, or 2).
    [Key(1)]
    public int BagEquipIndex { get; set; }
}
