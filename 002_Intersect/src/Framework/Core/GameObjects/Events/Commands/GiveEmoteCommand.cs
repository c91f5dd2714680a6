using System;

namespace Intersect.Framework.Core.GameObjects.Events.Commands;

/// <summary>
/// Event command that adds an emote to the player's unlocked emotes.
/// </summary>
public class GiveEmoteCommand : EventCommand
{
    public override EventCommandType Type { get; } = EventCommandType.GiveEmote;

    /// <summary>
    /// The emote ID to grant to the player.
    /// </summary>
    public Guid EmoteId { get; set; } = Guid.Empty;
}
