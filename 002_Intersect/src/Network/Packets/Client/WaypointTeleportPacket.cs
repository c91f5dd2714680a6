using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client-to-server packet requesting teleport to a discovered waypoint.
/// </summary>
[MessagePackObject(false)]
public class WaypointTeleportPacket : IntersectPacket
{
    /// <summary>
    /// Needed by MessagePack to build the object before setting its keys.
    /// </summary>
    public WaypointTeleportPacket() { }

    public WaypointTeleportPacket(Guid waypointId)
    {
        WaypointId = waypointId;
    }

    /// <summary>
    /// Must be a waypoint the player has discovered.
    /// </summary>
    [Key(0)]
    public Guid WaypointId { get; set; }
}
