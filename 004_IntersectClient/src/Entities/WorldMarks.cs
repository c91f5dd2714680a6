/*
 * Spawns and draws short-lived ground effects for ki impacts. OnKiImpact triggers the shake, scare
 * and creature reactions, then either queues a smoke column for a small hit or adds earth and
 * dirt-clod motes for a big one. Both go into shared static lists, capped at 12 smokes and 400
 * motes. Each DrawAir call emits smoke motes from live columns, drops expired entries, and draws
 * every remaining mote as a tinted white pixel with additive blending. A mote's position is
 * computed from its age, not stepped frame by frame.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Maps;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// Ki impacts leave marks on the ground: a scorch in the grass, earth thrown up that settles back
/// where it lands, dirt clods flung out flat, and a last puff of smoke.
/// </summary>
public static class WorldMarks
{
    /// <summary>
    /// One particle. Kind 0 is earth, 1 is a clod, and any other value is smoke. X and Y hold the
    /// launch point, Vx and Vy the initial velocity in pixels per second, and Ground the y where it
    /// comes to rest.
    /// </summary>
    private sealed class Mote
    {
        public int Kind;
        public float X, Y, Vx, Vy, Ground;
        public long Born;
        public int LifeMs;
        public int Size;
        public Color Color = new(255, 222, 206, 170);
    }

    /// <summary>
    /// A smoke column emitter that lives 2600 ms. NextAt is the earliest time it may emit its next
    /// mote.
    /// </summary>
    private sealed class Smoke
    {
        public float X, Y;
        public long Born, NextAt;
    }

    /// <summary>
    /// Every add site checks Motes.Count against 400 before adding, so the list never grows past
    /// that.
    /// </summary>
    private static readonly List<Mote> Motes = new();
    private static readonly List<Smoke> Smokes = new();

    private static readonly System.Random Noise = new();
    private static readonly Color[] ClodColors = { new(255, 98, 72, 44), new(255, 70, 96, 20), new(255, 120, 88, 54) };

    /// <summary>
    /// Returns a uniform value in [min, max). For example, Between(15, 55) with NextDouble 0.5
    /// gives 35.
    /// </summary>
    private static float Between(float min, float max)
    {
        return min + (float)Noise.NextDouble() * (max - min);
    }

    public static void OnKiImpact(float x, float y, bool big)
    {
        var now = Timing.Global.Milliseconds;

        // The ground shakes.
        Vent.Secouer(x, y, big ? 1.6f : 1f, 1f);

        // Things running from the blast.
        Wildlife.Scare(
            x,
            y,
            big ? 130f : 90f
        );

        // Let the local creatures react to the hit.
        DesertLife.OnKiImpact(x, y, big);
        CityLife.OnKiImpact(x, y, big);

        // A small hit only queues smoke, with the first puff 150 ms later. A big hit adds up to 70
        // earth motes and then 14 clods, stopping at the 400 cap, so the clods can be dropped if
        // the earth motes fill it.
        if (!big)
        {
            if (Smokes.Count < 12)
            {
                Smokes.Add(new Smoke { X = x, Y = y, Born = now, NextAt = now + 150 });
            }
        }
        else
        {
            // big  -- earth thrown up into the air, and falling back where it was
            for (var i = 0; i < 70 && Motes.Count < 400; i++)
            {
                // The angle sets both the horizontal direction and where Ground sits. A negative
                // sine puts the resting spot above the hit, so the earth settles in an ellipse 4
                // to 26 px around it. Noise.Next(2, 4) gives a size of 2 or 3.
                var angle = Between(0, MathF.PI * 2);
                var speed = Between(15f, 55f);
                Motes.Add(new Mote
                {
                    Kind = 0,
                    X = x + MathF.Cos(angle) * Between(0f, 10f),
                    Y = y,
                    Vx = MathF.Cos(angle) * speed,
                    Vy = -Between(20f, 60f),
                    Ground = y + MathF.Sin(angle) * Between(4f, 26f),
                    Born = now,
                    LifeMs = (int)Between(2600f, 3800f),
                    Size = Noise.Next(2, 4),
                });
            }

            // dirt clods flung out from the spot
            for (var i = 0; i < 14 && Motes.Count < 400; i++)
            {
                Motes.Add(new Mote
                {
                    Kind = 1,
                    X = x,
                    Y = y - 2,
                    Vx = Between(-70f, 70f),
                    Vy = -Between(40f, 90f),
                    Ground = y + Between(-10f, 14f),
                    Born = now,
                    LifeMs = 2600,
                    Size = 2,
                    Color = ClodColors[Noise.Next(ClodColors.Length)],
                });
            }
        }
    }

    public static void DrawAir()
    {
        if (Motes.Count == 0 && Smokes.Count == 0)
        {
            return;
        }

        // Without a renderer nothing is removed, but entries still expire by age once drawing
        // resumes.
        var pixel = Core.Graphics.Renderer?.WhitePixel;
        if (pixel is null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;

        // Smoke columns grow new motes as they go.
        for (var i = Smokes.Count - 1; i >= 0; i--)
        {
            // The loop runs backward so RemoveAt does not shift entries that have not been visited
            // yet.
            var smoke = Smokes[i];
            if (now - smoke.Born > 2600)
            {
                Smokes.RemoveAt(i);
                continue;
            }

            if (now < smoke.NextAt || Motes.Count >= 400)
            {
                continue;
            }

            // NextAt is set from now, so a late frame emits one mote rather than a burst, which
            // gives about 14 motes per column.
            smoke.NextAt = now + 180;
            Motes.Add(new Mote
            {
                Kind = 2,
                X = smoke.X + Between(-2f, 2f),
                Y = smoke.Y - 4,
                Born = now,
                LifeMs = 900,
                Size = 2,
                Color = new Color(255, 150, 150, 140),
            });
        }

        for (var i = Motes.Count - 1; i >= 0; i--)
        {
            var mote = Motes[i];
            var age = now - mote.Born;
            if (age >= mote.LifeMs)
            {
                Motes.RemoveAt(i);
                continue;
            }

            var t = age / (float)mote.LifeMs;
            var seconds = age / 1000f;

            float x, y, alpha;
            var size = mote.Size;
            switch (mote.Kind)
            {
                case 0:
                    // Earth: shoots up with a little drag, arcs, and settles on its ground.
                    var p = MathF.Min(seconds, 0.6f);
                    // Drag limits the horizontal travel to Vx/1.4. For example, Vx = 35 ends 25 px
                    // out.
                    x = mote.X + mote.Vx * (1f - MathF.Exp(-seconds * 1.4f)) / 1.4f;
                    // Smoothstep from 0.4 s to 3.0 s moves the baseline onto Ground. The rise term
                    // is frozen at 0.6 s, where it equals 0.3·Vy (Vy = −40 gives −12 px), and
                    // after that the mote sinks 10 px/s.
                    var over = Math.Clamp((seconds - 0.4f) / 2.6f, 0f, 1f);
                    over = over * over * (3f - 2f * over);
                    y = mote.Y + mote.Vy * p * (1f - p / 1.2f) + MathF.Max(0f, seconds - 0.6f) * 10f +
                        (mote.Ground - mote.Y) * over;
                    alpha = 0.42f * (1f - t * t);
                    break;

                case 1:
                    // Dirt clods: flung out, fall, and lie flat where they land.
                    x = mote.X + mote.Vx * seconds;
                    // Gravity adds 110·s² px. The 0.15 s guard keeps clods whose Ground lies above
                    // the spawn point from landing instantly.
                    y = mote.Y + mote.Vy * seconds + 110f * seconds * seconds;
                    if (y >= mote.Ground && seconds > 0.15f)
                    {
                        y = mote.Ground;
                        size = 1;
                        // A landed clod is drawn as a flat 2×1 streak fading linearly, and
                        // continue skips the shared draw below.
                        Core.Graphics.DrawGameTexture(
                            pixel,
                            new FloatRect(0, 0, 1, 1),
                            new FloatRect(MathF.Round(x), MathF.Round(y), 2, 1),
                            Faded(mote.Color, 1f - t),
                            null,
                            GameBlendModes.Add
                        );
                        continue;
                    }

                    alpha = 1f;
                    break;

                default:
                    // smoke: lingers, lifts, fades
                    x = mote.X + MathF.Sin(t * 5f + mote.Born % 7) * 3f;
                    y = mote.Y - t * 26f;
                    alpha = 0.35f * (1f - t);
                    break;
            }

            // Draws a size×size square at rounded coordinates. Additive blending brightens any
            // spots where motes overlap.
            Core.Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(MathF.Round(x), MathF.Round(y), size, size),
                Faded(mote.Color, alpha),
                null,
                GameBlendModes.Add
            );
        }
    }

    private static Color Faded(Color color, float alpha)
    {
        // The first Color argument is alpha. For example, an alpha of 0.42 gives 107, and the
        // clamp keeps the result within 0 to 255.
        return new Color((int)Math.Clamp(255 * alpha, 0f, 255f), color.R, color.G, color.B);
    }
}
