namespace Intersect.Framework.Core.GameObjects.Housing;

public enum FurnitureVerdict : byte
{
    /// <summary>
    /// Zero means the placement is allowed.
    /// </summary>
    Ok = 0,

    OutsideRoom = 1,

    WallOnly = 2,

    FloorOnly = 3,

    AgainstWallOnly = 4,

    KeepEntranceFree = 5,

    Occupied = 6,

    Allowed = Ok,

    Clear = Ok,

    Outside = OutsideRoom,

    AgainstWall = AgainstWallOnly,

    Entrance = KeepEntranceFree,
}
