using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client adds a player to its friends by name.
/// </summary>
[MessagePackObject]
public class AddFriendPacket : IntersectPacket
{
    public AddFriendPacket() { }

    public AddFriendPacket(string name)
    {
        Name = name;
    }

    [Key(0)]
    public string Name { get; set; } = string.Empty;
}
