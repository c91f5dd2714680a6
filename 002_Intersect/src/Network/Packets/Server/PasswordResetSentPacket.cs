using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server tells that the account asked for was found and sent what it takes to log in again.
/// </summary>
[MessagePackObject]
public class PasswordResetSentPacket : IntersectPacket { }
