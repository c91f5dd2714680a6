using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client answers an event's dialogue: the option chosen (1 to 4), or 0 when it offered none.
/// </summary>
[MessagePackObject]
public class EventResponsePacket : IntersectPacket
{
    public EventResponsePacket() { }

    public EventResponsePacket(Guid eventId, byte response)
    {
        EventId = eventId;
        Response = response;
    }

    [Key(0)]
    public Guid EventId { get; set; }

    [Key(1)]
    public byte Response { get; set; }
}
