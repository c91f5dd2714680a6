namespace Intersect.Framework.Core.GameObjects.Events.Commands;

/// <summary>
/// Event command that puts the player on the given mount.
/// </summary>
public class SetPlayerMountCommand : EventCommand
{
    public override EventCommandType Type { get; } = EventCommandType.SetPlayerMount;

    /// <summary>
    /// The mount ID to mount the player on.
    /// </summary>
    public Guid MountId { get; set; } = Guid.Empty;
}
