using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client crafts a recipe a number of times; an empty recipe stops the craft in progress.
/// </summary>
[MessagePackObject]
public class CraftItemPacket : IntersectPacket
{
    public CraftItemPacket() { }

    public CraftItemPacket(Guid craftId, int quantity)
    {
        CraftId = craftId;
        Quantity = quantity;
    }

    [Key(0)]
    public Guid CraftId { get; set; }

    [Key(1)]
    public int Quantity { get; set; }
}
