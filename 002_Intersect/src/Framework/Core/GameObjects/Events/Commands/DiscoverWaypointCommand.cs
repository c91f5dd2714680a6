namespace Intersect.Framework.Core.GameObjects.Events.Commands;

/// <summary>
/// Event command that marks a waypoint as discovered for the player.
/// </summary>
public class DiscoverWaypointCommand : EventCommand
{
    /// <summary>
    /// Type identifies this command when events are loaded and run.
    /// </summary>
    public override EventCommandType Type { get; } = EventCommandType.DiscoverWaypoint;

    public Guid WaypointId { get; set; } = Guid.Empty;

    /// <summary>
    /// When true, the player still gets a message if the waypoint was already discovered.
    /// </summary>
    public bool ShowMessageIfKnown { get; set; }

    public DiscoverWaypointCommand()
    {
    }
}
