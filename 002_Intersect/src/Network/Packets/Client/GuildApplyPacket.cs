using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client applies to join a guild.
/// </summary>
[MessagePackObject]
public class GuildApplyPacket : IntersectPacket
{
    public GuildApplyPacket() { }

    public GuildApplyPacket(string guild)
    {
        Guild = guild;
    }

    [Key(0)]
    public string Guild { get; set; } = string.Empty;
}
