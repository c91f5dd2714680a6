/*
 * Client beam request sent as a MessagePack array: slot index, Charging and Cancel flags, an
 * Angle, a CibleLiee id and a Courbe float.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class BeamRequestPacket : IntersectPacket
{
    // Parameterless Constructor for MessagePack
    public BeamRequestPacket()
    {
    }

    /// <summary>
    /// Sets only keys 0 to 3, so CibleLiee and Courbe stay Guid.Empty and 0 unless assigned
    /// afterwards.
    /// </summary>
    public BeamRequestPacket(int slot, bool charging, bool cancel, float angle)
    {
        Slot = slot;
        Charging = charging;
        Cancel = cancel;
        Angle = angle;
    }

    /// <summary>
    /// Integer keys fix each field's position in the serialized array, so renumbering one breaks
    /// decoding by the other side.
    /// </summary>
    [Key(0)]
    public int Slot { get; set; }

    [Key(1)]
    public bool Charging { get; set; }

    [Key(2)]
    public bool Cancel { get; set; }

    [Key(3)]
    public float Angle { get; set; }

    [Key(4)]
    public Guid CibleLiee { get; set; }

    [Key(5)]
    public float Courbe { get; set; }
}
