using MessagePack;

namespace Intersect.Framework.Core.GameObjects.Rankings;

/// <summary>
/// Where a player is ranked on one board.
/// </summary>
[MessagePackObject]
public sealed class RankingPlaceInfo
{
    /// <summary>
    /// Echoes the full query so the client can tell which board this place belongs to.
    /// </summary>
    [Key(0)]
    public RankingQuery Query { get; set; } = new();

    /// <summary>1-based position.</summary>
    [Key(1)]
    public int Rank { get; set; }
}
