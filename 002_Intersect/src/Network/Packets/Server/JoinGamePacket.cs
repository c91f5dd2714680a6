using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server lets the chosen character into the game; its entity, map and game data follow.
/// </summary>
[MessagePackObject]
public class JoinGamePacket : IntersectPacket { }
