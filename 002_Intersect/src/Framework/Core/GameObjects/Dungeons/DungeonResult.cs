namespace Intersect.Framework.Core.GameObjects.Dungeons;

public enum DungeonResult : byte
{
    /// <summary>
    /// The entrance opened.
    /// </summary>
    Entered = 0,

    /// <summary>
    /// The stone answers to the leader only.
    /// </summary>
    NotLeader = 1,

    /// <summary>
    /// The leader stood away from it.
    /// </summary>
    TooFar = 2,

    /// <summary>
    /// A run is already under way.
    /// </summary>
    AlreadyInRun = 3,

    /// <summary>
    /// No such dungeon, or it has no room yet.
    /// </summary>
    InvalidDungeon = 4,

    /// <summary>
    /// A door is shut: what was found or beaten calls for another key.
    /// </summary>
    DoorLocked = 5,

    /// <summary>
    /// A checkpoint came down.
    /// </summary>
    RoomCleared = 6,

    /// <summary>
    /// A death kept the run instead of ending it.
    /// </summary>
    BeanUsed = 7,

    /// <summary>
    /// The run is lost: nothing kept, back to where they stood.
    /// </summary>
    Failed = 8,

    /// <summary>
    /// A member left by their own will; the run itself goes on.
    /// </summary>
    Left = 9,

    /// <summary>
    /// Someone came back inside the link window.
    /// </summary>
    Rejoined = 10,

    /// <summary>
    /// A member was left behind.
    /// </summary>
    LeftBehind = 11,

    /// <summary>
    /// This difficulty is not open yet.
    /// </summary>
    DifficultyLocked = 12,

    Invalid = 13,

    RoomFinished = 14,
}
