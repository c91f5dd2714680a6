using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends spell slots: all of them when the game begins, then each that changes.
/// </summary>
[MessagePackObject]
public class SpellsPacket : IntersectPacket
{
    public SpellsPacket() { }

    public SpellsPacket(SpellSlotPacket[] slots)
    {
        Slots = slots;
    }

    [Key(0)]
    public SpellSlotPacket[] Slots { get; set; } = [];
}
