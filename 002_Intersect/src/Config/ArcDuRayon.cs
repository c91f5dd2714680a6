namespace Intersect.Config;

/// L'arc de trajectoire d'un projectile — une seule source de vérité partagée partout.
public static class ArcDuRayon
{
    /// <summary>
    /// Below this curvature the path is treated as a straight line to avoid dividing by a near-zero
    /// k.
    /// </summary>
    const float Droit = 0.000001f;

    /// Le point à l'abscisse curviligne s sur l'arc de courbure k, et son cap.
    public static (float x, float y, float cos, float sin) Point(
    float ox,
    float oy,
    float cos0,
    float sin0,
    float k,
    float s)
    {
        if (MathF.Abs(k) < Droit)
        {
            return (ox + cos0 * s, oy + sin0 * s, cos0, sin0);
        }

        var a = k * s;
        (var sin, var cos) = MathF.SinCos(a);
        // For tiny angles sin(a)/k loses precision; the series s·(1 − a²/6) replaces it, e.g. s =
        // 10, a = 0.0005 gives about 9.9999996.
        var depl = MathF.Abs(a) < 0.001f ? s * (1f - (a * a / 6f)) : sin / k;
        // Same small-angle form for the lateral offset: (1 − cos a)/k ≈ s·a/2.
        var lat = MathF.Abs(a) < 0.001f ? s * (a / 2f) : (1f - cos) / k;
        return (
            ox + ((cos0 * depl) - (sin0 * lat)), oy + ((sin0 * depl) + (cos0 * lat)),
            (cos0 * cos) - (sin0 * sin), (sin0 * cos) + (cos0 * sin)
        );
    }

    /// La projection d'un point sur l'arc : l'abscisse atteinte, et sa distance SIGNÉE à l'arc,
    /// autour du MÊME centre que Point. Dans le repère émetteur (origine + cap), le centre est en
    /// (0, 1/k).
    public static (float rayon, float deriveNormale) Projeter(float ox, float oy, float cos0, float sin0, float k, float x, float y)
    {
        var dx = x - ox;
        var dy = y - oy;
        if (MathF.Abs(k) < Droit)
        {
            // Abscisse le long de la droite et résidu le long de sa normale.
            return (dx * cos0 + dy * sin0, dy * cos0 - dx * sin0);
        }

        var ic = 1f / k;
        var cx = -sin0 * ic;
        var cy = cos0 * ic;

        // Angle of the origin as seen from the centre, used as the zero of the swept angle.
        var theta0 = MathF.Atan2(-cy, -cx);
        var theta1 = MathF.Atan2(dy - cy, dx - cx);

        // L'écart d'angle est ramené dans ]-π, π].
        var u = theta1 - theta0;
        // Wrapping keeps the arc length between −π/|k| and π/|k|, so a point behind the origin
        // gives a negative length.
        while (u > MathF.Tau / 2f)
        {
            u -= MathF.Tau;
        }

        while (u <= -MathF.Tau / 2f)
        {
            u += MathF.Tau;
        }

        // Arc length is the angle swept divided by the curvature; the residual is then measured
        // along the normal at that point.
        var rayon = u / k;
        (var px, var py, var pcos, var psin) = Point(ox, oy, cos0, sin0, k, rayon);
        return (rayon, (y - py) * pcos - (x - px) * psin);
    }

    /// La distance d'un point à l'arc de longueur donnée : le résidu s'il se projette sur l'arc,
    /// sinon la distance à l'extrémité la plus proche.
    public static float Distance(float ox, float oy, float cos0, float sin0, float k, float longueur, float x, float y)
    {
        (var rayon, var derive) = Projeter(ox, oy, cos0, sin0, k, x, y);
        // Within the arc the signed drift gives the distance; outside it the nearest endpoint is
        // used.
        if (rayon >= 0 && rayon <= longueur)
        {
            return MathF.Abs(derive);
        }

        (var px, var py, _, _) = Point(ox, oy, cos0, sin0, k, rayon < 0 ? 0 : longueur);
        return MathF.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
    }

    /// Le cap initial d'un arc de courbure k reliant (x0,y0) à (x1,y1), et la longueur de l'arc.
    /// Ordonné (cos, sin, poussée).
    public static (float cos, float sin, float poussee) DepuisLaCorde(float x0, float y0, float x1, float y1, float k)
    {
        var ddx = x1 - x0;
        var ddy = y1 - y0;
        var d = MathF.Sqrt(ddx * ddx + ddy * ddy);
        // Coincident ends give a zero-length arc facing +x.
        if (d < 0.0001f)
        {
            return (1f, 0f, 0f);
        }

        if (MathF.Abs(k) < Droit)
        {
            return (ddx / d, ddy / d, d);
        }

        // Clamped to 1 so a chord longer than the diameter 2/|k| yields a half-circle instead of
        // NaN.
        var demi = MathF.Asin(Math.Clamp(d * MathF.Abs(k) / 2f, 0f, 1f));
        // Turning back by the half-angle aims the start heading so the curve bends onto the
        // target.
        var a = MathF.Atan2(ddy, ddx) - MathF.Sign(k) * demi;
        return (MathF.Cos(a), MathF.Sin(a), (2f * demi) / MathF.Abs(k));
    }
}
