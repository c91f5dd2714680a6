using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Sends the player's familiar collection and which one is currently equipped.
/// </summary>
[MessagePackObject]
public class FamiliarListPacket : IntersectPacket
{
    /// <summary>
    /// All familiars the player owns, whether summoned or not.
    /// </summary>
    [Key(0)]
    public Guid[] OwnedFamiliarIds { get; set; } = [];

    /// <summary>Guid.Empty = no familiar equipped.</summary>
    [Key(1)]
    public Guid SummonedFamiliarId { get; set; }

    public FamiliarListPacket() { }

    /// <summary>
    /// summonedFamiliarId should be one of ownedFamiliarIds or Guid.Empty.
    /// </summary>
    public FamiliarListPacket(Guid[] ownedFamiliarIds, Guid summonedFamiliarId)
    {
        OwnedFamiliarIds = ownedFamiliarIds;
        SummonedFamiliarId = summonedFamiliarId;
    }
}
