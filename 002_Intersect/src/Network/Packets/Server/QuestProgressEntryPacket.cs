using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Where the local player stands in one quest.
/// </summary>
[MessagePackObject]
public class QuestProgressEntryPacket : IntersectPacket
{
    public QuestProgressEntryPacket() { }

    public QuestProgressEntryPacket(Guid questId, bool completed, Guid taskId, int taskProgress)
    {
        QuestId = questId;
        Completed = completed;
        TaskId = taskId;
        TaskProgress = taskProgress;
    }

    [Key(0)]
    public Guid QuestId { get; set; }

    [Key(1)]
    public bool Completed { get; set; }

    /// <summary>
    /// The task in progress; empty when the quest is not started or is completed.
    /// </summary>
    [Key(2)]
    public Guid TaskId { get; set; }

    [Key(3)]
    public int TaskProgress { get; set; }
}
