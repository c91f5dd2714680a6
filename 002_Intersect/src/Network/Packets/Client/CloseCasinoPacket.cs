/*
 * Empty client packet whose type alone signals closing the casino.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class CloseCasinoPacket : IntersectPacket { }
