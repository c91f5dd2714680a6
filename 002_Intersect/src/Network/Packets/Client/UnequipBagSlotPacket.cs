using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client requests to unequip a bag from a bag equip slot and place it into the main inventory.
/// </summary>
[MessagePackObject]
public class UnequipBagSlotPacket : IntersectPacket
{
    /// <summary>
    /// Needed by MessagePack to build the object before setting its keys.
    /// </summary>
    public UnequipBagSlotPacket() { }

    public UnequipBagSlotPacket(int bagEquipIndex)
    {
        BagEquipIndex = bagEquipIndex;
    }

    /// <summary>
    /// Bag equip slot to empty, 0 to 2.
    /// </summary>
    [Key(0)]
    public int BagEquipIndex { get; set; }
}
