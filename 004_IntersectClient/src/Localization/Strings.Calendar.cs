/*
 * Holds the French texts for the world calendar: twelve month names, four seasons, day phases,
 * relative days, and durations in real time and world time. Texts with {00}, {01} or {02} are
 * filled by their caller's arguments in that order. Which month or phase applies is decided by the
 * caller, not here.
 */
using Intersect.Localization;

namespace Intersect.Client.Localization;

public static partial class Strings
{
    /// <summary>Le calendrier du monde et ses durées.</summary>
    public static class Calendar
    {
        /// <summary>
        /// The twelve month names are plain texts with no placeholder. The order in which they are
        /// used is set by whatever code reads them.
        /// </summary>
        public static LocalizedString TurtleMonth = new("Mois de la Tortue");
        public static LocalizedString CraneMonth = new("Mois de la Grue");
        public static LocalizedString CloudMonth = new("Mois du Nuage");
        public static LocalizedString DragonMonth = new("Mois du Dragon");
        public static LocalizedString TournamentMonth = new("Mois du Tournoi");
        public static LocalizedString SunMonth = new("Mois du Soleil");
        public static LocalizedString MonkeyMonth = new("Mois du Singe");
        public static LocalizedString MoonMonth = new("Mois de la Lune");
        public static LocalizedString SnakeMonth = new("Mois du Serpent");
        public static LocalizedString WolfMonth = new("Mois du Loup");
        public static LocalizedString SnowMonth = new("Mois de la Neige");
        public static LocalizedString EnmaMonth = new("Mois d'Enma");
        public static LocalizedString Spring = new("Printemps");
        public static LocalizedString Summer = new("Été");
        public static LocalizedString Autumn = new("Automne");
        public static LocalizedString Winter = new("Hiver");
        /// <summary>
        /// The singular form is a separate text with no placeholder, so choosing between Stars and
        /// OneStar is up to the caller. For example, Stars with 4 reads "Jour 4 étoiles".
        /// </summary>
        public static LocalizedString Stars = new("Jour {00} étoiles");
        public static LocalizedString OneStar = new("Jour 1 étoile");
        /// <summary>
        /// FirstOfMonth writes "er" after the day number, and DayOfMonth does not. For example, (1,
        /// "Mois du Soleil") gives "1er Mois du Soleil", and DayOfMonth with (12, "Mois du Soleil")
        /// gives "12 Mois du Soleil".
        /// </summary>
        public static LocalizedString FirstOfMonth = new("{00}er {01}");
        public static LocalizedString DayOfMonth = new("{00} {01}");
        /// <summary>
        /// The day phases and relative days are lowercase, so they fit in the middle of a sentence.
        /// Today, further down, is the capitalised form.
        /// </summary>
        public static LocalizedString Dawn = new("l'aube");
        public static LocalizedString Daylight = new("le jour");
        public static LocalizedString Sunset = new("le crépuscule");
        public static LocalizedString Night = new("la nuit");
        public static LocalizedString Tonight = new("ce soir");
        public static LocalizedString TodayLower = new("aujourd'hui");
        public static LocalizedString Tomorrow = new("demain");
        public static LocalizedString InDays = new("dans {00} jours");
        /// <summary>
        /// Each real-time unit comes as a singular and plural pair, and both take the number in
        /// {00}. For example, RealOneHour with 1 reads "1 heure".
        /// </summary>
        public static LocalizedString RealOneMinute = new("{00} minute");
        public static LocalizedString RealMinutes = new("{00} minutes");
        public static LocalizedString RealOneHour = new("{00} heure");
        public static LocalizedString RealHours = new("{00} heures");
        public static LocalizedString RealOneDay = new("{00} jour");
        public static LocalizedString RealDays = new("{00} jours");
        /// <summary>
        /// ShortHours takes hours then minutes, so (2, 5) reads "2 h 5 min". ShortMinutes and
        /// DurationMinutes hold the same text but are separate fields.
        /// </summary>
        public static LocalizedString ShortHours = new("{00} h {01} min");
        public static LocalizedString ShortMinutes = new("{00} min");
        public static LocalizedString DurationMinutes = new("{00} min");
        /// <summary>
        /// DurationOneHour has no placeholder. Any argument passed to it is ignored.
        /// </summary>
        public static LocalizedString DurationOneHour = new("1 heure");
        public static LocalizedString DurationHours = new("{00} heures");
        public static LocalizedString DurationWeeks = new("{00} semaines");
        /// <summary>
        /// DurationDaysHours takes days then hours, so (3, 4) reads "3 j 4 h".
        /// </summary>
        public static LocalizedString DurationDaysHours = new("{00} j {01} h");
        public static LocalizedString DurationDays = new("{00} jours");
        public static LocalizedString Title = new("Calendrier");
        public static LocalizedString Today = new("Aujourd'hui");
        public static LocalizedString FullMoon = new("Pleine lune");
        public static LocalizedString Budokai = new("Budokai");
        public static LocalizedString Upcoming = new("À venir");
        /// <summary>
        /// The first month is written with "er" and the others with "e". For example,
        /// FirstMonthRank with 1 gives "1er mois · …", and MonthRank with 7 gives "7e mois · …".
        /// </summary>
        public static LocalizedString FirstMonthRank = new("{00}er mois · {01}");
        public static LocalizedString MonthRank = new("{00}e mois · {01}");
        public static LocalizedString Age = new("An {00}");
        public static LocalizedString MonthYear = new("{00}, an {01}");
        public static LocalizedString NextStep = new("{00} dans {01}");
        public static LocalizedString ThenWeather = new("Puis {00} dans {01}");
        /// <summary>
        /// Rhythm1 and Rhythm2 each take two durations, put in as given, so they are formatted with
        /// the duration texts above first.
        /// </summary>
        public static LocalizedString Rhythm1 = new("Une heure du monde dure {00}, une journée {01}.");
        public static LocalizedString Rhythm2 = new("Un mois dure {00}, une année {01}.");
        /// <summary>
        /// ClockDate takes three arguments and NextWeather takes three. ThenWeather and NextStep
        /// take two.
        /// </summary>
        public static LocalizedString ClockDate = new("{00}, {01} de l'an {02}");
        public static LocalizedString NextWeather = new("{00}, puis {01} dans {02}");
        public static LocalizedString ClockClick = new("Clic : calendrier ({00})");
        /// <summary>
        /// The online-player labels have no count placeholder, so the number is shown apart from
        /// them. Choosing singular or plural is up to the caller.
        /// </summary>
        public static LocalizedString PlayerOnline = new("joueur en ligne");
        public static LocalizedString PlayersOnline = new("joueurs en ligne");
    }
}
