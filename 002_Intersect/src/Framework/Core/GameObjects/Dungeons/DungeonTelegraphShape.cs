using MessagePack;

using static System.MathF;

namespace Intersect.Framework.Core.GameObjects.Dungeons;

/// <summary>Une zone qui s'affiche avant un coup d'un monstre de donjon : un cercle
/// (<see cref="Radius"/> &gt; 0) ou une bande (<see cref="Length"/> &gt; 0).</summary>
[MessagePackObject]
public sealed class DungeonTelegraphShape
{
    /// <summary>
    /// This is the origin of the shape. For a lane, it is also the start of the strip.
    /// </summary>
    [Key(0)]
    public float X { get; set; }

    [Key(1)]
    public float Y { get; set; }

    /// <summary>
    /// The direction should be a unit vector. Otherwise the dot products below scale the distances
    /// and the Length and Width checks drift.
    /// </summary>
    [Key(2)]
    public float DirX { get; set; }

    [Key(3)]
    public float DirY { get; set; }

    [Key(4)]
    public float Length { get; set; }

    [Key(5)]
    public float Width { get; set; }

    [Key(6)]
    public float Radius { get; set; }

    [Key(7)]
    public int DelayMs { get; set; }

    /// <summary>
    /// Any positive Length makes the shape a lane, and Radius is then ignored.
    /// </summary>
    [IgnoreMember]
    public bool IsLane => Length > 0f;

    /// <summary>Un point est-il dans la zone.</summary>
    public bool Contains(float x, float y)
    {
        var deltaX = x - X;
        var deltaY = y - Y;

        if (!IsLane)
        {
            // Squared distances avoid a square root. The edge counts as inside.
            return (deltaX * deltaX) + (deltaY * deltaY) <= Radius * Radius;
        }

        var along = (deltaX * DirX) + (deltaY * DirY);
        // The cross product gives the perpendicular distance from the lane's centre line.
        var across = Abs((-deltaX * DirY) + (deltaY * DirX));

        // There is half a unit of slack behind the origin. The width is split evenly on both
        // sides, so Width 2 accepts points up to 1 away.
        return along >= -0.5f && along <= Length && across <= Width / 2f;
    }

    /// <summary>Le corps du personnage, un cercle de rayon donné, touche-t-il la zone.</summary>
    public bool ToucheLeCorps(float x, float y, float rayon)
    {
        var deltaX = x - X;
        var deltaY = y - Y;

        if (!IsLane)
        {
            // For a circle zone, the body touches it when the centre distance is at most the sum
            // of both radii.
            var rayonTotal = Radius + rayon;

            return (deltaX * deltaX) + (deltaY * deltaY) <= rayonTotal * rayonTotal;
        }

        var longueur = (deltaX * DirX) + (deltaY * DirY);
        var transversal = Abs((-deltaX * DirY) + (deltaY * DirX));

        // La distance au rectangle, avec la même troncature à -0.5 que Contains.
        var horsDatBout = longueur < -0.5f ? -0.5f - longueur : longueur > Length ? longueur - Length : 0f;
        var horsLarguer = Max(0f, transversal - Width / 2f);

        // This compares the squared distance to the nearest point of the strip with the body
        // radius. Zero distance on both axes means the centre is inside.
        return (horsDatBout * horsDatBout) + (horsLarguer * horsLarguer) <= rayon * rayon;
    }
}
