using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client removes a player from its friends by name.
/// </summary>
[MessagePackObject]
public class RemoveFriendPacket : IntersectPacket
{
    public RemoveFriendPacket() { }

    public RemoveFriendPacket(string name)
    {
        Name = name;
    }

    [Key(0)]
    public string Name { get; set; } = string.Empty;
}
