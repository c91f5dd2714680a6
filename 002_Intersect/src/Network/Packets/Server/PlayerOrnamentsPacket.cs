using MessagePack;

namespace Intersect.Network.Packets.Server;

// A player's ornaments plus which one is active.
[MessagePackObject]
public class PlayerOrnamentsPacket : IntersectPacket
{
    [Key(0)]
    public Guid[] OrnamentIds { get; set; } = [];

    // The active ornament, or Guid.Empty for none.
    [Key(1)]
    public Guid ActiveOrnamentId { get; set; }

    public PlayerOrnamentsPacket()
    {
    }

    /// <summary>
    /// Arrays are stored as given; nothing here checks that the active id is in the list.
    /// </summary>
    public PlayerOrnamentsPacket(Guid[] ornamentIds, Guid activeOrnamentId)
    {
        OrnamentIds = ornamentIds;
        ActiveOrnamentId = activeOrnamentId;
    }
}
