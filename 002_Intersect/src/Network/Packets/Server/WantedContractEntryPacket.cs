/*
 * Server entry for one wanted contract of a Config.WantedContractKind on a target id. It carries a
 * name, map id and Place, Zeni, Experience and Level, an Online flag, two minute counts and a
 * Completed flag. WantedContractsPacket sends these as an array.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class WantedContractEntryPacket : IntersectPacket
{
    public WantedContractEntryPacket()
    {
    }

    [Key(0)]
    public Config.WantedContractKind Kind { get; set; }

    [Key(1)]
    public Guid TargetId { get; set; }

    [Key(2)]
    public string Name { get; set; } = string.Empty;

    [Key(3)]
    public Guid MapId { get; set; }

    /// <summary>
    /// Minutes and OfflineMinutes both default to -1 instead of 0.
    /// </summary>
    [Key(4)]
    public int Minutes { get; set; } = -1;

    [Key(5)]
    public bool Online { get; set; }

    [Key(6)]
    public long Zeni { get; set; }

    [Key(7)]
    public long Experience { get; set; }

    [Key(8)]
    public int Level { get; set; }

    [Key(9)]
    public string Place { get; set; } = string.Empty;

    [Key(10)]
    public int OfflineMinutes { get; set; } = -1;

    [Key(11)]
    public bool Completed { get; set; }
}
