/*
 * Holds the French texts of the professions screens as public static LocalizedString fields in a
 * class nested inside the partial Strings class, so callers read them as Strings.Professions.Name.
 * None of the fields is readonly, so code elsewhere can assign a new LocalizedString to any of
 * them at run time, and the French text here stays in place only when nothing does. Slots written
 * {00}, {01} are filled by position, so a replacement text has to keep each slot with the same
 * meaning.
 */
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>Les métiers.</summary>
    public static class Professions
    {
        public static LocalizedString Exp = new("EXP");
        /// <summary>
        /// One slot: filling {00} with 7 gives "Niveau 7 !".
        /// </summary>
        public static LocalizedString LevelUp = new("Niveau {00} !");
        /// <summary>
        /// The percent sign is part of the text, so the argument is the bare number: 15 gives "+15
        /// %", and an argument that already ends in a percent sign would print it twice.
        /// </summary>
        public static LocalizedString Bonus = new("+{00} %");
        /// <summary>
        /// Each of the nine names below has a matching ...Subtitle field. Only the first five also
        /// have a ...Speed field, and the last four have a ...Workshop field instead.
        /// </summary>
        public static LocalizedString Woodcutter = new("Bûcheron");
        public static LocalizedString Miner = new("Mineur");
        public static LocalizedString Gatherer = new("Cueilleur");
        public static LocalizedString Fisher = new("Pêcheur");
        public static LocalizedString Hunter = new("Chasseur");
        public static LocalizedString Blacksmith = new("Forgeron");
        public static LocalizedString Cook = new("Cuisinier");
        public static LocalizedString Apothecary = new("Apothicaire");
        public static LocalizedString Engineer = new("Ingénieur");
        public static LocalizedString WoodcutterSubtitle = new("Abat les arbres pour leur bois");
        public static LocalizedString MinerSubtitle = new("Extrait minerais et pierres");
        public static LocalizedString GathererSubtitle = new("Cueille plantes et fruits");
        public static LocalizedString FisherSubtitle = new("Pêche dans les rivières et la mer");
        public static LocalizedString HunterSubtitle = new("Chasse le gibier et dépèce les bêtes");
        public static LocalizedString BlacksmithSubtitle = new("Forge armes et armures");
        public static LocalizedString CookSubtitle = new("Prépare des plats qui rendent vie et ki");
        public static LocalizedString ApothecarySubtitle = new("Mélange potions et remèdes");
        public static LocalizedString EngineerSubtitle = new("Assemble capsules et machines");
        public static LocalizedString WoodcutterSpeed = new("Vitesse de coupe");
        public static LocalizedString MinerSpeed = new("Vitesse d'extraction");
        public static LocalizedString GathererSpeed = new("Vitesse de cueillette");
        public static LocalizedString FisherSpeed = new("Vitesse de pêche");
        public static LocalizedString HunterSpeed = new("Vitesse de dépeçage");
        public static LocalizedString PreciseChance = new("Chance de coup précis");
        public static LocalizedString BlacksmithWorkshop = new("Forge");
        public static LocalizedString CookWorkshop = new("Cuisine");
        public static LocalizedString ApothecaryWorkshop = new("Laboratoire");
        public static LocalizedString EngineerWorkshop = new("Atelier d'ingénieur");
        /// <summary>
        /// Two slots in a fixed order: {00} comes right before the word niveau and {01} right after
        /// it. A translation that reorders the sentence must still put the level in {01}.
        /// </summary>
        public static LocalizedString LevelRequired = new("Il faut {00} niveau {01}.");
        /// <summary>
        /// LevelCaps and SortLevel hold the same text but are separate fields, so a translation can
        /// word them differently. Ratio and ExperienceValue below are also separate, and they
        /// differ only by the spaces around the slash.
        /// </summary>
        public static LocalizedString LevelCaps = new("Niveau");
        /// <summary>
        /// Filled with 120 and 5, it reads "Encore 120 EXP avant le niveau 5".
        /// </summary>
        public static LocalizedString ExperienceLeft = new("Encore {00} EXP avant le niveau {01}");
        public static LocalizedString MaximumLevel = new("Niveau maximum");
        /// <summary>
        /// Abbreviated, unlike MonsterLevel and LevelUp, which spell out Niveau.
        /// </summary>
        public static LocalizedString Level = new("Niv. {00}");
        public static LocalizedString ExperienceValue = new("{00} / {01}");
        public static LocalizedString SortName = new("Nom");
        public static LocalizedString SortLevel = new("Niveau");
        public static LocalizedString Recipes = new("Recettes");
        public static LocalizedString Game = new("Gibier");
        public static LocalizedString Resources = new("Ressources");
        public static LocalizedString Title = new("Métiers");
        public static LocalizedString TotalLevel = new("Niveau total");
        public static LocalizedString TabGathering = new("Récolte");
        public static LocalizedString TabCrafting = new("Artisanat");
        public static LocalizedString RailHint = new("Chaque métier monte en l'exerçant. Plus il est haut, plus tu vas vite et mieux tu récoltes.");
        /// <summary>
        /// Two slots, one on each side of the slash: 3 and 10 give "3/10 gibiers chassables".
        /// </summary>
        public static LocalizedString GameUnlockedCount = new("{00}/{01} gibiers chassables");
        public static LocalizedString UnlockedCount = new("{00}/{01} débloqués");
        /// <summary>
        /// Singular and plural share one form, so the count needs no check: 1 gives "1
        /// résultat(s)".
        /// </summary>
        public static LocalizedString Results = new("{00} résultat(s)");
        public static LocalizedString NoRecipe = new("Aucune recette pour ce métier.");
        public static LocalizedString NoGame = new("Aucun gibier connu.");
        public static LocalizedString NoResource = new("Aucune ressource connue.");
        public static LocalizedString NoResult = new("Aucun résultat.");
        public static LocalizedString NothingHere = new("Rien à afficher.");
        public static LocalizedString RareChance = new("Chance d'objet rare");
        public static LocalizedString RecipesUnlocked = new("Recettes débloquées");
        public static LocalizedString Ratio = new("{00}/{01}");
        public static LocalizedString Workshops = new("Ateliers");
        public static LocalizedString Workshop = new("Atelier");
        public static LocalizedString WhatYourLevelGives = new("Ce que ton niveau t'apporte");
        public static LocalizedString FilterAll = new("Tout");
        public static LocalizedString FilterUnlocked = new("Débloqués");
        public static LocalizedString FilterLocked = new("Verrouillés");
        public static LocalizedString SortTool = new("Tri");
        public static LocalizedString SortHint = new("Changer le tri");
        public static LocalizedString SearchTool = new("Rechercher");
        public static LocalizedString SearchPlaceholder = new("Chercher…");
        public static LocalizedString GameUnlocked = new("Chassable");
        public static LocalizedString Unlocked = new("Débloqué");
        public static LocalizedString LevelsLeft = new("Encore {00} niveaux");
        public static LocalizedString MonsterLevel = new("Niveau {00}");
        public static LocalizedString HunterExperience = new("+{00} EXP de chasse");
        public static LocalizedString ResourceExperience = new("+{00} EXP de métier");
        public static LocalizedString OtherMonsters = new("Les autres monstres se chassent aussi, sans butin particulier.");
        public static LocalizedString PickHint = new("Choisis une entrée pour voir son détail.");
        /// <summary>
        /// CraftedWith and CraftedWithLocked take the same two slots in the same order, so the same
        /// arguments fit either one and only the wording around them changes.
        /// </summary>
        public static LocalizedString CraftedWith = new("Se fabrique avec {00} niveau {01}.");
        public static LocalizedString CraftedWithLocked = new("Demande {00} niveau {01}.");
        /// <summary>
        /// Starts lower-case and ends without a period, unlike its neighbours, so it reads as the
        /// tail of a sentence that other text begins. Its only slot follows niveau.
        /// </summary>
        public static LocalizedString HuntedWith = new("se chasse dès le niveau {00}");
        public static LocalizedString HarvestedWith = new("Se récolte avec {00} niveau {01}.");
        public static LocalizedString Produces = new("Produit");
        public static LocalizedString HuntingLoot = new("Butin de chasse");
        public static LocalizedString Drops = new("Butin");
        /// <summary>
        /// One slot: 50 gives "sur 50".
        /// </summary>
        public static LocalizedString OutOf = new("sur {00}");
    }
}
