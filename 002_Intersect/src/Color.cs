/*
 * Holds a colour as four bytes with value equality over the channels; the hash packs the four
 * channels into one int, and the JSON constructor takes alpha first.
 */
using Newtonsoft.Json;

namespace Intersect;

/// <summary>
/// A colour with alpha, each channel from 0 to 255. Two colours are equal when their four channels
/// are.
/// </summary>
public class Color : IEquatable<Color>
{
    public Color()
    {
    }

    /// <summary>
    /// Forwards alpha 255, so new Color(10, 20, 30) is fully opaque.
    /// </summary>
    public Color(int r, int g, int b) : this(255, r, g, b)
    {
    }

    [JsonConstructor]
    public Color(int a, int r, int g, int b)
    {
        // The casts keep only the low 8 bits in the default unchecked context, so 256 becomes 0
        // and -1 becomes 255; nothing is clamped.
        A = (byte)a;
        R = (byte)r;
        G = (byte)g;
        B = (byte)b;
    }

    public byte A { get; set; }

    public byte R { get; set; }

    public byte G { get; set; }

    public byte B { get; set; }

    /// <summary>
    /// Each read builds a new instance, so changing one's channels leaves later reads unchanged.
    /// </summary>
    public static Color White => new(255, 255, 255, 255);

    public static Color Black => new(255, 0, 0, 0);

    public static Color Red => new(255, 255, 0, 0);

    public static Color Transparent => new(0, 0, 0, 0);

    public static Color FromArgb(int a, int r, int g, int b) => new(a, r, g, b);

    public bool Equals(Color? other) =>
        other is not null && A == other.A && R == other.R && G == other.G && B == other.B;

    public override bool Equals(object? obj) => obj is Color other && Equals(other);

    /// <summary>
    /// A=255, R=1, G=2, B=3 gives 0xFF010203; any alpha of 128 or more makes the hash negative.
    /// </summary>
    public override int GetHashCode() => (A << 24) | (R << 16) | (G << 8) | B;

    public static bool operator ==(Color? left, Color? right) =>
        left is null ? right is null : left.Equals(right);

    public static bool operator !=(Color? left, Color? right) => !(left == right);

    public override string ToString() => $"ARGB({A}, {R}, {G}, {B})";
}
