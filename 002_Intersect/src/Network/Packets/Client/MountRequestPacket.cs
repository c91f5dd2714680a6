using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Packet sent from client to request mounting on a mount.
/// </summary>
[MessagePackObject]
public class MountRequestPacket : IntersectPacket
{
    /// <summary>
    /// Needed by MessagePack to build the object before setting its keys.
    /// </summary>
    public MountRequestPacket() { }

    public MountRequestPacket(Guid mountId)
    {
        // The id names a mount template.
        MountId = mountId;
    }

    [Key(0)]
    public Guid MountId { get; set; }
}
