using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client uses the item in an inventory slot.
/// </summary>
[MessagePackObject]
public class UseItemPacket : IntersectPacket
{
    public UseItemPacket() { }

    public UseItemPacket(int slot, Guid targetId)
    {
        Slot = slot;
        TargetId = targetId;
    }

    [Key(0)]
    public int Slot { get; set; }

    [Key(1)]
    public Guid TargetId { get; set; }
}
