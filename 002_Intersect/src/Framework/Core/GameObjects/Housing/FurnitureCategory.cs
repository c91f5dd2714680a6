/*
 * Byte-backed furniture categories. The English names take 0 to 3 and the French names take 4 to
 * 7.
 */
namespace Intersect.Framework.Core.GameObjects.Housing;

public enum FurnitureCategory : byte
{
    Comfort = 0,

    Storage = 1,

    Decor = 2,

    Wall = 3,

    Confort = 4,

    Rangement = 5,

    Decoration = 6,

    Mur = 7,
}
