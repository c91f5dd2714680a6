using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Sends the player's bag equip slots and their contents.
/// </summary>
[MessagePackObject]
public class EquippedBagsPacket : IntersectPacket
{
    /// <summary>
    /// Default array has three null entries, one per bag equip slot, until filled.
    /// </summary>
    [Key(0)]
    public EquippedBagSlotData[] Bags { get; set; } = new EquippedBagSlotData[3];

    public EquippedBagsPacket() { }

    public EquippedBagsPacket(EquippedBagSlotData[] bags)
    {
        // The array is sent as given; its length decides how many bag slots the client sees.
        Bags = bags;
    }
}
