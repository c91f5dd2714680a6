namespace Intersect.Framework.Core.GameObjects.Rankings;

/// <summary>
/// Explicit byte values; Level at zero is the default board.
/// </summary>
public enum RankingBoard : byte
{
    Level = 0,
    Power = 1,
    Dungeon = 2,
    Achievements = 3,
    Gathering = 4,
    Crafting = 5,
    Guilds = 6,
    Heroes = 7,
    Feared = 8,
    GuildLevel = 9,

    /// <summary>The best times against one dungeon's boss.</summary>
    Boss = 10,

    /// <summary>The names other windows give to the boards above.</summary>
    Guild = Guilds,
    Karma = Heroes,
    Shame = Feared,
}
