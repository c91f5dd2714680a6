namespace Intersect.GameObjects;

/// <summary>
/// Where a player stands in a quest: done, or at a task and how far into it.
/// </summary>
public class QuestProgress
{
    public bool Completed { get; set; }

    public Guid TaskId { get; set; }

    public int TaskProgress { get; set; }
}
