using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client leaves its guild.
/// </summary>
[MessagePackObject]
public class GuildLeavePacket : IntersectPacket { }
