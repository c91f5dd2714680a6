using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client asks for the page of a guild.
/// </summary>
[MessagePackObject]
public class GuildProfileRequestPacket : IntersectPacket
{
    public GuildProfileRequestPacket() { }

    public GuildProfileRequestPacket(string guild)
    {
        Guild = guild;
    }

    [Key(0)]
    public string Guild { get; set; } = string.Empty;
}
