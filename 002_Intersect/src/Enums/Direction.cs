namespace Intersect.Enums;

/// <summary>
/// The eight directions, numbered 0 to 7 on the wire; the names that give the side first
/// (LeftUp...) are the same directions as their vertical-first names.
/// </summary>
public enum Direction
{
    None = -1,

    Up = 0,

    Down = 1,

    Left = 2,

    Right = 3,

    UpLeft = 4,

    UpRight = 5,

    DownLeft = 6,

    DownRight = 7,

    LeftUp = UpLeft,

    RightUp = UpRight,

    LeftDown = DownLeft,

    RightDown = DownRight,
}
