/*
 * Client message carrying the guild's Motd string under key 0. The string is empty until it is
 * assigned.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class GuildMotdPacket : IntersectPacket
{
    public GuildMotdPacket()
    {
    }

    public GuildMotdPacket(string motd)
    {
        Motd = motd;
    }

    [Key(0)]
    public string Motd { get; set; } = string.Empty;
}
