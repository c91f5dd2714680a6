/*
 * Defines a MessagePack message that reports one exchange event between an entity and another,
 * with a duration, an index, positions and up to three values.
 */
using MessagePack;
using Intersect.Network;

namespace Intersect.Network.Packets.Server;

/// <summary>Un événement d'échange entre deux entités.</summary>
[MessagePackObject]
public class EchangePacket : IntersectPacket
{
    public EchangePacket() { }

    /// <summary>
    /// The constructor leaves X, Y, Valeur2 and Valeur3 at zero, so callers must assign those
    /// afterward when an event needs them.
    /// </summary>
    public EchangePacket(EchangeEvent evenement, Guid entityId, Guid autreId = default, int dureeMs = 0, int valeur = 0, byte index = 0)
    {
        Event = evenement;
        EntityId = entityId;
        AutreId = autreId;
        DureeMs = dureeMs;
        Valeur = valeur;
        Index = index;
    }

    /// <summary>
    /// Keys 0 to 9 set the serialized order, which client and server must share.
    /// </summary>
    [Key(0)]
    public EchangeEvent Event { get; set; }

    [Key(1)]
    public Guid EntityId { get; set; }

    [Key(2)]
    public Guid AutreId { get; set; }

    [Key(3)]
    public int DureeMs { get; set; }

    [Key(4)]
    public int Valeur { get; set; }

    [Key(5)]
    public byte Index { get; set; }

    [Key(6)]
    public float X { get; set; }

    [Key(7)]
    public float Y { get; set; }

    [Key(8)]
    public int Valeur2 { get; set; }

    [Key(9)]
    public int Valeur3 { get; set; }
}
