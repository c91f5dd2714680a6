/*
 * Holds a rectangle as an origin plus a size, all in floats. Right and Bottom are derived from
 * those fields. The point test, overlap test and intersection all count the left and top edges as
 * inside and the right and bottom edges as outside.
 */
namespace Intersect.Client.Framework.GenericClasses;

/// <summary>An axis-aligned rectangle in fractional pixels: source and destination areas of a draw.</summary>
public struct FloatRect
{
    public float X;

    public float Y;

    public float Width;

    public float Height;

    public FloatRect(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public static FloatRect Empty => default;

    public float Left
    {
        readonly get => X;
        set => X = value;
    }

    public float Top
    {
        readonly get => Y;
        set => Y = value;
    }

    public readonly float Right => X + Width;

    public readonly float Bottom => Y + Height;

    /// <summary>
    /// For example, with X 0 and Width 10, Right is 10, so a point at x 10 is outside.
    /// </summary>
    public readonly bool Contains(float x, float y) => x >= X && x < Right && y >= Y && y < Bottom;

    /// <summary>
    /// The comparisons are strict, so rectangles that only share an edge do not intersect.
    /// </summary>
    public readonly bool IntersectsWith(FloatRect other) =>
        other.X < Right && X < other.Right && other.Y < Bottom && Y < other.Bottom;

    /// <summary>The overlap of two rectangles, or <see cref="Empty"/> when they do not overlap.</summary>
    public static FloatRect Intersect(FloatRect a, FloatRect b)
    {
        var left = MathF.Max(a.X, b.X);
        var top = MathF.Max(a.Y, b.Y);
        var right = MathF.Min(a.Right, b.Right);
        var bottom = MathF.Min(a.Bottom, b.Bottom);

        // For example, (0,0,10,10) and (5,5,10,10) give left 5 and right 10, so the result is
        // (5,5,5,5). Rectangles that only touch or lie apart give Empty, which is all zeros.
        return right > left && bottom > top ? new FloatRect(left, top, right - left, bottom - top) : Empty;
    }

    public static bool operator ==(FloatRect a, FloatRect b) =>
        a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;

    public static bool operator !=(FloatRect a, FloatRect b) => !(a == b);

    public override readonly bool Equals(object obj) => obj is FloatRect other && this == other;

    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Width, Height);

    public override readonly string ToString() => $"{X},{Y},{Width},{Height}";
}
