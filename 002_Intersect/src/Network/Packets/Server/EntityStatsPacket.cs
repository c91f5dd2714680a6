using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends an entity's stats, by Stat index.
/// </summary>
[MessagePackObject]
public class EntityStatsPacket : IntersectPacket
{
    public EntityStatsPacket() { }

    public EntityStatsPacket(Guid id, int[] stats)
    {
        Id = id;
        Stats = stats;
    }

    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public int[] Stats { get; set; } = [];
}
