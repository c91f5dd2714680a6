using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Where the player's story stands: its current quest, and who to talk to where for it (empty when
/// the quest's own task says what to do).
/// </summary>
[MessagePackObject]
public class StoryPacket : IntersectPacket
{
    public StoryPacket() { }

    public StoryPacket(Guid questId, string giver, string place)
    {
        QuestId = questId;
        Giver = giver;
        Place = place;
    }

    [Key(0)]
    public Guid QuestId { get; set; }

    [Key(1)]
    public string Giver { get; set; } = string.Empty;

    [Key(2)]
    public string Place { get; set; } = string.Empty;
}
