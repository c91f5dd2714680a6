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

    // FenetreClassements asks for the board it labels Guilds (RankingsH.Guilds).
    Guild = Guilds,
    // FenetreClassements labels it Heroes (RankingsH.Heroes), the board RankingRules reads as Heroes.
    Karma = Heroes,
    // FenetreClassements labels it Feared (RankingsH.Feared).
    Shame = Feared,
}
