/*
 * Server entry for one NPC in a turn-in list. It gives name, sprite, level, map id and Place, a
 * Minutes value, and Zeni, Experience and Reputation amounts. WantedTurnInPacket sends these as
 * Entries.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class WantedTurnInEntryPacket : IntersectPacket
{
    public WantedTurnInEntryPacket()
    {
    }

    [Key(0)]
    public Guid NpcId { get; set; }

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    [Key(2)]
    public string Sprite { get; set; } = string.Empty;

    [Key(3)]
    public int Level { get; set; }

    [Key(4)]
    public Guid MapId { get; set; }

    [Key(5)]
    public string Place { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the minute fields in the other wanted entries, this one defaults to 0.
    /// </summary>
    [Key(6)]
    public int Minutes { get; set; }

    [Key(7)]
    public long Zeni { get; set; }

    [Key(8)]
    public long Experience { get; set; }

    [Key(9)]
    public int Reputation { get; set; }
}
