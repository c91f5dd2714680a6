/*
 * Event command data holding one quest Guid, four dialog texts and an optional face image; each
 * string defaults to empty rather than null.
 */
namespace Intersect.Framework.Core.GameObjects.Events.Commands;

public class QuestDialogCommand : EventCommand
{
    public override EventCommandType Type { get; } = EventCommandType.QuestDialog;

    /// <summary>
    /// QuestId has no initializer, so it starts as Guid.Empty.
    /// </summary>
    public Guid QuestId { get; set; }

    public string OfferText { get; set; } = string.Empty;

    public string InProgressText { get; set; } = string.Empty;

    public string CompletionText { get; set; } = string.Empty;

    public string AlreadyCompletedText { get; set; } = string.Empty;

    /// <summary>
    /// Optional face/portrait image shown on the dialog box.
    /// </summary>
    public string Face { get; set; } = string.Empty;
}
