using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client asks to open character creation.
/// </summary>
[MessagePackObject]
public class NewCharacterPacket : IntersectPacket { }
