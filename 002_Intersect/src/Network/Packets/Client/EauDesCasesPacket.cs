/*
 * Client message pairing a map id with a raw byte array Cases. Cases starts as an empty array, not
 * null.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class EauDesCasesPacket : IntersectPacket
{
    public EauDesCasesPacket()
    {
    }

    public EauDesCasesPacket(Guid mapId, byte[] cases)
    {
        MapId = mapId;
        Cases = cases;
    }

    [Key(0)]
    public Guid MapId { get; set; }

    [Key(1)]
    public byte[] Cases { get; set; } = [];
}
