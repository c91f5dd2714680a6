using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server opens a dialogue of a map event: what it says, the face shown, and up to four answers
/// (empty strings are unused slots; none at all, and the player only goes on).
/// </summary>
[MessagePackObject]
public class EventDialogPacket : IntersectPacket
{
    public EventDialogPacket() { }

    public EventDialogPacket(Guid eventId, string prompt, string face, string[] options)
    {
        EventId = eventId;
        Prompt = prompt;
        Face = face;
        Options = options;
    }

    [Key(0)]
    public Guid EventId { get; set; }

    [Key(1)]
    public string Prompt { get; set; } = string.Empty;

    [Key(2)]
    public string Face { get; set; } = string.Empty;

    [Key(3)]
    public string[] Options { get; set; } = [];
}
