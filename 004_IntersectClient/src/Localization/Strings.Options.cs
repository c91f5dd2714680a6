/*
 * Supplies the French default texts of the options window: page names, each setting with its help
 * line, the volume percentage, the key-binding columns and prompts, and a table of command names.
 * Commandes is keyed by the Control enum, so a label is found with the same value the input code
 * uses. Because it is filled through the indexer, a repeated key would overwrite the earlier entry
 * instead of throwing. Looking up a Control that is not in the table with the indexer throws
 * KeyNotFoundException, so TryGetValue suits controls that may have no label. The dictionary's
 * entries can also be changed in place.
 */
using Intersect.Client.Framework.Input;
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>La fenêtre des options : ses pages, ses réglages et leurs aides.</summary>
    public static class Options
    {
        public static LocalizedString Titre = new("Options");
        public static LocalizedString Rubriques = new("Rubriques");
        /// <summary>
        /// Description says that changes apply at once. Relance is the qualifier for settings that
        /// only take effect at the next launch.
        /// </summary>
        public static LocalizedString Description = new("Chaque réglage s'applique dès qu'on le change.");
        public static LocalizedString Relance = new("au prochain lancement");
        /// <summary>
        /// General, Affichage, Son and Touches name the four pages of the window.
        /// </summary>
        public static LocalizedString General = new("Général");
        public static LocalizedString Affichage = new("Affichage");
        public static LocalizedString Son = new("Son");
        public static LocalizedString Touches = new("Touches");
        public static LocalizedString Langue = new("Langue");
        public static LocalizedString LangueAide = new("La langue de l'interface.");
        public static LocalizedString Discord = new("Présence Discord");
        public static LocalizedString DiscordAide = new("Montre ce que tu fais dans le jeu sur ton profil Discord.");
        public static LocalizedString Performances = new("Mode performances");
        public static LocalizedString PerformancesAide = new("Allège les effets pour gagner des images par seconde.");
        public static LocalizedString Camera = new("Effets de caméra");
        public static LocalizedString CameraAide = new("Secousses et zooms pendant les combats.");
        public static LocalizedString Sang = new("Sang");
        public static LocalizedString SangAide = new("Les éclaboussures des coups.");
        public static LocalizedString Musique = new("Musique");
        public static LocalizedString Sons = new("Sons");
        /// <summary>
        /// Pourcentage takes a level, so 80 gives "80 %".
        /// </summary>
        public static LocalizedString Pourcentage = new("{00} %");
        public static LocalizedString Action = new("Action");
        public static LocalizedString Principale = new("Principale");
        public static LocalizedString Secondaire = new("Secondaire");
        /// <summary>
        /// ToucheAide is the idle prompt for rebinding. ToucheEcoute is the listening prompt and
        /// also tells the player that Escape keeps the previous key.
        /// </summary>
        public static LocalizedString ToucheAide = new("Clique une touche pour la changer.");
        public static LocalizedString ToucheEcoute = new("Appuie sur la nouvelle touche, ou Échap pour garder l'ancienne.");

        /// <summary>Le nom de chaque commande que le joueur peut lier à une touche.</summary>
        public static Dictionary<Control, LocalizedString> Commandes = new()
        {
            [Control.MoveUp] = new("Aller en haut"),
            [Control.MoveLeft] = new("Aller à gauche"),
            [Control.MoveDown] = new("Aller en bas"),
            [Control.MoveRight] = new("Aller à droite"),
            [Control.AttackInteract] = new("Attaquer ou agir"),
            [Control.AttackInteractModifier] = new("Attaque lourde"),
            [Control.Attack] = new("Attaquer"),
            [Control.Interact] = new("Agir"),
            [Control.Jump] = new("Sauter"),
            [Control.Sprint] = new("Courir"),
            [Control.TurnAround] = new("Se retourner"),
            [Control.HealSelf] = new("Se soigner"),
            [Control.Vanish] = new("Esquive éclair"),
            [Control.Cancel] = new("Annuler"),
            [Control.OpenMenu] = new("Menu"),
            [Control.OpenInventory] = new("Inventaire"),
            [Control.OpenQuests] = new("Journal"),
            [Control.OpenCharacterInfo] = new("Personnage"),
            [Control.OpenMap] = new("Carte du monde"),
            [Control.LocalMap] = new("Carte locale"),
            [Control.OpenCalendar] = new("Calendrier"),
            [Control.Party] = new("Groupe"),
            [Control.Friends] = new("Amis"),
            [Control.Guild] = new("Clan"),
            [Control.OpenRankingsKey] = new("Classements"),
            [Control.OpenProfessionsDialogKey] = new("Métiers"),
            [Control.OpenDailyRewardsDialogKey] = new("Récompenses"),
            [Control.OpenAchievementsDialogKey] = new("Succès"),
        };

        /// <summary>
        /// Raccourci takes a shortcut number, so 3 gives "Raccourci 3".
        /// </summary>
        public static LocalizedString Raccourci = new("Raccourci {00}");
    }
}
