using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends the local player's quests and the ones it hides from its log.
/// </summary>
[MessagePackObject]
public class QuestProgressPacket : IntersectPacket
{
    public QuestProgressPacket() { }

    public QuestProgressPacket(QuestProgressEntryPacket[] quests, Guid[] hiddenQuests)
    {
        Quests = quests;
        HiddenQuests = hiddenQuests;
    }

    [Key(0)]
    public QuestProgressEntryPacket[] Quests { get; set; } = [];

    [Key(1)]
    public Guid[] HiddenQuests { get; set; } = [];
}
