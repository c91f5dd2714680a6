/*
 * Client dash request: a direction given as two floats, SensX and SensY, plus a target id CibleId,
 * under keys 0 to 2.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class DashRequestPacket : IntersectPacket
{
    public DashRequestPacket()
    {
    }

    public DashRequestPacket(float sensX, float sensY, Guid cibleId)
    {
        SensX = sensX;
        SensY = sensY;
        CibleId = cibleId;
    }

    [Key(0)]
    public float SensX { get; set; }

    [Key(1)]
    public float SensY { get; set; }

    [Key(2)]
    public Guid CibleId { get; set; }
}
