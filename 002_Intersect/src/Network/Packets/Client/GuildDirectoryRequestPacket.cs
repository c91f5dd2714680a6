/*
 * Client request for a guild directory page. It carries a search string, Query, and a page number,
 * Page, which default to empty and 0.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class GuildDirectoryRequestPacket : IntersectPacket
{
    public GuildDirectoryRequestPacket()
    {
    }

    public GuildDirectoryRequestPacket(string query, int page)
    {
        Query = query;
        Page = page;
    }

    [Key(0)]
    public string Query { get; set; } = string.Empty;

    [Key(1)]
    public int Page { get; set; }
}
