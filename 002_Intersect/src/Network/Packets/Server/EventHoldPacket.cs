using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server holds the player in place for a map event (on its map), or releases it.
/// </summary>
[MessagePackObject]
public class EventHoldPacket : IntersectPacket
{
    public EventHoldPacket() { }

    public EventHoldPacket(Guid eventId, Guid mapId, bool released)
    {
        EventId = eventId;
        MapId = mapId;
        Released = released;
    }

    [Key(0)]
    public Guid EventId { get; set; }

    [Key(1)]
    public Guid MapId { get; set; }

    [Key(2)]
    public bool Released { get; set; }
}
