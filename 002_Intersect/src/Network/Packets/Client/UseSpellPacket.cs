using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client casts the spell in a spell slot.
/// </summary>
[MessagePackObject]
public class UseSpellPacket : IntersectPacket
{
    public UseSpellPacket() { }

    public UseSpellPacket(int slot, Guid targetId)
    {
        Slot = slot;
        TargetId = targetId;
    }

    [Key(0)]
    public int Slot { get; set; }

    [Key(1)]
    public Guid TargetId { get; set; }
}
