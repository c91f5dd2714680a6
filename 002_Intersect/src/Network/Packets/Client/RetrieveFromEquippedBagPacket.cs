using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client requests to retrieve an item from an equipped bag back into the main inventory.
/// </summary>
[MessagePackObject]
public class RetrieveFromEquippedBagPacket : IntersectPacket
{
    /// <summary>
    /// Needed by MessagePack to build the object before setting its keys.
    /// </summary>
    public RetrieveFromEquippedBagPacket() { }

    public RetrieveFromEquippedBagPacket(int bagEquipIndex, int bagSlot)
    {
        // The item goes to the main inventory; no target slot is given.
        BagEquipIndex = bagEquipIndex;
        BagSlot = bagSlot;
    }

    // Which bag equip slot the bag is in (0, 1, 2).
    [Key(0)]
    public int BagEquipIndex { get; set; }

    // Slot index inside the equipped bag's inventory to retrieve from.
    [Key(1)]
    public int BagSlot { get; set; }
}
