using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends what an entity wears: for the local player the inventory slot worn in each
/// equipment slot (-1 for none), for the others the item.
/// </summary>
[MessagePackObject]
public class EquipmentPacket : IntersectPacket
{
    public EquipmentPacket() { }

    public EquipmentPacket(Guid entityId, int[] inventorySlots, Guid[] itemIds)
    {
        EntityId = entityId;
        InventorySlots = inventorySlots;
        ItemIds = itemIds;
    }

    [Key(0)]
    public Guid EntityId { get; set; }

    [Key(1)]
    public int[] InventorySlots { get; set; } = [];

    [Key(2)]
    public Guid[] ItemIds { get; set; } = [];
}
