using System;

namespace Intersect.Framework.Core.GameObjects.Events.Commands;

/// <summary>
/// Event command that opens the slot-machine game with a currency and bet range.
/// </summary>
public class OpenCasinoCommand : EventCommand
{
    public override EventCommandType Type { get; } = EventCommandType.OpenCasino;

    /// <summary>
    /// The item used as currency for betting. Empty Guid = gold.
    /// </summary>
    public Guid CurrencyItemId { get; set; } = Guid.Empty;

    /// <summary>
    /// Bet limits in units of the currency item; defaults allow 10 to 1000.
    /// </summary>
    public int MinBet { get; set; } = 10;

    public int MaxBet { get; set; } = 1000;
}
