/*
 * Holds the karma system's tunable settings with their defaults, plus a few helpers that read
 * them. TierOf places a karma value against the hero, criminal and suspect thresholds.
 * PoliceGradeOf and RibbonGradeOf turn a reputation into a grade index using a comma-separated
 * threshold string. ForGrade uses such an index to pick one entry from a parallel per-grade list.
 * Every list is parsed again through ParseList on each call, so a changed string property applies
 * to the next call. Article maps a black-market article to its configured price, grade and item
 * name, and IsHideout tests a map name against a prefix.
 */
namespace Intersect.Config;

public class KarmaOptions
{
    /// <summary>
    /// Both sides are trimmed at the start and compared without regard to case, so with the default
    /// prefix "  repaire nord" matches. A blank prefix makes every map a non-hideout, and a blank
    /// map name is never a hideout.
    /// </summary>
    public bool IsHideout(string mapName) =>
        !string.IsNullOrWhiteSpace(HideoutMapPrefix) &&
        !string.IsNullOrWhiteSpace(mapName) &&
        mapName.TrimStart().StartsWith(HideoutMapPrefix.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the last index whose threshold is at or below the reputation. The loop never breaks,
    /// so with an unsorted list a later match overrides an earlier one. With the defaults
    /// "0,100,300,600,1000,1600", a reputation of 450 meets 0, 100 and 300 and yields grade 2. A
    /// reputation below every threshold, or an empty list, yields 0.
    /// </summary>
    public int RibbonGradeOf(int reputation)
    {
        var thresholds = ParseList(RibbonGradeThresholds);
        var grade = 0;
        for (var index = 0; index < thresholds.Length; index++)
        {
            if (reputation >= thresholds[index])
            {
                grade = index;
            }
        }

        return grade;
    }

    /// <summary>
    /// Any value other than SmokeBomb or Disguise falls to the jammer settings, including undefined
    /// enum values.
    /// </summary>
    public (long Price, int Grade, string ItemName) Article(BlackMarketArticle article) => article switch
    {
        BlackMarketArticle.SmokeBomb => (SmokeBombPrice, SmokeBombGrade, SmokeBombItemName),
        BlackMarketArticle.Disguise => (DisguisePrice, DisguiseGrade, DisguiseItemName),
        _ => (JammerPrice, JammerGrade, JammerItemName),
    };

    /// <summary>
    /// A null list counts as empty. Blank entries are dropped after trimming, but an entry that
    /// does not parse becomes 0 instead of being removed, so it keeps its position. For example,
    /// "3, x,,5" gives [3, 0, 5].
    /// </summary>
    public static int[] ParseList(string list) =>
        (list ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => int.TryParse(value, out var parsed) ? parsed : 0)
            .ToArray();

    /// <summary>
    /// Works the same way as RibbonGradeOf but reads PoliceGradeThresholds. The index it returns is
    /// the kind ForGrade expects for the police per-grade lists.
    /// </summary>
    public int PoliceGradeOf(int reputation)
    {
        var thresholds = ParseList(PoliceGradeThresholds);
        var grade = 0;
        for (var index = 0; index < thresholds.Length; index++)
        {
            if (reputation >= thresholds[index])
            {
                grade = index;
            }
        }

        return grade;
    }

    /// <summary>
    /// The grade is clamped into the list, so an index past either end reads the first or last
    /// entry. An empty list gives 0. With "3,3,4,4,5,5", grade 9 reads index 5 and returns 5, and
    /// grade -1 reads index 0 and returns 3.
    /// </summary>
    public static int ForGrade(string list, int grade)
    {
        var values = ParseList(list);
        if (values.Length == 0)
        {
            return 0;
        }

        return values[Math.Clamp(grade, 0, values.Length - 1)];
    }

    /// <summary>
    /// Order matters: Hero is tested first, so it wins if the thresholds overlap. Criminal uses an
    /// inclusive bound, while Neutral needs karma strictly above the suspect threshold. With the
    /// defaults, 500 is Hero, -600 is Criminal, -200 and -400 are Suspect, and -199 is Neutral.
    /// </summary>
    public KarmaTier TierOf(int karma)
    {
        if (karma >= HeroThreshold)
        {
            return KarmaTier.Hero;
        }

        if (karma <= CriminalThreshold)
        {
            return KarmaTier.Criminal;
        }

        if (karma > SuspectThreshold)
        {
            return KarmaTier.Neutral;
        }

        return KarmaTier.Suspect;
    }

    public int Minimum { get; set; } = -1000;
    public int Maximum { get; set; } = 1000;

    public int HeroThreshold { get; set; } = 500;

    public int SuspectThreshold { get; set; } = -200;

    public int CriminalThreshold { get; set; } = -600;

    public int AggressorSeconds { get; set; } = 60;

    public int MurderPenalty { get; set; } = 100;
    public int WeakVictimPenalty { get; set; } = 200;
    public int WeakVictimLevelGap { get; set; } = 10;

    public int SuspectKillReward { get; set; } = 25;
    public int CriminalKillReward { get; set; } = 100;

    public int CriminalDeathPurge { get; set; } = 150;

    public int MonsterReward { get; set; } = 1;

    public int MonsterLevelGap { get; set; } = 5;

    public int RewardCooldownMinutes { get; set; } = 60;

    public bool AllowRewardsFromSameAddress { get; set; }

    public string HellMapName { get; set; } = "Enfer";

    public int HellSpawnX { get; set; } = 15;

    public int HellSpawnY { get; set; } = 12;

    public int HellSentenceMinMinutes { get; set; } = 10;
    public int HellSentenceMaxMinutes { get; set; } = 30;
    public int HellBailKarma { get; set; } = -599;
    public int HellServedKarma { get; set; }
    public long HellBailMin { get; set; } = 2000;
    public long HellBailMax { get; set; } = 5000;

    public string HellCounterEventName { get; set; } = "Guichet de l'Enfer";

    public string PoliceNpcNames { get; set; } = "Policier";

    public int PoliceSpeedPercent { get; set; } = 90;

    public int PoliceLungeTiles { get; set; } = 2;

    public int PoliceSightTiles { get; set; } = 7;

    public int PoliceNoticeMilliseconds { get; set; } = 600;

    public int PoliceGiveUpSeconds { get; set; } = 4;

    public string PrisonMapName { get; set; } = "Prison";

    public int PrisonSpawnX { get; set; } = 15;

    public int PrisonSpawnY { get; set; } = 14;

    public int PrisonSentenceMinMinutes { get; set; } = 5;
    public int PrisonSentenceMaxMinutes { get; set; } = 15;
    public long PrisonBailMin { get; set; } = 1000;
    public long PrisonBailMax { get; set; } = 2500;
    public string PrisonCounterEventName { get; set; } = "Guichet de la prison";

    public int PrisonBailKarma { get; set; } = -599;
    public int PrisonServedKarma { get; set; }

    public long BountyPerMurder { get; set; } = 1000;

    public int BountyShareSeconds { get; set; } = 30;

    public int BountyPartyRange { get; set; } = 10;

    public int BountyLevelGap { get; set; } = 10;

    public int BountyLevelGapPercent { get; set; } = 50;

    public string TrackingRadarItemName { get; set; } = "Radar de Traque";

    public string WantedBoardEventName { get; set; } = "Avis de recherche";

    public int OutlawLogoutSeconds { get; set; } = 30;

    /// <summary>Une carte dont le nom commence par ce mot est un repaire. Vide = aucune carte.</summary>
    public string HideoutMapPrefix { get; set; } = "Repaire";

    public int WantedMaxContracts { get; set; } = 3;
    public int WantedContractHours { get; set; } = 24;

    /// <summary>
    /// These comma-separated lists are read through ParseList. Each default list below has six
    /// entries, one per threshold, so a grade from PoliceGradeOf lines up with a position in them
    /// through ForGrade.
    /// </summary>
    public string PoliceGradeThresholds { get; set; } = "0,100,300,600,1000,1600";
    public string PoliceGradeBountiesPerDay { get; set; } = "3,3,4,4,5,5";
    public string PoliceGradeRadarDiscount { get; set; } = "0,10,10,20,20,20";
    public int PoliceEliteBonusGrade { get; set; } = 3;
    public int PoliceEliteBonusPercent { get; set; } = 25;
    public int ReputationPoliceBounty { get; set; } = 20;
    public int ReputationCriminalDown { get; set; } = 40;

    public int RibbonSabotageBountyPercent { get; set; } = 20;

    public int RibbonSabotageHitSeconds { get; set; } = 60;

    public int PoliceSaboteurReputation { get; set; } = 30;

    public long PoliceBountyZeniBase { get; set; } = 100;

    public long PoliceBountyZeniPerLevel { get; set; } = 50;

    public long PoliceBountyExperiencePerLevel { get; set; } = 20;

    public int PoliceBountyMinSharePercent { get; set; } = 10;

    public int PoliceBountyLevelBand { get; set; } = 2;

    public int AnnouncementSeconds { get; set; } = 8;

    public string TraffickerEventName { get; set; } = "Trafiquant";

    public string SmokeBombItemName { get; set; } = "Fumigène";
    public string DisguiseItemName { get; set; } = "Déguisement";
    public string JammerItemName { get; set; } = "Brouilleur";
    public long SmokeBombPrice { get; set; } = 600;
    public long DisguisePrice { get; set; } = 1200;
    public long JammerPrice { get; set; } = 1800;

    public int SmokeBombGrade { get; set; }
    public int DisguiseGrade { get; set; } = 2;
    public int JammerGrade { get; set; } = 3;
    public int DisguiseSeconds { get; set; } = 300;
    public int JammerSeconds { get; set; } = 300;
    public int SmokeEscapeSeconds { get; set; } = 8;

    /// <summary>
    /// This list is independent of PoliceGradeThresholds even though the defaults are the same, and
    /// RibbonGradeOf reads it.
    /// </summary>
    public string RibbonGradeThresholds { get; set; } = "0,100,300,600,1000,1600";

    public int RibbonMaxContracts { get; set; } = 1;
    public int RibbonContractsPerDay { get; set; } = 3;
    public int RibbonHeroLevelGap { get; set; } = 5;
    public int RibbonArrestReputationLoss { get; set; } = 50;

    public string RibbonFenceEventName { get; set; } = "Receleur";
    public long RibbonSmugglingZeniBase { get; set; } = 200;

    public long RibbonSmugglingZeniPerLevel { get; set; } = 45;
    public int RibbonSmugglingReputation { get; set; } = 25;
    public int RibbonSmugglingGrade { get; set; }

    public long RibbonHeadZeniBase { get; set; } = 300;
    public long RibbonHeadZeniPerLevel { get; set; } = 100;
    public int RibbonHeadReputation { get; set; } = 60;
    public int RibbonHeadGrade { get; set; } = 3;

    public int RibbonSeizurePercent { get; set; } = 25;

    public long RibbonSabotageZeniBase { get; set; } = 300;
    public long RibbonSabotageZeniPerLevel { get; set; } = 85;
    public int RibbonSabotageReputation { get; set; } = 40;
    public int RibbonSabotageGrade { get; set; } = 1;
}
