using System;

namespace Intersect.Framework.Core.GameObjects.Events.Commands;

/// <summary>
/// Event command that adds a familiar to the player's collection.
/// </summary>
public class GiveFamiliarCommand : EventCommand
{
    public override EventCommandType Type { get; } = EventCommandType.GiveFamiliar;

    /// <summary>
    /// The familiar ID to grant to the player.
    /// </summary>
    public Guid FamiliarId { get; set; } = Guid.Empty;
}
