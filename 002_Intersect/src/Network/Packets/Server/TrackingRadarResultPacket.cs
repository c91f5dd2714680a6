/*
 * Server result of a tracking radar on one target: the target id, a Config TrackingRadarResult, a
 * MapName string and a Radars count.
 */
using Intersect.Config;
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class TrackingRadarResultPacket : IntersectPacket
{
    public TrackingRadarResultPacket()
    {
    }

    public TrackingRadarResultPacket(Guid targetId, TrackingRadarResult result, string mapName, int radars)
    {
        TargetId = targetId;
        Result = result;
        MapName = mapName;
        Radars = radars;
    }

    [Key(0)]
    public Guid TargetId { get; set; }

    /// <summary>
    /// The TrackingRadarResult enum is serialized as its underlying numeric value.
    /// </summary>
    [Key(1)]
    public TrackingRadarResult Result { get; set; }

    [Key(2)]
    public string MapName { get; set; } = string.Empty;

    [Key(3)]
    public int Radars { get; set; }
}
