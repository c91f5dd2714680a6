/*
 * Client request to disband a guild. It has no fields, so the packet type alone carries the
 * request.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class GuildDisbandPacket : IntersectPacket
{
    public GuildDisbandPacket()
    {
    }
}
