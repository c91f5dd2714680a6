namespace Intersect.Framework.Core.GameObjects.Dungeons;

public enum DungeonDifficulty : byte
{
    /// <summary>
    /// Values stored as bytes.
    /// </summary>
    Normal = 0,

    Hard = 1,

    Heroic = 2,

    /// <summary>The lowest tier, under the name the dungeon rules give it.</summary>
    Easy = Normal,
}
