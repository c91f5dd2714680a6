/*
 * Carries a picked-up item's id and quantity, optional ItemProperties and a Precise flag, under
 * keys 0 to 3.
 */
using MessagePack;

using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Sent to a player who picked up an item.
/// </summary>
[MessagePackObject]
public class ItemPickedUpPacket : IntersectPacket
{
    [Key(0)]
    public Guid ItemId { get; set; }

    [Key(1)]
    public int Quantity { get; set; }

    [Key(2)]
    public ItemProperties? Properties { get; set; }

    [Key(3)]
    public bool Precise { get; set; }

    public ItemPickedUpPacket()
    {
    }

    /// <summary>
    /// Properties defaults to null and Precise to false, so a plain pickup needs only the id and
    /// quantity.
    /// </summary>
    public ItemPickedUpPacket(Guid itemId, int quantity, ItemProperties? properties = null, bool precise = false)
    {
        ItemId = itemId;
        Quantity = quantity;
        Properties = properties;
        Precise = precise;
    }
}
