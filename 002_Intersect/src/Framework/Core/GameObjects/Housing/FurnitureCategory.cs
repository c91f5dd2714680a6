namespace Intersect.Framework.Core.GameObjects.Housing;

public enum FurnitureCategory : byte
{
    /// <summary>
    /// Values stored as bytes.
    /// </summary>
    Comfort = 0,

    Storage = 1,

    Decor = 2,

    Wall = 3,

    Confort = Comfort,

    Rangement = Storage,

    Decoration = Decor,

    Mur = Wall,
}
