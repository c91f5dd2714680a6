using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client strikes a target, or makes a gesture of the strike (charge, release, cancel, clash
/// press).
/// </summary>
[MessagePackObject]
public class AttackPacket : IntersectPacket
{
    public AttackPacket() { }

    public AttackPacket(Guid target, bool heavy, GesteDeCoup geste, int cercle, int ecart)
    {
        Target = target;
        Heavy = heavy;
        Geste = geste;
        Cercle = cercle;
        Ecart = ecart;
    }

    [Key(0)]
    public Guid Target { get; set; }

    [Key(1)]
    public bool Heavy { get; set; }

    [Key(2)]
    public GesteDeCoup Geste { get; set; }

    /// <summary>
    /// For a clash press: the number of the circle pressed.
    /// </summary>
    [Key(3)]
    public int Cercle { get; set; }

    /// <summary>
    /// For a clash press: ms between the press and the circle's mark, negative when early.
    /// </summary>
    [Key(4)]
    public int Ecart { get; set; }

    /// <summary>
    /// The martial-arts move (CoupHeritage) the client plays for this strike; 0 for none.
    /// </summary>
    [Key(5)]
    public byte Coup { get; set; }
}
