using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client invites a player to its guild by name.
/// </summary>
[MessagePackObject]
public class GuildInvitePacket : IntersectPacket
{
    public GuildInvitePacket() { }

    public GuildInvitePacket(string name)
    {
        Name = name;
    }

    [Key(0)]
    public string Name { get; set; } = string.Empty;
}
