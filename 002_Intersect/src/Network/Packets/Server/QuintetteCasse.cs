using MessagePack;
using Intersect.Config;
using Intersect.Network;

namespace Intersect.Network.Packets.Server;

/// <summary>Coup de pelle sur un bloc, partagé entre les joueurs (brèche à points d'étapes).</summary>
[MessagePackObject]
public class CasseCoupPacket : IntersectPacket
{
    public CasseCoupPacket()
    {
    }

    [Key(0)]
    public Guid MapId { get; set; }

    [Key(1)]
    public int Objet { get; set; }

    [Key(2)]
    public int Partie { get; set; }

    /// <summary>
    /// Coup, X, Y and Graine are enough for every client to replay the same hit and crack path.
    /// </summary>
    [Key(3)]
    public CasseCoup Coup { get; set; }

    /// <summary>Tuile du coup.</summary>
    [Key(4)]
    public float X { get; set; }
    [Key(5)]
    public float Y { get; set; }

    /// <summary>État résultant.</summary>
    [Key(6)]
    public CasseEtat Etat { get; set; }

    /// <summary>
    /// Points out of PointsMax gives how far this part has progressed toward breaking.
    /// </summary>
    [Key(7)]
    public int Points { get; set; }
    [Key(8)]
    public int PointsMax { get; set; }

    /// <summary>Graine d'aléa pour recalculer le chemin des fissures (petite brèche).</summary>
    [Key(9)]
    public int Graine { get; set; }

    /// <summary>Délai d'apparition et vie du coup (ms), pour rejouer les coups qui se chevauchent (pluie).</summary>
    [Key(10)]
    public int DelaiMs { get; set; }

    /// <summary>Coup miroir.</summary>
    [Key(11)]
    public bool Reflet { get; set; }

    /// <summary>Décale le visuel du coup de (dx,dy) tuiles, comme le coup d'origine.</summary>
    [Key(12)]
    public float Dx { get; set; }
    /// <summary>
    /// Dx and Dy shift only the visual, while X and Y stay the hit tile.
    /// </summary>
    [Key(13)]
    public float Dy { get; set; }

    /// <summary>Couche de sol touchée (0 socle, 1 dessus, -1 dessous).</summary>
    [Key(14)]
    public sbyte Couche { get; set; }
}

/// <summary>État d'une partie de bloc (fissurée, brisée, réparée), pour un joueur qui arrive en cours de route.</summary>
[MessagePackObject]
public class CasseEtatPacket : IntersectPacket
{
    /// <summary>
    /// This packet is also nested inside CasseEtatsPacket, so changing its keys changes that
    /// packet's wire format too.
    /// </summary>
    public CasseEtatPacket()
    {
    }

    [Key(0)]
    public int Objet { get; set; }

    [Key(1)]
    public int Partie { get; set; }

    [Key(2)]
    public CasseEtat Etat { get; set; }

    [Key(3)]
    public int Points { get; set; }

    [Key(4)]
    public int PointsMax { get; set; }

    [Key(5)]
    public int FeuMs { get; set; }

    [Key(6)]
    public bool Tranche { get; set; }

    [Key(7)]
    public sbyte Couche { get; set; }
}

/// <summary>Sillon gravé dans le sol : la trace d'un objet qui a roulé ou qu'on a poussé (forme et profondeur identiques pour tout le monde).</summary>
[MessagePackObject]
public class CasseSillonPacket : IntersectPacket
{
    public CasseSillonPacket()
    {
    }

    /// <summary>
    /// Demi is declared first but keeps key 7, and on the wire its place comes from the key, not
    /// from the order of declaration.
    /// </summary>
    [Key(7)]
    public float Demi { get; set; } = 40f;

    /// <summary>Carte du trajet.</summary>
    [Key(0)]
    public Guid MapId { get; set; }

    /// <summary>Début du trajet, en tuiles.</summary>
    [Key(1)]
    public float X0 { get; set; }
    [Key(2)]
    public float Y0 { get; set; }

    /// <summary>Fin du trajet, en tuiles.</summary>
    [Key(3)]
    public float X1 { get; set; }
    [Key(4)]
    public float Y1 { get; set; }

    /// <summary>Âge en ms quand on le diffuse.</summary>
    [Key(5)]
    public int AgeMs { get; set; }

    /// <summary>Durée de vie, en ms.</summary>
    [Key(6)]
    public int VieMs { get; set; }

    /// <summary>Genre de la trace.</summary>
    [Key(8)]
    public CasseTrace Genre { get; set; }

    /// <summary>Temps avant d'être gravé dans le sol, en ms.</summary>
    [Key(9)]
    public int RevelerMs { get; set; }

    /// <summary>Forme du sillon : 0 ligne droite collée au sol, 1 courbe partant du départ, 2 descente le long d'un mur.</summary>
    [Key(10)]
    public byte Courbe { get; set; }

    /// <summary>Facteur de la courbe (l'exposant du chemin parcouru).</summary>
    [Key(11)]
    public float K { get; set; }
}

/// <summary>Tous les états et sillons d'une carte, envoyés à l'entrée sur la carte.</summary>
[MessagePackObject]
public class CasseEtatsPacket : IntersectPacket
{
    public CasseEtatsPacket()
    {
    }

    [Key(0)]
    public Guid MapId { get; set; }

    [Key(1)]
    public CasseEtatPacket[] Etats { get; set; } = System.Array.Empty<CasseEtatPacket>();

    /// <summary>
    /// Genere is carried as a plain string; its content is not read anywhere in this file.
    /// </summary>
    [Key(2)]
    public string Genere { get; set; } = string.Empty;

    /// <summary>
    /// States and furrows arrive together so a player who enters the map sees every earlier break
    /// and trace at once.
    /// </summary>
    [Key(3)]
    public CasseSillonPacket[] Sillons { get; set; } = System.Array.Empty<CasseSillonPacket>();
}
