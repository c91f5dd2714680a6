using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client spends stat points on a stat.
/// </summary>
[MessagePackObject]
public class UpgradeStatPacket : IntersectPacket
{
    public UpgradeStatPacket() { }

    public UpgradeStatPacket(byte stat, int points)
    {
        Stat = stat;
        Points = points;
    }

    [Key(0)]
    public byte Stat { get; set; }

    [Key(1)]
    public int Points { get; set; }
}
