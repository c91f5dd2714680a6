namespace Intersect.Framework.Core.GameObjects.Items;

/// <summary>Règles de poids des objets et de capacité de charge.</summary>
public static class ReglesDeCharge
{
    public const int Base = 1000;

    public const int ParNiveau = 10;

    public const int ParNiveauDeMetier = 5;

    /// <summary>
    /// Indexed by equipment slot; slots outside this table fall back to weight 5.
    /// </summary>
    private static readonly int[] PoidsParEmplacement = [2, 8, 3, 4, 5, 0, 3, 6];

    /// <summary>Poids unitaire : champ du modèle, sinon défaut par type/emplacement.</summary>
    public static int PoidsUnitaire(ItemDescriptor objet)
    {
        // A negative weight on the descriptor means "use the default"; zero is a real weight.
        if (objet.Poids >= 0)
        {
            return objet.Poids;
        }

        return objet.ItemType switch
        {
            ItemType.Currency or ItemType.Spell or ItemType.Event or ItemType.Bag => 0,
            ItemType.Equipment => objet.EquipmentSlot >= 0 && objet.EquipmentSlot < PoidsParEmplacement.Length
                ? PoidsParEmplacement[objet.EquipmentSlot]
                : 5,
            ItemType.Consumable => 1,
            _ => string.IsNullOrWhiteSpace(objet.Folder) ? 0 : 1,
        };
    }

    /// <summary>Bonus de capacité d'un sac selon sa rareté (+50/+100/+250/+400/+600).</summary>
    public static int BonusDeCapsule(ItemDescriptor objet)
    {
        if (objet.ItemType != ItemType.Bag)
        {
            return 0;
        }

        // Rarity 0 and negatives get the rarity-1 bonus; anything above 4 gets the top one.
        return objet.Rarity switch
        {
            <= 1 => 50,
            2 => 100,
            3 => 250,
            4 => 400,
            _ => 600,
        };
    }

    /// <summary>Bonus cumulé des métiers : +5 par niveau, le niveau 1 compte 0.</summary>
    public static int BonusDesMetiers(IEnumerable<int> niveauxDeMetier) => ParNiveauDeMetier *
        niveauxDeMetier.Sum(niveau => Math.Max(0, niveau - 1));

    /// <summary>Capacité de charge : base + 10/niveau du joueur + bonus des métiers + bonus de capsule.</summary>
    public static int Capacite(int niveau, IEnumerable<int> niveauxDeMetier, int bonusDeCapsule) => Base +
        (ParNiveau * Math.Max(0, niveau)) + BonusDesMetiers(niveauxDeMetier) + Math.Max(0, bonusDeCapsule);
}
