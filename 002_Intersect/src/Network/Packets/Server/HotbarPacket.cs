using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends the player's hotbar as it kept it: the item or spell of each slot (empty for none).
/// </summary>
[MessagePackObject]
public class HotbarPacket : IntersectPacket
{
    public HotbarPacket() { }

    public HotbarPacket(Guid[] slots)
    {
        Slots = slots;
    }

    [Key(0)]
    public Guid[] Slots { get; set; } = [];
}
