/*
 * Holds the texts of the confirmation cards, grouped by action: founding, leaving and managing a
 * clan, removing a friend, buying, withdrawing a listing, abandoning a quest, and leaving the
 * game. Most actions have a title, a prompt and a button label. Cancel, Stay, and the prompts
 * without placeholders are used as they stand.
 */
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>Les cartes de confirmation.</summary>
    public static class ConfirmCard
    {
        public static LocalizedString FoundTitle = new("Fonder un clan");
        public static LocalizedString FoundPrompt = new("Fonder ce clan ? Tu en deviendras le chef.");
        /// <summary>
        /// FoundCost puts two arguments side by side after "Coût :". For example, ("500", "zénis")
        /// gives "Coût : 500 zénis".
        /// </summary>
        public static LocalizedString FoundCost = new("Coût : {00} {01}");
        public static LocalizedString Found = new("Fonder");
        public static LocalizedString LeaveGuildTitle = new("Quitter le clan");
        public static LocalizedString LeaveGuildPrompt = new("Quitter ton clan ? Tu perdras ton rang.");
        public static LocalizedString LeaveGuild = new("Quitter");
        public static LocalizedString PromoteTitle = new("Promouvoir");
        public static LocalizedString DemoteTitle = new("Rétrograder");
        /// <summary>
        /// RankPrompt is shared by promotion and demotion, with the new rank name in {00}. Only the
        /// titles and buttons differ.
        /// </summary>
        public static LocalizedString RankPrompt = new("Nouveau rang : {00}");
        public static LocalizedString Promote = new("Promouvoir");
        public static LocalizedString Demote = new("Rétrograder");
        public static LocalizedString KickTitle = new("Exclure du clan");
        public static LocalizedString KickPrompt = new("Exclure ce membre du clan ?");
        public static LocalizedString Kick = new("Exclure");
        public static LocalizedString RemoveFriendTitle = new("Retirer un ami");
        public static LocalizedString RemoveFriendPrompt = new("Retirer ce joueur de tes amis ?");
        /// <summary>
        /// Remove and Withdraw hold the same word but are separate fields, so either can change
        /// without the other.
        /// </summary>
        public static LocalizedString Remove = new("Retirer");
        public static LocalizedString BuyTitle = new("Acheter");
        public static LocalizedString BuyPrompt = new("Acheter cet objet à ce prix ?");
        public static LocalizedString Buy = new("Acheter");
        public static LocalizedString WithdrawTitle = new("Retirer l'annonce");
        public static LocalizedString WithdrawPrompt = new("Retirer cette annonce ? Les objets reviennent dans ton sac.");
        /// <summary>
        /// Quantity takes the number of items in the listing being withdrawn.
        /// </summary>
        public static LocalizedString Quantity = new("Quantité : {00}");
        public static LocalizedString Withdraw = new("Retirer");
        public static LocalizedString AbandonTitle = new("Abandonner la quête");
        public static LocalizedString AbandonPrompt = new("Abandonner cette quête ?");
        public static LocalizedString AbandonDetail = new("Ta progression sera perdue.");
        public static LocalizedString Abandon = new("Abandonner");
        public static LocalizedString Cancel = new("Annuler");
        /// <summary>
        /// Both quit warnings take a number of seconds. For example, 30 gives "… reste en jeu 30 s
        /// après ton départ."
        /// </summary>
        public static LocalizedString QuitCriminal = new("Criminel : ton personnage reste en jeu {00} s après ton départ.");
        public static LocalizedString QuitSuspect = new("Suspect : ton personnage reste en jeu {00} s après ton départ.");
        public static LocalizedString QuitTitle = new("Quitter le jeu");
        /// <summary>
        /// Holds the same text as Strings.Main.GameName, but it is an independent field, so
        /// renaming the game means changing both.
        /// </summary>
        public static LocalizedString GameName = new("Monde Exemple");
        public static LocalizedString QuitPrompt = new("Quitter le jeu ?");
        public static LocalizedString QuitGoodbye = new("À bientôt !");
        public static LocalizedString QuitInCombat = new("En combat : ton personnage reste exposé quelques instants.");
        public static LocalizedString QuitSaved = new("Ta progression est sauvegardée.");
        public static LocalizedString Quit = new("Quitter");
        public static LocalizedString Stay = new("Rester");
        /// <summary>
        /// Character select and logout each have their own title, prompt and button.
        /// </summary>
        public static LocalizedString CharacterSelectTitle = new("Changer de personnage");
        public static LocalizedString LogoutTitle = new("Se déconnecter");
        public static LocalizedString CharacterSelectPrompt = new("Retourner au choix du personnage ?");
        public static LocalizedString LogoutPrompt = new("Se déconnecter et revenir à l'accueil ?");
        public static LocalizedString CharacterSelect = new("Changer");
        public static LocalizedString Logout = new("Déconnexion");
    }
}
