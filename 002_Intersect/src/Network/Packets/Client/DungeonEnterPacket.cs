/*
 * Client request to enter a dungeon by id at a chosen difficulty, sent under keys 0 and 1.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class DungeonEnterPacket : IntersectPacket
{

    //Parameterless Constructor for MessagePack
    public DungeonEnterPacket()
    {
    }

    public DungeonEnterPacket(
        Guid dungeonId,
        Framework.Core.GameObjects.Dungeons.DungeonDifficulty difficulty
    )
    {
        DungeonId = dungeonId;
        Difficulty = difficulty;
    }

    [Key(0)]
    public Guid DungeonId { get; set; }

    /// <summary>
    /// MessagePack writes this enum as its underlying numeric value by default, so reordering the
    /// enum's members changes what the receiver reads.
    /// </summary>
    [Key(1)]
    public Framework.Core.GameObjects.Dungeons.DungeonDifficulty Difficulty { get; set; }

}
