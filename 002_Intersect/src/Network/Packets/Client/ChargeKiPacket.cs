/*
 * Client message that switches ki charging on or off through a single flag at key 0.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class ChargeKiPacket : IntersectPacket
{
    // Parameterless Constructor for MessagePack
    public ChargeKiPacket()
    {
    }

    public ChargeKiPacket(bool charging)
    {
        Charging = charging;
    }

    [Key(0)]
    public bool Charging { get; set; }
}
