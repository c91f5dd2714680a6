using System.Globalization;

using Intersect.Client.Core;
using Intersect.Client.Localization;

namespace Intersect.Client.General;

/// <summary>
/// Le temps du monde et son calendrier : douze mois de vingt-huit jours,
/// des semaines de sept jours, quatre saisons de trois mois.
/// </summary>
public static class Calendrier
{
    /// <summary>Un jour par étoile.</summary>
    public const int JoursParSemaine = 7;

    public const int JoursParMois = 28;
    public const int MoisParAnnee = 12;
    public const int JoursParAnnee = JoursParMois * MoisParAnnee;

    /// <summary>L’an du premier jour de ce calendrier.</summary>
    public const int PremiereAnnee = 761;

    public const int JourDeLaPleineLune = 14;
    private const double HeureDeLaPleineLune = 21.0;

    /// <summary>Le cinquième mois, en été.</summary>
    public const int MoisDuBudokai = 4;

    public const int JourDuBudokai = 21;
    private const double HeureDuBudokai = 10.0;

    /// <summary>La date du monde, jusqu’à l’heure (le jour et l’heure se tirent du seul instant).</summary>
    public static Date Maintenant => DateDe(Time.TempsDuJeu);

    /// <summary>L’instant d’où le monde compte ses jours.</summary>
    private static readonly DateTime Origine = new DateTime(2000, 1, 1).AddDays(3080);

    private static readonly CultureInfo Francais = CultureInfo.GetCultureInfo("fr-FR");

    public readonly record struct Date(
        long Numero, int Annee, int Mois, int Jour, double Heure)
    {
        /// <summary>1 à 7.</summary>
        public int JourDeSemaine => (Jour - 1) % JoursParSemaine + 1;

        public Saison Saison => SaisonDu(Mois);

        /// <summary>Le mois compté depuis le premier mois de <see cref="PremiereAnnee"/>.</summary>
        public long MoisAbsolu => (Annee - PremiereAnnee) * (long)MoisParAnnee + Mois;

        /// <summary>L’instant : le jour, avec l’heure en décimales.</summary>
        public double Instant => Numero + Heure / 24.0;
    }

    public enum Saison
    {
        Printemps,
        Ete,
        Automne,
        Hiver,
    }

    public static Date DateDe(DateTime temps)
    {
        var instant = (temps - Origine).TotalDays;

        // Splitting off the fractional day keeps the hour in [0, 24) even before the origin:
        // instant -0.25 gives day -1 at hour 18.
        return DateDuJour((long)Math.Floor(instant), (instant - Math.Floor(instant)) * 24.0);
    }

    private static Date DateDuJour(long numero, double heure)
    {
        // Floor division keeps a day before the origin in the previous year: day -1 gives year
        // offset -1 and day 335 of that year, so the 28th of month 11 in 760.
        var annee = Division(numero, JoursParAnnee);
        var dernierJour = (int)(numero - annee * JoursParAnnee);

        // Months are counted from 0 and days of the month from 1.
        return new Date(
            numero,
            PremiereAnnee + (int)annee,
            dernierJour / JoursParMois,
            dernierJour % JoursParMois + 1,
            heure
        );
    }

    /// <summary>Le premier jour du mois — pour ajouter des jours à un mois, pas des mois à un jour.</summary>
    public static long PremierJourDu(long moisAbsolu) => moisAbsolu * JoursParMois;

    /// <summary>L’année et le mois d’un mois absolu — l’inverse de <see cref="Date.MoisAbsolu"/>.</summary>
    public static (int Annee, int Mois) MoisDe(long moisAbsolu)
    {
        var annee = Division(moisAbsolu, MoisParAnnee);

        return (PremiereAnnee + (int)annee, (int)(moisAbsolu - annee * MoisParAnnee));
    }

    /// <summary>La saison d’un mois : trois mois chacune.</summary>
    public static Saison SaisonDu(int mois) => (Saison)(Math.Clamp(mois, 0, 11) / 3);

    /// <summary>
    /// La division arrondie vers le bas — pour qu’une date avant l’an 761 retombe juste
    /// plutôt qu’à l’envers (l’arrondi vers zéro de C#).
    /// </summary>
    private static long Division(long a, long b) => a >= 0 ? a / b : -((-a + b - 1) / b);

    /// <summary>
    /// La phase de lune du jour : huit états, la pleine lune au seul quatorzième jour.
    /// </summary>
    public static int PhaseDeLune(int jour)
    {
        // Eight phases spread over 28 days. Day 14 gives 4, day 28 gives 8 % 8 = 0, and day 1
        // gives 0.29, which rounds to 0.
        var phase = (int)Math.Round(jour * 8d / JoursParMois) % 8;

        // Days 13 and 15 also round to 4, so they are pushed to 3 and 5. Only day 14 keeps the
        // full-moon phase.
        return phase == 4 && jour != JourDeLaPleineLune ? jour < JourDeLaPleineLune ? 3 : 5 : phase;
    }

    public static string NomDuMois(int mois) => mois switch
    {
        0 => Strings.Calendar.TurtleMonth,
        1 => Strings.Calendar.CraneMonth,
        2 => Strings.Calendar.CloudMonth,
        3 => Strings.Calendar.DragonMonth,
        MoisDuBudokai => Strings.Calendar.TournamentMonth,
        5 => Strings.Calendar.SunMonth,
        6 => Strings.Calendar.MonkeyMonth,
        7 => Strings.Calendar.MoonMonth,
        8 => Strings.Calendar.SnakeMonth,
        9 => Strings.Calendar.WolfMonth,
        10 => Strings.Calendar.SnowMonth,
        _ => Strings.Calendar.EnmaMonth,
    };

    public static string NomDeSaison(Saison saison) => saison switch
    {
        Saison.Printemps => Strings.Calendar.Spring,
        Saison.Ete => Strings.Calendar.Summer,
        Saison.Automne => Strings.Calendar.Autumn,
        _ => Strings.Calendar.Winter,
    };

    public static string NomDuJour(int jourDeSemaine) => jourDeSemaine > 1 ?
        Strings.Calendar.Stars.ToString(jourDeSemaine) :
        Strings.Calendar.OneStar;

    public static string JourEtMois(int jour, int mois) =>
        (jour == 1 ? Strings.Calendar.FirstOfMonth : Strings.Calendar.DayOfMonth).ToString(jour, NomDuMois(mois));

    /// <summary>L’heure d’horloge d’une heure possiblement hors [0 ; 24].</summary>
    public static string TexteHeure(double heure)
    {
        // Both modulos bring negative or large hours into one day: -1.5 becomes 22.5, which is
        // 1350 minutes, shown as "22:30".
        var total = (int)(((heure % 24) + 24) % 24 * 60.0);

        return $"{total / 60:00}:{total % 60:00}";
    }

    /// <summary>L’instant de la prochaine pleine lune : le soir de son quatorzième jour, ou passée à l’aube prochaine.</summary>
    public static double ProchainePleineLune(Date maintenant)
    {
        // Day 14 of the current month at 21:00. The day index is 0-based, hence the -1.
        var pleineLune = PremierJourDu(maintenant.MoisAbsolu) + JourDeLaPleineLune - 1 + HeureDeLaPleineLune / 24.0;

        // The full moon stays "next" for 1/3 day after it starts, until 05:00 the next morning.
        // After that it moves to the next month.
        return maintenant.Instant <= pleineLune + 1.0 / 3 ? pleineLune : pleineLune + JoursParMois;
    }

    /// <summary>L’instant du prochain Budokai : le matin de sa date, ou passé jusqu’à l’an d’après.</summary>
    public static double ProchainBudokai(Date maintenant)
    {
        // Subtracting Mois gives month 0 of the current year. The tournament is then 4 × 28 + 20
        // days later, at 10:00.
        var budokai = PremierJourDu(maintenant.MoisAbsolu - maintenant.Mois) + JoursParMois * MoisDuBudokai + JourDuBudokai - 1 +
                      HeureDuBudokai / 24.0;

        // It stays current for another 10 hours, until 20:00 that day, and then moves one year on.
        return maintenant.Instant <= budokai + HeureDuBudokai / 24.0 ? budokai : budokai + JoursParAnnee;
    }

    /// <summary>La prochaine saison du monde, et l’instant où elle commence.</summary>
    public static (Saison Saison, double Instant) SaisonSuivante(Date maintenant)
    {
        // Goes back to the first month of the current season, then forward three months. Month 11
        // goes back to 9, then on to 12, which is month 0 of the next year.
        var debut = maintenant.MoisAbsolu - maintenant.Mois % 3 + 3;

        return (SaisonDu(MoisDe(debut).Mois), PremierJourDu(debut));
    }

    public static Date DateA(double instant) => DateDuJour((long)Math.Floor(instant), (instant - Math.Floor(instant)) * 24.0);

    /// <summary>La prochaine étape de la journée du monde, et son nom (aube, jour, crépuscule, nuit).</summary>
    public static (string Nom, double Heures) ProchaineEtape(double heure)
    {
        var étapes = new[]
        {
            (4d, Strings.Calendar.Dawn),
            (7d, Strings.Calendar.Daylight),
            (19d, Strings.Calendar.Sunset),
            (22d, Strings.Calendar.Night),
        };

        // Brings the hour into [0, 24), the same way TexteHeure does.
        heure = ((heure % 24) + 24) % 24;

        foreach (var (heureEtape, nom) in étapes)
        {
            if (heureEtape > heure)
            {
                return (nom, heureEtape - heure);
            }
        }

        // Past the last stage, the next one is dawn tomorrow: from 23:00 that is 4 + 24 - 23 = 5
        // hours.
        return (étapes[0].Item2, étapes[0].Item1 + 24 - heure);
    }

    /// <summary>« ce soir », « demain », « dans N jours »…</summary>
    public static string Echeance(Date maintenant, double instant, bool laNuit)
    {
        // Compares day numbers, not instants. Anything on the current day, or already past, counts
        // as "today" or "tonight".
        var jours = (long)Math.Floor(instant) - maintenant.Numero;

        return jours <= 0 ? (laNuit ? Strings.Calendar.Tonight : Strings.Calendar.TodayLower) :
            jours == 1 ? Strings.Calendar.Tomorrow : Strings.Calendar.InDays.ToString(jours);
    }

    /// <summary>
    /// Des jours du monde en temps réel joueur — pour une durée vue par le joueur qui la passe.
    /// </summary>
    public static string EnTempsReel(double jours)
    {
        // World days are turned into hours, then divided by Time.Vitesse. Negative input counts as
        // zero.
        var heures = Math.Max(0, jours) * 24 / Time.Vitesse;

        if (heures < 1)
        {
            // Never shows 0 minutes. A very short wait still reads as one minute.
            var minutes = Math.Max(1, (int)Math.Round(heures * 60));

            return (minutes == 1 ? Strings.Calendar.RealOneMinute : Strings.Calendar.RealMinutes).ToString(minutes);
        }

        // The cutoff is 23.5 rather than 24, so the rounded hour count never reaches 24.
        if (heures < 23.5)
        {
            var heuresEntieres = (int)Math.Round(heures);

            return (heuresEntieres == 1 ? Strings.Calendar.RealOneHour : Strings.Calendar.RealHours)
                .ToString(heuresEntieres);
        }

        var joursReels = heures / 24;

        return (joursReels < 2 ? Strings.Calendar.RealOneDay : Strings.Calendar.RealDays).ToString(
            joursReels.ToString("0.#", Francais)
        );
    }

    /// <summary>Un temps réel exact, en minutes ou en heures et minutes.</summary>
    public static string DureeCourte(double secondes)
    {
        // Rounds up, with a floor of one minute: 61 s gives 2 min, and 0 s gives 1 min. 3660 s
        // gives 61 minutes, shown as 1 h 1 min.
        var minutes = Math.Max(1, (int)Math.Ceiling(secondes / 60d));
        return minutes >= 60
            ? Strings.Calendar.ShortHours.ToString(minutes / 60, minutes % 60)
            : Strings.Calendar.ShortMinutes.ToString(minutes);
    }

    /// <summary>Une durée, dite en heures jusqu’à quarante-huit puis en semaines ou en jours et heures.</summary>
    public static string Duree(double heures)
    {
        if (heures < 1)
        {
            return Strings.Calendar.DurationMinutes.ToString(Math.Max(1, (int)Math.Round(heures * 60)));
        }

        if (heures < 48)
        {
            // The tolerance catches values that are almost exactly one hour after floating-point
            // arithmetic.
            return Math.Abs(heures - 1) < 0.01
                ? Strings.Calendar.DurationOneHour
                : Strings.Calendar.DurationHours.ToString(heures.ToString("0.#", Francais));
        }

        var jours = heures / 24;
        var semaines = jours / JoursParSemaine;

        // Weeks are used only for two or more whole weeks: 336 h is 14 days, which is 2 weeks. 360
        // h falls through to days and hours.
        if (semaines >= 2 && Math.Abs(semaines - Math.Round(semaines)) < 0.01)
        {
            return Strings.Calendar.DurationWeeks.ToString((int)Math.Round(semaines));
        }

        // The small offset keeps a value like 2.9999 days from dropping to 2 days plus 24 hours.
        var entiers = (int)Math.Floor(jours + 0.001);
        var heuresRestantes = (int)Math.Round((jours - entiers) * 24);

        return heuresRestantes > 0
            ? Strings.Calendar.DurationDaysHours.ToString(entiers, heuresRestantes)
            : Strings.Calendar.DurationDays.ToString(entiers);
    }
}
