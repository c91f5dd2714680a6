namespace Intersect.Framework.Core.GameObjects.Rankings;

/// <summary>
/// Week is zero, so an unset period means the weekly board.
/// </summary>
public enum RankingPeriod : byte
{
    Week = 0,
    AllTime = 1,

    /// <summary>The names other windows give to the two periods.</summary>
    Current = Week,
    Weekly = Week,
    Global = AllTime,
}
