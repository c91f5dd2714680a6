using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client chooses the character it enters the game with.
/// </summary>
[MessagePackObject]
public class SelectCharacterPacket : IntersectPacket
{
    public SelectCharacterPacket() { }

    public SelectCharacterPacket(Guid characterId)
    {
        CharacterId = characterId;
    }

    [Key(0)]
    public Guid CharacterId { get; set; }
}
