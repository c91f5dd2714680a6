namespace Intersect.Framework.Core.GameObjects.Housing;

public enum FurniturePlacement : byte
{
    /// <summary>
    /// Values stored as bytes.
    /// </summary>
    Floor = 0,

    AgainstWall = 1,

    Wall = 2,

    Rug = 3,

    Mur = Wall,

    ContreMur = AgainstWall,

    Tapis = Rug,

    WallItem = Wall,
}
