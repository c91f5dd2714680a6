/*
 * Draws a purely visual desert layer on top of the game: wind-blown sand trails, crest dust, sand
 * sprays from impacts and footsteps, glints, tumbleweeds, circling vultures, fleeing lizards and
 * cooling impact craters. DrawGround must run every frame, because it measures the frame delta and
 * calls Update, which spawns, moves and expires every object. DrawAir and DrawAfterDark only read
 * the shared static lists. OnKiImpact is the outside trigger that adds a spray, a crater and a
 * lizard scare. Any exception caught here goes to Fail, which empties everything and sets _broken,
 * so all entry points return early from then on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CM = Intersect.Client.Framework.Graphics.GameBlendModes;
using Intersect.Client;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Core;
using Intersect.Enums;
using Intersect.Framework.Core;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Entities;

// =====================================================================
//  Désert vivant : tout se dessine par-dessus le rendu du jeu.
//
//    DrawGround : tout ce qui relève du sol (après la carte, avant les
//    entités) ; DrawAir : poussière en vol (après le jeu) ; DrawAfterDark :
//    cristaux et éclairs (par-dessus le rideau)
// =====================================================================
public static class DesertLife
{
    // --- traîne de sable poussée par le vent, du plus vieux au plus neuf
    private sealed class Stream
    {
        /// <summary>
        /// X and Y are the current head of the trail. Phase offsets the sine wobble in
        /// UpdateStreams so that trails do not sway in step.
        /// </summary>
        public float X, Y, Speed, Phase;
        public long Born, LastSampleAt;
        /// <summary>
        /// Head is the next ring slot to write in Xs/Ys, and Count is how many slots hold samples
        /// (up to TrailLength). LifeMs is checked against Born.
        /// </summary>
        public int LifeMs, Count, Head;
        public readonly float[] Xs = new float[TrailLength];
        public readonly float[] Ys = new float[TrailLength];
    }

    // --- un grain de poussière ou une gerbe de sable -------------------
    private sealed class Grain
    {
        public int Kind;                  // 0 poussière de crête, 1 gerbe d'impact, 2 gerbe de pas
        /// <summary>
        /// For kind 0 these are launch values, and DrawAir computes the position from age. For
        /// kinds 1 and 2, UpdateGrains integrates them each frame, and Z is the height above the
        /// sand.
        /// </summary>
        public float X, Y, Vx, Vy, Z, Vz;
        public long Born;
        public int LifeMs;
        /// <summary>
        /// -1 means still in the air. Once set, UpdateGrains stops moving the grain and DrawAir
        /// fades it on the ground.
        /// </summary>
        public long LandedAt = -1;
        public int Size = 1;
        public Color Color = Color.White;
    }

    /// <summary>
    /// Small additive dust cloud left behind a kicking walker. It grows and fades over 1600 ms.
    /// </summary>
    private sealed class Puff
    {
        public float X, Y, Vx, Radius;
        public long Born;
    }

    // --- étincelle de sable éclairé (jour) / cristal persistant (nuit) -
    private sealed class Glint
    {
        public float X, Y;
        /// <summary>
        /// Born may lie up to 800 ms in the future so that glints appear staggered. DrawAfterDark
        /// skips a glint until then.
        /// </summary>
        public long Born;
        public int LifeMs;
        /// <summary>
        /// When set, four arm pixels are drawn around the glint during the middle of its life.
        /// </summary>
        public bool Cross;
    }

    // --- boule d'herbe poussée par le vent -----------------------------
    private sealed class Tumbleweed
    {
        /// <summary>
        /// Phase drives the ground bounce drawn by DrawTumbleweed. StuckUntil and HopUntil are
        /// timestamps that pick the current motion state.
        /// </summary>
        public float X, Y, Angle, Phase, Speed;
        public long StuckUntil;
        public long HopUntil;
    }

    // --- charognard qui tourne au-dessus d'une carcasse ----------------
    private sealed class Vulture
    {
        /// <summary>
        /// Angle is the position on the orbit around the carcass, in radians. FlapAt starts a 380
        /// ms window in which the narrower flap shape is drawn.
        /// </summary>
        public float Angle, Radius, Speed;
        public long FlapAt;
    }

    // --- lézard qui pousse ses pompes sur le sable ---------------------
    private sealed class Lizard
    {
        /// <summary>
        /// Home is where the lizard does push-ups. Hide is the cover it runs to. Both are in world
        /// coordinates.
        /// </summary>
        public float HomeX, HomeY, HideX, HideY;
        /// <summary>
        /// FromX/FromY hold the start of the current flight, so the run can be interpolated from
        /// there to the cover.
        /// </summary>
        public float X, Y, FromX, FromY;
        public int Mode;            // 0 pompes, 1 fuite, 2 caché, 3 retour
        /// <summary>
        /// ModeAt is when the current mode began, and PushUpAt starts the next 320 ms push-up.
        /// CalmSince is the last moment a walker came within 85 px while the lizard was hidden.
        /// </summary>
        public long ModeAt, PushUpAt, CalmSince;
        public int DurationMs;
        /// <summary>
        /// 1 draws the frame columns left to right; -1 mirrors them.
        /// </summary>
        public int Dir = 1;
    }

    // --- impact brutal : trou, croûte, verre fondu par la chaleur ------
    private sealed class Crater
    {
        /// <summary>
        /// Rx and Ry are the half-axes of the crater ellipse; the 2:1 ratio gives a ground-level
        /// look.
        /// </summary>
        public float X, Y, Rx, Ry;
        public long Born;
        public bool Big;
        /// <summary>
        /// Each entry is an offset from the crater centre, a colour, a pixel size and a blink phase
        /// offset in milliseconds. Only big impacts fill it.
        /// </summary>
        public (float X, float Y, Color Color, int Size, int Offset)[] Glass = Array.Empty<(float, float, Color, int, int)>();
    }

    /// <summary>
    /// Ring size of a stream trail. At one sample every 18 ms, a full trail spans about 540 ms of
    /// motion.
    /// </summary>
    private const int TrailLength = 30;

    private static readonly List<Stream> Streams = new();
    private static readonly List<Grain> Grains = new();
    private static readonly List<Puff> Puffs = new();
    private static readonly List<Glint> Glints = new();
    private static readonly List<Tumbleweed> Tumbleweeds = new();
    /// <summary>
    /// Keyed by map id and carcass index, so each carcass gets its flock once. Entries stay until a
    /// Clear.
    /// </summary>
    private static readonly Dictionary<(Guid Map, int Index), Vulture[]> Vultures = new();
    /// <summary>
    /// Same keying per hideout: a lizard keeps its state across frames until the dictionary is
    /// cleared.
    /// </summary>
    private static readonly Dictionary<(Guid Map, int Index), Lizard> Lizards = new();
    private static readonly List<Crater> Craters = new();
    // désert affiché en ce moment, avec ses vraies cartes
    private static readonly List<(MapInstance Map, Meteo.DonneesDesert Data)> Visible = new();
    /// <summary>
    /// Origins of the visible players and NPCs, rebuilt each update. UpdateLizards measures its
    /// threat distance against them.
    /// </summary>
    private static readonly List<(float X, float Y, bool Moving)> Walkers = new();
    /// <summary>
    /// Per-entity time of the last footstep spray. The whole map is cleared once it passes 128
    /// entries.
    /// </summary>
    private static readonly Dictionary<Guid, long> LastKickAt = new();

    private static readonly Random Noise = new();
    /// <summary>
    /// True while the local player is in the desert. It gates the drawing and updating of living
    /// objects; craters, glass and grains already in flight still draw.
    /// </summary>
    private static bool _active;
    // le désert vivant ne doit jamais couper la boucle d'affichage :
    // au premier pépin on abandonne, proprement, pour le reste du jeu
    private static bool _broken;
    /// <summary>
    /// 0 marks the first frame, which DrawGround treats as a 16 ms step.
    /// </summary>
    private static long _lastUpdate;
    private static long _nextTumbleweedAt;
    /// <summary>
    /// Next time the per-map counts are logged, 60 s apart.
    /// </summary>
    private static long _reportAt;

    /// <summary>
    /// When Grille.Continu() returns false, Update wipes every list, including grains and craters.
    /// </summary>
    private static readonly SuiviGrille Grille = new();

    // --- petites aides -------------------------------------------------
    private static float Between(float min, float max) => min + (float)Noise.NextDouble() * (max - min);

    /// <summary>
    /// Smoothstep after clamping to 0..1. For example, 0.25 gives 0.0625 × 2.5 = 0.15625, and 0.5
    /// gives 0.5.
    /// </summary>
    private static float Smooth(float k)
    {
        k = Math.Clamp(k, 0f, 1f);
        return k * k * (3 - 2 * k);
    }

    // brindilles tirées une fois, toujours avec la même graine
    private static readonly (float X, float Y, int ColorIndex)[] Twigs = BuildTwigs();

    /// <summary>
    /// Uses the fixed seed 761, so every tumbleweed shares the same twig pattern on every run. It
    /// draws 9 arcs, each centred within ±2.5 px, with radius 2–4.6 and length 1.6–3.2 rad sampled
    /// every 0.3 rad. Points farther than 5.8 px from the centre are dropped, which keeps the ball
    /// within a round outline of about 11 px.
    /// </summary>
    private static (float X, float Y, int ColorIndex)[] BuildTwigs()
    {
        var random = new Random(761);
        var list = new List<(float X, float Y, int ColorIndex)>();
        for (var n = 0; n < 9; n++)
        {
            var cx = (float)random.NextDouble() * 5f - 2.5f;
            var cy = (float)random.NextDouble() * 5f - 2.5f;
            var r = 2f + (float)random.NextDouble() * 2.6f;
            var a0 = (float)random.NextDouble() * 6f;
            var count = 1.6f + (float)random.NextDouble() * 1.6f;
            for (var i = 0f; i < count; i += 0.3f)
            {
                var px = cx + MathF.Cos(a0 + i) * r;
                var py = cy + MathF.Sin(a0 + i) * r;
                // n % 3 cycles the arcs through the three TwigColors.
                if (px * px + py * py <= 5.8f * 5.8f) list.Add((px, py, n % 3));
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Same builder with different wing spans. Span 8 is the open glide, and span 5 is the shorter
    /// shape shown during a flap.
    /// </summary>
    private static readonly (int Dx, int Dy)[] VultureOpen = BuildVulture(8);
    private static readonly (int Dx, int Dy)[] VultureFlap = BuildVulture(5);

    /// <summary>
    /// Builds the pixel offsets in local space, with x along the heading. The body is the row x
    /// −7..7 at dy 0, plus a forked end at x −8 and −9. DrawVultures rotates this shape onto the
    /// flight direction.
    /// </summary>
    private static (int Dx, int Dy)[] BuildVulture(int span)
    {
        var list = new List<(int, int)>();
        for (var x = -7; x <= 7; x++) list.Add((x, 0));
        list.AddRange(new[] { (-8, -1), (-8, 1), (-9, -1), (-9, 1) });
        for (var step = 1; step <= span; step++)
        {
            // Each wing row at ±step covers x from top to bottom, and the run narrows toward the
            // tip. At step 1 it covers round(−1.75) = −2 to round(2.6) = 3. At step 8 it covers 0
            // to round(−0.2) = 0, a single pixel.
            var top = (int)MathF.Round(-2f + step * 0.25f);
            var bottom = (int)MathF.Round(3f - step * 0.4f);
            for (var x = top; x <= bottom; x++)
            {
                list.Add((x, step));
                list.Add((x, -step));
            }
            // The last two rows get one extra pixel behind the run, widening the wing tip.
            if (step >= span - 1)
            {
                list.Add((top - 1, step));
                list.Add((top - 1, -step));
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Colours are built as (alpha, red, green, blue), the same order Faded uses, so these three
    /// are fully opaque.
    /// </summary>
    private static readonly Color[] SprayColors =
    {
        new(0xFF, 0xC4, 0xA4, 0x74),
        new(0xFF, 0xFC, 0xF0, 0xD6),
        new(0xFF, 0xDA, 0xBC, 0x8C),
    };

    private static readonly Color[] GlassColors =
    {
        new(0xFF, 0xE2, 0xB8, 0x5C),
        new(0xFF, 0xA0, 0xC4, 0x80),
        new(0xFF, 0x60, 0x76, 0x50),
        new(0xFF, 0xEC, 0xE2, 0xAA),
    };

    private static readonly Color[] TwigColors =
    {
        new(0xFF, 0xAA, 0x84, 0x50),
        new(0xFF, 0x8A, 0x66, 0x3C),
        new(0xFF, 0xCC, 0xAA, 0x70),
    };

    // deux images de lézard, pattes alternées
    private static readonly string[][] LizardFrames =
    {
        new[] { "..l....l.", "tttbBBbhh", "...bbbbhe", ".l....l.." },
        new[] { ".l....l..", "tttbBBbhh", "...bbbbhe", "..l....l." },
    };

    /// <summary>
    /// Maps each frame character to its colour. DrawLizard skips '.' and any character missing from
    /// this table.
    /// </summary>
    private static readonly Dictionary<char, Color> LizardColors = new()
    {
        ['t'] = new(0xFF, 0xAA, 0x80, 0x4E),
        ['b'] = new(0xFF, 0xC4, 0x98, 0x60),
        ['B'] = new(0xFF, 0x96, 0x6C, 0x40),
        ['h'] = new(0xFF, 0xD4, 0xA8, 0x6C),
        ['e'] = new(0xFF, 0x28, 0x1C, 0x12),
        ['l'] = new(0xFF, 0x96, 0x6E, 0x42),
    };

    // =================================================================
    //  Un coup porté sur le sable
    // =================================================================
    public static void OnKiImpact(float x, float y, bool big)
    {
        // An impact off sand does nothing. No spray, no crater and no lizard scare.
        if (_broken || !Meteo.EstSable(x, y)) return;
        try
        {
            var now = Timing.Global.Milliseconds;
            // 110 or 46 grains, but the loop also stops at 700 live grains. That cap is shared
            // with crest dust and footstep sprays.
            var count = big ? 110 : 46;
            for (var i = 0; i < count && Grains.Count < 700; i++)
            {
                var angle = Between(0f, MathF.PI * 2f);
                var speed = Between(30f, big ? 160f : 110f);
                // Vy is scaled by 0.55 so the spray spreads flatter vertically than horizontally.
                // Vz gives the upward launch that UpdateGrains pulls down with gravity.
                Grains.Add(new Grain
                {
                    Kind = 1,
                    X = x + Between(-3f, 3f),
                    Y = y + Between(-2f, 2f),
                    Vx = MathF.Cos(angle) * speed,
                    Vy = MathF.Sin(angle) * speed * 0.55f,
                    Vz = Between(60f, big ? 190f : 150f),
                    Born = now,
                    LifeMs = 3200,
                    Size = Noise.NextDouble() < 0.3 ? 2 : 1,
                    Color = SprayColors[i % SprayColors.Length],
                });
            }
            // Ellipse half-axes of 30×15 for big impacts and 18×9 for small ones. Only big impacts
            // get glass.
            var crater = new Crater { X = x, Y = y, Rx = big ? 30f : 18f, Ry = big ? 15f : 9f, Born = now, Big = big };
            if (big)
                crater.Glass = Enumerable.Range(0, 36).Select(i =>
                {
                    var a = Between(0f, MathF.PI * 2f);
                    // Taking the square root of a uniform value spreads the 36 points evenly over
                    // the disc's area. The 0.62 scale keeps them inside the dark pit, which
                    // DrawCraters draws for d < 0.7.
                    var rr = MathF.Sqrt((float)Noise.NextDouble()) * 0.62f;
                    return (MathF.Cos(a) * rr * 30f, MathF.Sin(a) * rr * 15f,
                        GlassColors[i % GlassColors.Length], Noise.NextDouble() < 0.35 ? 2 : 1,
                        Noise.Next(0, 1400));
                }).ToArray();
            // At most 12 craters are kept; a new one pushes out the oldest.
            if (Craters.Count >= 12) Craters.RemoveAt(0);
            Craters.Add(crater);
            // Lizards in push-up or returning mode within 400 px (big) or 160 px (small) run for
            // cover.
            ScareLizards(x, y, big ? 400f : 160f);
        }
        catch (Exception exception) { Fail(exception); }
    }

    // =================================================================
    //  Le sol : après la carte, sous les entités
    // =================================================================
    public static void DrawGround()
    {
        if (_broken) return;
        try
        {
        var now = Timing.Global.Milliseconds;
        // The step is clamped to 50 ms, so a stall or a hidden window does not throw objects far
        // in one jump.
        var dt = _lastUpdate == 0 ? 0.016f : Math.Clamp((now - _lastUpdate) / 1000f, 0f, 0.05f);
        _lastUpdate = now;
        // Update runs before the renderer check, so the simulation advances even on frames where
        // nothing can be drawn.
        Update(now, dt);
        if (Graphics.Renderer?.WhitePixel == null) return;

        // Craters are drawn before the _active check, so they finish fading after the player
        // leaves the desert.
        DrawCraters(now);
        if (!_active) return;
        DrawStreams(now);
        DrawVultures(now);
        foreach (var lizard in Lizards.Values) DrawLizard(lizard, now);
        foreach (var weed in Tumbleweeds) DrawTumbleweed(weed, now);
        foreach (var puff in Puffs)
        {
            // age runs 0..1 over the puff's 1600 ms life. The radius grows up to double while
            // alpha drops from 82 to 0. For example, radius 2 at age 0.5 gives round(3) = 3, drawn
            // as a 6×6 square with alpha 41.
            var age = (now - puff.Born) / 1600f;
            var radius = MathF.Round(puff.Radius * (1 + age));
            Dot(puff.X - radius, puff.Y - radius, radius * 2, radius * 2, new Color((int)(82 * (1 - age)), 236, 218, 186), CM.Add);
        }
        }
        catch (Exception exception) { Fail(exception); }
    }

    public static void DrawAir()
    {
        if (_broken || Graphics.Renderer?.WhitePixel == null || Grains.Count == 0) return;
        try
        {
        var now = Timing.Global.Milliseconds;
        // night runs 0 (full day) to 1 (full night) and picks the luma colour in GrainOn.
        var night = 1 - Meteo.JourActuel;
        foreach (var grain in Grains)
        {
            var age = now - grain.Born;
            if (grain.Kind == 0)
            {
                var factor = (float)age / grain.LifeMs;
                var seconds = age / 1000f;
                // Crest dust is placed from its age, not integrated. Horizontal drift decays
                // exponentially toward Vx/0.6, and y adds a light 6 px/s² sag. For example, Vx −40
                // after 1 s gives −40 × 0.451 / 0.6 ≈ −30 px.
                var x = grain.X + grain.Vx * (1f - MathF.Exp(-seconds * 0.6f)) / 0.6f;
                var y = grain.Y + grain.Vy * seconds + 6f * seconds * seconds;
                // Alpha falls linearly from 0.7 to 0 over LifeMs.
                Dot(x, y, 1, 1, Faded(GrainOn(x, y, night), 0.7f * (1f - factor)), CM.Add);
            }
            else if (grain.LandedAt < 0)
            {
                // The ground shadow stays at Y while the grain itself is drawn Z pixels higher.
                Dot(grain.X, grain.Y, 1, 1, new Color(0x40, 0x78, 0x5A, 0x32), CM.Add);      // son ombre
                Dot(grain.X, grain.Y - grain.Z, grain.Size, grain.Size, grain.Color, CM.Add);
            }
            else
            {
                // une goutte ou un embrun qui vient de se poser : le sable
                // le boit, il brille encore un tout petit peu avant de s'éteindre
                var fade = 1f - Smooth((now - grain.LandedAt - 1500f) / 1000f);
                Dot(grain.X, grain.Y, grain.Size, 1, Faded(grain.Color, fade), CM.Add);
            }
        }
        }
        catch (Exception exception) { Fail(exception); }
    }

    public static void DrawAfterDark()
    {
        if (_broken || Graphics.Renderer?.WhitePixel == null) return;
        try
        {
        var now = Timing.Global.Milliseconds;
        foreach (var crater in Craters)
        {
            var age = now - crater.Born;
            // Glass only blinks during a crater's first 10 s.
            if (age > 10000) continue;
            foreach (var (gx, gy, shine, size, offset) in crater.Glass)
            {
                // Each glass pixel flashes for 160 ms of every 1400 ms cycle, shifted by its own
                // offset. Alpha follows a half sine that peaks at 230 at 80 ms.
                var phase = (now + offset) % 1400;
                if (phase >= 160) continue;
                Dot(crater.X + gx, crater.Y + gy, 1, 1,
                    new Color((int)(230 * MathF.Sin(MathF.PI * phase / 160f)), 255, 255, 235), CM.None);
            }
        }
        if (!_active) return;
        var night = 1 - Meteo.JourActuel;
        foreach (var glint in Glints)
        {
            var age = now - glint.Born;
            // Skips glints whose delayed start has not come yet.
            if (age < 0) continue;
            var factor = (float)age / glint.LifeMs;
            // A sine envelope over the glint's life, peaking at 0.75 by night and 0.9 by day.
            var strength = MathF.Sin(MathF.PI * factor) * (night > 0.5f ? 0.75f : 0.9f);
            var color = night > 0.5f
                ? new Color((int)(255 * strength), 190, 210, 255)           // éclat de sable presque froid
                : new Color((int)(255 * strength), 255, 255, 240);          // éclair blanc : soleil
            // Only in daylight, a faint shadow pixel is drawn one pixel down and right.
            if (night <= 0.5f) Dot(glint.X + 1, glint.Y + 1, 1, 1, new Color((int)(90 * strength), 170, 136, 96), CM.Add);
            Dot(glint.X, glint.Y, 1, 1, color, CM.None);
            // The cross arms show only between 30% and 70% of the life, at half the glint's
            // strength.
            if (glint.Cross && factor > 0.3f && factor < 0.7f)
            {
                var arm = Faded(color, strength * 0.5f);
                Dot(glint.X - 1, glint.Y, 1, 1, arm, CM.None);
                Dot(glint.X + 1, glint.Y, 1, 1, arm, CM.None);
                Dot(glint.X, glint.Y - 1, 1, 1, arm, CM.None);
                Dot(glint.X, glint.Y + 1, 1, 1, arm, CM.None);
            }
        }
        }
        catch (Exception exception) { Fail(exception); }
    }

    // =================================================================
    //  La vie du désert
    // =================================================================
    private static void Update(long now, float dt)
    {
        // Grains and craters age out before the desert check, so impact debris finishes its life
        // even outside the desert.
        UpdateGrains(now, dt);
        // Craters are removed after 12 s, which is when DrawCraters has fully faded their glass.
        Craters.RemoveAll(crater => now - crater.Born > 12000);

        var me = Globals.Me;
        _active = me != null && Meteo.AuDesert;
        if (!_active)
        {
            ClearWorld();                      // partir du désert vide le monde vivant
            return;
        }
        // A false Continu() resets everything, including the grains and craters that ClearWorld
        // alone keeps.
        if (!Grille.Continu()) { ClearWorld(); Grains.Clear(); Craters.Clear(); }

        // les cartes du désert actuellement affichées
        Visible.Clear();
        // Visible is rebuilt each update from the shown maps, keeping only desert maps whose data
        // exists. Every spawner below draws its positions from it.
        foreach (var map in Meteo.CartesVisibles())
        {
            if (Meteo.ZoneDe(map) != Meteo.GenreZone.Desert) continue;
            var data = Meteo.DesertDe(map);
            if (data != null) Visible.Add((map, data));
        }

        CollectWalkers(now);
        var view = Graphics.WorldViewport;
        var day = Meteo.JourActuel;
        // Base wind of 0.25, plus up to 0.75 from wind force and 0.5 from sandstorm, clamped to 1.
        // For example, force 0.4 with no sandstorm gives 0.55.
        var wind = Math.Clamp(0.25f + 0.75f * Meteo.ForceDuVent + 0.5f * Meteo.VentDeSable, 0f, 1f);
        // Gust factor between 0.55 and 1. The negative half of each sine cycle is clamped to 0, so
        // about half of each ~16 s period holds the minimum.
        var mirage = 0.55f + 0.45f * MathF.Pow(MathF.Max(0f, MathF.Sin(now / 2600f)), 2f);
        // Viewport area in units of 129600 square pixels. Spawn targets below scale linearly with
        // it.
        var area = view.Width * view.Height / 129600f;
        UpdateStreams(now, dt, view, area, wind * mirage);
        UpdateCrests(now, dt, view, wind * mirage);
        UpdateGlints(now, view, area, day);
        UpdateTumbleweeds(now, dt, view, wind, mirage);
        // Vultures and lizards appear only in enough daylight and with sandstorm below 0.5;
        // otherwise their dictionaries are emptied.
        UpdateVultures(now, dt, view, day > 0.3f && Meteo.VentDeSable < 0.5f);
        UpdateLizards(now, view, day > 0.35f && Meteo.VentDeSable < 0.5f);
        Puffs.RemoveAll(puff => now - puff.Born > 1600);
        foreach (var puff in Puffs)
        {
            // Puffs drift left at 7.92 px/s plus their own push, rise 3 px/s, and lose that push
            // at about 2 per second.
            puff.X += (-7.92f + puff.Vx) * dt;
            puff.Y -= 3f * dt;
            puff.Vx *= 1 - 2f * dt;
        }

        // At most once a minute, logs how many sand points, crests, carcasses and hideouts each
        // visible desert map provides.
        if (now >= _reportAt)
        {
            _reportAt = now + 60000;
            foreach (var (map, data) in Visible)
            {
                var state = ApplicationContext.Context.Value;
                if (state == null) continue;
                state.Logger.LogInformation(
                    "Desert {Carte} : {Sables} points de sable, {Cretes} bords de mesa, {Carcasses} carcasses, {Cachettes} cachettes de lezards",
                    map.Name, data.Sables.Length, data.Cretes.Length, data.Carcasses.Length, data.Cachettes.Length);
            }
        }
    }

    // On quitte le désert : plus aucun objet vivant.
    // (les gerbes d'impact et les cratères, eux, achèvent leur vie tout seuls)
    private static void ClearWorld()
    {
        Streams.Clear();
        Glints.Clear();
        Tumbleweeds.Clear();
        Vultures.Clear();
        Lizards.Clear();
        Puffs.Clear();
        Visible.Clear();
        // Only impact sprays (kind 1) survive. Crest dust and footstep sprays are dropped with the
        // rest.
        Grains.RemoveAll(grain => grain.Kind != 1);
    }

    // incident inattendu : on retire tout, on reste vivant, le jeu continue sans le désert
    private static void Fail(Exception exception)
    {
        // Set first, so every entry point returns early from the next call on, even if clearing or
        // logging fails.
        _broken = true;
        ClearWorld();
        Grains.Clear();
        Craters.Clear();
        ApplicationContext.Context.Value?.Logger.LogError(exception, "Desert vivant coupe apres un incident");
    }

    // --- personnages à hauteur de pied, joueurs et créatures -----------
    private static void CollectWalkers(long now)
    {
        Walkers.Clear();
        if (Globals.Entities == null) return;
        foreach (var entity in Globals.Entities.Values)
        {
            // Only visible players and NPCs count. Critter instances are excluded even if their
            // type would match.
            if (entity == null || entity.IsHidden) continue;
            if (entity.Type != EntityType.Player && entity.Type != EntityType.Npc) continue;
            if (entity is Critter) continue;             // les bestioles de décor ne comptent pas
            var origin = entity.Origin;
            Walkers.Add((origin.X, origin.Y, entity.IsMoving));

            // en vol rasant ou au sprint, le pas soulève du sable
            var airborne = Flight.IsAirborne(entity);
            // A spray is kicked only while moving and not dashing, and only when airborne or when
            // a player is sprinting.
            var kicking = entity.IsMoving && entity.Dashing == null && (airborne || entity is Player && entity.IsSprinting);
            // Sand is tested one pixel above the entity origin, which is the same row the spray
            // uses.
            if (!kicking || !Meteo.EstSable(origin.X, origin.Y - 1f)) continue;

            // au plus une gerbe par personnage toutes les 55 ms
            if (LastKickAt.TryGetValue(entity.Id, out var lastKick) && now - lastKick < 55) continue;
            LastKickAt[entity.Id] = now;

            // Diagonals fold into up or down. Right, and anything not listed, map to +x.
            var (dirX, dirY) = entity.DirectionFacing switch
            {
                Direction.Up or Direction.UpLeft or Direction.UpRight => (0f, -1f),
                Direction.Down or Direction.DownLeft or Direction.DownRight => (0f, 1f),
                Direction.Left => (-1f, 0f),
                _ => (1f, 0f),
            };
            var sandY = origin.Y - 1;
            // Three grains are thrown backwards, opposite to the facing, with a small random
            // spread. They also respect the 700-grain cap.
            for (var n = 0; n < 3 && Grains.Count < 700; n++)
            {
                Grains.Add(new Grain
                {
                    Kind = 2,
                    X = origin.X - dirX * 5f + Between(-2f, 2f),
                    Y = sandY - dirY * 3f + Between(-1f, 1f),
                    Vx = -dirX * Between(20f, 60f) + Between(-8f, 8f),
                    Vy = -dirY * Between(12f, 36f) + Between(-6f, 6f),
                    Z = 1f,
                    Vz = Between(20f, 60f),
                    Born = now,
                    LifeMs = 2600,
                    Color = SprayColors[n % SprayColors.Length],
                });
            }
            // Puffs are capped at 80 alive at once.
            if (Puffs.Count < 80)
                Puffs.Add(new Puff { X = origin.X - dirX * 4f + Between(-2f, 2f), Y = sandY - 1, Vx = -dirX * Between(10f, 30f), Radius = Between(1.5f, 3f), Born = now });
        }
        // Throttle entries are dropped wholesale beyond 128, so that departed entities do not pile
        // up.
        if (LastKickAt.Count > 128) LastKickAt.Clear();
    }

    // --- gerbes de sable en l'air --------------------------------------
    private static void UpdateGrains(long now, float dt)
    {
        // Iterates backwards so that RemoveAt does not shift unvisited items.
        for (var i = Grains.Count - 1; i >= 0; i--)
        {
            var grain = Grains[i];
            var age = now - grain.Born;
            if (age >= grain.LifeMs) { Grains.RemoveAt(i); continue; }
            // Crest dust moves analytically in DrawAir, and landed grains stay put, so only
            // airborne sprays are integrated here.
            if (grain.Kind == 0 || grain.LandedAt >= 0) continue;
            grain.X += grain.Vx * dt;
            grain.Y += grain.Vy * dt;
            grain.Vz -= 420f * dt;          // gravité
            grain.Z += grain.Vz * dt;
            // Ground contact is ignored for the first 60 ms. Otherwise a fresh impact grain with Z
            // 0, updated with a zero dt, would be marked landed at once.
            if (grain.Z <= 0 && age > 60)
            {
                // le grain a touché le sable : il y reste le temps
                // d'un fondu, au lieu de disparaître net sur place
                grain.Z = 0;
                grain.LandedAt = now;
            }
        }
    }

    // --- la traîne : le vent étire des filets de sable -----------------
    private static void UpdateStreams(long now, float dt, FloatRect view, float area, float strength)
    {
        // For example, area 1 at strength 0.5 gives (int)(10 + 12) = 22 streams, never more than
        // 140.
        var target = (int)Math.Min(140f, area * (10f + 24f * strength));
        // At most 12 spawn tries per update, so the population ramps up over several frames.
        for (var attempt = 0; Streams.Count < target && attempt < 12 && Visible.Count > 0; attempt++)
        {
            var (map, data) = Visible[Noise.Next(Visible.Count)];
            if (data.Sables.Length == 0) continue;
            var cell = data.Sables[Noise.Next(data.Sables.Length)];
            // Each sand cell packs local x in its low 16 bits and y in the high bits, offset here
            // by the map's world origin.
            var x = map.X + (cell & 0xFFFF);
            var y = map.Y + (cell >> 16);
            if (!Inside(x, y, view, 0f)) continue;
            Streams.Add(new Stream
            {
                X = x,
                Y = y,
                Speed = Between(46f, 72f),
                Phase = Between(0f, 6f),
                Born = now,
                LifeMs = Noise.Next(1400, 2600),
            });
        }
        for (var i = Streams.Count - 1; i >= 0; i--)
        {
            var stream = Streams[i];
            // Streams die at the end of their life or once they are 48 px beyond the viewport.
            if (now - stream.Born > stream.LifeMs || !Inside(stream.X, stream.Y, view, 48f))
            {
                Streams.RemoveAt(i);
                continue;
            }
            var advance = stream.Speed * (0.7f + 0.5f * strength);
            // Mostly leftward motion at 0.99 ±0.25 of advance, with a slight downward bias of 0.12
            // ±0.45. Sine fields over position and time make neighbouring trails curl differently.
            stream.X += advance * (-0.99f + 0.25f * MathF.Sin(stream.Y / 23f + now / 900f + stream.Phase)) * dt;
            stream.Y += advance * (0.12f + 0.45f * MathF.Sin(stream.X / 31f - now / 700f + stream.Phase * 2)) * dt;
            // The trail is sampled at most every 18 ms into the ring, independent of the frame
            // rate.
            if (now - stream.LastSampleAt >= 18)
            {
                stream.LastSampleAt = now;
                stream.Xs[stream.Head] = stream.X;
                stream.Ys[stream.Head] = stream.Y;
                stream.Head = (stream.Head + 1) % TrailLength;
                stream.Count = Math.Min(TrailLength, stream.Count + 1);
            }
        }
    }

    // --- crêtes : les sables qui tombent au vent -----------------------
    private static void UpdateCrests(long now, float dt, FloatRect view, float strength)
    {
        // Bursts fire with probability dt × 1000 / 90 × strength per update, about one every 90 ms
        // at full strength. For example, dt 0.016 at strength 0.5 gives 0.089.
        if (Noise.NextDouble() > dt * 1000f / 90f * strength) return;
        foreach (var (map, data) in Visible)
        {
            if (data.Cretes.Length == 0) continue;
            // Each burst picks one random crest per visible map and drops it if that crest is off
            // screen.
            var crete = data.Cretes[Noise.Next(data.Cretes.Length)];
            int localX = crete.X, localY = crete.Y;
            var x = map.X + localX;
            var y = map.Y + localY;
            if (!Inside(x, y, view, 0f)) continue;
            for (var n = 0; n < 5 && Grains.Count < 700; n++)
                Grains.Add(new Grain
                {
                    Kind = 0,
                    X = x + Between(-2f, 2f),
                    Y = y + Between(-4f, 4f),
                    Vx = -0.99f * Between(28f, 60f),
                    Vy = Between(-6f, 8f),
                    Born = now,
                    LifeMs = Noise.Next(900, 1600),
                });
        }
    }

    // --- les éclats du jour puis de la nuit ----------------------------
    private static void UpdateGlints(long now, FloatRect view, float area, float day)
    {
        Glints.RemoveAll(glint => now - glint.Born > glint.LifeMs);
        var night = day < 0.5f;
        // At night, the target is 80 per area unit. By day it is 40 × day, so 40 at full sun; the
        // cap is 240.
        var target = (int)Math.Min(240f, area * (night ? 80f : 40f * day));
        for (var attempt = 0; Glints.Count < target && attempt < 16 && Visible.Count > 0; attempt++)
        {
            var (map, data) = Visible[Noise.Next(Visible.Count)];
            if (data.Clairs.Length == 0) continue;
            var cell = data.Clairs[Noise.Next(data.Clairs.Length)];
            var x = map.X + (cell & 0xFFFF);
            var y = map.Y + (cell >> 16);
            if (!Inside(x, y, view, 0f)) continue;
            Glints.Add(new Glint
            {
                X = x,
                Y = y,
                Born = now + Noise.Next(0, 800),
                LifeMs = night ? Noise.Next(700, 1500) : Noise.Next(250, 600),
                Cross = Noise.NextDouble() < (night ? 0.12 : 0.05),
            });
        }
    }

    // --- boules d'herbe : un rare passage, poussées par le vent --------
    private static void UpdateTumbleweeds(long now, float dt, FloatRect view, float wind, float gust)
    {
        // At most four tumbleweeds at once. The next one is due after 2600–4800 ms divided by (0.4
        // + wind), for example about 1.9–3.4 s at full wind.
        if (now >= _nextTumbleweedAt && Tumbleweeds.Count < 4 && Visible.Count > 0)
        {
            _nextTumbleweedAt = now + (long)(Between(2600f, 4800f) / (0.4f + wind));
            // Up to 8 tries for a row where the viewport's right edge is sand and the point 19.8
            // px past the entry is free. The ball enters 10 px off the right edge.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                var enterX = view.Right + 10f;
                var y = Between(view.Top + 24f, view.Bottom - 8f);
                if (!Meteo.EstSable(view.Right - 4f, y) || ObstacleAt(enterX + 19.8f, y)) continue;
                Tumbleweeds.Add(new Tumbleweed { X = enterX, Y = y, Speed = Between(38f, 54f) });
                break;
            }
        }
        var direction = -1;
        for (var i = Tumbleweeds.Count - 1; i >= 0; i--)
        {
            var weed = Tumbleweeds[i];
            var speed = weed.Speed * (0.8f + 0.3f * gust);
            // States in priority order: hopping (1.3× speed for 520 ms), stuck (wobbling in
            // place), blocked (an obstacle 7 px ahead starts 650 ms of being stuck), and rolling.
            if (now < weed.HopUntil)
            {
                weed.X += direction * speed * 1.3f * dt;
                weed.Angle += speed * dt / 4f * direction;
            }
            else if (now < weed.StuckUntil)
            {
                weed.Angle += MathF.Sin(now / 60f) * 0.06f;
                // In the last 20 ms of being stuck, a 520 ms hop is scheduled, which carries the
                // ball over the obstacle.
                if (weed.StuckUntil - now < 20) weed.HopUntil = now + 520;
            }
            else if (ObstacleAt(weed.X + direction * 7, weed.Y))
            {
                weed.StuckUntil = now + 650;
            }
            else
            {
                weed.X += direction * speed * dt;
                // Phase drives the small rolling bounce in DrawTumbleweed.
                weed.Phase += speed * dt / 5f;
                weed.Angle += speed * dt / 5.5f * direction;
            }
            // hors de la vue, la boule disparaît
            if (!Inside(weed.X, weed.Y, view, 30f)) Tumbleweeds.RemoveAt(i);
        }
    }

    // --- charognards : deux ou trois par carcasse ----------------------
    private static void UpdateVultures(long now, float dt, FloatRect view, bool allowed)
    {
        if (!allowed) { Vultures.Clear(); return; }
        foreach (var (map, data) in Visible)
            for (var index = 0; index < data.Carcasses.Length; index++)
            {
                var key = (map.Id, index);
                if (Vultures.ContainsKey(key)) continue;
                // Two or three birds per carcass, with angles staggered by 2.2 rad and orbit radii
                // of 46, 61 and 76 px.
                var count = 2 + Noise.Next(2);
                Vultures[key] = Enumerable.Range(0, count).Select(i => new Vulture
                {
                    Angle = i * 2.2f + Between(0f, 1f),
                    Radius = 46 + i * 15,
                    Speed = Between(0.38f, 0.56f),
                    FlapAt = now + Noise.Next(2500, 5000),
                }).ToArray();
            }

        foreach (var flock in Vultures.Values)
            foreach (var vulture in flock)
            {
                // Speed is in rad/s, so one lap takes about 11–16 s.
                vulture.Angle += vulture.Speed * dt;
                // Once a 380 ms flap window has ended, the next flap is scheduled 2.5–5 s later.
                if (now > vulture.FlapAt + 380) vulture.FlapAt = now + Noise.Next(2500, 5000);
            }
    }

    // --- lézards : pompes, fuite dans le couvert, retour quand le calme revient ---
    private static void UpdateLizards(long now, FloatRect view, bool allowed)
    {
        if (!allowed) { Lizards.Clear(); return; }
        const float threat = 58f;
        foreach (var (map, data) in Visible)
            for (var index = 0; index < data.Cachettes.Length; index++)
            {
                var key = (map.Id, index);
                if (Lizards.ContainsKey(key)) continue;
                // Hideout entries list the cover position first, then the home position, both
                // local to the map.
                var (hideX, hideY, homeX, homeY) = data.Cachettes[index];
                var home = (map.X + homeX, map.Y + homeY);
                Lizards[key] = new Lizard
                {
                    HomeX = home.Item1,
                    HomeY = home.Item2,
                    HideX = map.X + hideX,
                    HideY = map.Y + hideY,
                    X = home.Item1,
                    Y = home.Item2,
                    Dir = home.Item1 > map.X + hideX ? 1 : -1,
                    PushUpAt = now + Noise.Next(1500, 3500),
                };
            }

        foreach (var lizard in Lizards.Values)
        {
            // Vertical gaps count 1.3× in this distance. With no walkers, nothing ever counts as a
            // threat.
            var threatDistance = Walkers.Count == 0
                ? float.MaxValue
                : Walkers.Min(walker => Distance(lizard.X - walker.X, (lizard.Y - walker.Y) * 1.3f));
            switch (lizard.Mode)
            {
                case 0:     // pompes
                    if (now > lizard.PushUpAt + 320) lizard.PushUpAt = now + Noise.Next(1500, 3500);
                    if (threatDistance < threat) Flee(lizard, now);
                    break;
                case 1:     // fuite jusqu'au couvert
                {
                    // factor runs 0..1 over DurationMs.
                    var factor = Math.Min(1f, (float)(now - lizard.ModeAt) / lizard.DurationMs);
                    var dx = lizard.HideX - lizard.FromX;
                    var dy = lizard.HideY - lizard.FromY;
                    var length = MathF.Max(1f, Distance(dx, dy));
                    // Sideways offset of sin(3π·factor) × 4 × (1 − factor): three half-waves whose
                    // size shrinks to 0 at the cover.
                    var wave = MathF.Sin(factor * MathF.PI * 3f) * 4f * (1f - factor);  // zigzag qui s'éteint à l'arrivée
                    // (−dy, dx) / length is the unit vector perpendicular to the run, which
                    // applies the zigzag across the path.
                    lizard.X = lizard.FromX + dx * factor - dy / length * wave;
                    lizard.Y = lizard.FromY + dy * factor + dx / length * wave;
                    if (factor >= 1f) { lizard.Mode = 2; lizard.CalmSince = now; }
                    break;
                }
                case 2:     // caché
                    // A walker within 85 px resets the calm timer. After 3.2 s of calm the lizard
                    // starts back home.
                    if (threatDistance < 85f) lizard.CalmSince = now;
                    else if (now - lizard.CalmSince > 3200)
                    {
                        lizard.Mode = 3;
                        lizard.ModeAt = now;
                        lizard.Dir = lizard.HomeX > lizard.HideX ? 1 : -1;
                    }
                    break;
                default:    // retour tranquille
                {
                    // The return is a smoothstep over 900 ms from cover to home. On arrival, Dir
                    // flips and push-ups resume; a walker within 58 px sends it fleeing again.
                    var back = Smooth((now - lizard.ModeAt) / 900f);
                    lizard.X = lizard.HideX + (lizard.HomeX - lizard.HideX) * back;
                    lizard.Y = lizard.HideY + (lizard.HomeY - lizard.HideY) * back;
                    if (back >= 1f) { lizard.Mode = 0; lizard.Dir = -lizard.Dir; }
                    if (threatDistance < threat) Flee(lizard, now);
                    break;
                }
            }
        }
    }

    private static void Flee(Lizard lizard, long now)
    {
        lizard.Mode = 1;
        lizard.ModeAt = now;
        lizard.FromX = lizard.X;
        lizard.FromY = lizard.Y;
        var hideX = lizard.HideX; var hideY = lizard.HideY;
        // Runs at 120 px/s plus 60 ms. For example, 60 px to cover takes 560 ms.
        lizard.DurationMs = (int)(Distance(hideX - lizard.X, hideY - lizard.Y) / 120f * 1000f) + 60;
        lizard.Dir = hideX > lizard.X ? 1 : -1;
    }

    // un impact pas loin : les lézards visibles décampent
    private static void ScareLizards(float x, float y, float radius)
    {
        var now = Timing.Global.Milliseconds;
        foreach (var lizard in Lizards.Values)
        {
            // Only lizards in the open, doing push-ups or returning, react; fleeing or hidden ones
            // are left alone.
            if (lizard.Mode is 0 or 3 && Distance(lizard.X - x, lizard.Y - y) < radius) Flee(lizard, now);
        }
    }

    // =================================================================
    //  Dessin
    // =================================================================
    private static void DrawStreams(long now)
    {
        var night = 1 - Meteo.JourActuel;
        foreach (var stream in Streams)
        {
            // Fades in over the first 250 ms and out over the last 400 ms.
            var alpha = Math.Min(1f, Math.Min((now - stream.Born) / 250f, (stream.LifeMs - (now - stream.Born)) / 400f));
            if (alpha <= 0 || stream.Count == 0) continue;
            // The whole trail uses the desert data of the map under its head. A head outside
            // desert data skips the trail.
            var where = Meteo.DesertEn(stream.X, stream.Y);
            if (where == null) continue;
            var (map, data) = where.Value;
            for (var n = 0; n < stream.Count; n++)
            {
                // Walks the ring from oldest to newest. For example, with Head 2 and Count 30, n =
                // 0 reads slot 2.
                var index = (stream.Head - stream.Count + n + TrailLength) % TrailLength;
                var x = stream.Xs[index];
                var y = stream.Ys[index];
                var block = Meteo.BlocDesert(data, map, x, y);
                // Samples off the grid, on an obstacle block, or left of or above that map's
                // origin are skipped.
                if (block < 0 || block >= data.Obstacles.Length || data.Obstacles[block] == 1 || x < map.X || y < map.Y) continue;
                // Older samples are fainter. progress runs from 1/Count up to 1 at the head.
                var progress = (float)(n + 1) / stream.Count;
                var color = Faded(ColorForLuma(data.Luma[block], night), (night > 0.5f ? 0.55f : 0.8f) * alpha * progress);
                // The three newest samples are 2 px wide, giving the trail a thicker head.
                Dot(x, y, n > stream.Count - 4 ? 2 : 1, 1, color, CM.Add);
                if (n % 2 == 0 && progress > 0.3f && progress < 0.9f)
                    Dot(x + 1, y + 2, 1, 1, Faded(color, (night > 0.5f ? 0.55f : 0.8f) * alpha * progress * 0.55f), CM.Add);
            }
        }
    }

    private static Color ColorForLuma(byte luma, float night)
    {
        // At night every block gets the same cool tint. By day, blocks brighter than 205 get a
        // darker tan and the rest a pale cream.
        if (night > 0.5f) return new Color(255, 206, 218, 246);
        return luma > 205 ? new Color(255, 172, 136, 92) : new Color(255, 252, 240, 214);
    }

    private static Color GrainOn(float x, float y, float night)
    {
        var where = Meteo.DesertEn(x, y);
        // Off the desert grid, luma 210 is used, which gives the darker day colour.
        if (where == null) return ColorForLuma(210, night);
        var (map, data) = where.Value;
        var block = Meteo.BlocDesert(data, map, x, y);
        return ColorForLuma(block >= 0 && block < data.Luma.Length ? data.Luma[block] : (byte)210, night);
    }

    private static void DrawCraters(long now)
    {
        foreach (var crater in Craters)
        {
            var age = now - crater.Born;
            // Shrinking starts at 1.5 s and completes at 10 s, down to 10% of the radii. For
            // example, Rx 30 ends at 3.
            var shrink = Smooth((age - 1500f) / 8500f);
            var rx = crater.Rx * (1 - shrink * 0.9f);
            var ry = crater.Ry * (1 - shrink * 0.9f);
            // un gros impact fait onduler le sol pendant un peu plus de trois secondes
            var heat = crater.Big ? 1 - age / 3200f : 0f;
            if (heat > 0) Meteo.OnduleSol(crater.X - 34f, crater.Y - 40f, 68f, 48f, heat);
            if (rx >= 1.5f)
            {
            for (var y = (int)MathF.Floor(crater.Y - ry * 1.4f); y <= (int)MathF.Ceiling(crater.Y + ry * 1.4f); y++)
            {
                // While hot, each row shifts by up to ±1.4 × heat px along a moving sine.
                var shift = heat > 0 ? MathF.Round(MathF.Sin(y * 0.7f + now * 0.011f) * 1.4f * heat) : 0f;
                for (var x = (int)MathF.Floor(crater.X - rx * 1.4f); x <= (int)MathF.Ceiling(crater.X + rx * 1.4f); x++)
                {
                    var nx = (x - crater.X) / rx;
                    var ny = (y - crater.Y) / ry;
                    // (x·7 + y·13) & 4 is either 0 or 4, adding 0 or 0.03 to d so the ring edges
                    // look ragged.
                    var noise = (((x * 7 + y * 13) & 4) * 0.0075f);
                    var d = MathF.Sqrt(nx * nx + ny * ny) + noise;
                    Color c;
                    // Zones by normalised distance d. Below 0.7 is the pit, with an upper part
                    // whose alpha falls toward the edge and a faint lower part. From 0.7 to 1 is
                    // the rim, bright on top and dark below. From 1 to 1.4, crust is drawn on one
                    // pixel in four.
                    if (d < 0.7f)
                        c = ny < -0.15f ? new Color((int)(255 * (0.36f - 0.1f * d)), 0x5A, 0x3E, 0x20) : new Color(0x1E, 0x5A, 0x3E, 0x20);
                    else if (d < 1f)
                        c = ny < 0 ? new Color(0x3C, 0xFF, 0xF8, 0xE2) : new Color(0x2E, 0x6E, 0x50, 0x2C);
                    else if (d < 1.4f && ((x * 5 + y * 3) & 3) == 0)
                        c = new Color(0x28, 0xFF, 0xF6, 0xDE);
                    else continue;
                    Dot(x + shift, y, 1, 1, c, CM.Add);
                }
            }
            // les grains encore chauds sautent un peu : seulement au coeur brut du souffle
            if (age > 1500 && age < 9000)
                for (var i = 0; i < 3; i++)
                {
                    // life cycles 0..1 every 500 ms, staggered by thirds per grain. Each grain
                    // starts at 0.8 of the radius and moves toward the centre.
                    var life = ((now / 500f) + i / 3f + crater.X) % 1f;
                    var angle = i * 2.1f + crater.X;
                    Dot(crater.X + MathF.Cos(angle) * crater.Rx * (1 - life) * 0.8f, crater.Y + MathF.Sin(angle) * crater.Ry * (1 - life) * 0.8f,
                        1, 1, new Color(0xCC, 0xFA, 0xEC, 0xCE), CM.Add);
                }
            }
            // Glass fades between 9 s and 12 s, and is still drawn after the ellipse itself is too
            // small to show.
            var fade = 1 - Smooth((age - 9000f) / 3000f);
            foreach (var (gx, gy, shine, size, offset) in crater.Glass)
                Dot(crater.X + gx, crater.Y + gy, size, size, Faded(shine, fade), CM.Add);
        }
    }

    // charognards dessinés point par point, tournés selon leur cap
    private static void DrawVultures(long now)
    {
        if (Vultures.Count == 0) return;
        var view = Graphics.WorldViewport;
        foreach (var ((map, index), flock) in Vultures)
        {
            // Flocks whose map is not loaded, or whose carcass index is no longer valid, are
            // skipped but kept.
            if (!MapInstance.TryGet(map, out var instance)) continue;
            var data = Meteo.DesertDe(instance);
            if (data == null || index >= data.Carcasses.Length) continue;
            var local = data.Carcasses[index];
            int localX = local.Cx, localY = local.Cy;
            foreach (var vulture in flock)
            {
                // The orbit is squashed to 0.55 vertically and offset by 12, 18 px from the
                // carcass cell.
                var x = instance.X + localX + MathF.Cos(vulture.Angle) * vulture.Radius + 12f;
                var y = instance.Y + localY + MathF.Sin(vulture.Angle) * vulture.Radius * 0.55f + 18f;
                if (!Inside(x, y, view, 24f)) continue;
                // Heading is the orbit's tangent (−sin, 0.55·cos), so the shape's x axis points
                // along the flight.
                var heading = MathF.Atan2(MathF.Cos(vulture.Angle) * 0.55f, -MathF.Sin(vulture.Angle));
                var cos = MathF.Cos(heading);
                var sin = MathF.Sin(heading);
                var flapping = now >= vulture.FlapAt && now < vulture.FlapAt + 380;
                var shape = flapping ? VultureFlap : VultureOpen;
                // un pixel n'est posé qu'une fois, même si la rotation en fait tomber deux dessus
                var seen = new HashSet<int>();
                foreach (var (shapeX, shapeY) in shape)
                {
                    var pixelX = (int)MathF.Round(x + shapeX * cos - shapeY * sin);
                    var pixelY = (int)MathF.Round(y + shapeX * sin + shapeY * cos);
                    // pixelX·4096 + pixelY serves as a pixel key for the duplicate check.
                    if (!seen.Add(pixelX * 4096 + pixelY)) continue;
                    Dot(pixelX, pixelY, 1, 1, new Color(0x42, 0x28, 0x1A, 0x0E), CM.Add);
                }
            }
        }
    }

    private static void DrawLizard(Lizard lizard, long now)
    {
        // Hidden lizards, and those more than 12 px outside the viewport, are not drawn.
        if (lizard.Mode == 2 || !Inside(lizard.X, lizard.Y, Graphics.WorldViewport, 12f)) return;
        // A returning lizard fades in over its first 250 ms out of cover.
        var alpha = lizard.Mode == 3 ? Smooth((now - lizard.ModeAt) / 250f) : 1f;
        var running = lizard.Mode is 1 or 3;
        // While running, the two frames alternate every 50 ms. Otherwise the first frame is held.
        var frames = LizardFrames[running ? (int)((now / 50) % LizardFrames.Length) : 0];
        // Inside the 320 ms push-up window, the body rises 1 px during alternate 80 ms slices,
        // giving two push-ups.
        var pushUp = lizard.Mode == 0 && now >= lizard.PushUpAt && now < lizard.PushUpAt + 320 && ((now - lizard.PushUpAt) / 80) % 2 == 0 ? -1 : 0;
        var x = MathF.Round(lizard.X);
        var y = MathF.Round(lizard.Y) + pushUp;
        // The shadow uses the unraised y, so it stays on the ground during push-ups.
        Dot(x - 4, MathF.Round(lizard.Y) + 2, 8, 1, new Color((int)(38 * alpha), 0x3C, 0x28, 0x14), CM.Add);
        for (var rowIndex = 0; rowIndex < frames.Length; rowIndex++)
            for (var column = 0; column < frames[rowIndex].Length; column++)
            {
                var cell = frames[rowIndex][column];
                if (cell == '.' || !LizardColors.TryGetValue(cell, out var color)) continue;
                // Dir > 0 maps columns to x offsets −5..3; otherwise 4 − column mirrors them to
                // 4..−4.
                Dot(x + (lizard.Dir > 0 ? column - 5 : 4 - column), y - 2 + rowIndex, 1, 1, Faded(color, alpha), CM.Add);
            }
    }

    // boule d'herbe : des brindilles tournées selon le roulis, qui rebondit
    // en avançant et saute par-dessus ce qui la bloque
    private static void DrawTumbleweed(Tumbleweed weed, long now)
    {
        var hopping = now < weed.HopUntil;
        // A hop is a 14 px sine arc over 520 ms. A stuck ball sits flat, and a rolling one bounces
        // |sin(Phase)| × 4 px.
        var jump = hopping ? MathF.Sin(MathF.PI * (1 - (weed.HopUntil - now) / 520f)) * 14f : now < weed.StuckUntil ? 0f : MathF.Abs(MathF.Sin(weed.Phase)) * 4f;
        // son ombre, qui pâlit avec les bonds
        Dot(weed.X - 5, weed.Y, 10, 2, new Color((int)(46 * (1 - jump / 24)), 0x3C, 0x28, 0x14), CM.Add);
        var cos = MathF.Cos(weed.Angle);
        var sin = MathF.Sin(weed.Angle);
        var seen = new HashSet<int>();
        foreach (var (twigX, twigY, colorIndex) in Twigs)
        {
            // un bout de branche peut tomber sur le pixel d'un autre : on ne
            // le pose qu'une fois, sinon l'addition le surexposerait.
            var pixelX = (int)MathF.Round(weed.X + twigX * cos - twigY * sin);
            // Twigs are rotated by Angle and drawn 6 px above the ground line, lifted further by
            // the jump.
            var pixelY = (int)MathF.Round(weed.Y - 6 - jump + twigX * sin + twigY * cos);
            if (!seen.Add(pixelX * 4096 + pixelY)) continue;
            Dot(pixelX, pixelY, 1, 1, TwigColors[colorIndex], CM.Add);
        }
    }

    /// <summary>
    /// Positions outside any desert map, or off its block grid, never count as obstacles.
    /// </summary>
    private static bool ObstacleAt(float x, float y)
    {
        var where = Meteo.DesertEn(x, y);
        if (where == null) return false;
        var (map, data) = where.Value;
        var block = Meteo.BlocDesert(data, map, x, y);
        return block >= 0 && block < data.Obstacles.Length && data.Obstacles[block] == 1;
    }

    private static float Distance(float dx, float dy) => MathF.Sqrt(dx * dx + dy * dy);

    private static bool Inside(float x, float y, FloatRect view, float margin) =>
        x >= view.Left - margin && x <= view.Right + margin && y >= view.Top - margin && y <= view.Bottom + margin;

    /// <summary>
    /// Replaces alpha with 255 × alpha, clamped to 0..255, and keeps the colour's RGB; the original
    /// alpha is discarded. For example, 0.5 gives 127.
    /// </summary>
    private static Color Faded(Color color, float alpha) =>
        new((int)Math.Clamp(255f * alpha, 0f, 255f), color.R, color.G, color.B);

    // pinceau des grains : « add » pour la brillance,
    // « none » pour l'opaque (cristal et éclair de la nuit)
    private static void Dot(float x, float y, float width, float height, Color color, CM mode = CM.Add)
    {
        var pixel = Graphics.Renderer?.WhitePixel;
        // Fully transparent colours are skipped without a draw call.
        if (color.A == 0 || pixel == null) return;
        // Stretches the renderer's white pixel to the rounded position, so every dot lands on
        // whole pixels.
        Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(MathF.Round(x), MathF.Round(y), width, height),
            color, null, mode);
    }
}
