using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client requests to use an item that lives inside one of their equipped bags.
/// </summary>
[MessagePackObject]
public class UseItemFromEquippedBagPacket : IntersectPacket
{
    /// <summary>
    /// Needed by MessagePack to build the object before setting its keys.
    /// </summary>
    public UseItemFromEquippedBagPacket() { }

    /// <summary>
    /// Both indexes come from the client and refer to the equipped bag layout.
    /// </summary>
    public UseItemFromEquippedBagPacket(int bagEquipIndex, int bagSlot)
    {
        BagEquipIndex = bagEquipIndex;
        BagSlot = bagSlot;
    }

    // Which bag equip slot the bag is in (0, 1, 2).
    [Key(0)]
    public int BagEquipIndex { get; set; }

    // Slot index inside the equipped bag's inventory.
    [Key(1)]
    public int BagSlot { get; set; }
}
