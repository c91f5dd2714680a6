namespace Intersect.Framework.Core.GameObjects.Dungeons;

public enum DungeonFeat : byte
{
    /// <summary>
    /// The dungeon was completed on Normal at least once.
    /// </summary>
    CompleteNormal = 0,

    /// <summary>
    /// The dungeon was completed on Hard at least once.
    /// </summary>
    CompleteHard = 1,

    /// <summary>
    /// The dungeon was completed on Heroic at least once.
    /// </summary>
    CompleteHeroic = 2,

    /// <summary>
    /// Feats stored as bytes; values are set, not in sequence.
    /// </summary>
    NoBeans = 3,

    /// <summary>
    /// Finished under the target time.
    /// </summary>
    UnderTarget = 4,

    Solo = 5,

    Regular = 6,

    NpcUntouched = 10,

    RoomUnderSeconds = 11,

    RoomWithoutKo = 12,

    /// <summary>
    /// Values from 20 up are the larger feats that Legend combines.
    /// </summary>
    Explorer = 20,

    Veteran = 21,

    /// <summary>
    /// <see cref="Explorer"/> et <see cref="Veteran"/> ensemble.
    /// </summary>
    Legend = 22,

    NoBeansLost = 27,

    FastRoom = 32,

    NoRoomKo = 33,

    PerfectBoss = 34,

    None = 23,

    Cleared = 24,

    AllBeans = 25,

    Earning = 26,

    // DungeonMedal counts its marks and colours from the values of Speed, Life and Power: 0, 1 and 2.
    Life = CompleteHard,

    NoAfk = 28,

    NoBreak = 29,

    NoLevelling = 30,

    NoSurge = 31,

    // DungeonMedal: the Heroic completion, 2.
    Power = CompleteHeroic,

    // DungeonMedal: the Normal completion, 0.
    Speed = CompleteNormal,
}
