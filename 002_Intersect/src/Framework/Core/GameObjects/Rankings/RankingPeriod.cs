namespace Intersect.Framework.Core.GameObjects.Rankings;

/// <summary>
/// Week is zero, so an unset period means the weekly board.
/// </summary>
public enum RankingPeriod : byte
{
    Week = 0,
    AllTime = 1,

    // FenetreClassements labels it Week (RankingsH.Week).
    Weekly = Week,
    // FenetreClassements labels it AllTime (RankingsH.AllTime).
    Global = AllTime,
}
