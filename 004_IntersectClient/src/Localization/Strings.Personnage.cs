/*
 * Holds the French default texts of the character sheet as reassignable static fields of the
 * nested Personnage class. They cover the bag with its categories, sorts and search, plus power,
 * sets, bonuses, transformations, the item sheet with its sources and actions, the name plate, the
 * hotbar and progression. EffectDescriptions maps an item bonus to its help text, keyed by the
 * ItemEffect value cast to int, so any lookup must cast the same way. Its collection initializer
 * calls Add, so a repeated effect would throw and make the first use of Personnage fail with a
 * TypeInitializationException.
 */
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>La fiche du personnage.</summary>
    public static class Personnage
    {
        /// <summary>
        /// The Sort* labels are the bag orders, and SortNone keeps the bag's own order.
        /// </summary>
        public static LocalizedString CategoryEquipment = new("Équipement");
        public static LocalizedString SortValue = new("Valeur");
        public static LocalizedString SortRarity = new("Rareté");
        public static LocalizedString SortType = new("Type");
        public static LocalizedString SortName = new("Nom");
        public static LocalizedString SortQuantity = new("Quantité");
        public static LocalizedString SortNone = new("Ordre du sac");
        public static LocalizedString PowerHeading = new("Puissance");
        /// <summary>
        /// The Category* labels are the bag filters, and CategoryAll shows everything. CategoryBags
        /// and TypeBag both use the word "Capsule".
        /// </summary>
        public static LocalizedString CategoryConsumables = new("Consommables");
        public static LocalizedString CategoryResources = new("Ressources");
        public static LocalizedString CategoryBags = new("Capsules");
        public static LocalizedString CategoryQuest = new("Quête");
        public static LocalizedString CategoryTechniques = new("Techniques");
        public static LocalizedString CategoryAll = new("Tout");
        public static LocalizedString BagHeading = new("Sac");
        /// <summary>
        /// BagCount takes the total. BagFiltered takes the shown count and then the total, so 8 and
        /// 30 give "8 sur 30 objets".
        /// </summary>
        public static LocalizedString BagCount = new("{00} objets");
        public static LocalizedString BagFiltered = new("{00} sur {01} objets");
        public static LocalizedString Search = new("Chercher un objet…");
        public static LocalizedString Cooldown = new("Recharge");
        /// <summary>
        /// Seconds formats a duration, so 12 gives "12 s".
        /// </summary>
        public static LocalizedString Seconds = new("{00} s");
        public static LocalizedString TitlesHeading = new("Titres");
        public static LocalizedString OrnamentsHeading = new("Ornements");
        public static LocalizedString TryHint = new("Survole un titre ou un ornement pour l'essayer.");
        public static LocalizedString TypeConsumable = new("Consommable");
        public static LocalizedString TypeTechnique = new("Technique");
        public static LocalizedString TypeQuest = new("Objet de quête");
        public static LocalizedString TypeBag = new("Capsule");
        public static LocalizedString TypeResource = new("Ressource");
        public static LocalizedString SetsHeading = new("Panoplies");
        public static LocalizedString SetsDetail = new("bonus des pièces portées ensemble");
        public static LocalizedString NoSet = new("Aucune panoplie en cours.");
        /// <summary>
        /// SetCount takes the worn pieces and then the set size. SetCountChange puts the count
        /// before the change in front, so 2, 3 and 5 give "2 → 3/5 pièces". SetNextTier takes the
        /// number of pieces still missing and then the next bonus text.
        /// </summary>
        public static LocalizedString SetCount = new("{00}/{01} pièces");
        public static LocalizedString SetCountChange = new("{00} → {01}/{02} pièces");
        public static LocalizedString SetComplete = new("Panoplie complète !");
        public static LocalizedString SetNextTier = new("Encore {00} pièce(s) pour : {01}");
        public static LocalizedString SetWithItem = new("Avec cet objet");
        public static LocalizedString SetMissing = new("Il manque :");
        public static LocalizedString SetInBag = new("Dans ton sac");
        /// <summary>
        /// PreviewGaps takes the name of the compared item and ends with a colon, as in "Écarts
        /// avec X :".
        /// </summary>
        public static LocalizedString PreviewGaps = new("Écarts avec {00} :");
        public static LocalizedString NoEquipmentShare = new("rien de l'équipement");
        public static LocalizedString Health = new("Vie");
        public static LocalizedString Ki = new("Ki");
        public static LocalizedString Zeni = new("Zénis");
        public static LocalizedString Title = new("Personnage");
        /// <summary>
        /// Thread joins two values with middle dots and ends with the level, so "a", "b" and 12
        /// give "a · b · niveau 12".
        /// </summary>
        public static LocalizedString Thread = new("{00} · {01} · niveau {02}");
        public static LocalizedString TabStats = new("Caractéristiques");
        public static LocalizedString TabCustomization = new("Personnalisation");
        public static LocalizedString BonusesHeading = new("Bonus");
        public static LocalizedString BonusesDetail = new("de l'équipement porté");
        public static LocalizedString FormsHeading = new("Transformations");
        public static LocalizedString FormsDetail = new("apprises");
        /// <summary>
        /// FormRank takes the current and then the maximum mastery, as in "Maîtrise 2/5". FormsMore
        /// takes a count of further transformations.
        /// </summary>
        public static LocalizedString FormRank = new("Maîtrise {00}/{01}");
        public static LocalizedString FormsMore = new("+ {00} autres");
        public static LocalizedString SheetWorn = new("Porté");
        public static LocalizedString SheetHeading = new("Fiche de l'objet");
        public static LocalizedString SheetEmpty = new("Survole un objet pour voir sa fiche.");
        public static LocalizedString ColumnStat = new("Statistique");
        public static LocalizedString ColumnEffect = new("Effet");
        public static LocalizedString Unique = new("Unique");
        /// <summary>
        /// Roll takes a percentage, so 87 gives "jet 87 %". Ceiling takes a label and then a value.
        /// </summary>
        public static LocalizedString Roll = new("jet {00} %");
        public static LocalizedString Ceiling = new("Plafond {00} : {01}");
        /// <summary>
        /// Price takes the sell value in zénis. NoPrice is the wording for an item that does not
        /// sell.
        /// </summary>
        public static LocalizedString Price = new("Se vend {00} zénis");
        public static LocalizedString NoPrice = new("Ne se vend pas");
        /// <summary>
        /// TypeEquipment keeps the word Équipement fixed and adds a sub-type after the middle dot.
        /// </summary>
        public static LocalizedString TypeEquipment = new("Équipement · {00}");
        public static LocalizedString ComparedTo = new("Comparé à {00}");
        public static LocalizedString RestoresHealth = new("Rend des PV");
        public static LocalizedString RestoresKi = new("Rend du ki");
        public static LocalizedString GivesExperience = new("Donne de l'expérience");
        public static LocalizedString ColumnValue = new("Valeur");
        /// <summary>
        /// ColumnGap uses the same word as PreviewGaps for the difference column.
        /// </summary>
        public static LocalizedString ColumnGap = new("Écart");
        public static LocalizedString SourcesHeading = new("Où l'obtenir");
        public static LocalizedString SourceNone = new("Aucune source connue.");
        public static LocalizedString UnknownItem = new("Objet inconnu");
        /// <summary>
        /// SourceCraft takes a name and then a level, as in "Fabriqué · X niv. 10". SourceDrop and
        /// SourceHarvest each take a single name.
        /// </summary>
        public static LocalizedString SourceCraft = new("Fabriqué · {00} niv. {01}");
        public static LocalizedString SourceDrop = new("Laissé par {00}");
        public static LocalizedString SourceHarvest = new("Récolté sur {00}");
        public static LocalizedString ActionUnequip = new("Retirer");
        public static LocalizedString ActionEquip = new("Équiper");
        public static LocalizedString ActionUse = new("Utiliser");
        public static LocalizedString ActionOpen = new("Ouvrir");
        public static LocalizedString ActionDrop = new("Jeter");
        public static LocalizedString PlateHeading = new("Plaque de nom");
        public static LocalizedString PlateDetail = new("ce que voient les autres");
        public static LocalizedString PlateTitle = new("Titre");
        public static LocalizedString PlateOrnament = new("Ornement");
        /// <summary>
        /// TryUnlocked and TryLocked both take the name being tried on, and TryLocked adds that it
        /// is not unlocked yet. UnlockedCount takes the unlocked count and then the total, as in "4
        /// / 12 débloqués".
        /// </summary>
        public static LocalizedString TryUnlocked = new("Essai : {00}");
        public static LocalizedString TryLocked = new("Essai : {00} (pas encore débloqué)");
        public static LocalizedString UnlockedCount = new("{00} / {01} débloqués");
        /// <summary>
        /// NoFolder gives the heading "Divers".
        /// </summary>
        public static LocalizedString NoFolder = new("Divers");
        public static LocalizedString BadgeWorn = new("Porté");
        public static LocalizedString BadgeLevel = new("Niv. {00}");
        public static LocalizedString BadgeLocked = new("Verrouillé");
        public static LocalizedString HotbarHeading = new("Barre de raccourcis");
        /// <summary>
        /// HotbarDetail names the number-row keys 1 through 0, which is ten keys with 0 last.
        /// </summary>
        public static LocalizedString HotbarDetail = new("touches 1 à 0");
        public static LocalizedString HintDoubleClick = new("Double-clic : utiliser ou équiper");
        public static LocalizedString HintDrag = new("Glisse un objet sur une case");
        public static LocalizedString WornHeading = new("Équipement porté");
        public static LocalizedString PreviewHeading = new("Aperçu");
        /// <summary>
        /// PowerChange adds no sign of its own before the amount, so any + or - has to be part of
        /// the first value. The second value follows "avec".
        /// </summary>
        public static LocalizedString PowerChange = new("{00} de puissance avec {01}");
        public static LocalizedString PowerNote = new("La puissance résume tes statistiques et ton équipement.");
        public static LocalizedString ProgressionHeading = new("Progression");
        /// <summary>
        /// LevelDetail takes the level, so 12 gives "niveau 12".
        /// </summary>
        public static LocalizedString LevelDetail = new("niveau {00}");
        public static LocalizedString ExperienceLabel = new("Expérience");

        /// <summary>Ce que fait chaque bonus d'objet, sous son indice.</summary>
        public static Dictionary<int, LocalizedString> EffectDescriptions = new()
        {
            { (int)ItemEffect.AttackPercentage, new("Augmente ta force d'un pourcentage.") },
            { (int)ItemEffect.AbilityPowerPercentage, new("Augmente ton énergie d'un pourcentage.") },
            { (int)ItemEffect.DefensePercentage, new("Augmente ta vitalité d'un pourcentage.") },
            { (int)ItemEffect.MagicResistPercentage, new("Augmente ta maîtrise d'un pourcentage.") },
            { (int)ItemEffect.SpeedPercentage, new("Augmente ta vitesse d'un pourcentage.") },
            { (int)ItemEffect.ExperienceGained, new("Augmente l'expérience gagnée en combat et en quête.") },
            { (int)ItemEffect.ResourceYield, new("Augmente les ressources récoltées.") },
        };
    }
}
