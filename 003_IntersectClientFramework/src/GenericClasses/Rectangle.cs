namespace Intersect.Client.Framework.GenericClasses;

/// <summary>An axis-aligned rectangle in whole pixels.</summary>
public struct Rectangle
{
    public int X;

    public int Y;

    public int Width;

    public int Height;

    public Rectangle(int x, int y, int width, int height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public static Rectangle Empty => default;

    public int Left
    {
        readonly get => X;
        set => X = value;
    }

    public int Top
    {
        readonly get => Y;
        set => Y = value;
    }

    public readonly int Right => X + Width;

    public readonly int Bottom => Y + Height;

    /// <summary>Whether the point lies inside: the left and top edges are in, the right and bottom edges out.</summary>
    public readonly bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;

    public readonly bool IntersectsWith(Rectangle other) =>
        other.X < Right && X < other.Right && other.Y < Bottom && Y < other.Bottom;

    /// <summary>The overlap of two rectangles, or <see cref="Empty"/> when they do not overlap.</summary>
    public static Rectangle Intersect(Rectangle a, Rectangle b)
    {
        var left = Math.Max(a.X, b.X);
        var top = Math.Max(a.Y, b.Y);
        var right = Math.Min(a.Right, b.Right);
        var bottom = Math.Min(a.Bottom, b.Bottom);

        return right > left && bottom > top ? new Rectangle(left, top, right - left, bottom - top) : Empty;
    }

    public static bool operator ==(Rectangle a, Rectangle b) =>
        a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;

    public static bool operator !=(Rectangle a, Rectangle b) => !(a == b);

    public override readonly bool Equals(object obj) => obj is Rectangle other && this == other;

    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Width, Height);

    public override readonly string ToString() => $"{X},{Y},{Width},{Height}";
}
