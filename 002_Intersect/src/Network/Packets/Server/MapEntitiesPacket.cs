using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends every entity on a map, when the local player enters it or a neighbour.
/// </summary>
[MessagePackObject]
public class MapEntitiesPacket : IntersectPacket
{
    public MapEntitiesPacket() { }

    public MapEntitiesPacket(Guid mapId, EntityPacket[] entities)
    {
        MapId = mapId;
        Entities = entities;
    }

    [Key(0)]
    public Guid MapId { get; set; }

    [Key(1)]
    public EntityPacket[] Entities { get; set; } = [];
}
