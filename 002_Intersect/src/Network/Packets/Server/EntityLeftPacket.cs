using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server removes an entity from a map (it left, died or logged out).
/// </summary>
[MessagePackObject]
public class EntityLeftPacket : IntersectPacket
{
    public EntityLeftPacket() { }

    public EntityLeftPacket(Guid id, Guid mapId)
    {
        Id = id;
        MapId = mapId;
    }

    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public Guid MapId { get; set; }
}
