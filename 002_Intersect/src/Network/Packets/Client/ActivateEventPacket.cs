using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client pressed the action key on a map event it faces or stands on.
/// </summary>
[MessagePackObject]
public class ActivateEventPacket : IntersectPacket
{
    public ActivateEventPacket() { }

    public ActivateEventPacket(Guid eventId)
    {
        EventId = eventId;
    }

    [Key(0)]
    public Guid EventId { get; set; }
}
