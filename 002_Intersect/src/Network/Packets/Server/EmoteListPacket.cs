using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Sends the list of emote IDs the player has unlocked.
/// </summary>
[MessagePackObject]
public class EmoteListPacket : IntersectPacket
{
    /// <summary>
    /// Holds only emotes the player owns, not all defined emotes.
    /// </summary>
    [Key(0)]
    public Guid[] OwnedEmoteIds { get; set; } = [];

    public EmoteListPacket() { }

    /// <summary>
    /// The array is sent as given.
    /// </summary>
    public EmoteListPacket(Guid[] ownedEmoteIds)
    {
        OwnedEmoteIds = ownedEmoteIds;
    }
}
