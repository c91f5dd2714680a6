using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// A single inventory slot in an equipped bag.
/// </summary>
[MessagePackObject]
public class EquippedBagItemData
{
    /// <summary>
    /// Empty Guid marks an empty slot in the bag.
    /// </summary>
    [Key(0)]
    public Guid ItemId { get; set; } = Guid.Empty;

    [Key(1)]
    public int Quantity { get; set; }
}

/// <summary>
/// A single bag equip slot, its bag item ID, and the nested bag's inventory (empty if no bag equipped).
/// </summary>
[MessagePackObject]
public class EquippedBagSlotData
{
    /// <summary>
    /// MessagePack keys fix the wire order; changing a key breaks compatibility with the other
    /// side.
    /// </summary>
    [Key(0)]
    public int InventorySlot { get; set; } = -1;  // The main inventory slot this bag was loaded from (-1 = empty)

    [Key(1)]
    public Guid ItemId { get; set; } = Guid.Empty;

    /// <summary>
    /// Capacity of the bag; Items may list that many slots.
    /// </summary>
    [Key(2)]
    public int SlotCount { get; set; }

    [Key(3)]
    public EquippedBagItemData[] Items { get; set; } = [];
}
