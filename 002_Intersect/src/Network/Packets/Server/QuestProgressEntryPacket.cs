using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Where the local player stands in one quest.
/// </summary>
[MessagePackObject]
public class QuestProgressEntryPacket : IntersectPacket
{
    public QuestProgressEntryPacket() { }

    public QuestProgressEntryPacket(Guid questId, bool completed, Guid taskId, int taskProgress, Guid targetMapId = default, int targetX = 0, int targetY = 0)
    {
        QuestId = questId;
        Completed = completed;
        TaskId = taskId;
        TaskProgress = taskProgress;
        TargetMapId = targetMapId;
        TargetX = targetX;
        TargetY = targetY;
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

    /// <summary>
    /// The map where the task in progress leads (its tile at TargetX, TargetY); empty when it leads nowhere.
    /// </summary>
    [Key(4)]
    public Guid TargetMapId { get; set; }

    [Key(5)]
    public int TargetX { get; set; }

    [Key(6)]
    public int TargetY { get; set; }
}
