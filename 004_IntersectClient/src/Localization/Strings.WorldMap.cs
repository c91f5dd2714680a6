/*
 * Holds the French texts of the world map and its travel panel as public static, non-readonly
 * LocalizedString fields nested in the partial Strings class. It covers marker labels, filter
 * names, and slot texts for coordinates, level ranges, room counts and discovery counts.
 */
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>La carte du monde.</summary>
    public static class WorldMap
    {
        public static LocalizedString Missing = new("Carte indisponible");
        public static LocalizedString FilterPlaces = new("Lieux");
        public static LocalizedString FilterDungeons = new("Donjons");
        public static LocalizedString FilterTeleports = new("Téléportations");
        public static LocalizedString FilterObjective = new("Objectif");
        public static LocalizedString FilterServices = new("Services");
        public static LocalizedString FilterHarvest = new("Récolte");
        public static LocalizedString Filters = new("Filtres");
        public static LocalizedString Unexplored = new("Inexploré");
        public static LocalizedString Levels = new("Niv. {00}");
        /// <summary>
        /// Literal question marks with no slot.
        /// </summary>
        public static LocalizedString LockedMarker = new("???");
        public static LocalizedString You = new("Toi");
        public static LocalizedString UnnamedMap = new("Sans nom");
        public static LocalizedString AtSea = new("En mer");
        /// <summary>
        /// Two slots separated by a comma and a space: 12 and 40 give "12, 40".
        /// </summary>
        public static LocalizedString Coordinates = new("{00}, {01}");
        public static LocalizedString UnknownZone = new("Zone inconnue");
        public static LocalizedString Dungeon = new("Donjon");
        /// <summary>
        /// Two slots: 10 and 20 give "Niveaux 10 à 20". Levels above takes a single value and
        /// abbreviates the word.
        /// </summary>
        public static LocalizedString DungeonLevel = new("Niveaux {00} à {01}");
        /// <summary>
        /// Two slots around the literal word salles and the middle dot.
        /// </summary>
        public static LocalizedString DungeonRooms = new("{00} salles · {01}");
        public static LocalizedString Teleport = new("Point de téléportation");
        public static LocalizedString TeleportKnown = new("Découvert : tu peux t'y téléporter");
        public static LocalizedString TeleportLocked = new("Pas encore découvert");
        public static LocalizedString Services = new("Services");
        public static LocalizedString Harvest = new("Récolte");
        public static LocalizedString MonsterCount = new("×{00}");
        public static LocalizedString Objective = new("Objectif");
        /// <summary>
        /// Two slots: {01} follows the abbreviation niv.
        /// </summary>
        public static LocalizedString Monster = new("{00} · niv. {01}");
        public static LocalizedString NoMonsters = new("Aucun monstre");
        public static LocalizedString Title = new("Carte du monde");
        public static LocalizedString Hint = new("Choisis une destination découverte pour t'y téléporter.");
        public static LocalizedString Places = new("Destinations");
        public static LocalizedString TravelButton = new("Voyager");
        public static LocalizedString ReturnTitle = new("Retour du royaume d'Enma");
        public static LocalizedString ReturnHint = new("Choisis où revenir dans le monde des vivants.");
        public static LocalizedString YouAreHere = new("Tu es ici : {00}");
        /// <summary>
        /// Two slots: 4 and 9 give "4/9 découvertes".
        /// </summary>
        public static LocalizedString Count = new("{00}/{01} découvertes");
        public static LocalizedString NoSelection = new("Aucune destination");
    }
}
