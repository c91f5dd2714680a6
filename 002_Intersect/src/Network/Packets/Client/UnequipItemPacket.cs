using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client takes off what it wears in an equipment slot.
/// </summary>
[MessagePackObject]
public class UnequipItemPacket : IntersectPacket
{
    public UnequipItemPacket() { }

    public UnequipItemPacket(int slot)
    {
        Slot = slot;
    }

    [Key(0)]
    public int Slot { get; set; }
}
