using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Ornaments;
using Intersect.Framework.Core.GameObjects.Titles;
using Intersect.GameObjects;

namespace Intersect.Client.Entities;

/// <summary>
/// Ce que le joueur a gagné : sa classe, son expérience, son karma, ses titres et parures, les enseignements
/// des maîtres, ses métiers et ses quêtes, tels que le serveur les dit.
/// </summary>
public partial class Player
{
    public Guid Class { get; set; }

    public Access AccessLevel { get; set; }

    public long Experience { get; set; }

    public long ExperienceToNextLevel { get; set; }

    public int StatPoints { get; set; }

    /// <summary>La fin du combat en cours (<see cref="Framework.Core.Timing.Global"/>, Milliseconds).</summary>
    public long CombatTimer { get; set; }

    #region Le karma

    public int Karma { get; set; }

    public KarmaTier KarmaTier { get; set; }

    #endregion

    #region Les titres et les parures

    public Guid TitleId { get; set; }

    public Guid[] TitleIds { get; set; } = [];

    public TitleDescriptor? Title => TitleId != Guid.Empty && TitleDescriptor.TryGet(TitleId, out var title) ? title : null;

    public Guid OrnamentId { get; set; }

    public Guid[] OrnamentIds { get; set; } = [];

    public OrnamentDescriptor? Ornament =>
        OrnamentId != Guid.Empty && OrnamentDescriptor.TryGet(OrnamentId, out var ornament) ? ornament : null;

    #endregion

    #region Les enseignements

    public TeachingMaster TeachingMain { get; set; }

    public TeachingMaster TeachingSecondary { get; set; }

    /// <summary>Le rang de chaque enseignement, par son identifiant.</summary>
    public Dictionary<string, int> TeachingRanks { get; set; } = [];

    /// <summary>Les épreuves des maîtres, réussies ou non, par leur identifiant.</summary>
    public Dictionary<string, bool> TeachingTrials { get; set; } = [];

    /// <summary>Counts the teachings the server has sent: a screen that saw this number has nothing new to read.</summary>
    public int TeachingsVersion { get; set; }

    public bool HasPassedTrial(TeachingTrialInfo? trial) =>
        trial != null && TeachingTrials.TryGetValue(trial.Id, out var passed) && passed;

    #endregion

    #region Les métiers

    /// <summary>Le niveau de chaque métier.</summary>
    public int[] ProfessionLevels { get; set; } = [];

    public long[] ProfessionExperience { get; set; } = [];

    public long[] ProfessionNextLevel { get; set; } = [];

    public int ProfessionMaximumLevel { get; set; }

    /// <summary>Ce que chaque niveau de métier ajoute à la vitesse, en pour cent.</summary>
    public double ProfessionSpeedPerLevel { get; set; }

    public double ProfessionRarityPerLevel { get; set; }

    public double ProfessionAbundancePerLevel { get; set; }

    public double ProfessionPreciseBase { get; set; }

    public double ProfessionPrecisePerLevel { get; set; }

    public double ProfessionCraftExperiencePerSecond { get; set; } = 10;

    /// <summary>Change à chaque nouvelle des métiers, pour que les fenêtres se refassent.</summary>
    public int ProfessionsVersion { get; set; }

    public int ProfessionLevel(int profession) =>
        profession >= 0 && profession < ProfessionLevels.Length ? Math.Max(1, ProfessionLevels[profession]) : 1;

    /// <summary>Le premier bonus que chaque niveau d'un métier donne : la vitesse du travail.</summary>
    public double ProfessionFirstBonusPerLevel(int profession) => ProfessionSpeedPerLevel;

    /// <summary>La chance d'un coup précis dans ce métier, selon son niveau.</summary>
    public double PreciseChance(int profession) =>
        ProfessionPreciseBase + ProfessionPrecisePerLevel * (ProfessionLevel(profession) - 1);

    #endregion

    #region Les quêtes

    public Dictionary<Guid, QuestProgress> QuestProgress { get; set; } = [];

    /// <summary>Les quêtes que le joueur a cachées de son journal.</summary>
    public Guid[] HiddenQuests { get; set; } = [];

    #endregion
}
