using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client forgets the spell of a spell slot.
/// </summary>
[MessagePackObject]
public class ForgetSpellPacket : IntersectPacket
{
    public ForgetSpellPacket() { }

    public ForgetSpellPacket(int slot)
    {
        Slot = slot;
    }

    [Key(0)]
    public int Slot { get; set; }
}
