using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server broadcasts an emote to all nearby players.
/// </summary>
[MessagePackObject]
public class PlayEmoteResponsePacket : IntersectPacket
{
    /// <summary>
    /// Sent for one entity; receivers show the emote above that entity.
    /// </summary>
    public PlayEmoteResponsePacket() { }

    public PlayEmoteResponsePacket(Guid entityId, Guid emoteId)
    {
        EntityId = entityId;
        EmoteId = emoteId;
    }

    [Key(0)]
    public Guid EntityId { get; set; }

    [Key(1)]
    public Guid EmoteId { get; set; }
}
