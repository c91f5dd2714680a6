using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.GameObjects;

/// <summary>
/// Defines a teleport destination that players can discover and use via an event command.
/// </summary>
public class WaypointDescriptor : DatabaseObject<WaypointDescriptor>, IFolderable
{
    /// <summary>
    /// Template for a teleport destination that players can discover and then travel to.
    /// </summary>
    [JsonConstructor]
    public WaypointDescriptor(Guid id) : base(id)
    {
        Name = "New Waypoint";
    }

    public WaypointDescriptor()
    {
        Name = "New Waypoint";
    }

    /// <summary>
    /// Map the waypoint is located on.
    /// </summary>
    public Guid MapId { get; set; } = Guid.Empty;

    /// <summary>
    /// X tile coordinate on the map.
    /// </summary>
    public int X { get; set; }

    /// <summary>
    /// Y tile coordinate on the map.
    /// </summary>
    public int Y { get; set; }

    /// <summary>
    /// Direction the player faces after teleporting.
    /// </summary>
    public int Direction { get; set; }

    /// <summary>
    /// Item required to use this waypoint. Empty = free to use.
    /// </summary>
    public Guid CostItemId { get; set; } = Guid.Empty;

    /// <summary>
    /// Quantity of CostItemId to consume when using this waypoint.
    /// </summary>
    public int CostAmount { get; set; }

    /// <summary>
    /// Display name shown in the waypoint menu.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Empty folder places the waypoint at the root of the editor tree.
    /// </summary>
    public string Folder { get; set; } = string.Empty;
}
