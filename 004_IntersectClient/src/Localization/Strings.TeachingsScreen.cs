/*
 * Holds the French texts of the teachings screen as public static, non-readonly LocalizedString
 * fields nested in the partial Strings class. Most are short chips, labels and buttons. The Why...
 * fields each state, in one sentence, why an action cannot be taken, and the Role... fields build
 * a one-line summary. Some texts take many slots, up to seven, and each argument must go in the
 * slot whose index matches; the French guillemets and the middle dot are literal text.
 */
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>L'écran des enseignements.</summary>
    public static class TeachingsScreen
    {
        public static LocalizedString Validated = new("Enseignements validés !");
        public static LocalizedString RefusedByServer = new("Le serveur a refusé ces choix : rien n'a changé.");
        public static LocalizedString ChipLevel = new("Dès le niveau {00}");
        public static LocalizedString ChipTrialPassed = new("Épreuve réussie");
        public static LocalizedString ChipTrialToTry = new("Épreuve à tenter");
        public static LocalizedString ChipClosed = new("Fermé");
        public static LocalizedString ChipSecondaryLevel = new("Second maître au niveau {00}");
        public static LocalizedString WhyMastersLevel = new("Les maîtres ne se présentent qu'au niveau {00}.");
        public static LocalizedString WhyPassTrial = new("Réussis d'abord l'épreuve de ce maître.");
        public static LocalizedString WhySecondaryLevel = new("Le maître secondaire se choisit au niveau {00}.");
        /// <summary>
        /// Two slots in sentence order: {00} follows niveau and {01} follows de.
        /// </summary>
        public static LocalizedString WhySecondaryTrial = new("Au niveau {00}, réussis l'épreuve de {01} pour en faire ton maître secondaire.");
        public static LocalizedString WhyPathClosed = new("Cette voie est fermée.");
        public static LocalizedString WhyMaxRank = new("Rang maximum atteint.");
        public static LocalizedString WhyMainOnly = new("Le maître secondaire s'arrête au deuxième palier.");
        public static LocalizedString WhySecondaryCap = new("Le maître secondaire est limité à {00} points.");
        /// <summary>
        /// Three slots: the points needed, then the text after chez, then the points held. With 10
        /// as {00} and 6 as {02}, it reads "demande 10 points chez … (tu en as 6)".
        /// </summary>
        public static LocalizedString WhyUltimateLocked = new("La technique ultime demande {00} points chez {01} (tu en as {02}).");
        /// <summary>
        /// Follows the same pattern as WhyUltimateLocked but puts the tier number first, so every
        /// other slot index moves up by one: {01} is the points needed and {03} the points held.
        /// </summary>
        public static LocalizedString WhyTierLocked = new("Le palier {00} demande {01} points chez {02} (tu en as {03}).");
        public static LocalizedString WhyNoPoints = new("Plus aucun point à placer.");
        /// <summary>
        /// Two numbers, the needed count first and the remaining one second: 8 and 5 give "Il faut
        /// 8 points, il t'en reste 5."
        /// </summary>
        public static LocalizedString WhyUltimateCost = new("Il faut {00} points, il t'en reste {01}.");
        public static LocalizedString WhyNothingToRemove = new("Aucun rang à retirer.");
        public static LocalizedString WhyValidatedRank = new("Un rang validé ne se retire plus.");
        public static LocalizedString WhyUpperTiers = new("Retirer ce rang fermerait un palier au-dessus.");
        public static LocalizedString ChosenMain = new("{00} devient ton maître principal.");
        public static LocalizedString ChosenSecondary = new("{00} devient ton maître secondaire.");
        public static LocalizedString Title = new("Enseignements");
        public static LocalizedString Subtitle = new("{00} · niveau {01}");
        public static LocalizedString GaugeToPlace = new("À placer");
        public static LocalizedString GaugePlaced = new("Placés");
        public static LocalizedString ChipMain = new("Maître principal");
        /// <summary>
        /// Unlike ChipMain, this chip has one slot, the number written before "pts max".
        /// </summary>
        public static LocalizedString ChipSecondary = new("Maître secondaire · {00} pts max");
        public static LocalizedString ChooseMain = new("Choisir comme maître principal");
        public static LocalizedString ChooseSecondary = new("Choisir comme maître secondaire");
        public static LocalizedString TrialName = new("Épreuve : {00}");
        public static LocalizedString SwearOath = new("Prête serment auprès de {00}");
        public static LocalizedString TrialAt = new("À passer auprès de {00}");
        public static LocalizedString TierPoints = new("Points");
        public static LocalizedString SheetHeading = new("Enseignement");
        /// <summary>
        /// Two slots, current and maximum rank: 2 and 5 give "Rang 2/5".
        /// </summary>
        public static LocalizedString Rank = new("Rang {00}/{01}");
        public static LocalizedString EffectLabel = new("Effet");
        public static LocalizedString CurrentLabel = new("Actuellement");
        public static LocalizedString NotLearned = new("Pas encore appris");
        public static LocalizedString NextRankLabel = new("Au rang suivant");
        public static LocalizedString FirstRankLabel = new("Au premier rang");
        public static LocalizedString MaxRankReached = new("Rang maximum atteint");
        public static LocalizedString ConditionClosed = new("Voie fermée");
        public static LocalizedString ConditionUltimate = new("Technique ultime de {00} · coûte {01} points");
        public static LocalizedString ConditionSecondary = new("Maître secondaire : {00}/{01} points");
        /// <summary>
        /// ConditionOpen and SheetOpen repeat the same word under separate fields, as ChipClosed
        /// and SheetClosed do, so each can be translated apart.
        /// </summary>
        public static LocalizedString ConditionOpen = new("Ouvert");
        public static LocalizedString SheetOpen = new("Ouvert");
        public static LocalizedString SheetClosed = new("Fermé");
        public static LocalizedString GroupEffectPending = new("Les effets de groupe s'appliquent aux alliés proches.");
        public static LocalizedString RemoveRank = new("Retirer un rang");
        public static LocalizedString Learn = new("Apprendre");
        public static LocalizedString ClickHint = new("Clique sur un enseignement pour voir sa fiche.");
        public static LocalizedString YourRole = new("Ton rôle");
        public static LocalizedString AddedPower = new("Puissance ajoutée");
        public static LocalizedString PowerCap = new("Plafond");
        public static LocalizedString SuperGalvoriaMark = new("Super Galvoria");
        public static LocalizedString Cancel = new("Annuler");
        /// <summary>
        /// Uses the single ellipsis character, as Strings.Professions.SearchPlaceholder does.
        /// </summary>
        public static LocalizedString Sending = new("Envoi…");
        public static LocalizedString Validate = new("Valider");
        public static LocalizedString ChangesCancelled = new("Changements annulés.");
        public static LocalizedString AfterValidation = new("Une fois validés, les rangs ne se retirent plus.");
        public static LocalizedString RoleNone = new("Sans maître");
        public static LocalizedString RoleNoneBeforeLevel = new("Les maîtres se présentent au niveau {00}.");
        public static LocalizedString RoleNoneAfterLevel = new("Réussis l'épreuve d'un maître et prête-lui serment.");
        /// <summary>
        /// Five slots: {00}, {01} and {02} give the name and the point ratio as in RoleMain, {03}
        /// follows the colon, and {04} follows niveau. RoleMain keeps only the first four slots and
        /// drops the closing sentence.
        /// </summary>
        public static LocalizedString RoleMainSecondaryLater = new("Élève de {00} ({01}/{02} points) : {03}. Un second maître t'attend au niveau {04}.");
        public static LocalizedString RoleMain = new("Élève de {00} ({01}/{02} points) : {03}.");
        /// <summary>
        /// Two slots joined by the words "touche de".
        /// </summary>
        public static LocalizedString RoleWithTouch = new("{00}, touche de {01}");
        /// <summary>
        /// Seven slots, {00} to {06}: two groups of name, points and maximum, then the text after
        /// the colon.
        /// </summary>
        public static LocalizedString RoleMainAndSecondary = new("Élève de {00} ({01}/{02} points) et de {03} ({04}/{05} points) : {06}.");
        public static LocalizedString SwearNext = new("Tu peux maintenant prêter serment auprès de {00}.");
        /// <summary>
        /// Two slots: {00} goes inside the guillemets and {01} follows suivre.
        /// </summary>
        public static LocalizedString WhyPassMasterTrial = new("Réussis l'épreuve « {00} » pour suivre {01}.");
        /// <summary>
        /// Three slots: two quoted names, then {02} after de.
        /// </summary>
        public static LocalizedString AttackNotPath = new("« {00} » t'apprend une attaque, mais c'est « {01} » qui ouvre la voie de {02}.");
        public static LocalizedString SwearNextSecondary = new("Tu peux prêter serment auprès de {00} comme maître secondaire.");
    }
}
