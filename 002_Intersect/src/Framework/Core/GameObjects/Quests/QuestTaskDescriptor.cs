namespace Intersect.Framework.Core.GameObjects.Quests;

/// <summary>One step of a quest: what it asks for, how many, and what it gives.</summary>
public class QuestTaskDescriptor
{
    public QuestTaskDescriptor()
    {
    }

    public QuestTaskDescriptor(Guid id)
    {
        Id = id;
    }

    public Guid Id { get; set; } = Guid.NewGuid();

    public QuestObjective Objective { get; set; }

    /// <summary>The monster to kill or the item to gather, by id.</summary>
    public Guid TargetId { get; set; }

    public int Quantity { get; set; }

    public string Description { get; set; } = string.Empty;

    public QuestReward Rewards { get; set; } = new();
}
