using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Entities;

/// <summary>
/// A short celebration drawn when a character levels up in a profession: a burst of flames at their
/// feet, then the level reached, the profession's name and, for a player, what the level improved,
/// floating above the character.
/// </summary>
public static class ProfessionLevelUp
{
    // The burst comes first, then the words lift over it, so the figure is readable when it lands.
    private const long AuraMs = 1300;
    /// <summary>
    /// The figure stays up for TextMs in all; the burst only covers the first AuraMs of it, and
    /// Draw drops a moment once it is older than TextMs.
    /// </summary>
    private const long TextMs = 2600;

    private static IFont _titleFont;
    private static IFont _smallFont;

    /// <summary>
    /// StartedAt is Timing.Global.Milliseconds at Begin; every age below is measured from it.
    /// </summary>
    private sealed record Moment(Guid EntityId, int Profession, int Level, long StartedAt);

    private static readonly List<Moment> Moments = [];

    private static readonly Color Gold = new(255, 245, 190, 90);
    private static readonly Color Pale = new(255, 255, 241, 201);
    private static readonly Color Soil = new(255, 58, 42, 12);
    private static readonly Color Night = new(255, 11, 14, 23);
    private static readonly Color Glow = new(255, 255, 122, 26);
    private static readonly Color Entry = new(255, 196, 204, 220);

    /// <summary>
    /// The character has levelled in a profession. One figure at a time per character: a second level
    /// short after the first replaces it rather than stacking.
    /// </summary>
    public static void Begin(Entity entity, int profession, int level)
    {
        // Dropping any earlier moment for this character first keeps at most one per character, so
        // a fast second level restarts the figure instead of stacking two.
        Moments.RemoveAll(moment => moment.EntityId == entity.Id);
        Moments.Add(new Moment(entity.Id, profession, level, Timing.Global.Milliseconds));
    }

    /// <summary>
    /// The burst drawn around the feet of the character: a dark patch of ground and two layers of
    /// flickering flames that open quickly and fade out before the burst ends.
    /// </summary>
    public static void DrawAura(Entity entity, FloatRect destination)
    {
        // Nothing is drawn without a renderer with a white pixel; every shape here is built from
        // stretched copies of that one texel.
        if (Moments.Count == 0 || Graphics.Renderer?.WhitePixel is not { } pixel)
        {
            return;
        }

        var moment = Moments.FirstOrDefault(m => m.EntityId == entity.Id);
        // Moment is a record class, so default is null and this is a plain "no moment for this
        // character" check.
        if (moment == default)
        {
            return;
        }

        var age = Timing.Global.Milliseconds - moment.StartedAt;
        // A negative age means the clock read earlier than StartedAt; past AuraMs the burst is
        // over even though the text may still show.
        if (age < 0 || age > AuraMs)
        {
            return;
        }

        var x = destination.X + destination.Width / 2f;
        var y = destination.Y + destination.Height - 1f;
        // The flicker changes every 60 ms: at age 650 the frame is 10, and the seed below stays
        // the same for the whole 600-659 window, so flames do not jitter every frame.
        var frame = (int)(age / 60);
        // Flames grow to full height over the first 180 ms: at age 90 they are half height.
        var open = MathF.Min(1f, age / 180f);
        // Full strength until 850 ms, then a linear fade reaching zero at 1300, which equals
        // AuraMs: at age 1075 life is 0.5.
        var life = age > 850 ? 1f - (age - 850) / 450f : 1f;
        var rng = new Random(frame * 131 + 7);

        // The ground patch is drawn first so the additive flames brighten over it.
        FillEllipse(pixel, x, y, 15f, 4.5f, Fade(Soil, 0.28f * life));

        (Color colour, float alpha, float scale)[] puffs = [(Gold, 0.7f, 1.5f), (Pale, 0.95f, 0.95f)];
        foreach (var (colour, alpha, scale) in puffs)
        {
            var shade = Fade(colour, alpha * life);
            for (var i = 0; i < 11; i++)
            {
                // Eleven flames spread over half a circle from angle 0 to pi: the first at x-14,
                // the middle one at x, the last at x+14.
                var t = MathF.PI * (i / 10f);
                var baseX = x - MathF.Cos(t) * 14f;
                var baseY = y + MathF.Sin(t) * 1.5f;
                var drift = MathF.Sin(age / 70f + i * 1.7f) * 0.25f
                    + MathF.Sin(age / 130f + i * 0.9f) * 0.2f;
                // The middle flame (i = 5) gets the full 16 extra, falling to none at both ends,
                // so the burst peaks in the centre.
                var height =
                    (12f + MathF.Sin(i * 2.3f) * 5f + 16f * (1f - Math.Abs(i - 5) / 5f)) * scale * open *
                    (0.8f + (float)rng.NextDouble() * 0.4f + drift);
                // Flames lean outwards by a quarter of their offset from centre plus up to 1.5 px
                // of random sway.
                var lean = baseX + (baseX - x) * 0.25f + ((float)rng.NextDouble() - 0.5f) * 3f;
                var half = 2.6f * scale;

                FillPolygon(pixel, Tongue(baseX, baseY, half, height, lean), shade);
            }
        }
    }

    /// <summary>
    /// The outline of one flame: two quadratic curves, up the left side to the tip and back down the
    /// right side, sampled into a polygon.
    /// </summary>
    private static List<(float X, float Y)> Tongue(float bx, float by, float half, float height, float tip)
    {
        // Seven points up the left curve plus six down the right, skipping the shared tip, give
        // 13.
        var points = new List<(float X, float Y)>(13);
        for (var i = 0; i <= 6; i++)
        {
            points.Add(Bezier((bx - half, by), (bx - half * 0.3f, by - height * 0.55f), (tip, by - height), i / 6f));
        }

        for (var i = 1; i <= 6; i++)
        {
            points.Add(Bezier((tip, by - height), (bx + half * 0.3f, by - height * 0.5f), (bx + half, by), i / 6f));
        }

        return points;
    }

    /// <summary>A point on the quadratic curve from <paramref name="start"/> to <paramref name="end"/>.</summary>
    internal static (float, float) Bezier((float, float) start, (float, float) control, (float, float) end, float t)
    {
        return (
            (1f - t) * (1f - t) * start.Item1 + 2f * (1f - t) * t * control.Item1 + t * t * end.Item1,
            (1f - t) * (1f - t) * start.Item2 + 2f * (1f - t) * t * control.Item2 + t * t * end.Item2
        );
    }

    /// <summary>
    /// Fills a polygon row by row: each row's crossings with the outline are sorted and the spans
    /// between pairs of them are drawn. Horizontal runs only, no antialiasing.
    /// </summary>
    private static void FillPolygon(IGameTexture pixel, IReadOnlyList<(float X, float Y)> points, Color color)
    {
        var top = points.Min(p => p.Y);
        var bottom = points.Max(p => p.Y);
        var edges = new List<float>(4);

        // Scans at row centres (y + 0.5) so a vertex lying exactly on a row boundary is not
        // counted twice.
        for (var y = (int)MathF.Floor(top); y <= (int)MathF.Ceiling(bottom); y++)
        {
            var scan = y + 0.5f;
            edges.Clear();

            for (var i = 0; i < points.Count; i++)
            {
                var (ax, ay) = points[i];
                var (bx, by) = points[(i + 1) % points.Count];
                // The half-open test counts an edge only when it strictly crosses the scan line,
                // and flat edges never, so there is no division by zero below.
                if ((ay <= scan && by > scan) || (by <= scan && ay > scan))
                {
                    edges.Add(ax + (scan - ay) / (by - ay) * (bx - ax));
                }
            }

            edges.Sort();
            // Crossings pair off in sorted order as inside spans; an odd one left over is ignored.
            for (var i = 0; i + 1 < edges.Count; i += 2)
            {
                var start = MathF.Round(edges[i]);
                var end = MathF.Round(edges[i + 1]);
                // Rounding can close a span to nothing; those are skipped.
                if (end > start)
                {
                    Graphics.DrawGameTexture(
                        pixel,
                        new FloatRect(0, 0, 1, 1),
                        new FloatRect(start, y, end - start, 1),
                        color,
                        null,
                        GameBlendModes.Add
                    );
                }
            }
        }
    }

    /// <summary>Fills an ellipse one row at a time.</summary>
    private static void FillEllipse(IGameTexture pixel, float cx, float cy, float rx, float ry, Color color)
    {
        for (var y = (int)MathF.Floor(cy - ry); y <= (int)MathF.Ceiling(cy + ry); y++)
        {
            var dy = (y + 0.5f - cy) / ry;
            // Rows whose centre falls outside the ellipse are skipped, which also guards the
            // square root against a negative argument.
            if (dy * dy > 1f)
            {
                continue;
            }

            var span = rx * MathF.Sqrt(1f - dy * dy);
            var start = MathF.Round(cx - span);
            var end = MathF.Round(cx + span);
            if (end <= start)
            {
                continue;
            }

            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(start, y, end - start, 1),
                color,
                null,
                GameBlendModes.Add
            );
        }
    }

    private static Color Fade(Color color, float part)
    {
        // Only alpha is scaled, with part clamped to 0..1; Color here takes alpha first.
        return new Color((int)(color.A * Math.Clamp(part, 0f, 1f)), (int)color.R, (int)color.G, (int)color.B);
    }

    public static void Draw()
    {
        if (Moments.Count == 0 || Graphics.Renderer is not { } renderer)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // Expired moments are removed only here, so the aura relies on Draw running to clean up.
        Moments.RemoveAll(moment => now - moment.StartedAt > TextMs);

        // Unrequested until first level-up, which is the only time this draws.
        _titleFont ??= Globals.ContentManager.GetFont("sairatitre") ?? Globals.ContentManager.GetFont("rajdhanibold");
        _smallFont ??= Globals.ContentManager.GetFont("chakrapetch");
        // Without either font the text is skipped this frame and the font lookups are tried again
        // on the next.
        if (_titleFont == null || _smallFont == null)
        {
            return;
        }

        // Zoom is floored at 0.25 so pixel, one screen pixel in world units, stays at most 4.
        var zoom = Math.Max(0.25f, Graphics.WorldScale);
        var pixel = 1f / zoom;
        var view = Graphics.CurrentView;

        foreach (var moment in Moments)
        {
            if (!Globals.Entities.TryGetValue(moment.EntityId, out var entity) || entity == null)
            {
                continue;
            }

            var age = now - moment.StartedAt;
            // Fades in over 200 ms and out over the last 500: at age 2350, alpha is 0.5.
            var alpha = age < 200 ? age / 200f : age > TextMs - 500 ? Math.Max(0f, (TextMs - age) / 500f) : 1f;
            // The figure drops into place from 10 screen pixels higher during the fade-in.
            var lift = age < 200 ? (1f - age / 200f) * 10f * pixel : 0f;

            var body = entity.BodyWorldPos;
            var centerX = body.X + body.Width / 2f;

            // The player's own figure clears the loot feed stacked above them; anyone else's sits a fixed height up.
            var stack = ReferenceEquals(entity, Globals.Me) ? LootFeedback.StackHeight() : 6;
            // Smaller y is higher; stack plus 6 screen pixels above the top of the body.
            var bottom = body.Y - (stack + 6) * pixel + lift;

            var named = Strings.Professions.LevelUp.ToString(moment.Level);
            var profession = Professions.Name(moment.Profession).ToUpperInvariant();
            var detail = entity is Player player
                ? Professions.IsCrafting(moment.Profession)
                    ? Professions.SpeedLabel(moment.Profession) + " " +
                    Professions.Percent(player.PreciseChance(moment.Profession)) + " %"
                    : Professions.SpeedLabel(moment.Profession) + " " + Strings.Professions.Bonus.ToString(
                        Professions.Percent(moment.Level * player.ProfessionFirstBonusPerLevel(moment.Profession))
                    )
                : string.Empty;

            // Lines are stacked upwards from the bottom one.
            var y = bottom;

            // The number is what answers a level-up; how the skill moved follows beneath it.
            if (detail.Length > 0)
            {
                // Line returns the bottom for the next line up, so order here is bottom to top.
                y = Line(
                    renderer,
                    detail,
                    _smallFont,
                    Graphics.TailleDeRepere(11),
                    centerX,
                    y,
                    pixel,
                    zoom,
                    view,
                    Entry,
                    alpha,
                    false
                );
            }

            // The profession's name, in its own tint.
            y = Line(
                renderer,
                profession,
                _smallFont,
                Graphics.TailleDeRepere(12),
                centerX,
                y,
                pixel,
                zoom,
                view,
                Professions.Tint(moment.Profession),
                alpha,
                false
            );

            // The extra 2-pixel gap separates the larger title from the profession name.
            y = Line(
                renderer,
                named,
                _titleFont,
                Graphics.TailleDeRepere(22),
                centerX,
                y - 2f * pixel,
                pixel,
                zoom,
                view,
                Pale,
                alpha,
                true
            );
        }
    }

    /// <summary>
    /// One line of the level-up message, centred over the character and snapped to the screen's
    /// pixels, drawn over a dark outline; the title line also gets a faint ember halo. Returns the
    /// bottom of the next line up.
    /// </summary>
    private static float Line(
        GameRenderer renderer,
        string text,
        IFont font,
        int size,
        float centerX,
        float bottom,
        float pixel,
        float zoom,
        FloatRect view,
        Color color,
        float alpha,
        bool glow
    )
    {
        // Measuring uses the same pixel scale as drawing so centring matches the drawn width.
        var measured = renderer.MeasureText(text, font, size, pixel);
        var x = Snap(centerX - measured.X / 2f, view.X, zoom);
        var y = Snap(bottom - measured.Y, view.Y, zoom);

        // A faint ember halo, two steps out, around the title line.
        if (glow)
        {
            foreach (var (dx, dy) in new[]
                     {
                         (-2, 0), (2, 0), (0, -2), (0, 2), (-1, -1), (1, -1), (-1, 1), (1, 1)
                     })
            {
                DrawText(renderer, text, font, size, x + dx * pixel, y + dy * pixel, pixel, Fade(Glow, 0.35f), alpha);
            }
        }

        // A dark outline, one step in each direction, under every line.
        foreach (var (dx, dy) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
        {
            DrawText(renderer, text, font, size, x + dx * pixel, y + dy * pixel, pixel, Night, alpha);
        }

        DrawText(renderer, text, font, size, x, y, pixel, color, alpha);

        // Two screen pixels of gap above this line's top.
        return y - 2f * pixel;
    }

    // Text is cut per line - per word, per shadow - so snap each cut to the pixel grid before drawing,
    // or every piece lands at its own fraction and the seams of the letters pop apart.
    private static float Snap(float world, float viewOrigin, float zoom)
    {
        // Rounds in screen space relative to the view, so at zoom 2 a world offset of 10.3 becomes
        // 10.5.
        return viewOrigin + MathF.Round((world - viewOrigin) * zoom) / zoom;
    }

    /// <summary>
    /// Draws text given in world coordinates, offset by the camera's view and clipped to the screen,
    /// with its colour's alpha scaled by <paramref name="alpha"/>.
    /// </summary>
    private static void DrawText(
        GameRenderer renderer,
        string text,
        IFont font,
        int size,
        float x,
        float y,
        float pixel,
        Color color,
        float alpha
    )
    {
        var view = Graphics.CurrentView;

        // Alpha multiplies the colour's own alpha, so the halo's 0.35 and the fade combine.
        renderer.DrawString(
            text,
            font,
            size,
            x - view.X,
            y - view.Y,
            pixel,
            new Color((int)(color.A * alpha), color.R, color.G, color.B),
            true,
            null,
            new FloatRect(0, 0, renderer.ScreenWidth, renderer.ScreenHeight),
            null
        );
    }
}
