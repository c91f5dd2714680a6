using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client requests to summon (or dismiss if already equipped) a familiar.
/// Pass Guid.Empty to dismiss the currently equipped familiar.
/// </summary>
[MessagePackObject]
public class SummonFamiliarPacket : IntersectPacket
{
    /// <summary>
    /// Needed by MessagePack to build the object before setting its keys.
    /// </summary>
    public SummonFamiliarPacket() { }

    public SummonFamiliarPacket(Guid familiarId)
    {
        // Sending the id of the familiar already summoned dismisses it.
        FamiliarId = familiarId;
    }

    [Key(0)]
    public Guid FamiliarId { get; set; }
}
