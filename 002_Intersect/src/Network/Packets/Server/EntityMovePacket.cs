using Intersect.Enums;
using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server moves an entity to a tile; Correction puts the local player back where the server holds
/// it.
/// </summary>
[MessagePackObject]
public class EntityMovePacket : IntersectPacket
{
    public EntityMovePacket() { }

    public EntityMovePacket(Guid id, Guid mapId, int x, int y, Direction direction, bool correction)
    {
        Id = id;
        MapId = mapId;
        X = x;
        Y = y;
        Direction = direction;
        Correction = correction;
    }

    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public Guid MapId { get; set; }

    [Key(2)]
    public int X { get; set; }

    [Key(3)]
    public int Y { get; set; }

    [Key(4)]
    public Direction Direction { get; set; }

    [Key(5)]
    public bool Correction { get; set; }
}
