namespace Intersect.Framework.Core.GameObjects.Events.Commands;

/// <summary>
/// Event command that starts a player dungeon run.
/// </summary>
public class EnterDungeonCommand : EventCommand
{
    /// <summary>
    /// Type identifies this command when events are loaded and run.
    /// </summary>
    public override EventCommandType Type { get; } = EventCommandType.EnterDungeon;

    /// <summary>
    /// The dungeon descriptor ID to instance.
    /// </summary>
    public Guid DungeonId { get; set; } = Guid.Empty;

    /// <summary>
    /// DungeonId stays empty until set in the editor.
    /// </summary>
    public EnterDungeonCommand()
    {
    }
}
