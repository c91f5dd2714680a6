namespace Intersect;

/// <summary>
/// Réglages du marché : ce qu'on paie en commission et l'annonce auprès des autres joueurs.
/// </summary>
public class MarketOptions
{
    /// <summary>Active ou non la vente entre joueurs : <c>false</c> pour fermer le marché sans le retirer du jeu.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Nom de base de l'objet utilisé comme monnaie.</summary>
    public string CurrencyItemName { get; set; } = "Zeni";

    /// <summary>Part du prix prélevée à la vente, en pourcentage.</summary>
    public int SaleTaxPercent { get; set; } = 5;

    /// <summary>Durée d'une annonce avant qu'elle se retire seule, en heures.</summary>
    public int ListingDurationHours { get; set; } = 72;

    /// <summary>Nombre d'annonces qu'un joueur peut tenir en vente en même temps.</summary>
    public int MaxListingsPerPlayer { get; set; } = 20;

    /// <summary>Nombre d'annonces affichées par page de la liste.</summary>
    public int PageSize { get; set; } = 8;

    /// <summary>Distance maximale pour ouvrir le comptoir, en tuiles.</summary>
    public int AccessTiles { get; set; } = 3;

    /// <summary>Rareté minimale qui déclenche l'annonce du panneau aux autres joueurs.</summary>
    public int AnnounceMinRarity { get; set; } = 4;

    /// <summary>Prix minimal qui déclenche l'annonce, en zénis : 25 000 par défaut.</summary>
    public long AnnounceMinPrice { get; set; } = 25000;

    /// <summary>Délai minimal entre deux annonces du même joueur, en secondes.</summary>
    public int AnnounceCooldownSeconds { get; set; } = 60;
}
