using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// One spell slot: the spell in it.
/// </summary>
[MessagePackObject]
public class SpellSlotPacket : IntersectPacket
{
    public SpellSlotPacket() { }

    public SpellSlotPacket(int slot, Guid spellId)
    {
        Slot = slot;
        SpellId = spellId;
    }

    [Key(0)]
    public int Slot { get; set; }

    [Key(1)]
    public Guid SpellId { get; set; }
}
