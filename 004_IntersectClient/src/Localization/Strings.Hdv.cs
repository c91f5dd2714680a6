/*
 * Gathers the French default texts of the auction house panel as reassignable static
 * LocalizedString fields nested in Strings. They cover short level and count labels, five sort
 * orders, the seller's own listings, the empty state and a three-step selling guide. Texts with
 * numbered slots are completed by the caller in slot order.
 */
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>L'hôtel des ventes.</summary>
    public static class Hdv
    {
        public static LocalizedString NiveauCourt = new("Niv. {00}");
        public static LocalizedString Max = new("Max");
        public static LocalizedString ValeurConseillee = new("Valeur conseillée");
        public static LocalizedString PrixCourant = new("Prix courant");
        public static LocalizedString ColonnePrix = new("Prix");
        /// <summary>
        /// UneAnnonce and NAnnonces split the singular from the plural. Only the plural takes the
        /// count, so 4 gives "4 annonces".
        /// </summary>
        public static LocalizedString UneAnnonce = new("1 annonce");
        public static LocalizedString NAnnonces = new("{00} annonces");
        public static LocalizedString OrdrePrixDecroissant = new("Prix décroissant");
        public static LocalizedString OrdreRecentes = new("Plus récentes");
        public static LocalizedString OrdreNom = new("Nom");
        public static LocalizedString OrdreJet = new("Meilleur jet");
        public static LocalizedString OrdrePrixCroissant = new("Prix croissant");
        public static LocalizedString MesAnnonces = new("Mes annonces");
        public static LocalizedString AEncaisser = new("À encaisser");
        public static LocalizedString Rien = new("Rien");
        public static LocalizedString Tri = new("Tri");
        public static LocalizedString AToi = new("Toi");
        public static LocalizedString VideTitre = new("Aucune annonce");
        public static LocalizedString VideTexte = new("Personne ne vend cet objet pour le moment. Mets le tien en vente !");
        public static LocalizedString VideBouton = new("Vendre un objet");
        public static LocalizedString ChoisisAnnonce = new("Choisis une annonce pour voir son détail.");
        public static LocalizedString CommentTitre = new("Comment vendre");
        public static LocalizedString Etape1Titre = new("Choisis un objet");
        public static LocalizedString Etape1 = new("Clique sur un objet de ton sac pour le mettre en vente.");
        /// <summary>
        /// The guide pairs each step title with its text. Etape2Titre takes a number of days and
        /// Etape2 takes the tax rate, so 7 and 5 give "En vente 7 jours" and "une taxe de 5 % est
        /// prélevée sur la vente".
        /// </summary>
        public static LocalizedString Etape2Titre = new("En vente {00} jours");
        public static LocalizedString Etape2 = new("Fixe ton prix : une taxe de {00} % est prélevée sur la vente.");
        public static LocalizedString Etape3Titre = new("Encaisse");
        public static LocalizedString Etape3 = new("Une fois l'objet vendu, récupère tes zénis ici.");
        public static LocalizedString Bonus = new("Bonus");
        public static LocalizedString NiveauRequis = new("Niveau requis");
        /// <summary>
        /// Encore takes a remaining amount, so 2 gives "encore 2". Lot takes a stack size, as in
        /// "lot de 10".
        /// </summary>
        public static LocalizedString Encore = new("encore {00}");
        public static LocalizedString Unite = new("l'unité");
        public static LocalizedString Lot = new("lot de {00}");
        /// <summary>
        /// IlTeRestera and IlTeManque are two wordings of one balance label. The first is for what
        /// will be left and the second for what is missing.
        /// </summary>
        public static LocalizedString IlTeRestera = new("Il te restera");
        public static LocalizedString IlTeManque = new("Il te manque");
        public static LocalizedString TonSac = new("Ton sac");
        public static LocalizedString TonSacComplement = new("choisis quoi vendre");
        public static LocalizedString Grises = new("Les objets grisés ne peuvent pas être vendus.");
    }
}
