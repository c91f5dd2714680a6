using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client requests to play an emote at their current position.
/// </summary>
[MessagePackObject]
public class PlayEmotePacket : IntersectPacket
{
    /// <summary>
    /// Server answers with a PlayEmoteResponsePacket broadcast.
    /// </summary>
    public PlayEmotePacket() { }

    public PlayEmotePacket(Guid emoteId)
    {
        // The emote must be one the player owns.
        EmoteId = emoteId;
    }

    [Key(0)]
    public Guid EmoteId { get; set; }
}
