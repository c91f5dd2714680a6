using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client leaves its party.
/// </summary>
[MessagePackObject]
public class PartyLeavePacket : IntersectPacket { }
