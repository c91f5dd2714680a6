using System;

using MessagePack;

namespace Intersect.Framework.Core.GameObjects.Rankings;

/// <summary>
/// The constants of the ranking facility, shared by the server computations and the
/// clients (who only display).
/// </summary>
public static class RankingRules
{
    /// <summary>The leaderboard's entry count.</summary>
    public const int TopCount = 100;

    /// <summary>How often boards are recomputed.</summary>
    public const int ComputeIntervalSeconds = 300;

    /// <summary>
    /// How many members a guild's score takes into account.
    /// </summary>
    public const int GuildTopMembers = 20;

    /// <summary>The weeks' shared start: Monday 06:00.</summary>
    public const int WeekResetHour = 6;

    /// <summary>
    /// The titles the week's winners wear.
    /// </summary>
    public static readonly Guid ChampionTitleId = new("A7C4E1B2-5D3F-4E8A-9B61-2F0C7D4E1A01");

    /// <summary>
    /// Worn by the other rewarded places below first.
    /// </summary>
    public static readonly Guid PodiumTitleId = new("A7C4E1B2-5D3F-4E8A-9B61-2F0C7D4E1A02");

    /// <summary>Ranks the weekly award covers.</summary>
    public const int RewardedPlaces = 3;

    /// <summary>Monday 06:00 starting the week containing <paramref name="local"/>. Before
    /// Monday's reset still belongs to the previous week.</summary>
    public static DateTime WeekStart(DateTime local)
    {
        // Maps Sunday=0..Saturday=6 to days since Monday: Wednesday gives 2, Sunday gives 6.
        var days = ((int)local.DayOfWeek + 6) % 7;
        var start = local.Date.AddDays(-days).AddHours(WeekResetHour);

        // Monday 05:00 lies before that day's 06:00 start, so it returns the previous Monday
        // 06:00.
        return local < start ? start.AddDays(-7) : start;
    }

    /// <summary>Whether the week's award covers this board.</summary>
    public static bool IsRewarded(RankingQuery query) => query.Period == RankingPeriod.Week
        && query.Board switch
        {
            RankingBoard.Level or RankingBoard.Power or RankingBoard.Achievements
                => query.Target == Guid.Empty,
            RankingBoard.Gathering or RankingBoard.Crafting
                => query.Option < 0,
            RankingBoard.Heroes => true,
            RankingBoard.Dungeon => query.Option == 2,
            _ => false,
        };

    /// <summary>The title a rewarded rank carries.</summary>
    public static Guid TitleFor(int rank) => rank switch
    {
        1 => ChampionTitleId,
        _ when rank <= RewardedPlaces => PodiumTitleId,
        _ => Guid.Empty,
    };
}
