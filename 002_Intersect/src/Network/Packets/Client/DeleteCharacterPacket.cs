using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client asks to delete one of its characters.
/// </summary>
[MessagePackObject]
public class DeleteCharacterPacket : IntersectPacket
{
    public DeleteCharacterPacket() { }

    public DeleteCharacterPacket(Guid characterId)
    {
        CharacterId = characterId;
    }

    [Key(0)]
    public Guid CharacterId { get; set; }
}
