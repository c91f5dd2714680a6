using MessagePack;
using Intersect.Network;

namespace Galvoria.Paquets;

/// <summary>Demande l'envoi des données qui dépendent de la version du jeu.</summary>
[MessagePackObject]
public class CleDesRessourcesPacket : IntersectPacket
{
    /// <summary>Un paquet sans clé, vide, pour demander et non répondre.</summary>
    public CleDesRessourcesPacket() { }

    /// <summary>
    /// A non-empty key marks a reply, while the empty constructor marks a request.
    /// </summary>
    public CleDesRessourcesPacket(byte[] cle)
    {
        Cle = cle;
    }

    /// <summary>La clé identifiant les ressources valables pour ce jeu.</summary>
    [Key(0)]
    public byte[] Cle { get; set; } = System.Array.Empty<byte>();
}

/// <summary>Demande les entités que le client a perdues, avec la raison de chaque perte.</summary>
[MessagePackObject]
public class DemandeEntitesPacket : IntersectPacket
{
    /// <summary>
    /// Loss reasons take the low bits, and PerteImmobile (bit 7) can be ORed on top.
    /// </summary>
    public const byte PerteInconnue = 0;
    public const byte PerteHorsDeVue = 1;
    public const byte PerteCarteAbsente = 2;
    public const byte PerteListe = 3;
    public const byte PerteDepart = 4;

    /// <summary>Drapeau ajouté à la raison quand l'entité était immobile.</summary>
    public const byte PerteImmobile = 128;

    /// <summary>
    /// The parameterless constructor keeps both arrays empty, which MessagePack needs.
    /// </summary>
    public DemandeEntitesPacket()
    {
    }

    /// <summary>
    /// Raisons stays empty here, so readers must accept fewer reasons than ids.
    /// </summary>
    public DemandeEntitesPacket(Guid[] ids)
    {
        Ids = ids;
    }

    public DemandeEntitesPacket(Guid[] ids, byte[] raisons)
    {
        Ids = ids;
        Raisons = raisons;
    }

    [Key(0)]
    public Guid[] Ids { get; set; } = System.Array.Empty<Guid>();

    /// <summary>Une raison par entité demandée.</summary>
    [Key(1)]
    public byte[] Raisons { get; set; } = System.Array.Empty<byte>();

    /// <summary>Nom lisible d'une raison de perte, pour le journal.</summary>
    public static string NomDeLaRaison(byte raison)
    {
        // The immobile flag is masked off first, so 129 still maps to "hors vue". PerteInconnue
        // and unknown values fall back to "jamais vue".
        var nom = (raison & ~PerteImmobile) switch
        {
            PerteHorsDeVue => "hors vue",
            PerteCarteAbsente => "carte absente",
            PerteListe => "liste",
            PerteDepart => "depart",
            _ => "jamais vue",
        };

        // For example, 130 gives "carte absente, immobile".
        return (raison & PerteImmobile) == 0 ? nom : nom + ", immobile";
    }
}

/// <summary>Demande la liste des voisins du joueur.</summary>
[MessagePackObject]
public class DemandeVoisinsPacket : IntersectPacket
{
    public DemandeVoisinsPacket()
    {
    }
}

/// <summary>Les voisins d'une carte.</summary>
[MessagePackObject]
public class VoisinsPacket : IntersectPacket
{
    public VoisinsPacket()
    {
    }

    public VoisinsPacket(Guid carte, Guid[] ids)
    {
        Carte = carte;
        Ids = ids;
    }

    [Key(0)]
    public Guid Carte { get; set; }

    [Key(1)]
    public Guid[] Ids { get; set; } = System.Array.Empty<Guid>();
}
