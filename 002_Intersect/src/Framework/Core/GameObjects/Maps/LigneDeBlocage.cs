using System.Numerics;
using Intersect.Enums;

namespace Intersect.Framework.Core.GameObjects.Maps;

/// <summary>
/// Un obstacle traçable : un segment hors grille d'ombre ; chaque pas et chaque tir
/// le teste lui-même.
/// </summary>
public sealed class LigneDeBlocage
{
    public float X0 { get; set; }
    public float Y0 { get; set; }
    public float X1 { get; set; }
    public float Y1 { get; set; }

    /// <summary>
    /// Si vrai, un tir ne dépasse pas cette ligne.
    /// </summary>
    public bool ArreteLesTirs { get; set; }

    /// <summary>
    /// Si vrai, la ligne est un vide : on y chute en la traversant.
    /// </summary>
    public bool Chute { get; set; }

    public LigneDeBlocage()
    {
    }

    public LigneDeBlocage(
        float x0,
        float y0,
        float x1,
        float y1,
        bool arreteLesTirs = false,
        bool chute = false
    )
    {
        X0 = x0;
        Y0 = y0;
        X1 = x1;
        Y1 = y1;
        ArreteLesTirs = arreteLesTirs;
        Chute = chute;
    }

    /// <summary>
    /// Copies all six fields, so the copy never shares state with the source.
    /// </summary>
    public LigneDeBlocage(LigneDeBlocage autre)
        : this(autre.X0, autre.Y0, autre.X1, autre.Y1, autre.ArreteLesTirs, autre.Chute)
    {
    }

    [Newtonsoft.Json.JsonIgnore]
    public float Longueur => MathF.Sqrt((X1 - X0) * (X1 - X0) + (Y1 - Y0) * (Y1 - Y0));

    /// <summary>
    /// Carré de la distance au point le plus proche du segment.
    /// </summary>
    public float DistanceCarree(float x, float y)
    {
        var vx = X1 - X0;
        var vy = Y1 - Y0;
        var carre = vx * vx + vy * vy;
        // A segment shorter than about 0.01 is treated as its start point, avoiding division by a
        // near-zero length.
        var t = carre < 0.0001f
            ? 0f
            : Math.Clamp(((x - X0) * vx + (y - Y0) * vy) / carre, 0f, 1f);
        var dx = x - (X0 + vx * t);
        var dy = y - (Y0 + vy * t);

        return dx * dx + dy * dy;
    }

    // Intersection avec le segment donné, contacts inclus à 0,01 près.
    public bool Coupe(float ax, float ay, float bx, float by)
    {
        static float Sens(float px, float py, float qx, float qy, float rx, float ry) =>
            (qx - px) * (ry - py) - (qy - py) * (rx - px);

        static bool Entre(float px, float py, float qx, float qy, float rx, float ry) =>
            MathF.Min(px, qx) - 0.01f <= rx && rx <= MathF.Max(px, qx) + 0.01f &&
            MathF.Min(py, qy) - 0.01f <= ry && ry <= MathF.Max(py, qy) + 0.01f;

        var d1 = Sens(X0, Y0, X1, Y1, ax, ay);
        var d2 = Sens(X0, Y0, X1, Y1, bx, by);
        var d3 = Sens(ax, ay, bx, by, X0, Y0);
        var d4 = Sens(ax, ay, bx, by, X1, Y1);

        // Strict sign changes on both segments mean a proper crossing; zero signs fall through to
        // the contact tests.
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
            ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
        {
            return true;
        }

        // Near-collinear endpoints lying within the other segment's box count as touching, so
        // grazing a line end still blocks.
        return (MathF.Abs(d1) < 0.01f && Entre(X0, Y0, X1, Y1, ax, ay)) ||
               (MathF.Abs(d2) < 0.01f && Entre(X0, Y0, X1, Y1, bx, by)) ||
               (MathF.Abs(d3) < 0.01f && Entre(ax, ay, bx, by, X0, Y0)) ||
               (MathF.Abs(d4) < 0.01f && Entre(ax, ay, bx, by, X1, Y1));
    }
}
