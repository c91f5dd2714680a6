/*
 * Server entry for one tracked target: Id, Name, Level, Bounty, Online state, OfflineMinutes, and
 * Sprite and Face strings. TrackingRadarPacket sends an array of these entries.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class TrackingRadarEntryPacket : IntersectPacket
{
    public TrackingRadarEntryPacket()
    {
    }

    /// <summary>
    /// Assigns every field, including the strings exactly as given. A null name, sprite or face
    /// therefore goes out as nil rather than as an empty string.
    /// </summary>
    public TrackingRadarEntryPacket(Guid id, string name, int level, long bounty, bool online, int offlineMinutes, string sprite, string face)
    {
        Id = id;
        Name = name;
        Level = level;
        Bounty = bounty;
        Online = online;
        OfflineMinutes = offlineMinutes;
        Sprite = sprite;
        Face = face;
    }

    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    [Key(2)]
    public int Level { get; set; }

    [Key(3)]
    public long Bounty { get; set; }

    [Key(4)]
    public bool Online { get; set; }

    /// <summary>
    /// Starts at -1 rather than 0 when the parameterless constructor is used and the value is never
    /// set.
    /// </summary>
    [Key(5)]
    public int OfflineMinutes { get; set; } = -1;

    [Key(6)]
    public string Sprite { get; set; } = string.Empty;

    [Key(7)]
    public string Face { get; set; } = string.Empty;
}
