using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client, guild leader, sets its guild's tag, emblem and colour.
/// </summary>
[MessagePackObject]
public class GuildIdentityPacket : IntersectPacket
{
    public GuildIdentityPacket() { }

    public GuildIdentityPacket(string tag, int emblem, int color)
    {
        Tag = tag;
        Emblem = emblem;
        Color = color;
    }

    [Key(0)]
    public string Tag { get; set; } = string.Empty;

    [Key(1)]
    public int Emblem { get; set; }

    [Key(2)]
    public int Color { get; set; }
}
