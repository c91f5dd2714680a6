using MessagePack;

namespace Intersect.Network.Packets.Server;

// A profession level change for an entity.
[MessagePackObject]
public class MetierNiveauPacket : IntersectPacket
{
    public MetierNiveauPacket()
    {
    }

    /// <summary>
    /// Metier and Niveau are plain ints for the profession slot and its level.
    /// </summary>
    public MetierNiveauPacket(Guid entityId, int metier, int niveau)
    {
        EntityId = entityId;
        Metier = metier;
        Niveau = niveau;
    }

    [Key(0)]
    public Guid EntityId { get; set; }

    // The profession slot that leveled up.
    [Key(1)]
    public int Metier { get; set; }

    // Its new level.
    [Key(2)]
    public int Niveau { get; set; }
}
