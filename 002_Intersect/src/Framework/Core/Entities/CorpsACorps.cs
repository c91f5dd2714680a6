using Intersect.Enums;

namespace Intersect.Framework.Core.Entities;

/// <summary>The geometry of hand-to-hand fighting: directions as vectors, and back.</summary>
public static class CorpsACorps
{
    private const float Diagonale = 0.70710677f;

    /// <summary>The unit vector of a direction, y pointing down; (0, 0) for none.</summary>
    public static (float X, float Y) Vecteur(Direction direction) => direction switch
    {
        Direction.Up => (0f, -1f),
        Direction.Down => (0f, 1f),
        Direction.Left => (-1f, 0f),
        Direction.Right => (1f, 0f),
        Direction.UpLeft => (-Diagonale, -Diagonale),
        Direction.UpRight => (Diagonale, -Diagonale),
        Direction.DownLeft => (-Diagonale, Diagonale),
        Direction.DownRight => (Diagonale, Diagonale),
        _ => (0f, 0f),
    };

    /// <summary>
    /// The way a body faces toward a gap: along its longer axis, horizontal on a tie; None for no
    /// gap.
    /// </summary>
    public static Direction DirectionVers(float ecartX, float ecartY)
    {
        if (ecartX == 0f && ecartY == 0f || !float.IsFinite(ecartX) || !float.IsFinite(ecartY))
        {
            return Direction.None;
        }

        return MathF.Abs(ecartX) >= MathF.Abs(ecartY)
            ? ecartX < 0f ? Direction.Left : Direction.Right
            : ecartY < 0f ? Direction.Up : Direction.Down;
    }
}
