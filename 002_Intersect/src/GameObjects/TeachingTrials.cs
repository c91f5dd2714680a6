/*
 * Lists the masters' trials as a fixed array and looks them up by id, by master and level, or by
 * the technique they unlock. Every lookup is a linear first-match scan that yields null when
 * nothing matches.
 */
using Intersect.Config;

namespace Intersect.GameObjects;


/// Une épreuve de maître ; Attaque est la technique qu'elle débloque, Aucune sinon.
public sealed record TeachingTrialInfo(
    string Id, TeachingMaster Master, int Level, string Name, bool Implemented,
    TechniqueDeMaitre Attaque = TechniqueDeMaitre.Aucune);

/// Toutes les épreuves : une au niveau 10 et une au niveau 40 par maître, plus celles qui
/// débloquent une technique.
public static class TeachingTrials
{
    public const int MainLevel = 10;
    public const int OpenLevel = 20;
    /// <summary>
    /// Tied to Teachings.SecondaryLevel (40), so the level-40 trials follow the secondary-master
    /// threshold.
    /// </summary>
    public const int SecondaryLevel = Teachings.SecondaryLevel;

    /// <summary>
    /// ForOath relies on each master having exactly one trial at MainLevel and one at
    /// SecondaryLevel; the technique trials sit at levels 20, 35 and 50, so they never shadow
    /// those.
    /// </summary>
    public static readonly TeachingTrialInfo[] All =
    [
        new("piccolo-10", TeachingMaster.Piccolo, MainLevel, "Le mur", true),
        new("tortue-10", TeachingMaster.Tortue, MainLevel, "L'entraînement de la Tortue", true),
        new("tenshinhan-10", TeachingMaster.Tenshinhan, MainLevel, "Les lanternes de ki", true),
        new("krillin-10", TeachingMaster.Krillin, MainLevel, "Le cercle des blessés", true),
        new("piccolo-40", TeachingMaster.Piccolo, SecondaryLevel, "Le gardien de Gohan", true),
        new("tortue-40", TeachingMaster.Tortue, SecondaryLevel, "Le tournoi de l'île", true),
        new("tenshinhan-40", TeachingMaster.Tenshinhan, SecondaryLevel, "Le Tri-Faisceau", true),
        new("krillin-40", TeachingMaster.Krillin, SecondaryLevel, "La meute du lac", true),
        new(
            "tenshinhan-eblouissement",
            TeachingMaster.Tenshinhan,
            20,
            "L'éclair du soleil",
            true,
            TechniqueDeMaitre.Eblouissement),
        new(
            "krillin-kienzan",
            TeachingMaster.Krillin,
            35,
            "Le disque",
            true,
            TechniqueDeMaitre.Kienzan),
        new(
            "piccolo-makankosappo",
            TeachingMaster.Piccolo,
            50,
            "La file",
            true,
            TechniqueDeMaitre.Makankosappo)
    ];

    /// L'épreuve qui débloque CETTE technique.
    public static TeachingTrialInfo ForAttaque(TechniqueDeMaitre attaque) =>
        attaque == TechniqueDeMaitre.Aucune ? null : All.FirstOrDefault(trial => trial.Attaque == attaque);

    /// <summary>
    /// Ids are unique in All, so the first match is the only one.
    /// </summary>
    public static TeachingTrialInfo Find(string id) => All.FirstOrDefault(trial => trial.Id == id);

    /// <summary>
    /// Find(Tenshinhan, 20) returns the trial that unlocks Eblouissement.
    /// </summary>
    public static TeachingTrialInfo Find(TeachingMaster master, int level) =>
        All.FirstOrDefault(trial => trial.Master == master && trial.Level == level);

    /// <summary>
    /// ForOath(Krillin, true) looks up Krillin at level 40 and returns the "krillin-40" trial.
    /// </summary>
    public static TeachingTrialInfo ForOath(TeachingMaster master, bool secondary = false) =>
        Find(master, secondary ? SecondaryLevel : MainLevel);
}
