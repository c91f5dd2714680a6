/*
 * Turns server-authored dashes into client-only visuals, with every method sharing the static
 * Slides list. OnStart records a Slide from the dash snapshot. Observe is called while the entity
 * moves: it tracks the current position, emits dust, and stamps EndedAt once the entity's Dash is
 * cleared. Pose reads the newest slide of a non-player to offset its sprite, and DrawFront draws
 * stun zigzags for StunMs after the stop. DrawGround draws drag marks for every slide and removes
 * slides whose marks have fully faded.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Maps;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Utilities;

namespace Intersect.Client.Entities;

/// <summary>
/// Velocity (dash/knockback) rendering: dust along the path, victim pose (forward lean
/// then 400 ms stun with shiver), drag marks on the ground along the slide.
/// </summary>
public static class Knockback
{
    /// <summary>
    /// Shared timing base: zigzag duration, part of the lean duration in Pose, and the first
    /// stretch before drag marks start fading.
    /// </summary>
    public const long StunMs = 400;

    /// <summary>One slide, derived from the server-authored dash (no network added).</summary>
    private sealed class Slide
    {
        public required Guid EntityId;

        /// <summary>
        /// Set when the entity is not a Player; Pose and DrawFront act only on slides with this
        /// flag.
        /// </summary>
        public required bool Npc;

        /// <summary>
        /// World pixel position of the feet at dash start: horizontal tile centre, bottom edge of
        /// the tile.
        /// </summary>
        public float StartX;

        public float StartY;

        /// <summary>
        /// Last position seen by Observe, starting equal to the start point, so marks grow as the
        /// victim moves.
        /// </summary>
        public float EndX;

        public float EndY;

        /// <summary>
        /// Unit direction of the dash offset, fixed at OnStart.
        /// </summary>
        public float DirX;

        public float DirY;

        public long StartedAt;

        public long PlannedEndAt;

        /// <summary>
        /// Zero while the slide is open; EndOf and the open-slide lookups depend on this.
        /// </summary>
        public long EndedAt;

        /// <summary>
        /// Throttles dust puffs to one per DustEveryMs.
        /// </summary>
        public long LastDustAt;
    }

    private const float LeanPixels = 5;

    private const long LeanTailMs = 150;

    private const long DustEveryMs = 45;

    private const long ShiverMs = 220;

    private const long MarksHoldMs = 800;

    private const long MarksFadeMs = 1400;

    private static readonly List<Slide> Slides = [];

    /// <summary>Slide end: the moment the victim stops (or planned end if no observation remains).</summary>
    private static long EndOf(Slide slide, long now) =>
        slide.EndedAt > 0
            ? slide.EndedAt
            : now > slide.PlannedEndAt + 500
                ? slide.PlannedEndAt
                : 0;

    /// <summary>Records a victim slide from the server dash snapshot.</summary>
    public static void OnStart(Entity entity, Dash dash, IMapInstance map)
    {
        var (startX, startY) = dash.StartOffset;
        var (endX, endY) = dash.EndOffset;
        var distance = endX - startX;
        var extent = endY - startY;
        // Example: offsets (0,0) to (96,0) give length 96 and direction (1,0).
        var length = MathF.Sqrt(distance * distance + extent * extent);
        // Dashes shorter than one pixel have no direction to normalise and are ignored.
        if (length < 1)
        {
            return;
        }

        // A new dash on the same victim replaces the old one.
        Slides.RemoveAll(slide => slide.EntityId == entity.Id && slide.EndedAt == 0);
        // Example with 32 px tiles: map.X 0 and entity.X 3 give 0 + 96 + 16 + startX.
        var originX = map.X + entity.X * Options.Instance.Map.TileWidth + Options.Instance.Map.TileWidth / 2f + startX;
        var originY = map.Y + entity.Y * Options.Instance.Map.TileHeight + Options.Instance.Map.TileHeight + startY;
        Slides.Add(new Slide
        {
            EntityId = entity.Id,
            Npc = entity is not Player,
            StartX = originX,
            StartY = originY,
            EndX = originX,
            EndY = originY,
            DirX = distance / length,
            DirY = extent / length,
            StartedAt = dash.StartedAt,
            PlannedEndAt = dash.EndsAt,
        });
        // The list is capped at 64 slides, dropping the oldest one first.
        if (Slides.Count > 64)
        {
            Slides.RemoveAt(0);
        }
    }

    /// <summary>Follows the victim while it slides (ground dust at constant flow).</summary>
    public static void Observe(Entity entity, IMapInstance map)
    {
        // Only the newest open slide of this entity is followed; ended slides stay untouched.
        var slide = Slides.FindLast(s => s.EntityId == entity.Id && s.EndedAt == 0);
        if (slide == null || map == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        slide.EndX = map.X + entity.X * Options.Instance.Map.TileWidth + Options.Instance.Map.TileWidth / 2f + entity.OffsetX;
        slide.EndY = map.Y + entity.Y * Options.Instance.Map.TileHeight + Options.Instance.Map.TileHeight + entity.OffsetY;
        // Dash cleared from the entity = actual end (authored by the engine).
        if (entity.Dashing == null)
        {
            // Ending here, rather than at PlannedEndAt, lets the stun and the marks follow the
            // real stop.
            slide.EndedAt = now;
            return;
        }

        if (now - slide.LastDustAt >= DustEveryMs)
        {
            // Indoors: no ground dust.
            if (map is not MapInstance { IsIndoors: true })
            {
                // The timestamp advances only when a puff is emitted, so indoors the check runs
                // again on every call.
                slide.LastDustAt = now;
                // The dominant axis picks the puff direction, with ties going horizontal; (0.6,
                // -0.8) gives Up.
                var direction = MathF.Abs(slide.DirX) >= MathF.Abs(slide.DirY)
                    ? (slide.DirX > 0 ? Direction.Right : Direction.Left)
                    : (slide.DirY > 0 ? Direction.Down : Direction.Up);
                SprintDust.AddPuff(slide.EndX, slide.EndY - 2, direction);
            }
        }
    }

    /// <summary>Anchor offset of the victim: lean in the slide direction, fading over the slide, then a shiver just after the stop.</summary>
    public static (float X, float Y) Pose(Entity entity)
    {
        if (entity is Player || Slides.Count == 0)
        {
            return (0, 0);
        }

        var slide = Slides.FindLast(s => s.EntityId == entity.Id);
        if (slide == null || !slide.Npc)
        {
            return (0, 0);
        }

        var now = Timing.Global.Milliseconds;
        var end = EndOf(slide, now);
        // While the end is unknown, the later of the planned end and now is used, so the lean
        // stretches out if the slide overruns.
        var planEnd = end > 0 ? end : Math.Max(slide.PlannedEndAt, now);
        // Example: start 1000 and end 1300 give 300 + 400 + 150 = 850 ms; at 1425 the fraction is
        // 0.5 and the lean is 5 × 0.25 = 1.25 px.
        var duration = Math.Max(1, planEnd - slide.StartedAt + StunMs + LeanTailMs);
        var remaining = Math.Clamp((now - slide.StartedAt) / (float)duration, 0f, 1f);
        // Lean in the slide direction, fading out; only on horizontal slides.
        var leanX = MathF.Abs(slide.DirX) >= 0.5f
            ? MathF.Sign(slide.DirX) * LeanPixels * (1 - remaining) * (1 - remaining)
            : 0;
        // Stun shiver just after the stop.
        var shiver = 0f;
        if (end > 0 && now - end < ShiverMs && !entity.IsDying)
        {
            // Integer division flips the vertical offset between +1 and -1 every 40 ms during the
            // 220 ms shiver.
            shiver = (now - end) / 40 % 2 == 0 ? 1 : -1;
        }

        return (leanX, shiver);
    }

    /// <summary>Stun marks on the victim just after it stops.</summary>
    public static void DrawFront()
    {
        var pixel = Graphics.Renderer?.WhitePixel;
        if (pixel == null || Slides.Count == 0)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        foreach (var slide in Slides)
        {
            if (slide.Npc && slide.EndedAt != 0 && now - slide.EndedAt < StunMs &&
                Globals.Entities.TryGetValue(slide.EntityId, out var victim) && victim is { IsDying: false, IsDisposed: false })
            {
                var rect = victim.WorldPos;
                if (rect.Width <= 0 || rect.Height <= 0)
                {
                    continue;
                }

                // The seed changes every 70 ms and differs per entity, so the zigzags hold still
                // between frames and jump every 70 ms.
                var random = new Random((int)(now / 70) * 397 ^ slide.EntityId.GetHashCode());
                var fade = 1 - (now - slide.EndedAt) / (float)StunMs;
                // Stun: small yellow zigzags over the body.
                for (var i = 0; i < 4; i++)
                {
                    // Stays 8 px inside each side of the body; Max(1) keeps the range positive on
                    // narrow sprites.
                    var x = (int)MathF.Round(rect.X + 8 + (float)random.NextDouble() * MathF.Max(1, rect.Width - 16));
                    // Vertical band from 22% to 67% of the body height.
                    var y = (int)MathF.Round(rect.Y + rect.Height * 0.22f + (float)random.NextDouble() * rect.Height * 0.45f);
                    var side = random.Next(2) == 0 ? 1 : -1;
                    // Alpha stays at 245 until fade drops below 0.625, the first 150 ms of the
                    // stun, then falls linearly to zero.
                    Zigzag(pixel, x, y, side, (int)(245 * MathF.Min(1, fade * 1.6f)));
                }
            }
        }
    }

    /// <summary>Small two-tone zigzag (yellow, with white joints).</summary>
    private static void Zigzag(IGameTexture pixel, int x, int y, int side, int alpha)
    {
        var yellow = new Color(a: alpha, r: 255, g: 196, b: 50);
        var white = new Color(a: alpha, r: 255, g: 251, b: 224);
        // A four-point polyline, mirrored horizontally by side.
        ReadOnlySpan<(int X, int Y)> points = [(0, 0), (2 * side, 3), (0, 4), (3 * side, 8)];
        for (var i = 0; i < points.Length - 1; i++)
        {
            var (fromX, fromY) = points[i];
            var (toX, toY) = points[i + 1];
            var steps = Math.Max(Math.Abs(toX - fromX), Math.Abs(toY - fromY));
            for (var step = 0; step <= steps; step++)
            {
                // Integer interpolation along each segment; Max(1) guards against zero steps.
                var px = x + fromX + (toX - fromX) * step / Math.Max(1, steps);
                var py = y + fromY + (toY - fromY) * step / Math.Max(1, steps);
                Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(px, py, 1, 1), yellow);
            }
        }
        // The two inner vertices are redrawn in white over the yellow line.
        Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(x + points[1].X, y + points[1].Y, 1, 1), white);
        Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(x + points[2].X, y + points[2].Y, 1, 1), white);
    }

    /// <summary>Drag marks on the ground along the slide path: two offset 1 px lines that hold, then fade.</summary>
    public static void DrawGround()
    {
        var pixel = Graphics.Renderer?.WhitePixel;
        if (pixel == null || Slides.Count == 0)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // A slide is dropped once 400 + 800 + 1400 = 2600 ms have passed since its end; open
        // slides with no known end are kept.
        Slides.RemoveAll(slide =>
        {
            var end = EndOf(slide, now);
            return end > 0 && now - end > StunMs + MarksHoldMs + MarksFadeMs;
        });
        foreach (var slide in Slides)
        {
            var fade = 1f;
            var end = EndOf(slide, now);
            if (end > 0 && now - end > StunMs + MarksHoldMs)
            {
                // Example: 1900 ms after the end, fade = 1 - 700/1400 = 0.5, giving alpha 55.
                fade = 1 - (now - end - StunMs - MarksHoldMs) / (float)MarksFadeMs;
            }

            if (fade <= 0)
            {
                continue;
            }

            var color = new Color(a: (int)(110 * fade), r: 52, g: 38, b: 20);
            // Same dominant-axis rule as the dust: ties draw horizontal marks.
            if (MathF.Abs(slide.DirX) >= MathF.Abs(slide.DirY))
            {
                var x = MathF.Round(MathF.Min(slide.StartX, slide.EndX));
                var width = MathF.Round(MathF.Abs(slide.EndX - slide.StartX));
                // Slides that moved less than 3 px leave no marks.
                if (width < 3)
                {
                    continue;
                }

                Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(x, MathF.Round(slide.StartY - 3), width, 1), color);
                // The second line sits 3 px lower, shifted 2 px along the slide and 2 px shorter,
                // so the two tracks look offset.
                Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(x + 2, MathF.Round(slide.StartY), MathF.Max(1, width - 2), 1), color);
            }
            else
            {
                var y = MathF.Round(MathF.Min(slide.StartY, slide.EndY));
                var height = MathF.Round(MathF.Abs(slide.EndY - slide.StartY));
                if (height < 3)
                {
                    continue;
                }

                // Vertical slides draw their tracks 4 px left and 3 px right of the start column.
                Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(MathF.Round(slide.StartX - 4), y - 2, 1, height), color);
                Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(MathF.Round(slide.StartX + 3), y, 1, MathF.Max(1, height - 2)), color);
            }
        }
    }
}
