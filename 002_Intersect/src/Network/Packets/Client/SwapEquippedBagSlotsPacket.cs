using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client requests to swap items (or move a stack) between two slots inside equipped bags.
/// Handles same-bag and cross-bag moves.
/// </summary>
[MessagePackObject]
public class SwapEquippedBagSlotsPacket : IntersectPacket
{
    /// <summary>
    /// Needed by MessagePack to build the object before setting its keys.
    /// </summary>
    public SwapEquippedBagSlotsPacket() { }

    /// <summary>
    /// Source and destination may be the same bag and even the same slot.
    /// </summary>
    public SwapEquippedBagSlotsPacket(int srcBagEquipIndex, int srcBagSlot, int dstBagEquipIndex, int dstBagSlot)
    {
        SrcBagEquipIndex = srcBagEquipIndex;
        SrcBagSlot = srcBagSlot;
        DstBagEquipIndex = dstBagEquipIndex;
        DstBagSlot = dstBagSlot;
    }

    // Source bag equip slot (0, 1, 2).
    [Key(0)]
    public int SrcBagEquipIndex { get; set; }

    // Source slot index inside the source bag's inventory.
    [Key(1)]
    public int SrcBagSlot { get; set; }

    // Destination bag equip slot (0, 1, 2). May equal SrcBagEquipIndex for same-bag moves.
    [Key(2)]
    public int DstBagEquipIndex { get; set; }

    // Destination slot index inside the destination bag's inventory.
    [Key(3)]
    public int DstBagSlot { get; set; }
}
