namespace Intersect.Framework.Core.GameObjects.Dungeons;

public enum DungeonDifficulty : byte
{
    /// <summary>
    /// Values stored as bytes.
    /// </summary>
    Normal = 0,

    Hard = 1,

    Heroic = 2,

    // DungeonRules always opens it; the windows ask for the lowest tier as Normal.
    Easy = Normal,
}
