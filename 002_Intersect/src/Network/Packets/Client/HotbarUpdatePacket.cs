using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client puts in a hotbar slot the item of an inventory slot (type 0) or the spell of a spell slot
/// (type 1); anything else empties it.
/// </summary>
[MessagePackObject]
public class HotbarUpdatePacket : IntersectPacket
{
    public HotbarUpdatePacket() { }

    public HotbarUpdatePacket(int slot, int type, int index)
    {
        Slot = slot;
        Type = type;
        Index = index;
    }

    [Key(0)]
    public int Slot { get; set; }

    [Key(1)]
    public int Type { get; set; }

    [Key(2)]
    public int Index { get; set; }
}
