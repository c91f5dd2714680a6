using MessagePack;
using Intersect.Network;

namespace Intersect.Network.Packets.Server;

/// <summary>Affiche du Boss Mondial.</summary>
[MessagePackObject]
public class BossMondialPacket : IntersectPacket
{
    /// <summary>
    /// The parameterless constructor lets MessagePack build the packet before filling each keyed
    /// property.
    /// </summary>
    public BossMondialPacket()
    {
    }

    /// <summary>0 = attente, 1 = actif, 2 = entre, 3 = terminé.</summary>
    [Key(0)]
    public int Etat { get; set; }

    /// <summary>Nom du boss.</summary>
    [Key(1)]
    public string Nom { get; set; } = string.Empty;

    /// <summary>Zone du boss.</summary>
    [Key(2)]
    public string Zone { get; set; } = string.Empty;

    /// <summary>Carte où se joue le combat.</summary>
    [Key(3)]
    public Guid CarteId { get; set; }

    /// <summary>Ms restantes (compte à rebours, pour Actif et Attente).</summary>
    [Key(4)]
    public long RestantMs { get; set; }

    /// <summary>Vie actuelle.</summary>
    [Key(5)]
    public long Vie { get; set; }

    /// <summary>Vie maximale.</summary>
    [Key(6)]
    public long VieMax { get; set; } = 1;

    /// <summary>Joueurs présents.</summary>
    [Key(7)]
    public int Joueurs { get; set; }

    /// <summary>Difficulté (Normal, Hard, Insane, Extreme, Ultime, X).</summary>
    [Key(8)]
    public string Difficulte { get; set; } = string.Empty;

    /// <summary>Cristaux encore présents (phase de départ). 0 hors phase de départ.</summary>
    [Key(9)]
    public int Cristaux { get; set; }

    /// <summary>Cristaux au total (phase de départ).</summary>
    [Key(10)]
    public int CristauxTotal { get; set; }

    /// <summary>Phase du combat.</summary>
    [Key(11)]
    public int Phase { get; set; }

    /// <summary>Message d'annonce (apparition).</summary>
    [Key(12)]
    public string Annonce { get; set; } = string.Empty;

    /// <summary>Sous-titre de l'annonce.</summary>
    [Key(13)]
    public string Sous { get; set; } = string.Empty;
}

/// <summary>Bilan d'un Boss Mondial à son départ : victoire, durée, joueurs, part de dégâts / soins / aggro.</summary>
[MessagePackObject]
public class BossMondialResultPacket : IntersectPacket
{
    /// <summary>
    /// Each player gets a separate copy of this result, so the player's share, rank and rewards are
    /// personal.
    /// </summary>
    public BossMondialResultPacket()
    {
    }

    /// <summary>Nom du boss.</summary>
    [Key(0)]
    public string Nom { get; set; } = string.Empty;

    /// <summary>Zone du boss.</summary>
    [Key(1)]
    public string Zone { get; set; } = string.Empty;

    /// <summary>Vrai si le boss a été vaincu, faux s'il s'est retiré.</summary>
    [Key(2)]
    public bool Victoire { get; set; }

    /// <summary>Durée du combat (ms).</summary>
    [Key(3)]
    public long DureeMs { get; set; }

    /// <summary>Joueurs participants.</summary>
    [Key(4)]
    public int Joueurs { get; set; }

    /// <summary>Difficulté du combat.</summary>
    [Key(5)]
    public string Difficulte { get; set; } = string.Empty;

    /// <summary>Dégâts infligés.</summary>
    [Key(6)]
    public long Degats { get; set; }

    /// <summary>Soins donnés.</summary>
    [Key(7)]
    public long Soins { get; set; }

    /// <summary>Aggro générée.</summary>
    [Key(8)]
    public long Aggro { get; set; }

    /// <summary>Points d'activité.</summary>
    [Key(9)]
    public long Points { get; set; }

    /// <summary>Rang du joueur, 0 s'il n'a rien fait.</summary>
    [Key(10)]
    public int Rang { get; set; }

    /// <summary>Participants du top.</summary>
    [Key(11)]
    public int Total { get; set; }

    /// <summary>Jetons du Boss Mondial gagnés.</summary>
    [Key(12)]
    public int Jetons { get; set; }

    /// <summary>Tirages cadeau accordés à ce joueur.</summary>
    [Key(13)]
    public int Tirages { get; set; }

    /// <summary>Butin tiré depuis la table de loot partagée.</summary>
    [Key(14)]
    public string[] Butin { get; set; } = System.Array.Empty<string>();
}
