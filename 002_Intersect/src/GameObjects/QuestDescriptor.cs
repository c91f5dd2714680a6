using Intersect.Framework.Core.GameObjects.Conditions;
using Intersect.Framework.Core.GameObjects.Quests;
using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.GameObjects;

/// <summary>A quest: its texts for each stage, its steps, what it needs and what it gives.</summary>
public class QuestDescriptor : DatabaseObject<QuestDescriptor>, IFolderable
{
    [JsonConstructor]
    public QuestDescriptor(Guid id) : base(id)
    {
    }

    public QuestDescriptor()
    {
    }

    public string StartDescription { get; set; } = string.Empty;

    public string BeforeDescription { get; set; } = string.Empty;

    public string InProgressDescription { get; set; } = string.Empty;

    public string EndDescription { get; set; } = string.Empty;

    /// <summary>Whether the journal lists the quest before it is offered, and after it is done.</summary>
    public bool LogBeforeOffer { get; set; }

    public bool LogAfterComplete { get; set; }

    public bool Quitable { get; set; }

    public bool Repeatable { get; set; }

    /// <summary>The quest's place in the journal's lists.</summary>
    public int OrderValue { get; set; }

    public ConditionLists Requirements { get; set; } = new();

    public List<QuestTaskDescriptor> Tasks { get; set; } = [];

    public QuestReward Rewards { get; set; } = new();

    public string Folder { get; set; } = string.Empty;

    /// <summary>The task with this id, or null.</summary>
    public QuestTaskDescriptor FindTask(Guid id) => Tasks.FirstOrDefault(task => task?.Id == id);
}
