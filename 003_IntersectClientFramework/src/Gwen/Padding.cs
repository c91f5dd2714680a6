/*
 * Keeps four mutable int sides, with equality, the == and != operators and the hash all using
 * every side. Zero and the one-argument constructor put a single value on all four sides.
 */
namespace Intersect.Client.Framework.Gwen;

/// <summary>Space kept inside a control, between its edges and its children or its text.</summary>
public struct Padding : IEquatable<Padding>
{
    public int Top;

    public int Bottom;

    public int Left;

    public int Right;

    public static readonly Padding Zero = new(0);

    public Padding(int all) : this(all, all, all, all)
    {
    }

    /// <summary>
    /// Parameters come in the order left, top, right, bottom; the fields are declared top, bottom,
    /// left, right.
    /// </summary>
    public Padding(int left, int top, int right, int bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    public bool Equals(Padding other) =>
        Top == other.Top && Bottom == other.Bottom && Left == other.Left && Right == other.Right;

    public override bool Equals(object? obj) => obj is Padding other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);

    public static bool operator ==(Padding left, Padding right) => left.Equals(right);

    public static bool operator !=(Padding left, Padding right) => !left.Equals(right);
}
