/*
 * Holds most of the client's French interface texts in nested static classes, one per screen or
 * feature. Each text is a LocalizedString whose {00}, {01}… slots are filled, in that order, by
 * the arguments its caller formats it with. The keyed tables look texts up by an enum cast to int,
 * by a Stat, by a small number or by a string key. The two Teachings node tables share one set of
 * keys, and Weather.Names alone ignores case. Each nested class is its own type, so a duplicate
 * key makes only that class fail on first use.
 */
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Enums;
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>La fenêtre des succès.</summary>
    public static class Achievements
    {
        public static LocalizedString Title = new("Succès");
        public static LocalizedString Subtitle = new("Tes exploits à travers le monde");
        public static LocalizedString AllCategories = new("Tous");
        /// <summary>
        /// PointsSummary takes two numbers, so (120, 300) reads "120 / 300 points". Progress uses
        /// the same pair without the word.
        /// </summary>
        public static LocalizedString PointsSummary = new("{00} / {01} points");
        /// <summary>
        /// TabLabel puts its first argument before a pair in brackets. For example, ("Combat", 3,
        /// 10) gives "Combat (3/10)".
        /// </summary>
        public static LocalizedString TabLabel = new("{00} ({01}/{02})");
        public static LocalizedString Empty = new("Aucun succès dans cette catégorie.");
        public static LocalizedString PointsShort = new("pts");
        public static LocalizedString Progress = new("{00} / {01}");
        public static LocalizedString Rewards = new("Récompenses");
        public static LocalizedString Obtained = new("Obtenu");
        public static LocalizedString NoReward = new("Aucune récompense");
        public static LocalizedString RewardExperience = new("{00} EXP");
        public static LocalizedString RewardZeni = new("{00} zénis");
        /// <summary>
        /// RewardItem writes its first argument, then "×" and the second. For example, ("Haricot",
        /// 3) gives "Haricot ×3". DailyRewards.ItemQuantity and QuestLog.RewardItem hold the same
        /// pattern as separate fields.
        /// </summary>
        public static LocalizedString RewardItem = new("{00} ×{01}");
        public static LocalizedString RewardTitle = new("Titre : {00}");
    }

    /// <summary>L'atelier d'artisanat.</summary>
    public static class Atelier
    {
        /// <summary>
        /// Capsules, Materiaux and Autres are plain labels. MetierSuivant takes a position and a
        /// count, so (2, 3) gives "Métier 2/3".
        /// </summary>
        public static LocalizedString Capsules = new("Capsules");
        public static LocalizedString Materiaux = new("Matériaux");
        public static LocalizedString Autres = new("Autres");
        public static LocalizedString MetierSuivant = new("Métier {00}/{01}");
        public static LocalizedString Emplacements = new("Emplacements");
        public static LocalizedString Categories = new("Catégories");
        public static LocalizedString Recherche = new("Recherche");
        /// <summary>
        /// The singular result text takes only the search text. The plural takes the count, then
        /// the search text, so (4, "épée") gives "4 résultats pour « épée »".
        /// </summary>
        public static LocalizedString ResultatsUn = new("1 résultat pour « {00} »");
        public static LocalizedString Resultats = new("{00} résultats pour « {01} »");
        /// <summary>
        /// SousTitreUne takes one number, and SousTitre takes the recipe count, then the number
        /// that can be made.
        /// </summary>
        public static LocalizedString SousTitreUne = new("1 recette · {00} réalisable(s)");
        public static LocalizedString SousTitre = new("{00} recettes · {01} réalisable(s)");
        public static LocalizedString AucunResultat = new("Aucune recette pour « {00} ».");
        public static LocalizedString AucuneANiveau = new("Aucune recette à ton niveau.");
        /// <summary>
        /// PiedFaisable is a full phrase, while PiedFaisables has no number, which is shown next to
        /// it.
        /// </summary>
        public static LocalizedString PiedFaisable = new("1 recette réalisable");
        public static LocalizedString PiedFaisables = new("recettes réalisables");
        public static LocalizedString PiedPrix = new("prix de l'hôtel des ventes");
        public static LocalizedString Molette = new("Molette : défiler");
        public static LocalizedString RechercheIndice = new("Rechercher une recette…");
        public static LocalizedString FiltreANiveau = new("À mon niveau");
        public static LocalizedString ColonneRecette = new("Recette");
        public static LocalizedString ColonneNiveau = new("Niveau");
        public static LocalizedString ColonneEtat = new("État");
        public static LocalizedString EnCours = new("En cours");
        public static LocalizedString PrixHdv = new("Prix HDV");
        public static LocalizedString MajDix = new("Maj : ×10");
        public static LocalizedString CliquePourArreter = new("Cliquer pour arrêter");
        public static LocalizedString DansLeSac = new("Dans le sac");
        /// <summary>
        /// SertAUne is the fixed singular form, and SertA takes the recipe count.
        /// </summary>
        public static LocalizedString SertAUne = new("Sert à 1 recette");
        public static LocalizedString SertA = new("Sert à {00} recettes");
    }

    /// <summary>Les annonces en haut de l'écran.</summary>
    public static class Banners
    {
        /// <summary>
        /// ExperienceGained takes the amount: 250 gives "+250 EXP".
        /// </summary>
        public static LocalizedString ExperienceGained = new("+{00} EXP");
        public static LocalizedString PlaceNew = new("Nouveau lieu");
        public static LocalizedString PlaceTag = new("Lieu");
        public static LocalizedString PlacePvp = new("Zone JcJ");
        public static LocalizedString PlaceSafe = new("Zone sûre");
        public static LocalizedString PlacePvpWarning = new("Les joueurs peuvent t'attaquer ici");
        public static LocalizedString ServerTag = new("Serveur");
        /// <summary>
        /// CapsuleLeft takes two arguments in order, and CapsuleCount takes a position and a total,
        /// so (3, 7) gives "Capsule 3 / 7".
        /// </summary>
        public static LocalizedString CapsuleUnlocked = new("Débloqué : {00}");
        public static LocalizedString CapsuleLeft = new("Encore {00} avant {01}");
        public static LocalizedString CapsuleTag = new("Capsule trouvée");
        public static LocalizedString CapsuleCount = new("Capsule {00} / {01}");
        public static LocalizedString CapsuleGains = new("Gains");
        public static LocalizedString QuestGains = new("Récompenses de quête");
        public static LocalizedString QuestGainsOf = new("Récompenses : {00}");
        public static LocalizedString TaskDoneTag = new("Tâche accomplie");
        public static LocalizedString TaskGains = new("Gains");
        public static LocalizedString GainZeni = new("Zénis");
        /// <summary>
        /// GainMore takes a count of further gains not listed: 5 gives "+5 autres".
        /// </summary>
        public static LocalizedString GainMore = new("+{00} autres");
        public static LocalizedString GainExp = new("EXP");
    }

    /// <summary>L'accueil des joueurs de l'alpha.</summary>
    public static class BienvenueAlpha
    {
        /// <summary>
        /// The welcome panel for alpha players: four points, a title and three button labels, none
        /// with placeholders.
        /// </summary>
        public static LocalizedString Point1 = new("Le jeu est en alpha : des bugs et des déséquilibres sont attendus.");
        public static LocalizedString Point2 = new("Les personnages et leurs progrès peuvent être remis à zéro.");
        public static LocalizedString Point3 = new("Signalez ce qui ne va pas sur le Discord, chaque retour compte.");
        public static LocalizedString Point4 = new("Merci d'être là dès les premiers pas !");
        public static LocalizedString Titre = new("Bienvenue dans l'alpha");
        public static LocalizedString NePlusAfficher = new("Ne plus afficher");
        public static LocalizedString OuvrirDiscord = new("Ouvrir le Discord");
        public static LocalizedString Jouer = new("Jouer");
    }

    /// <summary>Les statistiques du personnage.</summary>
    public static class Character
    {
        /// <summary>
        /// The class also holds three stat tables keyed by (int)Stat for the same five stats:
        /// roles, descriptions and details. A lookup has to cast its Stat to int. A stat missing
        /// from a table makes the indexer throw KeyNotFoundException, while TryGetValue returns
        /// false. Each StatDetails text splits on "|" into lines and each line on "=" into label
        /// and value; for example, the Defense text gives "PV max" with "+5 par point" and "Dégâts
        /// subis" with "réduits".
        /// </summary>
        public static LocalizedString ExperienceMax = new("Niveau maximum");
        /// <summary>
        /// Fixed labels for the three point-spending steps.
        /// </summary>
        public static LocalizedString StatStepOne = new("+1");
        public static LocalizedString StatStepFive = new("+5");
        public static LocalizedString StatStepMax = new("Max");
        public static LocalizedString ExperienceBonus = new("Bonus d'expérience");
        public static LocalizedString StatsHeading = new("Statistiques");
        /// <summary>
        /// PointsToSpend takes the number of points, and NoPoints is its fixed form for none.
        /// EquipmentShare takes the part that comes from equipment.
        /// </summary>
        public static LocalizedString PointsToSpend = new("{00} points à répartir");
        public static LocalizedString NoPoints = new("Aucun point à répartir");
        public static LocalizedString EquipmentShare = new("dont {00} d'équipement");
        public static LocalizedString StepLabel = new("Pas");
        public static LocalizedString LifeAndKi = new("Vie et ki");
        public static LocalizedString NoForms = new("Aucune transformation apprise.");
        public static LocalizedString FormActive = new("Active");

        /// <summary>Le rôle de chaque statistique, en quelques mots.</summary>
        public static Dictionary<int, LocalizedString> StatRoles = new()
        {
            { (int)Stat.Attack, new("Puissance des coups") },
            { (int)Stat.AbilityPower, new("Puissance et réserve de ki") },
            { (int)Stat.Defense, new("Points de vie et résistance") },
            { (int)Stat.MagicResist, new("Coups critiques") },
            { (int)Stat.Speed, new("Vivacité au combat") },
        };

        /// <summary>Ce que fait chaque statistique.</summary>
        public static Dictionary<int, LocalizedString> StatDescriptions = new()
        {
            { (int)Stat.Attack, new("La force de tes poings et de tes pieds : elle augmente les dégâts au corps à corps.") },
            { (int)Stat.AbilityPower, new("La maîtrise de ton ki : elle augmente les dégâts de tes techniques et ta réserve de ki.") },
            { (int)Stat.Defense, new("Ta résistance : elle augmente tes points de vie et réduit les dégâts que tu subis.") },
            { (int)Stat.MagicResist, new("Ton sens du coup juste : elle augmente tes chances de critique et la force de tes critiques.") },
            { (int)Stat.Speed, new("Ta vivacité : elle accélère tes attaques et tes déplacements en combat.") },
        };

        /// <summary>Le détail de chaque statistique : des lignes « libellé=valeur » séparées par des barres.</summary>
        public static Dictionary<int, LocalizedString> StatDetails = new()
        {
            { (int)Stat.Attack, new("Dégâts au corps à corps=augmentent") },
            { (int)Stat.AbilityPower, new("Dégâts des techniques=augmentent|Ki max=+2 par point") },
            { (int)Stat.Defense, new("PV max=+5 par point|Dégâts subis=réduits") },
            { (int)Stat.MagicResist, new("Chance de critique=augmente|Dégâts critiques=augmentent") },
            { (int)Stat.Speed, new("Vitesse d'attaque=augmente") },
        };
    }

    /// <summary>Les légendes des scènes cinématiques.</summary>
    public static class Cinematique
    {
        /// <summary>
        /// Five numbered legend lines, then single captions. None has a placeholder, so they are
        /// shown as they stand.
        /// </summary>
        public static LocalizedString NamekLegende1 = new("Namek vit ses dernières minutes.");
        public static LocalizedString NamekLegende2 = new("Deux guerriers s'affrontent sur une planète en flammes.");
        public static LocalizedString NamekLegende3 = new("Le sol se fend sous la force de leurs coups.");
        public static LocalizedString NamekLegende4 = new("La lave monte de toutes parts.");
        public static LocalizedString NamekLegende5 = new("Un dernier assaut va tout décider.");
        public static LocalizedString NamekVaincu = new("Le tyran est vaincu !");
        public static LocalizedString NamekFuite = new("Il s'élance vers la capsule.");
        public static LocalizedString NamekCapsule = new("Il monte à bord de la capsule.");
        public static LocalizedString NamekDecollage = new("Décollage !");
        public static LocalizedString NamekExplosion = new("Namek disparaît dans un éclair.");
    }

    /// <summary>Les mots des duels de ki.</summary>
    public static class Clash
    {
        /// <summary>
        /// The ki-duel words are fixed exclamations with no placeholders.
        /// </summary>
        public static LocalizedString Debut = new("Choc !");
        public static LocalizedString Touche = new("Touché !");
        public static LocalizedString Encaisse = new("Encaissé");
        public static LocalizedString Parade = new("Paré !");
        public static LocalizedString DansLeVide = new("Dans le vide");
        public static LocalizedString Rate = new("Raté");
        public static LocalizedString Egalite = new("Égalité !");
        public static LocalizedString Contact = new("Contact !");
        public static LocalizedString Devie = new("Dévié !");
        public static LocalizedString Parfait = new("Parfait !");
        public static LocalizedString Bien = new("Bien");
        public static LocalizedString AuBonMoment = new("Frappez au bon moment !");
    }

    /// <summary>Le combat.</summary>
    public static class Combat
    {
        /// <summary>Les noms courts des statistiques, en combat.</summary>
        public static Dictionary<Stat, LocalizedString> Stats = new()
        {
            { Stat.Attack, new("Force") },
            { Stat.AbilityPower, new("Énergie") },
            { Stat.Defense, new("Vitalité") },
            { Stat.MagicResist, new("Maîtrise") },
            { Stat.Speed, new("Vitesse") },
        };
    }

    /// <summary>Les combos.</summary>
    public static class Combo
    {
        /// <summary>
        /// Finisher takes the multiplier: 5 gives "Coup final ×5 !".
        /// </summary>
        public static LocalizedString Finisher = new("Coup final ×{00} !");
    }

    /// <summary>Les objets fabriqués et leur jet.</summary>
    public static class CraftedLoot
    {
        /// <summary>
        /// PreciseRoll and Roll take a percentage number and add the "%" themselves. Precise is the
        /// bare label.
        /// </summary>
        public static LocalizedString PreciseRoll = new("Précis · {00} %");
        public static LocalizedString Roll = new("Qualité {00} %");
        public static LocalizedString Precise = new("Précis");
    }

    /// <summary>Les récompenses quotidiennes.</summary>
    public static class DailyRewards
    {
        /// <summary>
        /// The daily rewards texts. Today, Tomorrow and Day take a day number, and CycleProgress
        /// takes the day, then the cycle length.
        /// </summary>
        public static LocalizedString Title = new("Récompenses quotidiennes");
        public static LocalizedString Subtitle = new("Revenez chaque jour pour de meilleurs cadeaux");
        public static LocalizedString Claim = new("Récupérer");
        public static LocalizedString Streak = new("Série");
        public static LocalizedString Empty = new("Aucune récompense pour le moment.");
        public static LocalizedString Total = new("{00} jours de connexion");
        public static LocalizedString Ready = new("Ta récompense du jour t'attend !");
        public static LocalizedString ComeBack = new("Revenez demain pour la suivante.");
        public static LocalizedString Today = new("Jour {00} · aujourd'hui");
        public static LocalizedString Tomorrow = new("Jour {00} · demain");
        public static LocalizedString MilestoneToday = new("Palier atteint : {00}");
        public static LocalizedString NextMilestoneTomorrow = new("Demain : {00}");
        /// <summary>
        /// NextMilestone takes a number of days, then a reward text. For example, (3, "Capsule")
        /// gives "Dans 3 jours : Capsule".
        /// </summary>
        public static LocalizedString NextMilestone = new("Dans {00} jours : {01}");
        public static LocalizedString CycleProgress = new("Jour {00} sur {01}");
        public static LocalizedString Day = new("Jour {00}");
        public static LocalizedString ItemQuantity = new("{00} ×{01}");
        public static LocalizedString ZeniExtra = new("+{00} zénis");
        public static LocalizedString ExperienceUnit = new("EXP");
        /// <summary>
        /// BonusValue and BonusUnit are two halves of one bonus. For example, 10 gives "+10 %" and
        /// 30 gives "EXP pendant 30 min".
        /// </summary>
        public static LocalizedString BonusValue = new("+{00} %");
        public static LocalizedString BonusUnit = new("EXP pendant {00} min");
        public static LocalizedString ZeniUnit = new("zénis");
        public static LocalizedString Claimed = new("Récompense récupérée !");
        public static LocalizedString ComeBackShort = new("Revenez demain");
        public static LocalizedString NoPenalty = new("Un jour manqué ne remet pas la série à zéro.");
    }

    /// <summary>L'éditeur de disposition de l'écran.</summary>
    public static class Disposition
    {
        /// <summary>
        /// Names of the screen elements, then visibility hints, then position words and the layout
        /// editor's buttons.
        /// </summary>
        public static LocalizedString VieEtKi = new("Vie et ki");
        public static LocalizedString Cible = new("Cible");
        public static LocalizedString Raccourcis = new("Raccourcis");
        public static LocalizedString Menus = new("Menus");
        public static LocalizedString Tchat = new("Tchat");
        public static LocalizedString MiniCarte = new("Mini-carte");
        public static LocalizedString Suivi = new("Suivi des quêtes");
        public static LocalizedString Police = new("Traque");
        public static LocalizedString Effets = new("Effets");
        public static LocalizedString Groupe = new("Groupe");
        public static LocalizedString QuandCible = new("Visible quand tu cibles quelqu'un");
        public static LocalizedString QuandSuivi = new("Visible quand tu suis une quête");
        public static LocalizedString QuandPolice = new("Visible quand la police te traque");
        public static LocalizedString QuandEffets = new("Visible quand un effet te touche");
        public static LocalizedString QuandGroupe = new("Visible quand tu es en groupe");
        /// <summary>
        /// The position words are lowercase, so they fit into Fiche.
        /// </summary>
        public static LocalizedString Haut = new("en haut");
        public static LocalizedString Bas = new("en bas");
        public static LocalizedString Milieu = new("au milieu");
        public static LocalizedString Gauche = new("à gauche");
        public static LocalizedString Droite = new("à droite");
        public static LocalizedString Centre = new("au centre");
        /// <summary>
        /// Fiche joins three arguments with " · " and a percent sign after the second. For example,
        /// ("Tchat", 80, "en bas") gives "Tchat · 80 % · en bas".
        /// </summary>
        public static LocalizedString Fiche = new("{00} · {01} % · {02}");
        public static LocalizedString SaPlace = new("Remettre en place");
        public static LocalizedString Masquer = new("Masquer");
        public static LocalizedString Titre = new("Disposition de l'écran");
        public static LocalizedString Aide = new("Glisse chaque élément où tu veux. Clic droit pour ses options.");
        public static LocalizedString PiecesAffichees = new("Éléments affichés");
        public static LocalizedString ToutRemettre = new("Tout remettre");
        public static LocalizedString Terminer = new("Terminer");
    }

    /// <summary>Les menus déroulants du bandeau.</summary>
    public static class DropdownMenus
    {
        public static LocalizedString Available = new("Disponible");
        /// <summary>
        /// Count takes two numbers, so (2, 5) reads "2/5". LevelShort and Online each take one.
        /// </summary>
        public static LocalizedString Count = new("{00}/{01}");
        public static LocalizedString LevelShort = new("Niv. {00}");
        public static LocalizedString Online = new("{00} en ligne");
    }

    /// <summary>Les mots des échanges de coups.</summary>
    public static class Echanges
    {
        /// <summary>
        /// The exchange words are fixed exclamations with no placeholders.
        /// </summary>
        public static LocalizedString Choc = new("Choc !");
        public static LocalizedString Moitie = new("Moitié !");
        public static LocalizedString Immunise = new("Immunisé");
        public static LocalizedString Surpris = new("Surpris !");
        public static LocalizedString Recuperation = new("Récupération");
        public static LocalizedString Renvoye = new("Renvoyé !");
        public static LocalizedString Quille = new("Quille !");
        public static LocalizedString Kiai = new("Kiaï !");
        public static LocalizedString Explosion = new("Explosion !");
        public static LocalizedString Renverse = new("Renversé !");
        public static LocalizedString Riposte = new("Riposte !");
        public static LocalizedString Resiste = new("Résiste");
        public static LocalizedString ACoupSur = new("À coup sûr !");
    }

    /// <summary>Les jauges des cadres de groupe.</summary>
    public static class EntityBox
    {
        /// <summary>
        /// Vital 0 is labelled PV and vital 1 Ki, matching Health and Ki in ItemDescription.Vitals.
        /// Each value text takes a current and a maximum.
        /// </summary>
        public static LocalizedString ShortVital0 = new("PV");
        public static LocalizedString Vital0Value = new("{00} / {01}");
        public static LocalizedString ShortVital1 = new("Ki");
        public static LocalizedString Vital1Value = new("{00} / {01}");
    }

    /// <summary>Les passants des villes.</summary>
    public static class Figurants
    {
        /// <summary>Ce que disent les passants, tiré au hasard.</summary>
        public static Dictionary<int, LocalizedString> Phrases = new()
        {
            { 1, new("Quelle belle journée !") },
            { 2, new("Tu as vu la lueur dans le ciel hier soir ?") },
            { 3, new("Le marché est bien calme aujourd'hui.") },
            { 4, new("On dit qu'un guerrier s'entraîne dans les montagnes.") },
            { 5, new("Il paraît que le prochain Budokai approche.") },
            { 6, new("J'ai perdu mes capsules, encore une fois…") },
            { 7, new("Attention aux bandits sur la route du nord.") },
            { 8, new("Mon grand-père a vu un dragon, il le jure.") },
            { 9, new("Les haricots magiques, ça existe vraiment ?") },
            { 10, new("Bonjour, voyageur !") },
            { 11, new("Encore une secousse cette nuit…") },
            { 12, new("Je prendrais bien un bol de ramen.") },
        };
    }

    /// <summary>Les menus du jeu.</summary>
    public static class GameMenu
    {
        /// <summary>
        /// Fixed menu labels. CharacterSelect holds the same text as
        /// ConfirmCard.CharacterSelectTitle but is a separate field.
        /// </summary>
        public static LocalizedString Progression = new("Progression");
        public static LocalizedString Items = new("Inventaire");
        public static LocalizedString Spells = new("Techniques");
        public static LocalizedString Character = new("Personnage");
        public static LocalizedString Social = new("Social");
        public static LocalizedString Friends = new("Amis");
        public static LocalizedString Party = new("Groupe");
        public static LocalizedString Menu = new("Menu");
        public static LocalizedString Options = new("Options");
        public static LocalizedString Disposition = new("Disposition");
        public static LocalizedString CharacterSelect = new("Changer de personnage");
        public static LocalizedString Logout = new("Déconnexion");
        public static LocalizedString Quit = new("Quitter");
    }

    /// <summary>La garde.</summary>
    public static class Guard
    {
        /// <summary>
        /// Fixed guard callouts with no placeholders.
        /// </summary>
        public static LocalizedString Perfect = new("Garde parfaite !");
        public static LocalizedString Break = new("Garde brisée !");
    }

    /// <summary>La prison et les Enfers.</summary>
    public static class Hell
    {
        /// <summary>
        /// The texts come as prison and underworld pairs, so the window picks one side of each
        /// pair.
        /// </summary>
        public static LocalizedString PrisonWindowTitle = new("Caution");
        public static LocalizedString WindowTitle = new("Rachat des Enfers");
        public static LocalizedString PrisonCounterName = new("Greffe de la prison");
        public static LocalizedString CounterName = new("Guichet d'Enma");
        public static LocalizedString CounterHint = new("Paie la caution pour sortir tout de suite, ou attends la fin de ta peine.");
        public static LocalizedString SentenceLeft = new("Peine restante");
        public static LocalizedString BailCaption = new("Caution");
        public static LocalizedString Wait = new("Attendre");
        public static LocalizedString Pay = new("Payer");
        public static LocalizedString BalanceAfter = new("Il te restera");
        public static LocalizedString Missing = new("Il te manque");
        /// <summary>
        /// The sentence texts take the remaining time as given, and the bail texts take an amount
        /// in zenis. For example, 200 gives "Caution : 200 zénis".
        /// </summary>
        public static LocalizedString PrisonSentence = new("Prison : encore {00}");
        public static LocalizedString Sentence = new("Enfers : encore {00}");
        public static LocalizedString PrisonBail = new("Caution : {00} zénis");
        public static LocalizedString Bail = new("Rachat : {00} zénis");
    }

    /// <summary>Les boîtes de saisie.</summary>
    public static class InputBox
    {
        /// <summary>
        /// The InputBox buttons copy these texts into their Text when the box is built, so changing
        /// them later does not relabel a box that is already open.
        /// </summary>
        public static LocalizedString Okay = new("OK");
        public static LocalizedString Cancel = new("Annuler");
    }

    /// <summary>La description des objets.</summary>
    public static class ItemDescription
    {
        /// <summary>
        /// SetBonusActive takes a piece count, then the bonus text, and RolledRange takes a low and
        /// a high value. The class's Stats table has the same names as Combat.Stats but is keyed by
        /// int rather than by Stat. Bag and BagRule share the text "Capsule". Rarity uses the
        /// default case-sensitive comparer, so "rare" is not found where "Rare" is.
        /// </summary>
        public static LocalizedString SetBonusActive = new("Bonus {00} pièces : {01}");
        public static LocalizedString RolledRange = new("{00} à {01}");
        /// <summary>
        /// The separator includes its surrounding spaces, so parts are joined with it as they are.
        /// </summary>
        public static LocalizedString ClassificationSeparator = new(" · ");

        /// <summary>Les statistiques, sous leur indice.</summary>
        public static Dictionary<int, LocalizedString> Stats = new()
        {
            { (int)Stat.Attack, new("Force") },
            { (int)Stat.AbilityPower, new("Énergie") },
            { (int)Stat.Defense, new("Vitalité") },
            { (int)Stat.MagicResist, new("Maîtrise") },
            { (int)Stat.Speed, new("Vitesse") },
        };

        /// <summary>Les jauges de vie et de ki.</summary>
        public static Dictionary<int, LocalizedString> Vitals = new()
        {
            { (int)Vital.Health, new("PV") },
            { (int)Vital.Ki, new("Ki") },
        };

        /// <summary>Les sortes d'objets ; une sorte sans texte n'est pas affichée.</summary>
        public static Dictionary<int, LocalizedString> ItemTypes = new()
        {
            { (int)ItemType.None, new("") },
            { (int)ItemType.Equipment, new("Équipement") },
            { (int)ItemType.Consumable, new("Consommable") },
            { (int)ItemType.Currency, new("Monnaie") },
            { (int)ItemType.Spell, new("Technique") },
            { (int)ItemType.Event, new("Objet spécial") },
            { (int)ItemType.Bag, new("Capsule") },
            { (int)ItemType.Quest, new("Objet de quête") },
            { (int)ItemType.Enchant, new("Amélioration") },
            { (int)ItemType.BagRule, new("Capsule") },
        };

        /// <summary>Les bonus d'objet, sous leur indice.</summary>
        public static Dictionary<int, LocalizedString> BonusEffects = new()
        {
            { (int)ItemEffect.AttackPercentage, new("Force") },
            { (int)ItemEffect.AbilityPowerPercentage, new("Énergie") },
            { (int)ItemEffect.DefensePercentage, new("Vitalité") },
            { (int)ItemEffect.MagicResistPercentage, new("Maîtrise") },
            { (int)ItemEffect.SpeedPercentage, new("Vitesse") },
            { (int)ItemEffect.ExperienceGained, new("Expérience") },
            { (int)ItemEffect.ResourceYield, new("Récolte") },
        };

        /// <summary>Les raretés, sous le nom que leur donnent les options des objets.</summary>
        public static Dictionary<string, LocalizedString> Rarity = new()
        {
            { "None", new("Ordinaire") },
            { "Common", new("Commun") },
            { "Uncommon", new("Peu commun") },
            { "Rare", new("Rare") },
            { "Epic", new("Épique") },
            { "Legendary", new("Légendaire") },
        };
    }

    /// <summary>Les paliers de karma.</summary>
    public static class Karma
    {
        /// <summary>
        /// Fixed karma tier names.
        /// </summary>
        public static LocalizedString Hero = new("Héros");
        public static LocalizedString Suspect = new("Suspect");
        public static LocalizedString Criminal = new("Criminel");
        public static LocalizedString Neutral = new("Neutre");
    }

    /// <summary>La carte des environs.</summary>
    public static class LocalMap
    {
        public static LocalizedString ZoneSafe = new("Zone sûre");
        public static LocalizedString ZonePvp = new("Zone JcJ");
        /// <summary>
        /// Release and ToClose are separate fragments, with nothing between them in either text.
        /// </summary>
        public static LocalizedString Release = new("Relâchez");
        public static LocalizedString ToClose = new("pour fermer");
        public static LocalizedString LegendExit = new("Sortie");
        public static LocalizedString LegendTeammate = new("Équipier");
        public static LocalizedString LegendNpc = new("PNJ");
        public static LocalizedString LegendYou = new("Toi");
    }

    /// <summary>Le jeu.</summary>
    public static class Main
    {
        /// <summary>
        /// An independent copy of ConfirmCard.GameName.
        /// </summary>
        public static LocalizedString GameName = new("Monde Exemple");
    }

    /// <summary>Les objets au sol.</summary>
    public static class MapItemWindow
    {
        public static LocalizedString Title = new("Objets au sol");
        /// <summary>
        /// Fixed labels for the ground-item window.
        /// </summary>
        public static LocalizedString PickUpHint = new("Ramasser");
        public static LocalizedString LootButton = new("Tout ramasser");
    }

    /// <summary>La roue des menus.</summary>
    public static class MenuWheel
    {
        public static LocalizedString Quests = new("Quêtes");
        public static LocalizedString Map = new("Carte du monde");
        public static LocalizedString Rewards = new("Récompenses");
        public static LocalizedString Teachings = new("Enseignements");
        public static LocalizedString Title = new("Menu");
        /// <summary>
        /// The three help lines are fixed texts.
        /// </summary>
        public static LocalizedString HelpGroup = new("Clic droit : retour");
        public static LocalizedString HelpOpenGroup = new("Relâche pour ouvrir");
        public static LocalizedString HelpRoot = new("Vise une entrée et relâche");
    }

    /// <summary>Les options.</summary>
    public static class OptionsWindow
    {
        /// <summary>
        /// PerformanceTip takes the frame rate: 24 gives "… environ 24 images par seconde …".
        /// </summary>
        public static LocalizedString PerformanceTip = new("Le jeu tourne à environ {00} images par seconde. Active le mode performances dans les options pour plus de fluidité.");
    }

    /// <summary>Les ornements.</summary>
    public static class Ornaments
    {
        /// <summary>
        /// The empty-choice label.
        /// </summary>
        public static LocalizedString None = new("Aucun ornement");
    }

    /// <summary>Les groupes.</summary>
    public static class Parties
    {
        /// <summary>
        /// Tiles and FarSteps both take a step count and differ only by the leading "à".
        /// </summary>
        public static LocalizedString Tiles = new("{00} pas");
        public static LocalizedString KnockedOut = new("K.O.");
        public static LocalizedString Leader = new("Chef");
        public static LocalizedString FarSteps = new("à {00} pas");
        public static LocalizedString Title = new("Groupe");
        /// <summary>
        /// Count takes members, then capacity, and WithoutBonus takes a percentage.
        /// </summary>
        public static LocalizedString Count = new("{00}/{01}");
        public static LocalizedString Members = new("Membres");
        public static LocalizedString YourParty = new("Ton groupe");
        public static LocalizedString AloneHint = new("Tu n'es dans aucun groupe. Invite un joueur par son nom pour partager l'expérience et les quêtes.");
        public static LocalizedString YourShare = new("Ta part d'EXP");
        public static LocalizedString WithoutBonus = new("{00} % sans le bonus de groupe");
        public static LocalizedString ShareRange = new("Portée du partage");
        public static LocalizedString RangeHint = new("Seuls les membres proches partagent l'expérience.");
        public static LocalizedString Leave = new("Quitter le groupe");
        /// <summary>
        /// Leave and LeaveTip hold the same text but are separate fields.
        /// </summary>
        public static LocalizedString LeaveTip = new("Quitter le groupe");
        public static LocalizedString InviteHint = new("Nom du joueur à inviter");
        public static LocalizedString InviteButton = new("Inviter");
        public static LocalizedString Alone = new("Tu es seul pour l'instant.");
        public static LocalizedString FreeSlotHint = new("Invite un joueur");
        public static LocalizedString FreeSlot = new("Place libre");
        /// <summary>
        /// LevelShort takes a level, and Kick takes the member's name.
        /// </summary>
        public static LocalizedString LevelShort = new("Niv. {00}");
        public static LocalizedString You = new("Toi");
        public static LocalizedString OutOfRange = new("Trop loin");
        public static LocalizedString Vital0 = new("PV");
        public static LocalizedString Vital1 = new("Ki");
        public static LocalizedString Kick = new("Exclure {00}");
        public static LocalizedString Member = new("Membre");
        public static LocalizedString KickButton = new("Exclure");
    }

    /// <summary>La présence affichée sur Discord.</summary>
    public static class PresenceDiscord
    {
        /// <summary>
        /// The Discord presence texts. Niveau and NiveauEnCombat take a level, and the names after
        /// them are fixed labels.
        /// </summary>
        public static LocalizedString BoutonDiscord = new("Rejoindre le Discord");
        public static LocalizedString BoutonSite = new("Site du jeu");
        public static LocalizedString Menu = new("Dans les menus");
        public static LocalizedString NiveauEnCombat = new("Niveau {00} · en combat");
        public static LocalizedString Niveau = new("Niveau {00}");
        public static LocalizedString SuperGalvoria = new("Super Galvoria");
        public static LocalizedString SuperGalvoria2 = new("Super Galvoria 2");
        public static LocalizedString SuperGalvoriaGod = new("Super Galvoria divin");
        public static LocalizedString UltraInstinct = new("Ultra Instinct");
        public static LocalizedString Galvoria = new("Galvoria");
    }

    /// <summary>La fenêtre de quantité.</summary>
    public static class Quantity
    {
        /// <summary>
        /// LimitedBy takes the name of what runs out, and MaxLegend takes the largest amount
        /// allowed.
        /// </summary>
        public static LocalizedString LimitedBy = new("Limité par tes {00}");
        public static LocalizedString LimitedByBag = new("Limité par la place dans ton sac");
        public static LocalizedString BuybackPrice = new("Prix de reprise");
        public static LocalizedString UnitPrice = new("Prix unitaire");
        public static LocalizedString Max = new("Max");
        public static LocalizedString MaxLegend = new("Au plus {00}");
        public static LocalizedString Earnings = new("Gain");
        public static LocalizedString Total = new("Total");
        public static LocalizedString BalanceAfterSale = new("Solde après la vente");
        public static LocalizedString BalanceAfterPurchase = new("Solde après l'achat");
    }

    /// <summary>Le journal de quêtes.</summary>
    public static class QuestLog
    {
        /// <summary>
        /// The reward texts take an amount, or a name and a quantity for items.
        /// </summary>
        public static LocalizedString RewardZeni = new("{00} zénis");
        public static LocalizedString RewardExperience = new("{00} EXP");
        public static LocalizedString RewardItem = new("{00} ×{01}");
        /// <summary>
        /// TrackFull takes the number of quests already followed.
        /// </summary>
        public static LocalizedString TrackFull = new("Tu suis déjà {00} quêtes.");
        public static LocalizedString Title = new("Journal de quêtes");
        public static LocalizedString Empty = new("Aucune quête pour l'instant.");
        public static LocalizedString TrackTooltipUnpin = new("Ne plus suivre");
        public static LocalizedString TrackTooltipPin = new("Suivre à l'écran");
        public static LocalizedString PickOne = new("Choisis une quête pour voir son détail.");
        public static LocalizedString ChipNotStarted = new("À commencer");
        public static LocalizedString ChipCompleted = new("Terminée");
        public static LocalizedString Objective = new("Objectif");
        /// <summary>
        /// StepReward takes the reward text, and Progress takes the chapters done, then the total.
        /// </summary>
        public static LocalizedString StepReward = new("À cette étape : {00}");
        public static LocalizedString Rewards = new("Récompenses");
        public static LocalizedString TrackUnpin = new("Ne plus suivre");
        public static LocalizedString Progress = new("{00}/{01} chapitres");
    }

    /// <summary>Le suivi des quêtes à l'écran.</summary>
    public static class QuestTracker
    {
        public static LocalizedString Following = new("Suivie");
        public static LocalizedString FollowingBack = new("Reprendre");
        public static LocalizedString Follow = new("Suivre");
        /// <summary>
        /// GatherItems and KillNpcs take the objective text.
        /// </summary>
        public static LocalizedString GatherItems = new("Réunir : {00}");
        public static LocalizedString KillNpcs = new("Vaincre : {00}");
        public static LocalizedString EventTask = new("Accomplir la tâche");
        public static LocalizedString Title = new("Quêtes");
        /// <summary>
        /// Count and Step each take a position and a total. For example, Step with (2, 4) gives
        /// "Étape 2/4".
        /// </summary>
        public static LocalizedString Count = new("{00}/{01}");
        public static LocalizedString Step = new("Étape {00}/{01}");
        public static LocalizedString Completed = new("Terminée !");
        /// <summary>
        /// Rest and Gain add "/ " or "+" in front of their single number.
        /// </summary>
        public static LocalizedString Rest = new("/ {00}");
        public static LocalizedString Gain = new("+{00}");
    }

    /// <summary>La traque de la police.</summary>
    public static class Recherche
    {
        /// <summary>
        /// The class also holds Cris, keyed 1 to 6, as Figurants.Phrases is keyed 1 to 12. A pick
        /// from either table must stay in that range, because key 0 is absent.
        /// </summary>
        public static LocalizedString Chien = new("Ouaf ! Ouaf !");
        public static LocalizedString SuiviSabotage = new("Saboter : {00}");
        public static LocalizedString SuiviSabotageOu = new("Lieu : {00}");
        public static LocalizedString Titre = new("Traque");
        public static LocalizedString Karma = new("Karma {00} · {01}");
        /// <summary>
        /// VuUn is the fixed singular form, and Vu takes the number of witnesses.
        /// </summary>
        public static LocalizedString VuUn = new("Quelqu'un t'a vu.");
        public static LocalizedString Vu = new("{00} personnes t'ont vu.");
        public static LocalizedString TemoinParti = new("Un témoin est parti prévenir la police.");
        public static LocalizedString PersonneVu = new("Personne ne t'a vu.");
        public static LocalizedString Police = new("La police surveille le secteur.");
        public static LocalizedString Enquete = new("Une enquête est ouverte.");
        public static LocalizedString Poursuite = new("La police te poursuit !");
        /// <summary>
        /// Amende takes the fine in zenis, and AmendeVide is the fixed form without an amount.
        /// </summary>
        public static LocalizedString Amende = new("Arrêté : amende de {00} zénis.");
        public static LocalizedString AmendeVide = new("Arrêté.");
        public static LocalizedString Prison = new("Direction la prison.");
        public static LocalizedString Semee = new("Tu as semé la police.");
        public static LocalizedString SabotageQui = new("Cible : {00}");
        public static LocalizedString SabotageLigne1 = new("Rends-toi sur place sans te faire repérer.");
        public static LocalizedString SabotageLigne2 = new("Frappez l'installation jusqu'à la mettre hors d'usage.");
        /// <summary>
        /// SabotageLigne3 takes a share of the bounty and adds the "%" itself.
        /// </summary>
        public static LocalizedString SabotageLigne3 = new("La police offre {00} % de la prime à qui t'arrête.");
        /// <summary>
        /// AlerteSaboteur takes the place name.
        /// </summary>
        public static LocalizedString AlerteSaboteur = new("Alerte : un saboteur est signalé à {00} !");

        /// <summary>Ce que crient les passants qui fuient.</summary>
        public static Dictionary<int, LocalizedString> Cris = new()
        {
            { 1, new("Au secours !") },
            { 2, new("Sauve qui peut !") },
            { 3, new("Appelez la police !") },
            { 4, new("Fuyez !") },
            { 5, new("À l'aide !") },
            { 6, new("Il est fou !") },
        };
    }

    /// <summary>Les formats de saisie.</summary>
    public static class Regex
    {
        /// <summary>
        /// This is a regular expression anchored at both ends, so the whole name must be 2 to 20
        /// ASCII letters or digits. For example, "ab1" matches, while "a" and "é2" do not. As a
        /// LocalizedString it can be replaced like any other text.
        /// </summary>
        public static LocalizedString Username = new("^[a-zA-Z0-9]{2,20}$");
    }

    /// <summary>Les touches des cartes de demande.</summary>
    public static class RequestCard
    {
        /// <summary>
        /// The names of the keys that decline and accept a request card, followed by the knock
        /// card's texts.
        /// </summary>
        public static LocalizedString KeyDecline = new("Échap");
        public static LocalizedString KeyAccept = new("Entrée");
        public static LocalizedString KnockTitle = new("On frappe");
        public static LocalizedString KnockPrompt = new("frappe à ta porte.");
        public static LocalizedString KnockOpen = new("Ouvrir");
        public static LocalizedString KnockRefuse = new("Laisser fermé");
    }

    /// <summary>Le détecteur de puissance.</summary>
    public static class Scouter
    {
        /// <summary>
        /// Fixed labels for the power scanner.
        /// </summary>
        public static LocalizedString Scanning = new("Analyse…");
        public static LocalizedString Danger = new("Danger !");
        public static LocalizedString Label = new("Puissance");
    }

    /// <summary>La description des techniques.</summary>
    public static class SpellDescription
    {
        /// <summary>
        /// The two spell target labels.
        /// </summary>
        public static LocalizedString Friendly = new("Soutien");
        public static LocalizedString Unfriendly = new("Offensive");
    }

    /// <summary>Le fil de l'histoire.</summary>
    public static class Story
    {
        /// <summary>
        /// ChapterDoneShort takes a chapter name, and ChapterDone adds a second argument after " ·
        /// ".
        /// </summary>
        public static LocalizedString ChapterDoneShort = new("{00} terminé");
        public static LocalizedString ChapterDone = new("{00} terminé · {01}");
        public static LocalizedString ToBeContinued = new("À suivre…");
        public static LocalizedString QuestDoneTag = new("Quête terminée");
        public static LocalizedString Next = new("Suite");
        public static LocalizedString ComingSoon = new("bientôt");
        /// <summary>
        /// Waiting takes a name, and WaitingAt takes a name and a place. For example, ("Maître",
        /// "Tour") gives "Maître t'attend à Tour".
        /// </summary>
        public static LocalizedString Waiting = new("{00} t'attend");
        public static LocalizedString WaitingAt = new("{00} t'attend à {01}");
        public static LocalizedString Tag = new("Histoire");
        public static LocalizedString Find = new("Trouve la suite de l'histoire");
        /// <summary>
        /// LevelRequired takes a level, then a second text. Talk takes a name, and PlaceDistance
        /// takes a place and a step count.
        /// </summary>
        public static LocalizedString LevelRequired = new("Niveau {00} requis · {01}");
        public static LocalizedString Talk = new("Parle à {00}");
        public static LocalizedString PlaceDistance = new("{00} · {01} pas");
    }

    /// <summary>Les maîtres et leurs enseignements.</summary>
    public static class Teachings
    {
        /// <summary>Le nom de chaque maître, sous sa clé.</summary>
        public static Dictionary<string, LocalizedString> MasterNames = new()
        {
            { "piccolo", new("Piccolo") },
            { "tortue", new("Tortue Géniale") },
            { "tenshinhan", new("Ten Shin Han") },
            { "krillin", new("Krilin") },
        };

        /// <summary>Le rôle qu'enseigne chaque maître.</summary>
        public static Dictionary<string, LocalizedString> MasterRoles = new()
        {
            { "piccolo", new("Rempart") },
            { "tortue", new("Combattant") },
            { "tenshinhan", new("Tireur de ki") },
            { "krillin", new("Soutien") },
        };

        /// <summary>La mission que chaque maître confie à ses élèves.</summary>
        public static Dictionary<string, LocalizedString> MasterMissions = new()
        {
            { "piccolo", new("Encaisser les coups et protéger le groupe") },
            { "tortue", new("Frapper fort et vite au corps à corps") },
            { "tenshinhan", new("Frapper de loin avec le ki") },
            { "krillin", new("Soigner et épauler ses alliés") },
        };

        /// <summary>Le nom de chaque enseignement, sous son identifiant.</summary>
        public static Dictionary<string, LocalizedString> NodeNames = new()
        {
            { "provocation", new("Provocation") },
            { "peau", new("Peau de Namek") },
            { "garde", new("Garde ferme") },
            { "interposition", new("Interposition") },
            { "riposte", new("Riposte") },
            { "ancrage", new("Ancrage") },
            { "regeneration", new("Régénération") },
            { "cape", new("Cape lestée") },
            { "rempart", new("Rempart") },
            { "volonte", new("Volonté") },
            { "mur-namek", new("Mur de Namek") },
            { "poings", new("Poings d'acier") },
            { "enchainement", new("Enchaînement") },
            { "plexus", new("Coup au plexus") },
            { "assaut", new("Assaut") },
            { "grace", new("Grâce") },
            { "oeil", new("Œil du tigre") },
            { "brise", new("Brise-garde") },
            { "duel", new("Duel") },
            { "second", new("Second souffle") },
            { "rythme", new("Rythme") },
            { "style-tortue", new("Style de la Tortue") },
            { "affute", new("Ki affûté") },
            { "concentration", new("Concentration") },
            { "economie", new("Économie") },
            { "portee", new("Longue portée") },
            { "percant", new("Tir perçant") },
            { "eclat", new("Éclat") },
            { "rafale", new("Rafale") },
            { "distance", new("Distance") },
            { "calme", new("Calme intérieur") },
            { "fuite", new("Repli") },
            { "tri-faisceau", new("Tri-Faisceau") },
            { "partage", new("Partage du ki") },
            { "pas", new("Pas léger") },
            { "repos", new("Repos") },
            { "deviation", new("Déviation") },
            { "encouragement", new("Encouragement") },
            { "reflexes", new("Réflexes") },
            { "reserve", new("Réserve") },
            { "relais", new("Relais") },
            { "taiyoken", new("Taiyoken") },
            { "veille", new("Veille") },
            { "haricot-magique", new("Haricot magique") },
        };

        /// <summary>
        /// L'effet de chaque enseignement ; {00} reçoit la valeur au rang donné, déjà mise en
        /// forme (avec son « % » quand c'en est un).
        /// </summary>
        public static Dictionary<string, LocalizedString> NodeEffects = new()
        {
            { "provocation", new("Tes coups attirent les ennemis sur toi pendant {00} s.") },
            { "peau", new("Dégâts subis réduits de {00}.") },
            { "garde", new("Ta garde bloque {00} de dégâts en plus.") },
            { "interposition", new("Les alliés proches subissent {00} de dégâts en moins.") },
            { "riposte", new("{00} de chances de riposter après une parade.") },
            { "ancrage", new("{00} de résistance aux projections.") },
            { "regeneration", new("Régénère {00} de tes PV max chaque seconde en combat.") },
            { "cape", new("Dégâts de ki subis réduits de {00}.") },
            { "rempart", new("Le groupe proche subit {00} de dégâts en moins.") },
            { "volonte", new("Une fois toutes les {00} s, un coup fatal te laisse à 1 PV.") },
            { "mur-namek", new("Technique ultime : un mur de ki protège tout le groupe.") },
            { "poings", new("Dégâts au corps à corps augmentés de {00}.") },
            { "enchainement", new("Chaque coup d'un combo ajoute {00} de dégâts.") },
            { "plexus", new("{00} de chances d'étourdir la cible.") },
            { "assaut", new("Le premier coup d'un combat fait {00} de dégâts en plus.") },
            { "grace", new("{00} de chances d'esquiver juste après un dash.") },
            { "oeil", new("Chance de critique augmentée de {00}.") },
            { "brise", new("Tes coups traversent {00} de la garde adverse.") },
            { "duel", new("Face à un seul ennemi, dégâts augmentés de {00}.") },
            { "second", new("Chaque coup porté rend {00} de ton ki max.") },
            { "rythme", new("Ton combo reste actif {00} ms de plus.") },
            { "style-tortue", new("Technique ultime : la vague de la Tortue balaie tout devant toi.") },
            { "affute", new("Dégâts de ki augmentés de {00}.") },
            { "concentration", new("Incantations plus rapides de {00}.") },
            { "economie", new("Coût en ki réduit de {00}.") },
            { "portee", new("Tes tirs portent {00} case(s) plus loin.") },
            { "percant", new("Tes tirs ignorent {00} de la défense.") },
            { "eclat", new("{00} de chances que tes tirs éclatent sur les ennemis proches.") },
            { "rafale", new("{00} de chances de tirer une boule de plus.") },
            { "distance", new("Dégâts augmentés de {00} sur les cibles éloignées.") },
            { "calme", new("Chance de critique du ki augmentée de {00}.") },
            { "fuite", new("Vitesse de déplacement augmentée de {00} après un tir.") },
            { "tri-faisceau", new("Technique ultime : le Tri-Faisceau écrase tout ce qu'il touche.") },
            { "partage", new("Rend aux alliés proches {00} du ki que tu dépenses.") },
            { "pas", new("Vitesse de déplacement augmentée de {00}.") },
            { "repos", new("Régénération hors combat augmentée de {00}.") },
            { "deviation", new("{00} de chances de dévier un tir de ki.") },
            { "encouragement", new("Le groupe proche inflige {00} de dégâts en plus.") },
            { "reflexes", new("Esquive augmentée de {00}.") },
            { "reserve", new("Ki max augmenté de {00}.") },
            { "relais", new("Les soins que tu donnes sont augmentés de {00}.") },
            { "taiyoken", new("Ton Taiyoken aveugle {00} plus longtemps.") },
            { "veille", new("Recharge de tes techniques de soutien réduite de {00}.") },
            { "haricot-magique", new("Technique ultime : un haricot magique soigne tout le groupe.") },
        };
    }

    /// <summary>Les titres.</summary>
    public static class Titles
    {
        /// <summary>
        /// The empty-choice label for titles.
        /// </summary>
        public static LocalizedString None = new("Aucun titre");
    }

    /// <summary>Le radar de traque.</summary>
    public static class TrackingRadar
    {
        public static LocalizedString Title = new("Radar de traque");
        public static LocalizedString JammedScreen = new("Signal brouillé");
        public static LocalizedString Wanted = new("Recherchés");
        public static LocalizedString NoneWanted = new("Personne n'est recherché.");
        public static LocalizedString SearchingSignal = new("Recherche du signal…");
        /// <summary>
        /// Found takes a name, then a place.
        /// </summary>
        public static LocalizedString Found = new("{00} repéré à {01} !");
        public static LocalizedString Used = new("Un radar a été utilisé.");
        public static LocalizedString Jammed = new("La cible brouille le signal.");
        public static LocalizedString Kept = new("Ton radar n'a pas été utilisé.");
        /// <summary>
        /// WentOffline, NotWanted, TargetOffline and Target each take a name.
        /// </summary>
        public static LocalizedString WentOffline = new("{00} s'est déconnecté.");
        public static LocalizedString NotWanted = new("{00} n'est plus recherché.");
        public static LocalizedString NotAllowed = new("Tu ne peux pas utiliser le radar en ce moment.");
        public static LocalizedString NoRadar = new("Tu n'as pas de radar de traque.");
        public static LocalizedString TargetOffline = new("{00} est hors ligne.");
        public static LocalizedString Target = new("Cible : {00}");
        public static LocalizedString Warned = new("La cible saura qu'elle est traquée.");
        /// <summary>
        /// StockOne is the fixed singular form, and Stock takes the radar count.
        /// </summary>
        public static LocalizedString StockOne = new("1 radar");
        public static LocalizedString Stock = new("{00} radars");
        public static LocalizedString Searching = new("Recherche…");
        public static LocalizedString Locate = new("Localiser");
        public static LocalizedString Offline = new("Hors ligne");
        /// <summary>
        /// Level takes a level number, and OfflineSince takes an already formatted duration.
        /// </summary>
        public static LocalizedString Level = new("Niv. {00}");
        public static LocalizedString Online = new("En ligne");
        public static LocalizedString OfflineSince = new("Hors ligne depuis {00}");
    }

    /// <summary>Les épreuves des maîtres.</summary>
    public static class TrialHud
    {
        /// <summary>
        /// Eyebrow takes the master's name. LeavePrompt and LeaveDetail are meant to go together
        /// under the Leave title.
        /// </summary>
        public static LocalizedString Eyebrow = new("Épreuve de {00}");
        public static LocalizedString Hourglass = new("Temps");
        public static LocalizedString BonusPrefix = new("Bonus :");
        public static LocalizedString Success = new("Réussie !");
        public static LocalizedString Failure = new("Échouée");
        public static LocalizedString BonusSuccess = new("Bonus réussi !");
        public static LocalizedString Leave = new("Abandonner l'épreuve");
        public static LocalizedString LeavePrompt = new("Quitter l'épreuve maintenant ?");
        public static LocalizedString LeaveDetail = new("Elle comptera comme un échec.");
        public static LocalizedString Continue = new("Continuer");
    }

    /// <summary>L'esquive.</summary>
    public static class Vanish
    {
        /// <summary>
        /// EsquiveAuNiveau takes a level, and NouvelleCharge takes a charge count.
        /// </summary>
        public static LocalizedString EsquiveAuNiveau = new("Esquive au niveau {00}");
        public static LocalizedString EsquiveDebloquee = new("Esquive débloquée !");
        public static LocalizedString NouvelleCharge = new("Esquive : {00} charges");
        public static LocalizedString Evaded = new("Esquivé !");
    }

    /// <summary>L'encaissement des primes.</summary>
    public static class WantedTurnIn
    {
        /// <summary>
        /// TitleOne and TitleMany split singular from plural, so choosing between them is up to the
        /// caller.
        /// </summary>
        public static LocalizedString TitleMany = new("Primes à encaisser");
        public static LocalizedString TitleOne = new("Prime à encaisser");
        public static LocalizedString Total = new("Total");
        /// <summary>
        /// ReputationGain takes the amount, and Promotion takes the new rank's name.
        /// </summary>
        public static LocalizedString ReputationGain = new("+{00} réputation");
        public static LocalizedString ReputationFrozen = new("Réputation gelée");
        public static LocalizedString Wallet = new("Ta bourse");
        public static LocalizedString Later = new("Plus tard");
        public static LocalizedString CashInAll = new("Tout encaisser");
        public static LocalizedString CashIn = new("Encaisser");
        public static LocalizedString Promotion = new("Promotion : {00} !");
        public static LocalizedString Cashed = new("Encaissé !");
        public static LocalizedString SeeBoard = new("Voir le tableau");
        /// <summary>
        /// Killed takes a place, then an elapsed time.
        /// </summary>
        public static LocalizedString Killed = new("Arrêté à {00} il y a {01}");
    }

    /// <summary>La météo.</summary>
    public static class Weather
    {
        /// <summary>Le nom de chaque temps, sous sa clé de la météo.</summary>
        public static Dictionary<string, LocalizedString> Names = new(StringComparer.OrdinalIgnoreCase)
        {
            { "soleil", new("Grand soleil") },
            { "nuageux", new("Nuageux") },
            { "venteux", new("Grand vent") },
            { "ventfroid", new("Vent glacial") },
            { "pluie", new("Pluie") },
            { "orage", new("Orage") },
            { "brumemer", new("Brume de mer") },
            { "canicule", new("Canicule") },
            { "ventsable", new("Vent de sable") },
            { "tempete", new("Tempête de sable") },
            { "averse", new("Averse") },
            { "eclaircie", new("Éclaircie") },
            { "couvert", new("Couvert") },
            { "pluiefine", new("Pluie fine") },
            { "brouillard", new("Brouillard") },
            { "froid", new("Ciel froid") },
            { "nuageuxfroid", new("Nuageux et froid") },
            { "neige", new("Neige") },
            { "blizzard", new("Tempête de neige") },
            { "givre", new("Brouillard givrant") },
            { "calme", new("Aucune") },
        };
    }

    /// <summary>Les boss du monde.</summary>
    public static class WorldBoss
    {
        /// <summary>
        /// Two badges, then texts with placeholders, then four difficulty names, which fill
        /// Difficulty's {00}.
        /// </summary>
        public static LocalizedString BadgeOngoing = new("Combat en cours");
        public static LocalizedString BadgeSoon = new("Bientôt");
        public static LocalizedString Difficulty = new("Difficulté {00}");
        public static LocalizedString Players = new("{00} combattants");
        public static LocalizedString HealthPercent = new("{00} %");
        public static LocalizedString Shield = new("Bouclier : {00}/{01} cristaux");
        public static LocalizedString Victory = new("Vaincu !");
        public static LocalizedString Retreat = new("Il bat en retraite");
        /// <summary>
        /// Summary takes four arguments, with the fourth before "combattants".
        /// </summary>
        public static LocalizedString Summary = new("{00} à {01} · {02} · {03} combattants");
        public static LocalizedString Damage = new("Dégâts");
        public static LocalizedString Healing = new("Soins");
        public static LocalizedString AggroHeld = new("Menace tenue");
        public static LocalizedString Points = new("{00} points");
        /// <summary>
        /// Rank takes four numbers, with "e" written after the first. For example, (3, 40, 12, 2)
        /// gives "3e sur 40 · 12 jetons · 2 tirages".
        /// </summary>
        public static LocalizedString Rank = new("{00}e sur {01} · {02} jetons · {03} tirages");
        public static LocalizedString DifficultyNormal = new("Normale");
        public static LocalizedString DifficultyReinforced = new("Renforcée");
        public static LocalizedString DifficultyHigh = new("Élevée");
        public static LocalizedString DifficultyMaximum = new("Maximale");
    }
}
