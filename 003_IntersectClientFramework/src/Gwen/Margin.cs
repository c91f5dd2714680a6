/*
 * Holds four mutable int sides and compares them by value. Two margins are equal only when every
 * side matches, and the hash combines the same four sides, so equal margins hash alike. The
 * one-argument constructor puts one value on every side.
 */
namespace Intersect.Client.Framework.Gwen;

/// <summary>Space kept around a control, or the fixed borders of a nine-patch texture.</summary>
public struct Margin : IEquatable<Margin>
{
    public int Top;

    public int Bottom;

    public int Left;

    public int Right;

    public static readonly Margin Zero = new(0);

    public Margin(int all) : this(all, all, all, all)
    {
    }

    /// <summary>
    /// Arguments run left, top, right, bottom, which is not the order the fields are declared in.
    /// </summary>
    public Margin(int left, int top, int right, int bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    public bool Equals(Margin other) =>
        Top == other.Top && Bottom == other.Bottom && Left == other.Left && Right == other.Right;

    public override bool Equals(object? obj) => obj is Margin other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);

    public static bool operator ==(Margin left, Margin right) => left.Equals(right);

    public static bool operator !=(Margin left, Margin right) => !left.Equals(right);
}
