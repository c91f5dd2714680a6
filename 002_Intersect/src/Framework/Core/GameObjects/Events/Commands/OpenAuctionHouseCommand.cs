using System;

namespace Intersect.Framework.Core.GameObjects.Events.Commands;

/// <summary>
/// Event command that opens the global auction house on the player's client.
/// </summary>
public class OpenAuctionHouseCommand : EventCommand
{
    /// <summary>
    /// Type identifies this command when events are loaded and run.
    /// </summary>
    public override EventCommandType Type { get; } = EventCommandType.OpenAuctionHouse;

    /// <summary>
    /// The item used as currency for buying and selling. Empty Guid = gold.
    /// </summary>
    public Guid CurrencyItemId { get; set; }
}
