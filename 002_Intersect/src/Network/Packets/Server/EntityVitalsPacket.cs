using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends an entity's vitals and their maxima, by Vital index.
/// </summary>
[MessagePackObject]
public class EntityVitalsPacket : IntersectPacket
{
    public EntityVitalsPacket() { }

    public EntityVitalsPacket(Guid id, long[] vitals, long[] maxVitals)
    {
        Id = id;
        Vitals = vitals;
        MaxVitals = maxVitals;
    }

    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public long[] Vitals { get; set; } = [];

    [Key(2)]
    public long[] MaxVitals { get; set; } = [];
}
