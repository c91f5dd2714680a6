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

    // DecorationScreen labels the placement that HousingRules checks as Wall.
    Mur = Wall,

    // DecorationScreen labels the placement that HousingRules checks as AgainstWall.
    ContreMur = AgainstWall,

    // DecorationScreen labels the placement that HousingRules checks as Rug.
    Tapis = Rug,

    // HouseWorld draws the wall pieces that HousingRules checks as Wall.
    WallItem = Wall,
}
