/*
 * Server entry for one police bounty on an NPC. It gives the name, sprite, level, map id, Place
 * text, Zeni and Experience amounts, and Done and Taken flags. WantedBoardPacket.Bounties carries
 * an array of these.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class PoliceBountyEntryPacket : IntersectPacket
{
    public PoliceBountyEntryPacket()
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
    public long Zeni { get; set; }

    [Key(6)]
    public long Experience { get; set; }

    /// <summary>
    /// Done and Taken are separate bools, so an entry can carry either one, both or neither.
    /// </summary>
    [Key(7)]
    public bool Done { get; set; }

    [Key(8)]
    public bool Taken { get; set; }

    [Key(9)]
    public string Place { get; set; } = string.Empty;
}
