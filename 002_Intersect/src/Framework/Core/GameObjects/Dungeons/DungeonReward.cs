using System;

namespace Intersect.Framework.Core.GameObjects.Dungeons;

/// <summary>A chest's possible item.</summary>
public sealed class DungeonReward
{
    public Guid ItemId { get; set; }

    public int Quantity { get; set; } = 1;

    /// <summary>
    /// Chance defaults to 100 and Quantity to 1, so a bare reward always gives one item.
    /// </summary>
    public int Chance { get; set; } = 100;

    /// <summary>One bit per difficulty, defaulting to every difficulty.</summary>
    public byte Difficulties { get; set; } = 0b111;

    /// <summary>
    /// Tests this reward's mask against the difficulty's bit; a mask of zero means the reward never
    /// drops.
    /// </summary>
    public bool DropsIn(DungeonDifficulty difficulty) => (Difficulties & DungeonRules.Bit(difficulty)) != 0;
}
