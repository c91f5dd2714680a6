namespace Intersect.Framework.Core.GameObjects.Quests;

/// <summary>What a quest task asks for.</summary>
public enum QuestObjective
{
    None = 0,

    KillNpcs = 1,

    GatherItems = 2,

    EventDriven = 3,

    /// <summary>Items brought to someone.</summary>
    Deliver = 4,

    Gather = GatherItems,
}
