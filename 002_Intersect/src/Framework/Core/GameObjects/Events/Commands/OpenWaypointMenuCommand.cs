namespace Intersect.Framework.Core.GameObjects.Events.Commands;

/// <summary>
/// Event command that opens the waypoint selection menu on the player's client.
/// </summary>
public class OpenWaypointMenuCommand : EventCommand
{
    public override EventCommandType Type { get; } = EventCommandType.OpenWaypointMenu;

    /// <summary>
    /// The command carries no data; the menu lists the player's discovered waypoints.
    /// </summary>
    public OpenWaypointMenuCommand()
    {
    }
}
