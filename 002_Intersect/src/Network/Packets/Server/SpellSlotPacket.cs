using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// One spell slot: the spell in it, with its mastery rank and the experience toward the next.
/// </summary>
[MessagePackObject]
public class SpellSlotPacket : IntersectPacket
{
    public SpellSlotPacket() { }

    public SpellSlotPacket(int slot, Guid spellId, int rank = 1, int experience = 0)
    {
        Slot = slot;
        SpellId = spellId;
        Rank = rank;
        Experience = experience;
    }

    [Key(0)]
    public int Slot { get; set; }

    [Key(1)]
    public Guid SpellId { get; set; }

    [Key(2)]
    public int Rank { get; set; }

    [Key(3)]
    public int Experience { get; set; }
}
