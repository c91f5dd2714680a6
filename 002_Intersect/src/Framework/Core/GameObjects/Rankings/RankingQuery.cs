using System;

using MessagePack;

namespace Intersect.Framework.Core.GameObjects.Rankings;

/// <summary>
/// Which leaderboard: the <see cref="Board"/> plus its <see cref="Period"/>,
/// <see cref="Target"/>, <see cref="Option"/> and <see cref="Group"/> choices.
/// Sent verbatim as the request.
/// </summary>
[MessagePackObject]
public sealed class RankingQuery
{
    /// <summary>
    /// Defaults to the Power board when a query is built without a board.
    /// </summary>
    [Key(0)]
    public RankingBoard Board { get; set; } = RankingBoard.Power;

    [Key(1)]
    public RankingPeriod Period { get; set; }

    /// <summary>The board's target (a map, a skill, an event page...); <see cref="Guid.Empty"/>
    /// when the board has none.</summary>
    [Key(2)]
    public Guid Target { get; set; }

    /// <summary>Board-specific mode.</summary>
    /// <remarks>
    /// Dungeon only: 0 = individual, 1 = within the party, 2 = global.
    /// </remarks>
    [Key(3)]
    public int Option { get; set; }

    /// <summary>
    /// Group (guild) ranking instead of individual.
    /// </summary>
    [Key(4)]
    public bool Group { get; set; }

    /// <summary>
    /// The query's key, used to cache its results.
    /// </summary>
    [IgnoreMember]
    public string Key => $"{(int)Board}|{(int)Period}|{Target:N}|{Option}|{(Group ? 1 : 0)}";

    /// <summary>The same board, seen through another period.</summary>
    public RankingQuery With(RankingPeriod period) => new()
    {
        Board = Board,
        Period = period,
        Target = Target,
        Option = Option,
        Group = Group,
    };

    /// <summary>Builds a query from its parts.</summary>
    public static RankingQuery Of(RankingBoard board, RankingPeriod period, Guid target = default, int option = 0, bool group = false) => new()
    {
        Board = board,
        Period = period,
        Target = target,
        Option = option,
        Group = group,
    };
}
