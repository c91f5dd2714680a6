/*
 * A mutable pair of integer coordinates compared by value: equality, both operators and the hash
 * use X and Y alone.
 */
namespace Intersect;

/// <summary>A position or a size in whole pixels.</summary>
public struct Point : IEquatable<Point>
{
    public static readonly Point Empty = new(0, 0);

    public Point(int x, int y)
    {
        X = x;
        Y = y;
    }

    public int X { get; set; }

    public int Y { get; set; }

    public bool Equals(Point other) => X == other.X && Y == other.Y;

    public override bool Equals(object? obj) => obj is Point other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y);

    public static bool operator ==(Point left, Point right) => left.Equals(right);

    public static bool operator !=(Point left, Point right) => !left.Equals(right);

    /// <summary>
    /// For example, X 3 and Y -2 format as (3, -2).
    /// </summary>
    public override string ToString() => $"({X}, {Y})";
}
