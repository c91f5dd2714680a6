namespace Intersect.Framework.Core.GameObjects.Quests;

/// <summary>
/// One target of a quest task together with the amount required.
/// </summary>
public class QuestTaskTarget
{
    public Guid TargetId { get; set; }

    /// <summary>
    /// How many times the target must be killed (for KillNpc tasks)
    /// or how many items must be collected (for GatherItem tasks).
    /// </summary>
    public int Quantity { get; set; } = 1;

    public QuestTaskTarget()
    {
    }

    /// <summary>
    /// Quantity is stored as given; it is not checked against a minimum here.
    /// </summary>
    public QuestTaskTarget(Guid targetId, int quantity)
    {
        TargetId = targetId;
        Quantity = quantity;
    }
}

/// <summary>
/// One item reward of a quest and how many are given.
/// </summary>
public class QuestRewardEntry
{
    public Guid ItemId { get; set; }

    public int Quantity { get; set; } = 1;

    public QuestRewardEntry()
    {
    }

    public QuestRewardEntry(Guid itemId, int quantity)
    {
        ItemId = itemId;
        Quantity = quantity;
    }
}
