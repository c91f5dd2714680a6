/*
 * Provides the French default texts of the market window in the Strings partial class. They cover
 * item categories, roll grades, the sell form with its tax and net amount, the seller's listings
 * and their states, paging, sorting and time-left formats. There is also one result message for
 * each outcome of a market action. Each entry is a reassignable static LocalizedString, and the
 * caller fills texts with numbered slots in slot order.
 */
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>Le marché.</summary>
    public static class Market
    {
        public static LocalizedString CategoryConsumables = new("Consommables");
        public static LocalizedString CategoryAll = new("Tout");
        /// <summary>
        /// The four roll grades run from Parfait down to Faible. RollPercent shows the underlying
        /// percentage with the French space before the sign, so 87 gives "87 %".
        /// </summary>
        public static LocalizedString RollPerfect = new("Parfait");
        public static LocalizedString RollGood = new("Bon");
        public static LocalizedString RollAverage = new("Moyen");
        public static LocalizedString RollWeak = new("Faible");
        public static LocalizedString SellHint = new("Choisis un objet de ton sac pour le mettre en vente.");
        public static LocalizedString Owned = new("{00} en ta possession");
        public static LocalizedString ColumnRoll = new("Jet");
        public static LocalizedString RollPercent = new("{00} %");
        public static LocalizedString Quantity = new("Quantité");
        public static LocalizedString UnitPriceLabel = new("Prix unitaire");
        public static LocalizedString HintCheapest = new("Le moins cher");
        public static LocalizedString HintSameRoll = new("Même jet ou mieux");
        public static LocalizedString Total = new("Total");
        /// <summary>
        /// TaxLine takes the rate, so 5 gives "Taxe de 5 %". TaxHint adds that the tax is taken at
        /// the moment of the sale.
        /// </summary>
        public static LocalizedString TaxLine = new("Taxe de {00} %");
        public static LocalizedString TaxHint = new("prélevée à la vente");
        public static LocalizedString SellNetLabel = new("Tu toucheras");
        public static LocalizedString SellButton = new("Mettre en vente");
        public static LocalizedString HintNone = new("Aucune");
        public static LocalizedString ResultInvalidQuantity = new("Quantité invalide.");
        public static LocalizedString ResultInvalidPrice = new("Prix invalide.");
        public static LocalizedString Selling = new("Mise en vente…");
        /// <summary>
        /// ListingsCount takes the current count and then the limit, so 3 and 10 give "3/10
        /// annonces".
        /// </summary>
        public static LocalizedString ListingsCount = new("{00}/{01} annonces");
        public static LocalizedString PendingTotal = new("{00} à encaisser");
        public static LocalizedString MineHeading = new("Mes ventes");
        public static LocalizedString ColumnState = new("État");
        public static LocalizedString MineEmpty = new("Tu n'as rien en vente.");
        /// <summary>
        /// StateActive, StateExpired and StateSold are the three listing states. StateActive takes
        /// a quantity and then a time-left text, and StateExpired takes what is left to collect.
        /// </summary>
        public static LocalizedString StateActive = new("{00} en vente · {01}");
        public static LocalizedString StateExpired = new("Expirée · {00} à récupérer");
        public static LocalizedString StateSold = new("Vendue");
        public static LocalizedString BuyTitle = new("Acheter");
        public static LocalizedString Buy = new("Acheter");
        public static LocalizedString CategoryEquipment = new("Équipement");
        public static LocalizedString CategoryResources = new("Ressources");
        /// <summary>
        /// The lowercase Sort* names read naturally inside Sort's slot, for example "Trier par prix
        /// croissant".
        /// </summary>
        public static LocalizedString SortPriceDescending = new("prix décroissant");
        public static LocalizedString SortNewest = new("plus récentes");
        public static LocalizedString SortName = new("nom");
        public static LocalizedString SortBestRoll = new("meilleur jet");
        public static LocalizedString SortPriceAscending = new("prix croissant");
        /// <summary>
        /// Time left comes in three scales: minutes alone, hours with minutes, and days with hours.
        /// So 2 and 5 give "2 j 5 h" with TimeDays and "2 h 5 min" with TimeHours.
        /// </summary>
        public static LocalizedString TimeMinutes = new("{00} min");
        public static LocalizedString TimeDays = new("{00} j {01} h");
        public static LocalizedString TimeHours = new("{00} h {01} min");
        public static LocalizedString TabBuy = new("Acheter");
        public static LocalizedString Categories = new("Catégories");
        public static LocalizedString TabSell = new("Vendre");
        public static LocalizedString CollectAll = new("Tout encaisser");
        public static LocalizedString SearchHint = new("Rechercher un objet…");
        public static LocalizedString ColumnSeller = new("Vendeur");
        public static LocalizedString Empty = new("Aucun objet en vente ici.");
        /// <summary>
        /// PageOf and Page both take the current page and then the page count, so 2 and 7 give
        /// "Page 2/7" and "2 / 7".
        /// </summary>
        public static LocalizedString PageOf = new("Page {00}/{01}");
        public static LocalizedString Sort = new("Trier par {00}");
        public static LocalizedString ColumnItem = new("Objet");
        public static LocalizedString Pending = new("+{00} à encaisser");
        public static LocalizedString WithdrawTitle = new("Retirer");
        /// <summary>
        /// LockedEquipped and LockedNotTradable give the two reasons shown for an inventory item
        /// that cannot be listed.
        /// </summary>
        public static LocalizedString LockedEquipped = new("Équipé : retire-le d'abord");
        public static LocalizedString LockedNotTradable = new("Cet objet ne s'échange pas");
        public static LocalizedString Title = new("Hôtel des ventes");
        public static LocalizedString InventoryHeading = new("Ton sac");
        public static LocalizedString TabMine = new("Mes ventes ({00})");
        public static LocalizedString NothingPending = new("Rien à encaisser");
        public static LocalizedString Count = new("{00} annonces");
        public static LocalizedString Page = new("{00} / {01}");
        public static LocalizedString NoCurrencyHint = new("L'hôtel des ventes n'a pas encore de monnaie.");
        public static LocalizedString SoldBy = new("Vendu par {00}");
        /// <summary>
        /// UnitPrice takes a price and then the stack size, as in "150 le lot de 10".
        /// </summary>
        public static LocalizedString UnitPrice = new("{00} le lot de {01}");
        public static LocalizedString Withdraw = new("Retirer");
        public static LocalizedString YourListing = new("Ton annonce");
        /// <summary>
        /// The Result* texts give one message per outcome. The first six report a completed action
        /// and take their details in slot order, so ResultListed with 3, a name and a price reads
        /// "3 × name mis en vente pour price". The later ones are notices, refusals or errors.
        /// Among them only ResultNotEnoughCurrency has a slot, which takes the currency name.
        /// </summary>
        public static LocalizedString ResultListed = new("{00} × {01} mis en vente pour {02}.");
        public static LocalizedString ResultBought = new("Tu as acheté {00} × {01} pour {02}.");
        public static LocalizedString ResultCancelled = new("Annonce retirée : {00} × {01} revient dans ton sac.");
        public static LocalizedString ResultCollected = new("Tu encaisses {00}.");
        public static LocalizedString ResultReturned = new("{00} objets reviennent dans ton sac.");
        public static LocalizedString ResultSold = new("{00} × {01} vendu pour {02} !");
        public static LocalizedString ResultProceedsWaiting = new("Des gains t'attendent : encaisse-les.");
        public static LocalizedString ResultNothingToCollect = new("Rien à encaisser.");
        public static LocalizedString ResultDisabled = new("L'hôtel des ventes est fermé.");
        public static LocalizedString ResultNotEnoughCurrency = new("Pas assez de {00}.");
        public static LocalizedString ResultInventoryFull = new("Ton sac est plein.");
        public static LocalizedString ResultInvalidItem = new("Cet objet ne peut pas être vendu.");
        public static LocalizedString ResultTooManyListings = new("Tu as trop d'annonces en cours.");
        public static LocalizedString ResultListingUnavailable = new("Cette annonce n'est plus disponible.");
        public static LocalizedString ResultOwnListing = new("Tu ne peux pas acheter ta propre annonce.");
        public static LocalizedString ResultLinkedAccount = new("Impossible d'acheter à un compte lié au tien.");
        public static LocalizedString ResultAccountTooYoung = new("Ton compte est trop récent pour utiliser l'hôtel des ventes.");
        public static LocalizedString ResultError = new("Une erreur est survenue.");
    }
}
