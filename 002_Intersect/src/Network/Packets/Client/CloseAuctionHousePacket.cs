/*
 * Empty client packet; its type alone signals closing the auction house.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class CloseAuctionHousePacket : IntersectPacket { }
