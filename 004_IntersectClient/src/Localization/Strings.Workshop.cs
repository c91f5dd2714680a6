/*
 * Holds the French texts of the crafting workshop as public static, non-readonly LocalizedString
 * fields nested in the partial Strings class. Counts that need a singular get a second field with
 * no slot, and durations and experience go through slot texts whose units are written in the text
 * itself.
 */
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>Les ateliers.</summary>
    public static class Workshop
    {
        public static LocalizedString Title = new("Atelier");
        public static LocalizedString InReach = new("à portée");
        public static LocalizedString WorkshopCaps = new("Atelier");
        /// <summary>
        /// Plural only. RecipeCountOne holds the singular with no slot, so the choice between them
        /// falls to the caller.
        /// </summary>
        public static LocalizedString RecipeCount = new("{00} recettes");
        public static LocalizedString InYourBag = new("Dans ton sac");
        public static LocalizedString NoRecipes = new("Aucune recette connue.");
        public static LocalizedString NothingCraftable = new("Rien de réalisable pour l'instant.");
        public static LocalizedString All = new("Toutes");
        public static LocalizedString Craftable = new("Réalisables");
        public static LocalizedString Profit = new("Bénéfice");
        public static LocalizedString StateLevel = new("Niv. {00}");
        public static LocalizedString StateCraftable = new("×{00}");
        /// <summary>
        /// StateMissingOne is the fixed singular of StateMissing, which takes the count: 3 gives "3
        /// manquants".
        /// </summary>
        public static LocalizedString StateMissingOne = new("1 manquant");
        public static LocalizedString StateMissing = new("{00} manquants");
        /// <summary>
        /// Both texts carry the seconds unit themselves, so {00} is a bare number: 4 and 25 give "4
        /// s · +25 EXP". TimeOnly drops the experience part.
        /// </summary>
        public static LocalizedString TimeAndExperience = new("{00} s · +{01} EXP");
        public static LocalizedString TimeOnly = new("{00} s");
        public static LocalizedString Ingredients = new("Ingrédients");
        public static LocalizedString BagAndNeeded = new("Sac / requis");
        public static LocalizedString OwnedOfNeeded = new("{00} / {01}");
        public static LocalizedString IngredientsCost = new("Coût des ingrédients");
        public static LocalizedString PerfectRoll = new("jet parfait : {00}");
        public static LocalizedString AverageProfit = new("Bénéfice moyen");
        public static LocalizedString Max = new("Max {00}");
        public static LocalizedString Journal = new("Voir au journal");
        public static LocalizedString CraftingProgress = new("Fabrication {00}/{01}");
        public static LocalizedString LevelRequired = new("Niveau {00} requis");
        public static LocalizedString MissingIngredients = new("Ingrédients manquants");
        public static LocalizedString CraftMany = new("Fabriquer ×{00}");
        /// <summary>
        /// Two slots joined by à: 5 and 12 give "5 à 12".
        /// </summary>
        public static LocalizedString Range = new("{00} à {01}");
        /// <summary>
        /// Three slots: a label, then, after the middle dot, a count and a total of recipes.
        /// </summary>
        public static LocalizedString RecipesOf = new("{00} · {01}/{02} recettes");
        public static LocalizedString RecipeCountOne = new("1 recette");
        public static LocalizedString StateCrafting = new("En cours");
        public static LocalizedString MarketPrice = new("Prix de vente");
        public static LocalizedString Craft = new("Fabriquer");
        public static LocalizedString Heals = new("Rend {00} PV");
        public static LocalizedString RestoresKi = new("Rend {00} ki");
        public static LocalizedString Bag = new("Capsule de {00} places");
    }
}
