using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client asks to take back every stat point it spent.
/// </summary>
[MessagePackObject]
public class ReinitialiserLesPointsPacket : IntersectPacket { }
