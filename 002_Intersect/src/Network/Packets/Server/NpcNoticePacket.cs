/*
 * Reports a notice about one NPC on a map for a duration in milliseconds. It can also carry a
 * target id, a NpcNoticeGenre, a Marque flag and a Pas byte.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class NpcNoticePacket : IntersectPacket
{
    public NpcNoticePacket()
    {
    }

    /// <summary>
    /// Leaves Cible as Guid.Empty, Genre at its default and Marque false.
    /// </summary>
    public NpcNoticePacket(Guid id, Guid mapId, int durationMs)
    {
        Id = id;
        MapId = mapId;
        DurationMs = durationMs;
    }

    /// <summary>
    /// Chains to the three-argument constructor for id, map and duration, then sets the rest; Pas
    /// defaults to 0.
    /// </summary>
    public NpcNoticePacket(Guid id, Guid mapId, int durationMs, Guid cible, NpcNoticeGenre genre, bool marque, byte pas = 0)
        : this(id, mapId, durationMs)
    {
        Cible = cible;
        Genre = genre;
        Marque = marque;
        Pas = pas;
    }

    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public Guid MapId { get; set; }

    [Key(2)]
    public int DurationMs { get; set; }

    // Target entity id.
    [Key(3)]
    public Guid Cible { get; set; }

    [Key(4)]
    public NpcNoticeGenre Genre { get; set; }

    [Key(5)]
    public bool Marque { get; set; }

    [Key(6)]
    public byte Pas { get; set; }
}
