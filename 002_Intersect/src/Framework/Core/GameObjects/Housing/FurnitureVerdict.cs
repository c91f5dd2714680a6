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

    // DecorationScreen reads the verdict that HousingRules gives as Ok.
    Allowed = Ok,

    // Decoration reads the verdict that HousingRules gives as Ok.
    Clear = Ok,

    // Houses words the verdict that HousingRules gives as OutsideRoom.
    Outside = OutsideRoom,

    // Houses words the verdict that HousingRules gives as AgainstWallOnly.
    AgainstWall = AgainstWallOnly,

    // Houses words the verdict that HousingRules gives as KeepEntranceFree.
    Entrance = KeepEntranceFree,
}
