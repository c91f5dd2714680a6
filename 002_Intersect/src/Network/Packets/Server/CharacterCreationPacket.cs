using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server opens character creation; forced when the account has no character yet.
/// </summary>
[MessagePackObject]
public class CharacterCreationPacket : IntersectPacket
{
    public CharacterCreationPacket() { }

    public CharacterCreationPacket(bool force)
    {
        Force = force;
    }

    [Key(0)]
    public bool Force { get; set; }
}
