/*
 * Client request to create a guild with the given Name, sent under key 0. Name is empty until it
 * is set.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class GuildCreatePacket : IntersectPacket
{
    public GuildCreatePacket()
    {
    }

    public GuildCreatePacket(string name)
    {
        Name = name;
    }

    [Key(0)]
    public string Name { get; set; } = string.Empty;
}
