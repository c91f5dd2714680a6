/*
 * Holds the French default texts of the friends list as static LocalizedString fields nested in
 * the partial Strings class. They cover the sort and filter labels, the last-seen scale, the
 * footer counts and the empty states. Each field is built once, when Friends is first touched. The
 * fields are not readonly, so any of them can be reassigned at run time.
 */
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>La liste d'amis.</summary>
    public static class Friends
    {
        public static LocalizedString MessageButton = new("Message");
        public static LocalizedString MessageTip = new("Envoyer un message privé");
        public static LocalizedString SortLevel = new("Niveau");
        public static LocalizedString SortSeen = new("Dernière connexion");
        public static LocalizedString SortName = new("Nom");
        public static LocalizedString Offline = new("Hors ligne");
        /// <summary>
        /// The Seen* texts form a scale that runs from just now through minutes, hours, yesterday
        /// and days to long ago. The number goes into the {00} slot, so 5 with SeenMinutes gives
        /// "Il y a 5 min".
        /// </summary>
        public static LocalizedString SeenJustNow = new("À l'instant");
        public static LocalizedString SeenMinutes = new("Il y a {00} min");
        public static LocalizedString SeenHours = new("Il y a {00} h");
        public static LocalizedString SeenYesterday = new("Hier");
        public static LocalizedString SeenDays = new("Il y a {00} jours");
        public static LocalizedString SeenLongAgo = new("Il y a longtemps");
        public static LocalizedString SectionOnline = new("En ligne");
        public static LocalizedString SectionOffline = new("Hors ligne");
        public static LocalizedString Title = new("Amis");
        public static LocalizedString FilterAll = new("Tous");
        public static LocalizedString FilterOnline = new("En ligne");
        public static LocalizedString FilterOffline = new("Hors ligne");
        public static LocalizedString Tip = new("Ajoutez un ami par son nom pour le retrouver ici, l'inviter en groupe ou lui écrire.");
        public static LocalizedString AddHint = new("Nom du joueur…");
        public static LocalizedString AddButton = new("Ajouter");
        public static LocalizedString Results = new("{00} résultat(s)");
        /// <summary>
        /// FooterOne and FooterMany split the singular from the plural. FooterOne fixes the friend
        /// count at one and takes only the online count in {00}. FooterMany takes both counts in
        /// order, so 12 and 3 give "12 amis · 3 en ligne".
        /// </summary>
        public static LocalizedString FooterOne = new("1 ami · {00} en ligne");
        public static LocalizedString FooterMany = new("{00} amis · {01} en ligne");
        /// <summary>
        /// These four texts are empty-state messages. They are worded for having no friends, for a
        /// name search with no match and for nobody being online, and NothingHere is a generic one.
        /// </summary>
        public static LocalizedString Empty = new("Tu n'as pas encore d'amis.");
        public static LocalizedString NoResult = new("Aucun ami ne porte ce nom.");
        public static LocalizedString NoneOnline = new("Aucun ami en ligne.");
        public static LocalizedString NothingHere = new("Rien à afficher.");
        public static LocalizedString SortTool = new("Tri");
        public static LocalizedString SortHint = new("Changer le tri");
        public static LocalizedString SearchTool = new("Rechercher");
        public static LocalizedString SearchPlaceholder = new("Chercher un ami…");
        public static LocalizedString Level = new("Niv. {00}");
        public static LocalizedString PartyTip = new("Inviter dans le groupe");
        public static LocalizedString RemoveFriend = new("Retirer des amis");
        public static LocalizedString PickHint = new("Choisissez un ami pour voir sa fiche.");
        public static LocalizedString Where = new("Où");
        public static LocalizedString LastSeenLabel = new("Vu pour la dernière fois");
        public static LocalizedString InviteButton = new("Inviter");
        public static LocalizedString RemoveButton = new("Retirer");
    }
}
