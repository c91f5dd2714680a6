using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends the local player's friends.
/// </summary>
[MessagePackObject]
public class FriendsPacket : IntersectPacket
{
    public FriendsPacket() { }

    public FriendsPacket(FriendEntryPacket[] friends)
    {
        Friends = friends;
    }

    [Key(0)]
    public FriendEntryPacket[] Friends { get; set; } = [];
}
