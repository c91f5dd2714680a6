using Intersect.Client.Framework.Gwen.Renderer;
using Color = Intersect.Color;

namespace Intersect.Client.Interface.Game.EntityPanel;

/// <summary>
/// The rounded shapes the custom panels are built from, drawn directly in renderer units.
/// </summary>
internal static class HudShapes
{
    private const float Sqrt3 = 1.7320508f;

    /// <summary>Height of a flat-top hexagon of radius 1, in units of its width.</summary>
    private const float HexHeight = 0.8660254f;

    public static void Fill(
        Base renderer,
        int x,
        int y,
        int width,
        int height,
        Color color,
        bool additive = false
    )
    {
        if (width <= 0 || height <= 0 || color.A <= 0)
        {
            return;
        }

        if (additive)
        {
            // Additive fills go through a plain texture stretched over the full rectangle, using
            // UVs 0 to 1, because DrawFilledRect has no blend mode option.
            GalvoriaHud.Draw(
                renderer,
                GalvoriaHud.Texture("inv_plein.png"),
                x,
                y,
                width,
                height,
                color,
                0f,
                0f,
                1f,
                1f
            );
            return;
        }

        renderer.DrawColor = color;
        renderer.DrawFilledRect(new Framework.GenericClasses.Rectangle(x, y, width, height));
    }

    /// <summary>
    /// One horizontal pixel row between two x extents, blended at the ends: the solidly-covered core
    /// is filled whole and a sliver is feathered into each half-covered side.
    /// </summary>
    public static void Span(
        Base renderer,
        float left,
        float right,
        int y,
        int height,
        Color color,
        bool additive = false
    )
    {
        if (right - left <= 0.01f || color.A <= 0)
        {
            return;
        }

        var coreLeft = (int)MathF.Ceiling(left);
        var coreRight = (int)MathF.Floor(right);
        // When both ends fall inside the same pixel, the floor of right is below the ceiling of
        // left, e.g. 3.2 to 3.7 gives core 4 to 3; the width 0.5 then becomes the alpha.
        if (coreRight < coreLeft)
        {
            // Thinner than one pixel: a single feathered column.
            Fill(
                renderer,
                (int)MathF.Floor(left),
                y,
                1,
                height,
                GalvoriaHud.WithAlpha(color, right - left),
                additive
            );
            return;
        }

        Fill(renderer, coreLeft, y, coreRight - coreLeft, height, color, additive);

        var leftPartial = coreLeft - left;
        // Slivers under 0.03 of a pixel are skipped, since their alpha would be near invisible and
        // each costs a draw.
        if (leftPartial > 0.03f)
        {
            // The left sliver is the pixel just before the core, with alpha equal to its covered
            // share; left = 2.3 gives core start 3 and alpha 0.7.
            Fill(renderer, coreLeft - 1, y, 1, height, GalvoriaHud.WithAlpha(color, leftPartial), additive);
        }

        var rightPartial = right - coreRight;
        if (rightPartial > 0.03f)
        {
            Fill(renderer, coreRight, y, 1, height, GalvoriaHud.WithAlpha(color, rightPartial), additive);
        }
    }

    /// <summary>
    /// A horizontal gradient split into chunks. Inner chunk edges snap to the pixel grid; the outer
    /// edges of the first and last chunk stay fractional.
    /// </summary>
    public static void SpanGradient(
        Base renderer,
        float left,
        float right,
        int y,
        int height,
        Color from,
        Color to,
        int chunks
    )
    {
        var width = right - left;
        if (width <= 0.01f)
        {
            return;
        }

        chunks = Math.Max(1, chunks);
        for (var chunk = 0; chunk < chunks; chunk++)
        {
            var spanLeft = left + width * chunk / chunks;
            var spanRight = left + width * (chunk + 1) / chunks;
            // Snapping inner edges to whole pixels means neighbouring chunks share an edge without
            // double-blended seams; only the outer edges keep sub-pixel feathering.
            var snappedLeft = chunk == 0 ? spanLeft : MathF.Round(spanLeft);
            var snappedRight = chunk == chunks - 1 ? spanRight : MathF.Round(spanRight);
            // Each chunk takes the colour at its own midpoint, so with 4 chunks the samples are at
            // 0.125, 0.375, 0.625 and 0.875.
            Span(renderer, snappedLeft, snappedRight, y, height, GalvoriaHud.Lerp(from, to, (chunk + 0.5f) / chunks));
        }
    }

    /// <summary>A parallelogram, its slanted sides feathered so the slant stays smooth.</summary>
    public static void Slanted(
        Base renderer,
        float x,
        int top,
        float width,
        int height,
        float slant,
        Ramp ramp,
        float alpha = 1f,
        bool additive = false
    )
    {
        if (height <= 0 || width <= 0f || alpha <= 0f)
        {
            return;
        }

        for (var row = 0; row < height; row++)
        {
            var fraction = (row + 0.5f) / height;
            // The left side moves right as rows go up and the right side moves left as rows go
            // down, so a positive slant leans the shape to the right by slant pixels over its
            // height.
            var spanLeft = x + slant * (1f - fraction);
            var spanRight = x + width - slant * fraction;
            Span(renderer, spanLeft, spanRight, top + row, 1, GalvoriaHud.WithAlpha(ramp.At(fraction), alpha), additive);
        }
    }

    /// <summary>A parallelogram's border, one pixel wide and just as feathered.</summary>
    public static void SlantedOutline(Base renderer, float x, int top, float width, int height, float slant, Color color)
    {
        if (height <= 0 || color.A <= 0)
        {
            return;
        }

        // The top and bottom rows are solid edges; the loop below draws only the one-pixel slanted
        // sides of the rows between them.
        Span(renderer, x + slant, x + width, top, 1, color);
        Span(renderer, x, x + width - slant, top + height - 1, 1, color);
        for (var row = 1; row < height - 1; row++)
        {
            var fraction = (row + 0.5f) / height;
            var spanLeft = x + slant * (1f - fraction);
            var spanRight = x + width - slant * fraction;
            Span(renderer, spanLeft, spanLeft + 1f, top + row, 1, color);
            Span(renderer, spanRight - 1f, spanRight, top + row, 1, color);
        }
    }

    /// <summary>Half the width of a flat-top hexagon of the given radius, at a distance from its centre.</summary>
    public static float HexHalf(float radius, float distance) => radius - distance / Sqrt3;

    /// <summary>A flat-top hexagon, feathered on every slanted side.</summary>
    public static void Hexagon(
        Base renderer,
        float centerX,
        float centerY,
        float radius,
        Ramp ramp,
        float alpha = 1f,
        bool additive = false,
        int band = 1
    )
    {
        if (radius <= 0f || alpha <= 0f)
        {
            return;
        }

        var half = radius * HexHeight;
        var top = (int)MathF.Floor(centerY - half);
        var bottom = (int)MathF.Ceiling(centerY + half);
        band = Math.Max(1, band);

        // Stepped in bands, with the ramp and the width sampled at each band's centre.
        for (var y = top; y < bottom; y += band)
        {
            var bandHeight = Math.Min(band, bottom - y);
            var center = y + bandHeight / 2f;
            var distance = MathF.Abs(center - centerY);
            // Coverage is the fraction of the band inside the hexagon's vertical extent; only the
            // top and bottom bands go partial, and 0.02 drops bands too faint to matter.
            var coverage = Math.Clamp(half - distance + bandHeight / 2f, 0f, 1f);
            if (coverage <= 0.02f)
            {
                continue;
            }

            // Capping distance at half keeps the width from going negative when a band's centre
            // lies just past the tip.
            var width = HexHalf(radius, Math.Min(distance, half));
            var fraction = Math.Clamp((center - (centerY - half)) / (2f * half), 0f, 1f);
            Span(
                renderer,
                centerX - width,
                centerX + width,
                y,
                bandHeight,
                GalvoriaHud.WithAlpha(ramp.At(fraction), alpha * coverage),
                additive
            );
        }
    }

    /// <summary>
    /// A flat-top hexagon border. Rows within the inner hexagon's reach are split into a left and a
    /// right span; the rows beyond it are filled whole.
    /// </summary>
    public static void HexagonRing(
        Base renderer,
        float centerX,
        float centerY,
        float radius,
        float thickness,
        Ramp ramp,
        float alpha = 1f,
        bool additive = false
    )
    {
        if (radius <= 0f || thickness <= 0f || alpha <= 0f)
        {
            return;
        }

        // Ring thickness is measured perpendicular to the top and bottom edges, so the radius
        // shrinks by thickness / HexHeight; for radius 20 and thickness 3 the inner radius is
        // about 16.54.
        var innerRadius = radius - thickness / HexHeight;
        var topSpanRadius = Math.Max(0f, innerRadius) * HexHeight;
        var half = radius * HexHeight;
        var top = (int)MathF.Floor(centerY - half);
        var bottom = (int)MathF.Ceiling(centerY + half);

        for (var y = top; y < bottom; y++)
        {
            var center = y + 0.5f;
            var distance = MathF.Abs(center - centerY);

            // Antialiased against the outer edge only.
            var coverage = Math.Clamp(half - distance + 0.5f, 0f, 1f);
            if (coverage <= 0.02f)
            {
                continue;
            }

            var fraction = Math.Clamp((center - (centerY - half)) / (2f * half), 0f, 1f);
            var color = GalvoriaHud.WithAlpha(ramp.At(fraction), alpha * coverage);
            var outerWidth = HexHalf(radius, Math.Min(distance, half));
            // Rows above or below the inner hexagon, or all rows when the ring is thick enough to
            // close it, are drawn as one full span.
            if (innerRadius <= 0f || distance >= topSpanRadius)
            {
                Span(renderer, centerX - outerWidth, centerX + outerWidth, y, 1, color, additive);
                continue;
            }

            var innerWidth = HexHalf(innerRadius, distance);
            Span(renderer, centerX - outerWidth, centerX - innerWidth, y, 1, color, additive);
            Span(renderer, centerX + innerWidth, centerX + outerWidth, y, 1, color, additive);
        }
    }

    /// <summary>The point on a flat-top hexagon's outline, t in [0, 1) walking the six sides.</summary>
    public static (float X, float Y) HexPoint(float centerX, float centerY, float radius, float t)
    {
        // Wraps any t, including negative values, into [0, 1), so -0.25 maps to 0.75.
        t = (t % 1f + 1f) % 1f;
        var corner = (int)MathF.Floor(t * 6f);
        var along = t * 6f - corner;
        var a = MathF.PI / 3f * corner;
        var b = MathF.PI / 3f * (corner + 1);
        // Corners start at angle 0 (the right-hand point) and go every 60 degrees; with screen y
        // pointing down they run clockwise, and each side is walked linearly between two corners.
        return (centerX + radius * (MathF.Cos(a) + (MathF.Cos(b) - MathF.Cos(a)) * along),
            centerY + radius * (MathF.Sin(a) + (MathF.Sin(b) - MathF.Sin(a)) * along));
    }

    /// <summary>
    /// A straight segment, stepped along at pixel resolution with one square of the given thickness
    /// per step.
    /// </summary>
    public static void Line(Base renderer, float x0, float y0, float x1, float y1, int thickness, Color color)
    {
        var length = MathF.Max(MathF.Abs(x1 - x0), MathF.Abs(y1 - y0));
        // One step per pixel along the longer axis, at least one, so even a zero-length segment
        // draws a single square.
        var steps = Math.Max(1, (int)MathF.Ceiling(length));
        for (var step = 0; step <= steps; step++)
        {
            var fraction = (float)step / steps;
            Fill(
                renderer,
                (int)MathF.Round(x0 + (x1 - x0) * fraction - thickness / 2f),
                (int)MathF.Round(y0 + (y1 - y0) * fraction - thickness / 2f),
                thickness,
                thickness,
                color
            );
        }
    }

    /// <summary>
    /// An anti-aliased circle stroke, feathered against both edges.
    /// </summary>
    public static void Circle(Base renderer, float centerX, float centerY, float radius, float thickness, Color color)
    {
        var innerRadius = radius - thickness;
        var top = (int)MathF.Floor(centerY - radius);
        var bottom = (int)MathF.Ceiling(centerY + radius);

        for (var y = top; y < bottom; y++)
        {
            var distance = MathF.Abs(y + 0.5f - centerY);
            if (distance >= radius)
            {
                continue;
            }

            var outerWidth = MathF.Sqrt(radius * radius - distance * distance);
            // Once the row lies past the inner radius, or when thickness is at least radius and
            // the inner radius is zero or negative, the whole row belongs to the stroke.
            if (distance >= innerRadius)
            {
                // Beyond the inner circle's reach: the row is filled whole.
                Span(renderer, centerX - outerWidth, centerX + outerWidth, y, 1, color);
                continue;
            }

            var innerWidth = MathF.Sqrt(innerRadius * innerRadius - distance * distance);
            Span(renderer, centerX - outerWidth, centerX - innerWidth, y, 1, color);
            Span(renderer, centerX + innerWidth, centerX + outerWidth, y, 1, color);
        }
    }

    /// <summary>
    /// A glow around the shape, drawn with a radial glow sprite stretched to the radii.
    /// </summary>
    public static void Glow(
        Base renderer,
        float centerX,
        float centerY,
        float radiusX,
        float radiusY,
        Color color,
        bool additive = true
    )
    {
        if (color.A <= 0 || radiusX <= 1f || radiusY <= 1f)
        {
            return;
        }

        Techniques.TechniqueArt.GlowRect(
            renderer,
            new Framework.GenericClasses.Rectangle(
                (int)MathF.Round(centerX - radiusX),
                (int)MathF.Round(centerY - radiusY),
                (int)MathF.Round(radiusX * 2f),
                (int)MathF.Round(radiusY * 2f)
            ),
            color,
            additive,
            "tech_lueur.png"
        );
    }

    /// <summary>
    /// Flames licking up inside a hexagon: nine tongues at different phases, each a tapered column
    /// with a gentle waver, alternating between the two colours, plus sparks drifting up. All of them
    /// are clipped to the hexagon. Additive.
    /// </summary>
    public static void Flames(
        Base renderer,
        float centerX,
        float centerY,
        float radius,
        Color light,
        Color alternate,
        long now,
        float scale
    )
    {
        var half = radius * HexHeight;
        var bottom = centerY + half;
        // Flame bands scale with the HUD scale and are at least one pixel, so each tongue costs
        // fewer spans at larger sizes.
        var band = Math.Max(1, (int)MathF.Round(2f * scale));
        const int tongues = 9;

        // Wrapping the clock every 600000 ms keeps the float divisions below precise enough for
        // smooth phases; each wrap makes a small jump in the flame motion.
        var time = now % 600000L;
        Techniques.TechniqueArt.Additive(renderer, () =>
        {
        for (var tongue = 0; tongue < tongues; tongue++)
        {
            var centerOfTongue = centerX - radius + (tongue + 0.5f) * (2f * radius) / tongues;
            var reach = radius * (0.8f + 0.35f * MathF.Sin(time / 150f + tongue * 1.9f) + 0.15f * MathF.Sin(time / 67f + tongue * 3.1f));
            var halfWidth = 2f * radius / tongues * 1.2f;
            var sway = MathF.Sin(time / 210f + tongue) * 5f * scale;
            // Passing null for alternate makes every tongue use the light colour.
            var tongueColor = alternate != null && tongue % 2 == 1 ? alternate : light;

            // Band-stepped upward (t = 0 at the base, 1 at the tip).
            for (var y = (int)MathF.Floor(bottom - reach); y < bottom; y += band)
            {
                // t is sampled at the band's centre and measured upward from the base, so with
                // reach 40 and band 2 the lowest band sits at about t = 0.025; alpha falls
                // linearly with t, so the tips fade out.
                var t = Math.Clamp((bottom - (y + band / 2f)) / reach, 0f, 1f);

                // The flanks follow piecewise-linear keys from the base to the tip.
                float left = Keyed(t, -halfWidth, -0.35f * halfWidth + sway * 0.4f, 0.45f, -0.6f * halfWidth + sway * 0.7f, 0.6f, sway);
                float right = Keyed(t, halfWidth, 0.3f * halfWidth + sway * 0.3f, 0.4f, 0.55f * halfWidth + sway * 0.6f, 0.55f, sway);
                var centerOfBand = y + band / 2f;
                var distance = MathF.Abs(centerOfBand - centerY);
                if (distance >= half)
                {
                    continue;
                }

                // An inner guard so the flame keeps clear of the frame's own feathered rim.
                var innerRadius = HexHalf(radius, distance) - 1f;
                // Clamping each flank to the hexagon's half width at this row, less one pixel,
                // keeps the tongues inside the frame; if the clamps cross, Span receives right <=
                // left and draws nothing.
                var spanLeft = Math.Max(centerOfTongue + left, centerX - innerRadius);
                var spanRight = Math.Min(centerOfTongue + right, centerX + innerRadius);
                Span(
                    renderer,
                    spanLeft,
                    spanRight,
                    y,
                    band,
                    GalvoriaHud.WithAlpha(tongueColor, 0.46f * (1f - t)),
                    true
                );
            }
        }

        // Sparks: twelve phased points drifting up.
        for (var spark = 0; spark < 12; spark++)
        {
            var cycle = 1400 + spark * 97;
            // Each spark has its own cycle length (1400, 1497, ... ms) and time offset, so the
            // twelve never rise in step; age runs from 0 at the base to just under 1.
            var age = (float)((now + spark * 331) % cycle) / cycle;
            // The modulo wraps spark offsets across 1.6 radii, so spark x positions spread across
            // the hexagon's width instead of piling up at one edge.
            var x = centerX - radius * 0.8f + (spark * 53 % (radius * 1.6f));
            var y = bottom - age * radius * 1.9f;
            var distance = MathF.Abs(y - centerY);
            // Sparks outside the hexagon, with a two-pixel margin from the slanted sides, are
            // skipped rather than clipped.
            if (distance >= half || MathF.Abs(x - centerX) > HexHalf(radius, distance) - 2f)
            {
                continue;
            }

            var size = Math.Max(1, (int)MathF.Round(2f * scale));
            Fill(renderer, (int)x, (int)y, size, size, GalvoriaHud.WithAlpha(light, 0.85f * (1f - age)), true);
        }
        });
    }

    /// <summary>
    /// A piecewise-linear curve over [0, 1]: from <paramref name="at0"/> at 0 to <paramref name="atA"/>
    /// at <paramref name="keyA"/>, to <paramref name="atB"/> at <paramref name="keyB"/>, and to
    /// <paramref name="atTop"/> at 1.
    /// </summary>
    internal static float Keyed(float u, float at0, float atA, float keyA, float atB, float keyB, float atTop)
    {
        if (u <= keyA)
        {
            // Assumes 0 < keyA < keyB < 1; equal keys would divide by zero.
            return at0 + (atA - at0) * (u / keyA);
        }

        if (u <= keyB)
        {
            return atA + (atB - atA) * ((u - keyA) / (keyB - keyA));
        }

        return atB + (atTop - atB) * ((u - keyB) / (1f - keyB));
    }

    /// <summary>
    /// A top-to-bottom gradient with three stops; the middle stop sits at <see cref="MiddleAt"/>.
    /// </summary>
    public readonly record struct Ramp(Color Top, Color Middle, Color Bottom, float MiddleAt = 0.5f)
    {
        /// <summary>
        /// One colour for the whole fraction.
        /// </summary>
        public static Ramp Solid(Color color) => new(color, color, color);

        public static Ramp Two(Color top, Color bottom) =>
            new(top, GalvoriaHud.Lerp(top, bottom, 0.5f), bottom);

        public Color At(float t)
        {
            // A MiddleAt of 0 or below means the top segment goes straight to the middle colour,
            // and the Max guard stops a MiddleAt of 1 from dividing by zero.
            return t <= MiddleAt
                ? GalvoriaHud.Lerp(Top, Middle, MiddleAt <= 0f ? 1f : t / MiddleAt)
                : GalvoriaHud.Lerp(Middle, Bottom, (t - MiddleAt) / Math.Max(0.0001f, 1f - MiddleAt));
        }
    }
}
