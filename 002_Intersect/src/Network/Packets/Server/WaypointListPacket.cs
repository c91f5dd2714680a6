/*
 * Carries waypoint data as four separate arrays (ids, names, cost item ids, cost amounts), each
 * defaulting to empty; the constructor stores them as given without checking that their lengths
 * match.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server-to-client packet carrying the list of discovered waypoints for the player.
/// </summary>
[MessagePackObject(false)]
public class WaypointListPacket : IntersectPacket
{
    [Key(0)]
    public Guid[] WaypointIds { get; set; } = [];

    [Key(1)]
    public string[] WaypointNames { get; set; } = [];

    /// <summary>
    /// An entry of Guid.Empty here matches WaypointDescriptor's default, which its comment
    /// describes as free to use.
    /// </summary>
    [Key(2)]
    public Guid[] CostItemIds { get; set; } = [];

    [Key(3)]
    public int[] CostAmounts { get; set; } = [];

    public WaypointListPacket() { }

    public WaypointListPacket(
        Guid[] waypointIds,
        string[] waypointNames,
        Guid[] costItemIds,
        int[] costAmounts)
    {
        WaypointIds = waypointIds;
        WaypointNames = waypointNames;
        CostItemIds = costItemIds;
        CostAmounts = costAmounts;
    }
}
