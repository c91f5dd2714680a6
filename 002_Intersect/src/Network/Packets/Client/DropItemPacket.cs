using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client drops a quantity of the item in an inventory slot.
/// </summary>
[MessagePackObject]
public class DropItemPacket : IntersectPacket
{
    public DropItemPacket() { }

    public DropItemPacket(int slot, int quantity)
    {
        Slot = slot;
        Quantity = quantity;
    }

    [Key(0)]
    public int Slot { get; set; }

    [Key(1)]
    public int Quantity { get; set; }
}
