using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends inventory slots: all of them when the game begins, then each that changes.
/// </summary>
[MessagePackObject]
public class InventoryPacket : IntersectPacket
{
    public InventoryPacket() { }

    public InventoryPacket(InventorySlotPacket[] slots)
    {
        Slots = slots;
    }

    [Key(0)]
    public InventorySlotPacket[] Slots { get; set; } = [];
}
