using System;

namespace Intersect.Framework.Core.GameObjects.Events.Commands;

/// <summary>
/// Event command that sets the player's respawn location and direction.
/// </summary>
public class SetPlayerRespawnCommand : EventCommand
{
    public override EventCommandType Type { get; } = EventCommandType.SetPlayerRespawn;

    /// <summary>
    /// The map where the player should respawn.
    /// </summary>
    public Guid MapId { get; set; } = Guid.Empty;

    /// <summary>
    /// Tile coordinates and facing, limited to 0-255 by the byte type.
    /// </summary>
    public byte X { get; set; }

    public byte Y { get; set; }

    public byte Direction { get; set; }

    /// <summary>
    /// When true, the player's current position is used in place of MapId, X, Y and Direction.
    /// </summary>
    public bool UseCurrentLocation { get; set; } = true;
}
