namespace Intersect.Framework.Core.GameObjects.Dungeons;

/// <summary>
/// What the last rooms of a dungeon ask of the party before the exit opens.
/// </summary>
public enum DungeonObjective : byte
{
    /// <summary>
    /// Zero asks nothing before the exit opens.
    /// </summary>
    None = 0,

    /// <summary>
    /// Every enemy in the room has to fall.
    /// </summary>
    KillAll = 1,

    /// <summary>
    /// The named boss of the room must be gone when the exit fires.
    /// </summary>
    KillNpc = 2,

    // Rooms default to KillAll, which DungeonHud reads as such and DungeonEntryWindow as KillAllMonsters.
    KillAllMonsters = KillAll,

    ReachRoom = 3,
}
