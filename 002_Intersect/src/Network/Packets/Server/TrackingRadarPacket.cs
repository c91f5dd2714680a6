/*
 * Server list of tracking radar entries together with an int Radars count. Entries starts as an
 * empty array.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class TrackingRadarPacket : IntersectPacket
{
    public TrackingRadarPacket()
    {
    }

    /// <summary>
    /// Stores the passed array itself, not a copy.
    /// </summary>
    public TrackingRadarPacket(TrackingRadarEntryPacket[] entries, int radars)
    {
        Entries = entries;
        Radars = radars;
    }

    [Key(0)]
    public TrackingRadarEntryPacket[] Entries { get; set; } = System.Array.Empty<TrackingRadarEntryPacket>();

    [Key(1)]
    public int Radars { get; set; }
}
