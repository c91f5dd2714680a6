/*
 * Server snapshot of a Recherche state, under keys 0 to 6: a float Chaleur, a byte Cran, a
 * Config.RechercheEtat Etat, an int Temoins, a long Montant, a float Gain and a
 * Config.CasseCarteGenre Lieu.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class RecherchePacket : IntersectPacket
{
    //Parameterless Constructor for MessagePack
    public RecherchePacket()
    {
    }

    [Key(0)]
    public float Chaleur { get; set; }

    [Key(1)]
    public byte Cran { get; set; }

    [Key(2)]
    public Config.RechercheEtat Etat { get; set; }

    [Key(3)]
    public int Temoins { get; set; }

    [Key(4)]
    public long Montant { get; set; }

    [Key(5)]
    public float Gain { get; set; }

    [Key(6)]
    public Config.CasseCarteGenre Lieu { get; set; }

}
