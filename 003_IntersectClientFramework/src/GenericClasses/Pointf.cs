/*
 * Holds a point as two public float fields, and Empty is the default (0, 0).
 */
namespace Intersect.Client.Framework.GenericClasses;

/// <summary>A point in fractional pixels.</summary>
public struct Pointf(float x, float y)
{
    public float X = x;

    public float Y = y;

    public static Pointf Empty => default;

    public override readonly string ToString() => $"{X},{Y}";
}
