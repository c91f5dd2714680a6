using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client abandons a quest in progress.
/// </summary>
[MessagePackObject]
public class AbandonQuestPacket : IntersectPacket
{
    public AbandonQuestPacket() { }

    public AbandonQuestPacket(Guid questId)
    {
        QuestId = questId;
    }

    [Key(0)]
    public Guid QuestId { get; set; }
}
