/*
 * Animates the title logo from timestamps passed in by the caller: Appear or ShowSettled set the
 * start time, and Draw, called each frame with the current time, derives drop-in, bobbing and fade
 * from the logo's age. Draw paints a halo, the logo texture and a periodic sweep frame, then
 * renders, expires and spawns lightning bolts. Bolts live in a list shared by SpawnBolt and Draw
 * and store only a start point, direction, length, timing and seed. Trace rebuilds each bolt's
 * jagged path from that seed every frame. Reset clears both so the logo can be drawn in again.
 */
using System;
using System.Collections.Generic;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Interface.Menu;

/// <summary>
/// The title logo: the emblem draws in on a flash, then breathes and idles with the occasional
/// lightning crack running electric blue across it.
/// </summary>
internal sealed class MenuLogo
{
    /// <summary>
    /// Visibility depends only on AppearedAt, where -1 means not shown.
    /// </summary>
    public bool IsVisible => AppearedAt >= 0;

    public long AppearedAt { get; private set; } = -1;

    public void Reset()
    {
        AppearedAt = -1;
        _bolts.Clear();
    }

    public void Appear(long now)
    {
        AppearedAt = now;
        // Idle bolts wait 1400 ms, and the six strong bolts are staggered 40 ms apart, born 0 to
        // 200 ms after now; Draw skips any bolt whose birth time is still ahead.
        _nextBolt = now + 1400;
        for (var i = 0; i < 6; i++)
        {
            SpawnBolt(now + i * 40, true);
        }
    }

    /// <summary>
    /// Restores a logo that has already been on screen for about three seconds instead of
    /// drawing it in again.
    /// </summary>
    public void ShowSettled(long now)
    {
        // Only a hidden logo is changed. Backdating by 3000 ms puts the 340 ms drop-in and 110 ms
        // fade-in long past.
        if (AppearedAt < 0)
        {
            AppearedAt = now - 3000;
            _nextBolt = now + 900;
        }
    }

    private void SpawnBolt(long born, bool strong)
    {
        var points = MenuTextures.LogoEdges;
        if (points.Count == 0)
        {
            // With no edge points no bolt is added, so Appear and the idle timer then produce
            // none.
            return;
        }

        // A bolt starts at a random logo edge point. Its angle points away from (450, 235) in logo
        // space, plus up to 0.55 radians of random spread either way.
        var (x, y) = points[_random.Next(points.Count)];
        _bolts.Add(
            new Bolt
            {
                X = x,
                Y = y,
                Angle = MathF.Atan2(y - 235f, x - 450f) + ((float)_random.NextDouble() - 0.5f) * 1.1f,
                Length = (strong ? 90 : 46) + (float)_random.NextDouble() * (strong ? 90 : 56),
                Born = born,
                Life = strong ? 230 : 150,
                Seed = _random.Next(1000000),
            }
        );
    }

    public void Draw(long now, float originX, float originY, float scale, float alpha, bool idleBolts)
    {
        if (AppearedAt < 0 || alpha <= 0.001f || MenuTextures.Logo is not { } logo)
        {
            return;
        }

        var age = now - AppearedAt;
        // The drop-in offset is -18 times one minus the eased progress over 340 ms. Bob adds a
        // sine wave of ±4 units.
        var drop = (1 - MenuDraw.EaseOut(age / 340f)) * -18f;
        var bob = drop + MathF.Sin(now / 1000f * 1.9f) * 4f;
        var opacity = MenuDraw.Clamp01(age / 110f) * alpha;

        if (MenuTextures.Radial is { } halo)
        {
            var glow = (0.10f + 0.04f * MathF.Sin(now / 1000f * 1.25f)) * opacity;
            MenuDraw.Texture(
                halo,
                originX + 10 * scale,
                originY - 200 * scale,
                1080 * scale,
                1080 * scale,
                MenuDraw.Rgba(255, 150, 60, glow)
            );
        }

        var x = originX + 100 * scale;
        var y = originY + (100 + bob) * scale;
        MenuDraw.Texture(
            logo,
            x,
            y,
            900 * scale,
            450 * scale,
            MenuDraw.Alpha(Color.White, opacity)
        );

        // every 7.2 seconds a sweep animation crosses the logo
        var sweep = age - 520;
        // The sweep starts 520 ms after appearing and plays during the first 950 ms of each 7200
        // ms cycle.
        if (sweep >= 0 && sweep % 7200 < 950 && MenuTextures.LogoSweep is { } frames)
        {
            // There are 16 frames in an 8-by-2 sheet of 450x225 cells. For example, 500 ms into a
            // sweep gives 500/950*16 = 8.4, so frame 8 at cell (0, 225). Min keeps the last
            // instant at frame 15.
            var frame = Math.Min(15, (int)((sweep % 7200) / 950f * 16f));
            MenuDraw.TexturePart(
                frames,
                (frame % 8) * 450,
                (frame / 8) * 225,
                450,
                225,
                x,
                y,
                900 * scale,
                450 * scale,
                MenuDraw.Alpha(Color.White, opacity)
            );
        }

        // branching bolts: wide glow first, thinner lines on top, plus a fork
        // from the midpoint
        for (var i = _bolts.Count - 1; i >= 0; i--)
        {
            // Walking the list backwards lets RemoveAt drop expired bolts without skipping the
            // next one.
            var bolt = _bolts[i];
            var elapsed = now - bolt.Born;
            if (elapsed < 0)
            {
                continue;
            }

            if (elapsed > bolt.Life)
            {
                _bolts.RemoveAt(i);
                continue;
            }

            // Each 55 ms period reseeds Trace, so the path jumps to a new shape. From 110 ms on
            // the bolt draws at half strength. For example, elapsed 120 gives thin 2, seed + 62
            // and vigour 0.5.
            var thin = (int)(elapsed / 55);
            var vigour = thin >= 2 ? 0.5f : 1f;
            var q = vigour * alpha;
            var (pts, branch) = Trace(bolt, bolt.Seed + thin * 31);
            foreach (var (width, color) in new[]
                     {
                         (14f, MenuDraw.Rgba(90, 150, 255, 0.16f * q)),
                         (8f, MenuDraw.Rgba(90, 150, 255, 0.30f * q)),
                         (3f, MenuDraw.Rgba(170, 210, 255, 0.80f * q)),
                         (1.4f, MenuDraw.Rgba(255, 255, 255, q)),
                     })
            {
                foreach (var line in new[] { pts, branch })
                {
                    for (var segment = 1; segment < line.Count; segment++)
                    {
                        // Stroke widths are in logo units, scaled together with the points.
                        MenuDraw.Line(
                            x + line[segment - 1].X * scale,
                            y + line[segment - 1].Y * scale,
                            x + line[segment].X * scale,
                            y + line[segment].Y * scale,
                            width * scale,
                            color
                        );
                    }
                }
            }
        }

        // Idle bolts are weak, with a 35% chance of a second one 70 ms later. The next idle spawn
        // comes 1.3 to 3.6 seconds on.
        if (idleBolts && now > _nextBolt)
        {
            SpawnBolt(now, false);
            if (_random.NextDouble() < 0.35)
            {
                SpawnBolt(now + 70, false);
            }
            _nextBolt = now + 1300 + (long)(_random.NextDouble() * 2300);
        }
    }

    // returns the bolt's main trunk and a forked branch, in logo-space coordinates
    private static (List<(float X, float Y)> Points, List<(float X, float Y)> Branch) Trace(Bolt bolt, int seed)
    {
        // A freshly seeded Random returns the same path for the same seed on every frame.
        var random = new Random(seed);
        // The trunk has at least 3 steps of about 12 units. For example, length 100 gives
        // round(8.33) = 8 steps of 12.5.
        var steps = Math.Max(3, (int)MathF.Round(bolt.Length / 12f));
        var seg = bolt.Length / steps;
        var points = new List<(float X, float Y)> { (bolt.X, bolt.Y) };
        float xx = bolt.X, yy = bolt.Y;
        for (var i = 1; i <= steps; i++)
        {
            var jitter = ((float)random.NextDouble() - 0.5f) * 18f;
            // Jitter is rotated 90 degrees from the bolt's angle, so each step advances seg along
            // it while wobbling up to ±5.4 units sideways.
            xx += MathF.Cos(bolt.Angle) * seg - MathF.Sin(bolt.Angle) * jitter * 0.6f;
            yy += MathF.Sin(bolt.Angle) * seg + MathF.Cos(bolt.Angle) * jitter * 0.6f;
            points.Add((xx, yy));
        }

        // The fork leaves the middle trunk point, turned 0.7 radians to either side, for three
        // steps of 80% of seg.
        var fork = points[steps / 2];
        var forkAngle = bolt.Angle + (random.NextDouble() < 0.5 ? 0.7f : -0.7f);
        var branch = new List<(float, float)> { fork };
        float bx = fork.Item1, by = fork.Item2;
        for (var i = 0; i < 3; i++)
        {
            var jitter = ((float)random.NextDouble() - 0.5f) * 14f;
            bx += MathF.Cos(forkAngle) * seg * 0.8f - MathF.Sin(forkAngle) * jitter * 0.5f;
            by += MathF.Sin(forkAngle) * seg * 0.8f + MathF.Cos(forkAngle) * jitter * 0.5f;
            branch.Add((bx, by));
        }

        return (points, branch);
    }

    private readonly List<Bolt> _bolts = new();
    private readonly Random _random = new();
    /// <summary>
    /// Time after which Draw may spawn idle bolts, in the same units as now.
    /// </summary>
    private long _nextBolt;

    /// <summary>
    /// Start point, angle and length are in logo space. Born and Life share the units of now, and
    /// Seed feeds Trace.
    /// </summary>
    private sealed class Bolt
    {
        public float X, Y, Angle, Length;
        public long Born, Life;
        public int Seed;
    }
}
