/*
 * Holds the French texts of the achievements screen as public static LocalizedString fields nested
 * in the partial Strings class, reachable as Strings.Succes.Name. None is readonly, so each can be
 * reassigned at run time. Texts with slots {00}, {01} and {02} expect their arguments in slot
 * order, and the rest are fixed labels.
 */
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>L'écran des succès.</summary>
    public static class Succes
    {
        public static LocalizedString Other = new("Autres");
        public static LocalizedString RankSilver = new("Argent");
        public static LocalizedString RankGold = new("Or");
        public static LocalizedString RankPlatinum = new("Platine");
        public static LocalizedString RankLegend = new("Légende");
        public static LocalizedString RankBronze = new("Bronze");
        public static LocalizedString Thread = new("Tout ce que tu as accompli");
        public static LocalizedString GaugeCount = new("Succès");
        public static LocalizedString GaugePoints = new("Points");
        public static LocalizedString Overview = new("Vue d'ensemble");
        public static LocalizedString Categories = new("Catégories");
        public static LocalizedString RailHint = new("Chaque succès rapporte des points. Cumule-les pour monter en rang de collectionneur.");
        public static LocalizedString Empty = new("Aucun succès pour l'instant.");
        public static LocalizedString WithinReach = new("À portée de main");
        public static LocalizedString Finest = new("Tes plus beaux succès");
        public static LocalizedString NothingYet = new("Rien pour le moment.");
        /// <summary>
        /// Three slots: 4, 10 and 35 give "4/10 · 35 pts". The middle dot and "pts" are literal
        /// text.
        /// </summary>
        public static LocalizedString CategoryCount = new("{00}/{01} · {02} pts");
        public static LocalizedString FilterAll = new("Tous");
        /// <summary>
        /// FilterOngoing and StateOngoing share the text "En cours", while FilterDone is plural and
        /// StateDone singular. Four separate fields let each one be translated on its own.
        /// </summary>
        public static LocalizedString FilterOngoing = new("En cours");
        public static LocalizedString FilterDone = new("Accomplis");
        public static LocalizedString NothingHere = new("Rien dans cette catégorie.");
        public static LocalizedString TitlesWon = new("Titres gagnés");
        public static LocalizedString CollectorRank = new("Rang de collectionneur");
        public static LocalizedString TopRank = new("Rang le plus haut atteint !");
        /// <summary>
        /// Two slots: {00} is the number before points and {01} follows the word rang, so 120 as
        /// {00} gives "Encore 120 points pour le rang …".
        /// </summary>
        public static LocalizedString NextRank = new("Encore {00} points pour le rang {01}");
        public static LocalizedString Complete = new("Chaîne terminée");
        public static LocalizedString StateDone = new("Accompli");
        public static LocalizedString ToDo = new("À faire");
        public static LocalizedString RewardExperience = new("{00} EXP");
        /// <summary>
        /// RewardCurrency and RewardItem both take two slots but set them apart differently. The
        /// currency text uses a plain space, while the item text puts {01} after a multiplication
        /// sign, so 3 as {01} shows as "×3".
        /// </summary>
        public static LocalizedString RewardCurrency = new("{00} {01}");
        public static LocalizedString RewardItem = new("{00} ×{01}");
        public static LocalizedString TitleChip = new("Titre");
        public static LocalizedString OrnamentChip = new("Ornement");
        public static LocalizedString RewardOrnament = new("Ornement : {00}");
        public static LocalizedString StateOngoing = new("En cours");
        public static LocalizedString StepsPlain = new("Étapes");
        /// <summary>
        /// StepsPlain holds the same word with no slot.
        /// </summary>
        public static LocalizedString Steps = new("Étapes : {00}");
        public static LocalizedString Done = new("Fait");
        public static LocalizedString Progression = new("Progression");
        public static LocalizedString Finished = new("Terminé");
        public static LocalizedString Missing = new("Encore {00}");
        public static LocalizedString Rewards = new("Récompenses");
        public static LocalizedString Worth = new("Vaut {00} points");
        public static LocalizedString TitleCaption = new("Titre à porter");
        public static LocalizedString SortPoints = new("Points");
        public static LocalizedString SortProgress = new("Progression");
        public static LocalizedString SortName = new("Nom");
        /// <summary>
        /// Uses one form for singular and plural, like Strings.Professions.Results.
        /// </summary>
        public static LocalizedString Results = new("{00} résultat(s)");
        public static LocalizedString NoResult = new("Aucun succès trouvé.");
        public static LocalizedString SortTool = new("Tri");
        public static LocalizedString SortHint = new("Changer le tri");
        public static LocalizedString SearchTool = new("Rechercher");
        public static LocalizedString SearchPlaceholder = new("Chercher un succès…");
    }
}
