using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client moves the item of one inventory slot to another, the two slots trading places.
/// </summary>
[MessagePackObject]
public class SwapItemsPacket : IntersectPacket
{
    public SwapItemsPacket() { }

    public SwapItemsPacket(int from, int to)
    {
        From = from;
        To = to;
    }

    [Key(0)]
    public int From { get; set; }

    [Key(1)]
    public int To { get; set; }
}
