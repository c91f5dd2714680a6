/*
 * Maps each DungeonFeat to what an achievement needs: its score, the lowest difficulty at which a
 * clear counts, a display title and a condition text. It also builds the string keys for
 * per-dungeon and career achievements. Every lookup is a switch whose default arm returns 0,
 * Normal or an empty string, so a feat without an arm falls back to that value rather than
 * throwing. The feats are also grouped into three static arrays: Base rules per dungeon, Career
 * rules counted across all dungeons, and Custom rules.
 */
using System;

namespace Intersect.Framework.Core.GameObjects.Dungeons;

public static class DungeonAchievementRules
{
    /// <summary>The achievement category the client explorer filters on.</summary>
    public const string Category = "Donjons";

    /// <summary>Runs needed for the regular feat.</summary>
    public const int RegularRuns = 10;

    /// <summary>Different dungeons needed for the explorer feat.</summary>
    public const int ExplorerDungeons = 5;

    /// <summary>Runs needed for the veteran feat.</summary>
    public const int VeteranRuns = 100;

    /// <summary>The score a feat is worth.</summary>
    public static int Points(DungeonFeat feat) => feat switch
    {
        DungeonFeat.CompleteNormal => RegularRuns,
        DungeonFeat.CompleteHard => 20,
        DungeonFeat.CompleteHeroic => 40,
        DungeonFeat.NoBeans => 25,
        DungeonFeat.UnderTarget => 25,
        DungeonFeat.Solo => 30,
        DungeonFeat.Regular => 15,
        DungeonFeat.Explorer => 30,
        DungeonFeat.Veteran => 50,
        DungeonFeat.Legend => VeteranRuns,
        _ => 0,
    };

    /// <summary>The difficulty below which a clear settles nothing.</summary>
    public static DungeonDifficulty MinDifficulty(DungeonFeat feat) => feat switch
    {
        DungeonFeat.CompleteHard or DungeonFeat.NoBeans or DungeonFeat.UnderTarget or
        DungeonFeat.Solo => DungeonDifficulty.Hard,
        DungeonFeat.CompleteHeroic => DungeonDifficulty.Heroic,
        _ => DungeonDifficulty.Normal,
    };

    /// <summary>The title the game master names the rule with.</summary>
    public static string Name(DungeonFeat feat) => feat switch
    {
        DungeonFeat.CompleteNormal => "Terminer en Normal",
        DungeonFeat.CompleteHard => "Terminer en Difficile",
        DungeonFeat.CompleteHeroic => "Terminer en Héroïque",
        DungeonFeat.NoBeans => "Sans filet",
        DungeonFeat.UnderTarget => "Contre la montre",
        DungeonFeat.Solo => "Loup solitaire",
        DungeonFeat.Regular => "Habitué",
        DungeonFeat.NpcUntouched => "Intouchable",
        DungeonFeat.RoomUnderSeconds => "Salle éclair",
        DungeonFeat.RoomWithoutKo => "Salle sans K.O.",
        DungeonFeat.Explorer => "Explorateur",
        DungeonFeat.Veteran => "Vétéran",
        DungeonFeat.Legend => "Légende",
        _ => string.Empty,
    };

    /// <summary>The condition text shown for the rule.</summary>
    public static string Condition(DungeonFeat feat, int targetSeconds = 0) => feat switch
    {
        DungeonFeat.CompleteNormal => "Terminer le donjon en Normal ou plus",
        DungeonFeat.CompleteHard => "Terminer le donjon en Difficile ou plus",
        DungeonFeat.CompleteHeroic => "Terminer le donjon en Héroïque",
        DungeonFeat.NoBeans => "Difficile ou plus, sans utiliser de haricot",
        DungeonFeat.UnderTarget => $"Difficile ou plus, en moins de {Clock(targetSeconds)}",
        DungeonFeat.Solo => "Difficile ou plus, seul",
        DungeonFeat.Regular => $"Terminer le donjon {RegularRuns} fois, toutes difficultés",
        DungeonFeat.Explorer => $"Terminer {ExplorerDungeons} donjons différents",
        DungeonFeat.Veteran => $"Terminer {VeteranRuns} donjons",
        DungeonFeat.Legend => "Terminer tous les donjons en Héroïque",
        _ => string.Empty,
    };

    /// <summary>
    /// Any value other than Hard or Heroic reads as "Normal", including a cast integer outside the
    /// enum.
    /// </summary>
    public static string DifficultyName(DungeonDifficulty difficulty) => difficulty switch
    {
        DungeonDifficulty.Hard => "Difficile",
        DungeonDifficulty.Heroic => "Héroïque",
        _ => "Normal",
    };

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens, and the feat is written as
    /// its integer value. Renumbering DungeonFeat therefore changes every stored key.
    /// </summary>
    public static string Id(Guid dungeonId, DungeonFeat feat) => $"dungeon:{dungeonId:N}:{(int)feat}";

    /// <summary>
    /// Has no dungeon part because career feats are counted across all dungeons. Like Id, it
    /// depends on the feat's integer value.
    /// </summary>
    public static string CareerId(DungeonFeat feat) => $"dungeon-career:{(int)feat}";

    /// <summary>
    /// Formats a duration as m:ss below one hour and as h:mm:ss from 3600 seconds up. Minutes are
    /// not padded below an hour, so 599 gives "9:59".
    /// </summary>
    public static string Clock(int seconds)
    {
        // Negative input shows as zero, so -5 gives "0:00".
        seconds = Math.Max(0, seconds);
        // Worked examples: 75 gives "1:15". 3725 gives 3725/3600 = 1 hour, (3725/60)%60 = 2
        // minutes and 3725%60 = 5 seconds, which is "1:02:05".
        return seconds < 3600 ? $"{seconds / 60}:{seconds % 60:00}" : $"{seconds / 3600}:{(seconds / 60) % 60:00}:{seconds % 60:00}";
    }

    /// <summary>The per-dungeon rules.</summary>
    public static readonly DungeonFeat[] Base =
    [
        DungeonFeat.CompleteNormal,
        DungeonFeat.CompleteHard,
        DungeonFeat.CompleteHeroic,
        DungeonFeat.NoBeans,
        DungeonFeat.UnderTarget,
        DungeonFeat.Solo,
        DungeonFeat.Regular,
    ];

    /// <summary>The rules counted across all dungeons.</summary>
    public static readonly DungeonFeat[] Career =
    [
        DungeonFeat.Explorer,
        DungeonFeat.Veteran,
        DungeonFeat.Legend,
    ];

    /// <summary>
    /// Points and Condition have no arm for these three feats, so they score 0 and have an empty
    /// condition text. Name does give each of them a title.
    /// </summary>
    public static readonly DungeonFeat[] Custom =
    [
        DungeonFeat.NpcUntouched,
        DungeonFeat.RoomUnderSeconds,
        DungeonFeat.RoomWithoutKo,
    ];
}
