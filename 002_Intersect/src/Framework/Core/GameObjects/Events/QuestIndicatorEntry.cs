namespace Intersect.Framework.Core.GameObjects.Events;

/// <summary>
/// Links a quest to the animations shown above an NPC for that quest.
/// </summary>
public class QuestIndicatorEntry
{
    /// <summary>
    /// Empty Guid leaves the entry tied to no quest.
    /// </summary>
    public Guid QuestId { get; set; } = Guid.Empty;

    /// <summary>
    /// Looping animation displayed above an NPC that has this quest available to offer.
    /// Empty Guid = no available indicator.
    /// </summary>
    public Guid AvailableAnimationId { get; set; } = Guid.Empty;

    /// <summary>
    /// Looping animation displayed above an NPC when the player has this quest in progress
    /// and has not yet completed the required tasks.
    /// Empty Guid = no in-progress indicator.
    /// </summary>
    public Guid InProgressAnimationId { get; set; } = Guid.Empty;
}
