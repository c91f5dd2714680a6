using System;

namespace Intersect.Framework.Core.GameObjects.Quests;

/// <summary>A reward item, referenced by database id.</summary>
public class QuestRewardItem
{
    public Guid ItemId { get; set; }

    /// <summary>
    /// Combine and FromEvent only keep positive quantities.
    /// </summary>
    public int Quantity { get; set; }
}
