/*
 * Simulates and draws ambient town life on the client: pigeons and hens on the ground, cars
 * crossing horizontal roads, chimney smoke, and windows and signs that light up as
 * Meteo.LampesActuelles rises. DrawGround is the only caller of Update, so it has to run every
 * frame before DrawAir, DrawAfterDark, AddLights, DrawLightMap and DrawHouseWindows, which only
 * read what Update leaves behind: the _active flag, the Visible town list, the walker positions
 * and the creature, car and puff collections. Creatures are created lazily per town spot and kept
 * in dictionaries keyed by map id and spot index. Each draw and light entry point hands any
 * exception to Fail, which switches the whole feature off for the session.
 */
using System.Linq;

using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Client.MonoGame.Graphics;
using static Intersect.Client.Maps.Meteo;
using Intersect.Framework.Core;
using Intersect.Enums;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Entities;

/// <summary>
/// La vie de fond des villes, purement cote client : pigeons, poules,
/// voitures, fumee des cheminees, fenetres et enseignes allumees la nuit.
/// Rien ne passe par le reseau.
/// </summary>
public static class CityLife
{
    /// <summary>
    /// One flock per pigeon spot, keyed by map id and the spot's index in ville.Pigeons.
    /// UpdatePigeons creates an entry the first time its spot is visible. The entry lasts until
    /// Clear runs or pigeons stop being allowed, which wipes the whole dictionary.
    /// </summary>
    static readonly Dictionary<(Guid map, int index), Pigeon[]> Flocks = new();
    /// <summary>
    /// One coop per hen spot, keyed like Flocks but indexing ville.Poules. UpdateHens wipes the
    /// whole dictionary as soon as lamps reach 0.5.
    /// </summary>
    static readonly Dictionary<(Guid map, int index), Hen[]> Coops = new();
    /// <summary>
    /// For each chimney pipe, the time in ms before which it may not emit another puff. A missing
    /// key means it emits on the next visible update.
    /// </summary>
    static readonly Dictionary<(Guid map, int index), long> NextPuffAt = new();
    /// <summary>
    /// Per-sign blink state: until is when the current blink ends, blinkUntil is when the next
    /// blink starts. SignOn creates and advances it.
    /// </summary>
    static readonly Dictionary<(Guid map, int index), (long until, long blinkUntil)> Flickers = new();
    /// <summary>
    /// Insertion caps: at most 6 cars (UpdateCars), 160 puffs (UpdateSmoke) and 60 dust specks
    /// (UpdateHens).
    /// </summary>
    static readonly List<Car> Cars = new();
    static readonly List<Puff> Puffs = new();
    static readonly List<Dust> Dusts = new();
    /// <summary>
    /// Rebuilt on every Update. It holds only visible maps in a temperate or forest zone that have
    /// town data. Every draw pass iterates this list instead of querying Meteo again.
    /// </summary>
    static readonly List<(MapInstance map, DonneesVille ville)> Visible = new();
    /// <summary>
    /// Ground positions of visible players and global entities, refreshed once per Update. Pigeons
    /// and hens measure their fleeing distances against these points.
    /// </summary>
    static readonly List<(float X, float Y, bool Moving)> Walkers = new();
    static readonly Random Noise = new();
    /// <summary>
    /// Cached white dither discs indexed by radius. Puff radii are clamped to 2..9, so they always
    /// fit the 10 slots, and slots 0 and 1 stay empty.
    /// </summary>
    static readonly IGameTexture?[] SmokeDiscs = new IGameTexture?[10];
    /// <summary>
    /// Only Continu() is read; when it returns false, Update drops all creatures and starts over.
    /// </summary>
    static readonly SuiviGrille Grille = new();

    /// <summary>Sprites de pigeon, un caractere par pixel.</summary>
    static readonly string[] PigeonStand =
    {
        ".....HH..",
        "....HHHb.",
        "....NNN..",
        "TWWBBBBN.",
        "TTWWBBBB.",
        "..WWBBB..",
        "....p.p..",
    };

    /// <summary>
    /// Same 9-column, 7-row grid as PigeonStand with the head lowered. DrawSprite anchors the
    /// bottom row at the bird's Y, so the feet stay in place when the frame changes.
    /// </summary>
    static readonly string[] PigeonPeck =
    {
        ".........",
        ".........",
        ".........",
        "TWWBBBN..",
        "TTWWBBBHH",
        "..WWBBBHb",
        "....p.p..",
    };

    /// <summary>
    /// PigeonWingsUp and PigeonWingsDown alternate every 70 ms while a bird flies up or down (Mode
    /// 1 or 3).
    /// </summary>
    static readonly string[] PigeonWingsUp =
    {
        "WWW......",
        ".WWW.....",
        "..WWW.HH.",
        "TTBBBBHHb",
        "..BBBBN..",
        ".........",
        ".........",
    };

    static readonly string[] PigeonWingsDown =
    {
        ".........",
        ".........",
        "......HH.",
        "TTBBBBHHb",
        "..WWWBN..",
        ".WWW.....",
        "WWW......",
    };

    /// <summary>
    /// Palette from sprite character to color, alpha first. DrawSprite skips '.' and any character
    /// missing from the palette.
    /// </summary>
    static readonly Dictionary<char, Color> PigeonColors = new()
    {
        ['H'] = new Color(255, 96, 100, 118),
        ['b'] = new Color(255, 40, 40, 44),
        ['N'] = new Color(255, 104, 150, 128),
        ['B'] = new Color(255, 156, 158, 170),
        ['W'] = new Color(255, 118, 120, 134),
        ['T'] = new Color(255, 70, 72, 84),
        ['p'] = new Color(255, 206, 96, 96),
    };

    /// <summary>
    /// Hen frames are 9 columns by 8 rows. HenFlap is used while fleeing (Mode 1). HenPeck is used
    /// while scratching and for one slot in four of an idle cycle.
    /// </summary>
    static readonly string[] HenStand =
    {
        "......rr.",
        ".....HHHe",
        ".....HHH>",
        "T..WWWHH.",
        "TTWWWWWW.",
        ".TWWWWWW.",
        "..WWWWW..",
        "...l..l..",
    };

    static readonly string[] HenPeck =
    {
        ".........",
        ".........",
        ".........",
        "T..WWW...",
        "TTWWWWWrr",
        ".TWWWWWHe",
        "..WWWWWH>",
        "...l..l..",
    };

    static readonly string[] HenFlap =
    {
        "AA....rr.",
        ".AA..HHHe",
        "..AWWHHH>",
        "TTWWWWWW.",
        ".TWWWWWW.",
        "..WWWWW..",
        "...l..l..",
        ".........",
    };

    /// <summary>
    /// WhiteHen and RedHen share the same keys, so any hen frame can be drawn with either palette.
    /// UpdateHens gives the white palette to even-indexed hens.
    /// </summary>
    static readonly Dictionary<char, Color> WhiteHen = new()
    {
        ['r'] = new Color(255, 214, 50, 44),
        ['H'] = new Color(255, 246, 244, 236),
        ['e'] = new Color(255, 20, 16, 14),
        ['>'] = new Color(255, 236, 176, 60),
        ['W'] = new Color(255, 236, 232, 222),
        ['T'] = new Color(255, 206, 202, 190),
        ['l'] = new Color(255, 220, 150, 60),
        ['A'] = new Color(255, 250, 250, 244),
    };

    static readonly Dictionary<char, Color> RedHen = new()
    {
        ['r'] = new Color(255, 214, 50, 44),
        ['H'] = new Color(255, 168, 96, 44),
        ['e'] = new Color(255, 20, 16, 14),
        ['>'] = new Color(255, 236, 176, 60),
        ['W'] = new Color(255, 150, 84, 40),
        ['T'] = new Color(255, 96, 52, 26),
        ['l'] = new Color(255, 220, 150, 60),
        ['A'] = new Color(255, 196, 120, 60),
    };

    /// <summary>
    /// A 4x4 ordered-dither threshold matrix holding each value 0..15 once. SmokeDisc reads it row
    /// by row at index (y &amp; 3) * 4 + (x &amp; 3).
    /// </summary>
    static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

    /// <summary>
    /// Written by every Update: true only while a local player exists and Meteo.Dehors holds. Every
    /// draw pass checks it.
    /// </summary>
    private static bool _active;

    /// <summary>
    /// Vrai apres un incident : plus rien n'est anime ni dessine.
    /// </summary>
    private static bool _broken;

    /// <summary>
    /// Zero means no frame has run yet; DrawGround then uses a default step of 0.016 s.
    /// </summary>
    private static long _lastUpdate;

    private static long _nextCarAt;

    /// <summary>
    /// Starts at zero, so the first update that sees towns logs at once, then again every 60 s.
    /// </summary>
    private static long _reportAt;

    /// <summary>
    /// Uniform value in [min, max) taken from the shared Noise generator.
    /// </summary>
    private static float Between(float min, float max) => min + ((float)Noise.NextDouble() * (max - min));

    /// <summary>
    /// Clamped smoothstep from 0 to 1 with flat ends. For example, k = 0.25 gives 0.0625 * 2.5 =
    /// 0.15625, and k = 0.5 gives 0.5.
    /// </summary>
    private static float Smooth(float k)
    {
        k = Math.Clamp(k, 0f, 1f);

        return k * k * (3f - (2f * k));
    }

    /// <summary>
    /// Euclidean length. Callers scale dy first (1.4 for pigeons, 1.3 for hens) to get an
    /// elliptical reach that is shorter vertically.
    /// </summary>
    private static float Distance(float dx, float dy) => MathF.Sqrt((dx * dx) + (dy * dy));

    /// <summary>
    /// Un impact a proximite fait s'envoler pigeons et poules ; un gros
    /// impact porte deux fois plus loin.
    /// </summary>
    public static void OnKiImpact(float x, float y, bool big)
    {
        if (!_active || _broken)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // A plain circle with no vertical scaling: 200 px for a normal impact and 400 px for a big
        // one.
        var radius = big ? 400f : 200f;

        foreach (var flock in Flocks.Values)
        {
            foreach (var pigeon in flock)
            {
                // Pigeons on the ground (Mode 0) or gliding back down (Mode 3) take off again.
                // Birds climbing to the roof or already sitting on it ignore the impact.
                if ((pigeon.Mode is 0 or 3) && Distance(pigeon.X - x, pigeon.Y - y) < radius)
                {
                    TakeOff(pigeon, now);
                }
            }
        }

        foreach (var coop in Coops.Values)
        {
            foreach (var hen in coop)
            {
                // Every hen not already fleeing bolts away from the impact point, including one
                // that was walking home.
                if (hen.Mode != 1 && Distance(hen.X - x, hen.Y - y) < radius)
                {
                    Bolt(hen, x, y, now);
                }
            }
        }
    }

    /// <summary>
    /// Les fenetres allumees et les enseignes, la nuit. Appele pendant
    /// le dessin de la lumiere.
    /// </summary>
    public static void AddLights()
    {
        if (!_active || _broken)
        {
            return;
        }

        try
        {
            var lampes = Meteo.LampesActuelles;

            // Below 0.1 no window or sign can be lit, so the whole pass is skipped.
            if (lampes < 0.1f)
            {
                return;
            }

            var heure = Meteo.HeureActuelle;
            var view = Graphics.WorldViewport;
            var warm = Color.FromArgb(255, 255, 186, 100);

            foreach (var (map, ville) in Visible)
            {
                foreach (var window in ville.Vitres)
                {
                    // Windows in areas that Casse.TombeIci reports as fallen give no light.
                    if (Fallen(map, window.X0, window.Y0, window.L, window.H))
                    {
                        continue;
                    }

                    var on = WindowOn(window, lampes, heure);
                    // x is the window's horizontal center and y its bottom edge, in world pixels.
                    var x = map.X + window.X0 + (window.L / 2f);
                    var y = map.Y + window.Y0 + window.H;

                    // The 40 px margin lets glows from windows just off screen still spill into
                    // view.
                    if (on > 0.02f && Inside(x, y, view, 40f))
                    {
                        // Fenetre haute et lueur au sol.
                        Graphics.AddLight((int)x, (int)(y - (window.H / 2f)), 14 + (window.L / 2), (byte)(90f * on), 0f, warm);
                        // Example: L = 10, H = 12, on = 1 gives an upper light of radius 14 + 5 =
                        // 19 and alpha 90 at the window center, plus a ground light of radius 31
                        // and alpha 120 placed 12 px below the sill. L / 2 is integer division.
                        Graphics.AddLight((int)x, y + 12, 26 + (window.L / 2), (byte)(120f * on), 0f, warm);
                    }
                }

                for (var index = 0; index < ville.Enseignes.Length; index++)
                {
                    var sign = ville.Enseignes[index];
                    // SignOn also advances this sign's blink state, so the light follows the same
                    // blink as the sign texture drawn by DrawLightMap.
                    var on = SignOn(map, index, lampes);
                    var x = map.X + sign.X + (sign.Width / 2f);
                    var y = map.Y + sign.Y + (sign.Height / 2f);

                    if (on > 0.02f && Inside(x, y, view, 60f) && !Fallen(map, sign.X, sign.Y, sign.Width, sign.Height))
                    {
                        // The glow radius is 1.3 times the sign's larger side, in the sign's own
                        // color. A second, fixed 50 px light is placed 20 px below the sign's
                        // center.
                        Graphics.AddLight((int)x, (int)y, (int)(Math.Max(sign.Width, sign.Height) * 1.3f), (byte)(150f * on), 0f, Color.FromArgb(255, sign.R, sign.G, sign.B));
                        Graphics.AddLight((int)x, (int)(y + 20f), 50, (byte)(140f * on), 0f, Color.FromArgb(255, sign.R, sign.G, sign.B));
                    }
                }
            }

            // Les maisons : meme lueur que les fenetres de la ville.
            foreach (var (_, window, originX, originY) in HouseWindowsInView(view))
            {
                // House windows come already culled as whole house images by HouseWindowsInView.
                // They get no per-window margin test and no fallen test.
                var on = WindowOn(window, lampes, heure);

                if (on > 0.02f)
                {
                    var x = originX + window.X0 + (window.L / 2f);
                    var y = originY + window.Y0 + window.H;

                    Graphics.AddLight((int)x, (int)(y - (window.H / 2f)), 14 + (window.L / 2), (byte)(90f * on), 0f, warm);
                    Graphics.AddLight((int)x, (int)(y + 12f), 26 + (window.L / 2), (byte)(120f * on), 0f, warm);
                }
            }
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    private static bool Fallen(MapInstance map, int x0, int y0, int width, int height) => Casse.TombeIci(map, x0, y0, width, height);

    /// <summary>
    /// The window lights up over a lamp range of 0.12 above its threshold. Example: Seuil 0.4 and
    /// lamps 0.46 give Smooth(0.5) = 0.5. Before hour 5.5, a window with a positive Extinction
    /// fades out over a quarter of an hour starting at that hour.
    /// </summary>
    private static float WindowOn(VitreEclairee window, float lamps, float hour)
    {
        var alight = Smooth((lamps - window.Seuil) / 0.12f);

        if (window.Extinction > 0f && hour < 5.5f)
        {
            alight *= 1f - Smooth((hour - window.Extinction) / 0.25f);
        }

        return alight;
    }

    /// <summary>
    /// The sign fades in as lamps go from 0.3 to 0.5. At full brightness it still blinks now and
    /// then through its Flickers entry.
    /// </summary>
    private static float SignOn(MapInstance map, int index, float lamps)
    {
        var alight = Smooth((lamps - 0.3f) / 0.2f);

        if (alight <= 0f)
        {
            return 0f;
        }

        var now = Timing.Global.Milliseconds;
        var key = (map.Id, index);

        // A new sign starts with no blink under way and its first blink 1.5 to 5 s away.
        if (!Flickers.TryGetValue(key, out var state))
        {
            state = (0L, now + Noise.Next(1500, 5000));
        }

        if (now >= state.blinkUntil)
        {
            // Once the scheduled time passes, a 260 ms blink starts and the next one is scheduled
            // 2 to 6 s later.
            state = (now + 260, now + Noise.Next(2000, 6000));
        }

        Flickers[key] = state;

        // && binds tighter than ?:, so the sign drops to 15 % only inside a blink, on even 60 ms
        // bands of the remaining time. With 260..240 ms left it is dim, 239..180 bright, 179..120
        // dim, 119..60 bright, and 59..1 dim.
        return now < state.until && (state.until - now) / 60 % 2 == 0 ? alight * 0.15f : alight;
    }

    /// <summary>
    /// Pigeons et poules au sol, ombres des voitures et poussiere.
    /// </summary>
    public static void DrawGround()
    {
        if (_broken)
        {
            return;
        }

        try
        {
            var now = Timing.Global.Milliseconds;
            // The frame step in seconds is clamped to 0.05. A 120 ms stall therefore advances the
            // simulation by only 0.05 s, so cars and hens cannot jump.
            var dt = _lastUpdate == 0L ? 0.016f : Math.Clamp((now - _lastUpdate) / 1000f, 0f, 0.05f);

            _lastUpdate = now;
            // This runs before the active and renderer checks because Update is what sets _active
            // and clears state when the player goes indoors. Skipping DrawGround would freeze the
            // whole simulation.
            Update(now, dt);

            if (!_active || Graphics.Renderer?.WhitePixel is null)
            {
                return;
            }

            // Windows whose Haut is false are drawn with the ground layer; upper windows are drawn
            // in DrawAir.
            DrawWindows(upper: false);

            foreach (var car in Cars)
            {
                DrawCarShadow(car);
            }

            // Same condition under which UpdatePigeons keeps flocks. Only grounded birds are drawn
            // here; all other modes are drawn in DrawAir.
            if (Meteo.LampesActuelles < 0.6f && !Meteo.MauvaisTemps)
            {
                foreach (var flock in Flocks.Values)
                {
                    foreach (var pigeon in flock)
                    {
                        if (pigeon.Mode != 0)
                        {
                            continue;
                        }

                        Dot(pigeon.X - 3f, pigeon.Y + 1f, 6f, 1f, new Color(38, 0, 0, 0), GameBlendModes.Add);
                        // Phase shifts each bird's cycle. Two of every five 260 ms slots show the
                        // pecking frame, so each bird pecks for 520 ms out of every 1300 ms.
                        DrawSprite((now + (long)(pigeon.Phase * 1000)) / 260 % 5 < 2 ? PigeonPeck : PigeonStand, PigeonColors, pigeon.X, pigeon.Y, pigeon.Dir);
                    }
                }
            }

            foreach (var dust in Dusts)
            {
                var dt2 = (now - dust.Born) / 1000f;

                // Ballistic speck: it starts with velocity (Vx, Vy) and y gains 60·t², which is a
                // downward acceleration of 120 px/s². Alpha falls linearly from 150 to 0 over 500
                // ms. Update has already removed older specks, so the alpha never goes negative.
                Dot(dust.X + (dust.Vx * dt2), dust.Y + (dust.Vy * dt2) + (60f * dt2 * dt2), 1f, 1f, new Color((int)(150f * (1f - ((now - dust.Born) / 500f))), 150, 116, 70), GameBlendModes.Add);
            }

            if (Meteo.LampesActuelles < 0.5f)
            {
                foreach (var coop in Coops.Values)
                {
                    foreach (var hen in coop)
                    {
                        Dot(hen.X - 3f, hen.Y + 1f, 6f, 1f, new Color(46, 0, 0, 0), GameBlendModes.Add);

                        // Fleeing hens flap. Otherwise a hen pecks while scratching, or for one
                        // 300 ms slot in four, with HomeX offsetting the cycle per hen.
                        var sprite = hen.Mode == 1 ? HenFlap : now < hen.ScratchUntil || (now + (long)(hen.HomeX * 13)) / 300 % 4 == 0 ? HenPeck : HenStand;
                        // While fleeing, the hen hops up to 3 px in a rectified sine with a period
                        // of about 251 ms (π × 80).
                        var hop = hen.Mode == 1 ? MathF.Abs(MathF.Sin((now - hen.ModeAt) / 80f)) * 3f : 0f;

                        DrawSprite(sprite, hen.White ? WhiteHen : RedHen, hen.X, hen.Y - hop, hen.Dir);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    /// <summary>
    /// En l'air : pigeons en vol ou sur les toits, volutes des cheminees.
    /// </summary>
    public static void DrawAir()
    {
        if (_broken || !_active || Graphics.Renderer?.WhitePixel is null)
        {
            return;
        }

        try
        {
            // Upper windows (Haut true) are drawn over the ground layer here.
            DrawWindows(upper: true);

            var now = Timing.Global.Milliseconds;

            if (Meteo.LampesActuelles < 0.6f && !Meteo.MauvaisTemps)
            {
                foreach (var flock in Flocks.Values)
                {
                    foreach (var pigeon in flock)
                    {
                        if (pigeon.Mode == 0)
                        {
                            continue;
                        }

                        // Birds on the roof get no shadow. A bird in flight gets a faint shadow
                        // that trails 0.3 of its height below its ground position.
                        if (pigeon.Mode != 2)
                        {
                            Dot(pigeon.X - 3f, pigeon.Y + (pigeon.Z * 0.3f) + 1f, 6f, 1f, new Color(26, 0, 0, 0), GameBlendModes.Add);
                        }

                        // The wings flip every 70 ms, counted from the start of the current
                        // flight.
                        var flap = pigeon.Mode == 2 ? PigeonStand : (now - pigeon.ModeAt) / 70 % 2 == 0 ? PigeonWingsUp : PigeonWingsDown;

                        DrawSprite(flap, PigeonColors, pigeon.X, pigeon.Y - pigeon.Z, pigeon.Dir);
                    }
                }
            }

            var daytime = Meteo.LampesActuelles <= 0.5f;

            foreach (var puff in Puffs)
            {
                // k is the puff's age as a fraction of its lifetime, from 0 to 1. UpdateSmoke
                // removes a puff once k passes 1.
                var k = (float)(now - puff.Born) / puff.LifeMs;
                var seconds = (now - puff.Born) / 1000f;
                var wind = 0.6f + Meteo.ForceDuVent;

                // The puff drifts left faster and faster (6 px/s plus 9·s² px), scaled by wind,
                // which is never below 0.6. A 2 px sine sway offset by Phase stops puffs from one
                // pipe from lining up.
                var x = puff.X + ((-0.99f * ((6f * seconds) + (9f * seconds * seconds))) * wind) + (MathF.Sin((seconds * 2.2f) + puff.Phase) * 2f);
                // The puff rises at 16 px/s, slowed by the +2·s² term.
                var y = puff.Y - (16f * seconds) + (2f * seconds * seconds);
                // The radius grows from 2 to 9 over the puff's life and is clamped so it always
                // indexes SmokeDiscs.
                var radius = Math.Clamp((int)MathF.Round(2f + (7f * k)), 2, 9);
                // The puff fades in over the first 8 % of its life and fades out from 30 % to 100
                // %. Example at night (peak 0.55): k = 0.04 gives 0.275, and k = 0.65 gives 1 −
                // Smooth(0.5) = 0.5, so 0.275.
                var alpha = (daytime ? 0.3f : 0.55f) * (k < 0.08f ? k / 0.08f : 1f - Smooth((k - 0.3f) / 0.7f));
                var disc = SmokeDisc(radius);

                if (disc is null || alpha <= 0.01f)
                {
                    continue;
                }

                // A grey-blue tint in daylight and a pale, stronger one at night. The disc texture
                // itself is plain white.
                var color = daytime ? new Color((int)(255f * alpha), 150, 156, 170) : new Color((int)(255f * alpha), 232, 232, 228);

                Graphics.DrawGameTexture(disc, new FloatRect(0f, 0f, disc.Width, disc.Height), new FloatRect(MathF.Round(x) - radius, MathF.Round(y) - radius, disc.Width, disc.Height), color, null, GameBlendModes.Add);
            }
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    /// <summary>
    /// De petites lueurs tournent autour des fenetres allumees et des enseignes.
    /// </summary>
    public static void DrawAfterDark()
    {
        // Motes only appear once lamps pass 0.6, well after windows start lighting.
        if (_broken || !_active || Meteo.LampesActuelles <= 0.6f)
        {
            return;
        }

        try
        {
            var now = Timing.Global.Milliseconds;
            var lampes = Meteo.LampesActuelles;
            var heure = Meteo.HeureActuelle;
            var view = Graphics.WorldViewport;
            var points = new List<(float X, float Y, float Bright)>();

            foreach (var (map, ville) in Visible)
            {
                foreach (var window in ville.Vitres)
                {
                    var x = map.X + window.X0 + (window.L / 2f);
                    var y = map.Y + window.Y0 + (window.H / 2f);
                    var on = WindowOn(window, lampes, heure);

                    // Only windows lit above 0.3 and centered inside the exact viewport (no
                    // margin) can host a mote.
                    if (on > 0.3f && Inside(x, y, view, 0f) && !Fallen(map, window.X0, window.Y0, window.L, window.H))
                    {
                        points.Add((x, y, on));
                    }
                }

                for (var index = 0; index < ville.Enseignes.Length; index++)
                {
                    var sign = ville.Enseignes[index];
                    var x = map.X + sign.X + (sign.Width / 2f);
                    var y = map.Y + sign.Y + (sign.Height / 2f);

                    if (Inside(x, y, view, 0f) && !Fallen(map, sign.X, sign.Y, sign.Width, sign.Height))
                    {
                        // Signs count at full brightness whatever their blink state.
                        points.Add((x, y, 1f));
                    }
                }
            }

            for (var i = 0; i < Math.Min(8, points.Count); i++)
            {
                // At most 8 motes. Stepping by 7919 modulo the count spreads the picks. For
                // example, with 5 points, i = 0..4 pick indexes 0, 4, 3, 2, 1, each one once.
                var (x, y, bright) = points[i * 7919 % points.Count];
                var time = (now / 380f) + (i * 1.7f);

                // Each mote orbits its light in a loop about 7 px wide and 5 px tall. The i × 1.7
                // time offset keeps the motes out of step with each other.
                Dot(x + (MathF.Cos(time * 1.7f) * 7f) + (MathF.Sin(time * 3.1f) * 3f), y + (MathF.Sin(time * 1.3f) * 5f), 1f, 1f, new Color((int)(204f * bright), 240, 236, 220), GameBlendModes.Add);
            }
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    static void DrawWindows(bool upper)
    {
        var now = Timing.Global.Milliseconds;
        var lampes = Meteo.LampesActuelles;
        var heure = Meteo.HeureActuelle;
        var view = Graphics.WorldViewport;
        // A diagonal reflection only sweeps dark windows while lamps are below 0.3 and the weather
        // is fine. The sweep runs from −60 to 360 every 3780 ms. NaN tells DrawWindow to skip the
        // reflection.
        var sweep = lampes < 0.3f && !Meteo.MauvaisTemps ? (now / 9f % 420f) - 60f : float.NaN;

        foreach (var (map, ville) in Visible)
        {
            var mask = ville.TexVitres;

            if (mask is null)
            {
                continue;
            }

            foreach (var window in ville.Vitres)
            {
                // Each window is drawn in exactly one layer, chosen by Haut.
                if (window.Haut != upper || Fallen(map, window.X0, window.Y0, window.L, window.H))
                {
                    continue;
                }

                DrawWindow(mask, window, map.X + window.X0, map.Y + window.Y0, window.X0, window.Y0, lampes, heure, now, sweep, view);
            }
        }
    }

    /// <summary>
    /// Draws one window from the shared mask texture. sourceX and sourceY locate it in the mask,
    /// while x and y place it in the world. A lit window gets a warm tint; a dark one may get the
    /// sweeping reflection.
    /// </summary>
    private static void DrawWindow(IGameTexture mask, VitreEclairee window, float x, float y, int sourceX, int sourceY, float lamps, float hour, long now, float sweep, FloatRect view)
    {
        if (!Inside(x + (window.L / 2f), y + (window.H / 2f), view, 60f))
        {
            return;
        }

        var on = WindowOn(window, lamps, hour);

        if (on > 0.02f)
        {
            // Le scintillement : deux sinus lents, cales sur la position de
            // la vitre pour que les fenetres ne pulsent pas ensemble.
            var flicker = 0.93f + (0.07f * MathF.Sin((now / 90f) + window.X0) * MathF.Sin((now / 270f) + window.Y0));

            // The alpha is 216.75 × on × flicker, and the flicker stays between 0.86 and 1. A
            // fully lit window at peak flicker therefore gets alpha 216.
            Graphics.DrawGameTexture(mask, new FloatRect(sourceX, sourceY, window.L, window.H), new FloatRect(x, y, window.L, window.H), new Color((int)(216.75f * on * flicker), 255, 205, 122), null, GameBlendModes.Add);
            return;
        }

        if (float.IsNaN(sweep))
        {
            return;
        }

        // Un reflet balaie en diagonale les vitres encore sombres.
        var at = view.Left + (sweep * view.Width / 480f) - (((y + (window.H / 2f)) - view.Top) * 0.6f);
        // The reflection line moves from sweep × width / 480 and slants left by 0.6 px for each
        // pixel the window sits below the view top. Example: view 480 wide, sweep 100, window
        // center 50 px down gives Left + 70; a window at Left + 66 gets cut = 4.
        var cut = (int)(at - x);

        // The strip is drawn only when it starts inside the window. It is at most 3 columns wide
        // and is cut short at the window's right edge.
        if (cut >= 0 && cut < window.L - 1)
        {
            var width = Math.Min(3, window.L - cut);

            // GameBlendModes.None places a semi-transparent white strip over the dark glass
            // instead of adding light.
            Graphics.DrawGameTexture(mask, new FloatRect(sourceX + cut, sourceY, width, window.H), new FloatRect(x + cut, y, width, window.H), new Color(140, 255, 255, 255), null, GameBlendModes.None);
        }
    }

    /// <summary>
    /// La lueur chaude que les fenetres versent sur le sol : on repasse
    /// le masque teinte dans la texture de lumiere, comme les lampadaires.
    /// </summary>
    public static void DrawLightMap()
    {
        if (!_active || _broken)
        {
            return;
        }

        try
        {
            var lampes = Meteo.LampesActuelles;

            if (lampes < 0.1f)
            {
                return;
            }

            var heure = Meteo.HeureActuelle;
            var view = Graphics.WorldViewport;

            foreach (var (map, ville) in Visible)
            {
                var mask = ville.TexVitres;

                if (mask is not null)
                {
                    foreach (var window in ville.Vitres)
                    {
                        var on = WindowOn(window, lampes, heure);
                        var x = map.X + window.X0;
                        var y = map.Y + window.Y0;

                        if (on <= 0.02f || !Inside(x + (window.L / 2f), y + (window.H / 2f), view, 40f) || Fallen(map, window.X0, window.Y0, window.L, window.H))
                        {
                            continue;
                        }

                        // The window mask is stamped into the light texture, with alpha equal to
                        // the window's brightness and a warm tint.
                        Graphics.AddLightTexture(mask, new FloatRect(window.X0, window.Y0, window.L, window.H), new FloatRect(x, y, window.L, window.H), new Color((int)(255f * on), 255, 236, 200));
                    }
                }

                // Towns without a sign texture still get their window light; only their signs are
                // skipped.
                var signs = ville.TexEnseignes;

                if (signs is null)
                {
                    continue;
                }

                for (var index = 0; index < ville.Enseignes.Length; index++)
                {
                    var sign = ville.Enseignes[index];
                    var on = SignOn(map, index, lampes);
                    var x = map.X + sign.X;
                    var y = map.Y + sign.Y;

                    if (on <= 0.02f || !Inside(x + (sign.Width / 2f), y + (sign.Height / 2f), view, 40f) || Fallen(map, sign.X, sign.Y, sign.Width, sign.Height))
                    {
                        continue;
                    }

                    // The sign texture keeps its own colors (white tint), and its alpha follows
                    // SignOn, so blinks also show in the light map.
                    Graphics.AddLightTexture(signs, new FloatRect(sign.X, sign.Y, sign.Width, sign.Height), new FloatRect(x, y, sign.Width, sign.Height), new Color((int)(255f * on), 255, 255, 255));
                }
            }

            foreach (var (mask, window, originX, originY) in HouseWindowsInView(view))
            {
                var on = WindowOn(window, lampes, heure);

                if (on <= 0.02f)
                {
                    continue;
                }

                // House windows use their house's own mask, stamped at the house image's world
                // origin plus the window offset.
                Graphics.AddLightTexture(mask, new FloatRect(window.X0, window.Y0, window.L, window.H), new FloatRect(originX + window.X0, originY + window.Y0, window.L, window.H), new Color((int)(255f * on), 255, 236, 200));
            }
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    /// <summary>
    /// Les fenetres de chaque image de maison et leur masque, tires une
    /// seule fois par image.
    /// </summary>
    static readonly Dictionary<IGameTexture, (VitreEclairee[] vitres, IGameTexture? mask)> HouseWindows = new();

    /// <summary>
    /// Results are cached per house texture, including the empty result. A texture with no windows,
    /// or one first seen while the renderer is not a MonoRenderer, is never examined again.
    /// </summary>
    static (VitreEclairee[] vitres, IGameTexture? mask) WindowsOfHouse(IGameTexture house)
    {
        if (HouseWindows.TryGetValue(house, out var cached))
        {
            return cached;
        }

        var empty = (Array.Empty<VitreEclairee>(), (IGameTexture?)null);

        // The mask is built from the pixel data returned with the windows and named after the
        // house texture.
        if (Meteo.FenetresDImage(house) is { } image && image.vitres.Length > 0 && Core.Graphics.Renderer is MonoRenderer renderer)
        {
            // Toutes les fenetres d'une maison reposent sur un seul masque,
            // de la taille de l'image.
            empty = (image.vitres, renderer.CreerTexturePixels("ville/maison/" + house.Name, image.width, image.height, image.data));
        }

        HouseWindows[house] = empty;

        return empty;
    }

    /// <summary>
    /// Lazily yields each window of every house standing in view, with its mask and the world
    /// position of the house image's top-left corner. A house whose mask could not be built yields
    /// nothing.
    /// </summary>
    private static IEnumerable<(IGameTexture, VitreEclairee, float, float)> HouseWindowsInView(FloatRect view)
    {
        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;

        foreach (var map in Meteo.CartesVisibles())
        {
            foreach (var plot in Housing.Houses.PlotsOf(map))
            {
                var capsule = plot.Capsule;

                if (capsule is null)
                {
                    continue;
                }

                var image = Housing.HouseWorld.CapsuleTexture(capsule);

                if (image is null)
                {
                    continue;
                }

                // Sol par le bas, image centree sur l'emprise.
                var feet = map.Y + ((plot.Footprint.Y + plot.Footprint.Height) * tileHeight);
                // Example: tiles 32 px wide, footprint X 2 and Width 3, image 80 px wide: the
                // footprint center is at map.X + 112, so left = map.X + 72.
                var left = MathF.Round(map.X + ((plot.Footprint.X + (plot.Footprint.Width / 2f)) * tileWidth) - (image.Width / 2f));
                var top = feet - image.Height;

                // The whole house image is culled against the view; individual windows are not
                // tested.
                if (left > view.Right || left + image.Width < view.Left || top > view.Bottom || feet < view.Top)
                {
                    continue;
                }

                // This may create the house's mask on first use.
                var (vitres, mask) = WindowsOfHouse(image);

                if (mask is null)
                {
                    continue;
                }

                foreach (var window in vitres)
                {
                    yield return (mask, window, left, top);
                }
            }
        }
    }

    /// <summary>
    /// Les fenetres d'une maison dont l'image est dessinee en (x, y).
    /// </summary>
    public static void DrawHouseWindows(IGameTexture house, float x, float y)
    {
        // Called with the position at which the house image itself is drawn, so the windows line
        // up with it. The reflection sweep uses the same formula as DrawWindows.
        if (_broken || !_active)
        {
            return;
        }

        try
        {
            var (vitres, mask) = WindowsOfHouse(house);

            if (mask is null)
            {
                return;
            }

            var now = Timing.Global.Milliseconds;
            var lampes = Meteo.LampesActuelles;
            var sweep = lampes < 0.3f && !Meteo.MauvaisTemps ? (now / 9f % 420f) - 60f : float.NaN;

            foreach (var window in vitres)
            {
                DrawWindow(mask, window, x + window.X0, y + window.Y0, window.X0, window.Y0, lampes, Meteo.HeureActuelle, now, sweep, Graphics.WorldViewport);
            }
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    private static void Update(long now, float dt)
    {
        var me = Globals.Me;
        // Any frame without a local player, or spent indoors, clears all creatures and turns
        // drawing off until the player is outside again.
        var active = me is not null && Meteo.Dehors;

        _active = active;

        if (!active)
        {
            Clear();

            return;
        }

        // Si la grille n'est pas continue, on repart de zero.
        if (!Grille.Continu())
        {
            Clear();
        }

        // Visible is rebuilt from scratch every frame, so the draw passes only see the maps of
        // this frame.
        Visible.Clear();

        foreach (var map in Meteo.CartesVisibles())
        {
            var zone = Meteo.ZoneDe(map);

            // Only temperate (town) and forest zones get ambient life; a visible map of any other
            // kind contributes nothing even if town data exists for it.
            if (zone is not (GenreZone.Tempere or GenreZone.Foret))
            {
                continue;
            }

            var ville = Meteo.VilleDe(map);

            if (ville is not null)
            {
                Visible.Add((map, ville));
            }
        }

        // With no town in view, the method returns before any simulation step. Existing flocks,
        // coops, cars and puffs are left as they were.
        if (Visible.Count == 0)
        {
            return;
        }

        CollectWalkers();

        var view = Graphics.WorldViewport;
        var lampes = Meteo.LampesActuelles;

        // Permits by lamp level: pigeons below 0.6 in fine weather, cars below 0.7, hens below
        // 0.5. Puffs are always emitted.
        UpdatePigeons(now, lampes < 0.6f && !Meteo.MauvaisTemps);
        UpdateCars(now, dt, view, lampes < 0.7f);
        UpdateSmoke(now, view, lampes);
        UpdateHens(now, dt, lampes < 0.5f);

        // Specks older than 500 ms are removed, which matches the fade they are drawn with.
        Dusts.RemoveAll(dust => now - dust.Born > 500);

        if (now >= _reportAt)
        {
            _reportAt = now + 60000;

            foreach (var (map, ville) in Visible)
            {
                // Logged only when an application context with a logger exists; the ?. skips it
                // otherwise.
                Intersect.Core.ApplicationContext.Context.Value?.Logger.LogInformation("Ville {Carte} : urbaine {Urbaine}, {Routes} routes, {Vitres} fenetres, {Enseignes} enseignes, {Tuyaux} tuyaux, {Pigeons} places de pigeons, {Poules} basses-cours", map.Name, ville.Urbaine, ville.Routes.Length, ville.Vitres.Length, ville.Enseignes.Length, ville.Tuyaux.Length, ville.Pigeons.Length, ville.Poules.Length);
            }
        }
    }

    /// <summary>
    /// Empties every live collection, so creatures respawn fresh at their spots the next time they
    /// are allowed.
    /// </summary>
    private static void Clear()
    {
        Flocks.Clear();
        Coops.Clear();
        NextPuffAt.Clear();
        Cars.Clear();
        Puffs.Clear();
        Dusts.Clear();
        Visible.Clear();
    }

    /// <summary>
    /// Une exception ici coupe la vie des villes pour toute la session,
    /// sans faire tomber le jeu.
    /// </summary>
    private static void Fail(Exception exception)
    {
        // _broken is never set back to false here, and every draw and light entry point returns
        // early while it is set.
        _broken = true;
        Clear();

        Intersect.Core.ApplicationContext.Context.Value?.Logger.LogError(exception, "Villes vivantes coupees apres un incident");
    }

    /// <summary>
    /// Collects the ground positions that pigeons and hens react to: only visible players and
    /// global entities that are not critters and not airborne.
    /// </summary>
    private static void CollectWalkers()
    {
        Walkers.Clear();

        if (Globals.Entities is null)
        {
            return;
        }

        foreach (var entity in Globals.Entities.Values)
        {
            if (entity is null || entity.IsHidden)
            {
                continue;
            }

            // Joueurs et PNJ au sol seulement : ni critters, ni gens dans les airs.
            if (entity.Type is not (EntityType.Player or EntityType.GlobalEntity) || entity is Critter || Flight.IsAirborne(entity))
            {
                continue;
            }

            var origin = entity.Origin;

            Walkers.Add((origin.X, origin.Y, entity.IsMoving));
        }
    }

    private static void UpdatePigeons(long now, bool allowed)
    {
        if (!allowed)
        {
            // Disallowing pigeons wipes every flock, so a new flock with fresh random positions is
            // built when they are allowed again.
            Flocks.Clear();

            return;
        }

        foreach (var (map, ville) in Visible)
        {
            for (var index = 0; index < ville.Pigeons.Length; index++)
            {
                var key = (map.Id, index);

                if (Flocks.ContainsKey(key))
                {
                    continue;
                }

                var (spotX, spotY) = ville.Pigeons[index];

                // Each spot gets 5 or 6 birds scattered within ±50 px by ±10 px. Each bird's roof
                // perch is 60 to 110 px higher, but never above 8 px below the map's top edge.
                Flocks[key] = Enumerable.Range(0, 5 + Noise.Next(2)).Select(_ =>
                {
                    var x = map.X + spotX + Between(-50f, 50f);
                    var y = map.Y + spotY + Between(-10f, 10f);

                    return new Pigeon
                    {
                        HomeX = x,
                        HomeY = y,
                        X = x,
                        Y = y,
                        Dir = Noise.Next(2) == 0 ? -1 : 1,
                        Phase = Between(0f, 6f),
                        RoofX = x + Between(-30f, 30f),
                        RoofY = Math.Max(map.Y + 8, y - Between(60f, 110f)),
                        NextStepAt = now + Noise.Next(800, 2400),
                    };
                }).ToArray();
            }
        }

        foreach (var flock in Flocks.Values)
        {
            foreach (var pigeon in flock)
            {
                // The vertical offset is weighted 1.4, so the 58 px take-off reach covers about 41
                // px up or down.
                var near = Walkers.Count == 0 ? float.MaxValue : Walkers.Min(w => Distance(pigeon.X - w.X, (pigeon.Y - w.Y) * 1.4f));
                var nearHome = Walkers.Count == 0 ? float.MaxValue : Walkers.Min(w => Distance(pigeon.HomeX - w.X, (pigeon.HomeY - w.Y) * 1.4f));

                switch (pigeon.Mode)
                {
                    // Au sol : quelques pas, envol si quelqu'un approche.
                    case 0:
                        // Mode 0 is on the ground. A walker closer than 58 px makes the bird take
                        // off. Otherwise the bird steps 2 px every 0.8 to 2.4 s and turns around
                        // 30 % of the time.
                        if (near < 58f)
                        {
                            TakeOff(pigeon, now);
                        }
                        else if (now >= pigeon.NextStepAt)
                        {
                            pigeon.NextStepAt = now + Noise.Next(800, 2400);
                            // Steps move X but not HomeX, so a landing always brings the bird back
                            // to its original spot.
                            pigeon.X += pigeon.Dir * 2;

                            if (Noise.NextDouble() < 0.3)
                            {
                                pigeon.Dir = -pigeon.Dir;
                            }
                        }

                        break;

                    // En vol vers le toit.
                    case 1:
                    {
                        // Mode 1 climbs to the roof in 900 ms along a smoothstep path, following a
                        // sine arc that peaks 26 px high halfway through.
                        var k = Math.Min(1f, (now - pigeon.ModeAt) / 900f);

                        pigeon.X = pigeon.FromX + ((pigeon.RoofX - pigeon.FromX) * Smooth(k));
                        pigeon.Y = pigeon.FromY + ((pigeon.RoofY - pigeon.FromY) * Smooth(k));
                        pigeon.Z = MathF.Sin(MathF.PI * k) * 26f;

                        if (k >= 1f)
                        {
                            pigeon.Mode = 2;
                            pigeon.Z = 0f;
                            pigeon.CalmSince = now;
                        }

                        break;
                    }

                    // Sur le toit : redescend quand le calme revient autour du nid.
                    case 2:
                        // Mode 2 is on the roof. Any walker within 90 px of the bird's home resets
                        // the calm timer. After 2.6 s without one, the bird starts down.
                        if (nearHome < 90f)
                        {
                            pigeon.CalmSince = now;
                        }
                        else if (now - pigeon.CalmSince > 2600)
                        {
                            pigeon.Mode = 3;
                            pigeon.ModeAt = now;
                            pigeon.Dir = pigeon.HomeX > pigeon.X ? 1 : -1;
                        }

                        break;

                    // Retour au sol.
                    default:
                    {
                        // Mode 3, and any other value, glides back home from the roof in 1100 ms
                        // with an 18 px arc, then lands in Mode 0.
                        var k = Math.Min(1f, (now - pigeon.ModeAt) / 1100f);

                        pigeon.X = pigeon.RoofX + ((pigeon.HomeX - pigeon.RoofX) * Smooth(k));
                        pigeon.Y = pigeon.RoofY + ((pigeon.HomeY - pigeon.RoofY) * Smooth(k));
                        pigeon.Z = MathF.Sin(MathF.PI * k) * 18f;

                        if (k >= 1f)
                        {
                            pigeon.Mode = 0;
                            pigeon.Z = 0f;
                        }

                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The climb starts from wherever the bird is, so a bird interrupted on its way down rises from
    /// mid-air.
    /// </summary>
    private static void TakeOff(Pigeon pigeon, long now)
    {
        pigeon.Mode = 1;
        pigeon.ModeAt = now;
        pigeon.FromX = pigeon.X;
        pigeon.FromY = pigeon.Y;
        pigeon.Dir = pigeon.RoofX > pigeon.X ? 1 : -1;
    }

    private static void UpdateCars(long now, float dt, FloatRect view, bool allowed)
    {
        // Cars are only spawned while allowed. Existing cars keep driving until they leave the
        // view, even after cars stop being allowed.
        if (allowed && now >= _nextCarAt)
        {
            _nextCarAt = now + Noise.Next(1800, 3800);

            var lanes = new List<float>();

            foreach (var (map, ville) in Visible)
            {
                foreach (var (top, bottom, horizontal) in ville.Routes)
                {
                    // Only horizontal roads whose vertical band overlaps the view give lanes, in
                    // world pixels.
                    if (horizontal && map.Y + bottom >= view.Top && map.Y + top <= view.Bottom)
                    {
                        // Each road adds two lanes, at 30 % and 72 % of its band, in that order.
                        lanes.Add(map.Y + top + ((bottom - top) * 0.3f));
                        lanes.Add(map.Y + top + ((bottom - top) * 0.72f));
                    }
                }
            }

            if (lanes.Count > 0 && Cars.Count < 6)
            {
                var lane = Noise.Next(lanes.Count);
                // Because lanes come in pairs, odd indexes are the 72 % lane, which drives east
                // from 40 px left of the view. Even indexes drive west from the right.
                var eastbound = lane % 2 == 1;

                Cars.Add(new Car
                {
                    X = eastbound ? view.Left - 40f : view.Right + 40f,
                    Y = lanes[lane],
                    Speed = (eastbound ? 1 : -1) * Between(150f, 210f),
                    Length = Between(24f, 30f),
                });
            }
        }

        // The loop walks backwards so RemoveAt does not shift cars that are still to be visited. A
        // car is removed 80 px past either edge, which also drops cars the camera has left behind.
        for (var index = Cars.Count - 1; index >= 0; index--)
        {
            var car = Cars[index];

            car.X += car.Speed * dt;

            if (car.X < view.Left - 80f || car.X > view.Right + 80f)
            {
                Cars.RemoveAt(index);
            }
        }
    }

    private static void UpdateSmoke(long now, FloatRect view, float lamps)
    {
        var hour = Meteo.HeureActuelle;

        // Plus de fumee au lever et au coucher.
        var rush = 1f + (0.8f * (Meteo.Cloche(hour, 6.5f, 2f) + Meteo.Cloche(hour, 19.5f, 2.5f)));
        // Each pipe puffs every 140 ms by day and every 260 ms at night, divided by rush. For
        // example, if the two Cloche values sum to 1, rush is 1.8 and the daytime interval becomes
        // 77 ms.
        var interval = (long)((lamps > 0.5f ? 260 : 140) / rush);

        foreach (var (map, ville) in Visible)
        {
            for (var index = 0; index < ville.Tuyaux.Length; index++)
            {
                var (pipeX, pipeY) = ville.Tuyaux[index];
                float x = map.X + pipeX;
                float y = map.Y + pipeY;

                if (!Inside(x, y, view, 80f))
                {
                    continue;
                }

                var key = (map.Id, index);

                // Each pipe keeps its own timer. A pipe more than 80 px outside the view neither
                // emits nor has its timer touched.
                if (NextPuffAt.TryGetValue(key, out var next) && now < next)
                {
                    continue;
                }

                NextPuffAt[key] = now + interval;

                // The next time is set even when the 160-puff cap blocks this puff.
                if (Puffs.Count < 160)
                {
                    Puffs.Add(new Puff
                    {
                        X = x + Between(-1f, 1f),
                        Y = y,
                        Born = now,
                        LifeMs = Noise.Next(3000, 3800),
                        Phase = Between(0f, 6f),
                    });
                }
            }
        }

        Puffs.RemoveAll(puff => now - puff.Born > puff.LifeMs);
    }

    private static void UpdateHens(long now, float dt, bool allowed)
    {
        if (!allowed)
        {
            Coops.Clear();

            return;
        }

        foreach (var (map, ville) in Visible)
        {
            for (var index = 0; index < ville.Poules.Length; index++)
            {
                var key = (map.Id, index);

                if (Coops.ContainsKey(key))
                {
                    continue;
                }

                var (spotX, spotY) = ville.Poules[index];

                // Each spot gets 3 or 4 hens scattered within ±30 px by ±16 px, with white and red
                // alternating by index.
                Coops[key] = Enumerable.Range(0, 3 + Noise.Next(2)).Select(i =>
                {
                    var x = map.X + spotX + Between(-30f, 30f);
                    var y = map.Y + spotY + Between(-16f, 16f);

                    return new Hen
                    {
                        HomeX = x,
                        HomeY = y,
                        X = x,
                        Y = y,
                        White = i % 2 == 0,
                        Dir = Noise.Next(2) == 0 ? -1 : 1,
                        NextActAt = now + Noise.Next(600, 2000),
                    };
                }).ToArray();
            }
        }

        foreach (var coop in Coops.Values)
        {
            foreach (var hen in coop)
            {
                // Tuples compare their first item first, so Min returns the nearest walker's
                // distance together with that walker's position, which is the point Bolt flees
                // from.
                var (distance, fromX, fromY) = Walkers.Count == 0
                    ? (float.MaxValue, 0f, 0f)
                    : Walkers.Select(w => (Distance(hen.X - w.X, (hen.Y - w.Y) * 1.3f), w.X, w.Y)).Min();

                switch (hen.Mode)
                {
                    // Au calme : picore, gratte ou fait un pas.
                    case 0:
                        // Mode 0 is calm. A walker closer than 50 px (vertical offsets weighted
                        // 1.3) sets off a bolt. Otherwise the hen acts every 0.9 to 2.4 s.
                        if (distance < 50f)
                        {
                            Bolt(hen, fromX, fromY, now);
                        }
                        else if (now >= hen.NextActAt)
                        {
                            hen.NextActAt = now + Noise.Next(900, 2400);

                            // In 45 % of actions the hen scratches for 400 ms and kicks up to four
                            // specks backwards. Otherwise it steps 3 px and turns around 40 % of
                            // the time.
                            if (Noise.NextDouble() < 0.45)
                            {
                                hen.ScratchUntil = now + 400;

                                for (var i = 0; i < 4 && Dusts.Count < 60; i++)
                                {
                                    Dusts.Add(new Dust
                                    {
                                        X = hen.X - (hen.Dir * 3),
                                        Y = hen.Y,
                                        Vx = -hen.Dir * Between(10f, 30f),
                                        Vy = -Between(6f, 20f),
                                        Born = now,
                                    });
                                }
                            }
                            else
                            {
                                hen.X += hen.Dir * 3;

                                if (Noise.NextDouble() < 0.4)
                                {
                                    hen.Dir = -hen.Dir;
                                }
                            }
                        }

                        break;

                    // En fuite, freinee peu a peu.
                    case 1:
                        hen.X += hen.Vx * dt;
                        hen.Y += hen.Vy * dt;
                        // Velocity is multiplied by 1 − 2.2·dt per frame. At dt 0.016 this keeps
                        // about 96.5 % of it each frame.
                        hen.Vx *= 1f - (2.2f * dt);
                        hen.Vy *= 1f - (2.2f * dt);

                        // The flight always lasts 900 ms before the hen settles into Mode 2,
                        // wherever it has ended up.
                        if (now - hen.ModeAt > 900)
                        {
                            hen.Mode = 2;
                            hen.ModeAt = now;
                        }

                        break;

                    // Retour a la maison quand plus personne ne rode autour.
                    default:
                        // Mode 2 waits until no walker is within 80 px of home and at least 1.5 s
                        // have passed since the flight ended. The hen then walks home at 28 px/s.
                        var homeNear = Walkers.Count == 0 ? float.MaxValue : Walkers.Min(w => Distance(hen.HomeX - w.X, (hen.HomeY - w.Y) * 1.3f));

                        if (homeNear > 80f && now - hen.ModeAt > 1500)
                        {
                            var dx = hen.HomeX - hen.X;
                            var dy = hen.HomeY - hen.Y;
                            var length = Distance(dx, dy);

                            // Within 1.5 px of home the hen is considered home and becomes calm,
                            // without snapping to the exact point.
                            if (length < 1.5f)
                            {
                                hen.Mode = 0;
                            }
                            else
                            {
                                hen.X += dx / length * 28f * dt;
                                hen.Y += dy / length * 28f * dt;
                                hen.Dir = dx > 0f ? 1 : -1;
                            }
                        }

                        break;
                }
            }
        }
    }

    private static void Bolt(Hen hen, float fromX, float fromY, long now)
    {
        hen.Mode = 1;
        hen.ModeAt = now;

        // The flight points straight away from the threat, turned by up to ±0.5 rad at random.
        var angle = MathF.Atan2(hen.Y - fromY, hen.X - fromX) + Between(-0.5f, 0.5f);

        // The speed is 95 px/s horizontally but only 60 px/s vertically, so hens scatter mostly
        // sideways.
        hen.Vx = MathF.Cos(angle) * 95f;
        hen.Vy = MathF.Sin(angle) * 60f;
        hen.Dir = hen.Vx > 0f ? 1 : -1;
    }

    private static void DrawCarShadow(Car car)
    {
        var half = car.Length / 2f;

        for (var row = -4; row <= 4; row++)
        {
            // Nine rows cut an ellipse with a vertical half-height of 4.5 rows (4.5² = 20.25). The
            // middle row spans the full car length, and rows ±4 span about 46 % of it. The outer
            // rows are fainter: alpha 20 instead of 51.
            var width = half * MathF.Sqrt(1f - (row * row / 20.25f));

            Dot(car.X - width, car.Y + row, width * 2f, 1f, new Color(Math.Abs(row) >= 4 ? 20 : 51, 30, 40, 60), GameBlendModes.Add);
        }
    }

    /// <summary>
    /// Draws a character-grid sprite one pixel at a time. The bottom row sits on the rounded y, and
    /// the columns are centered on x. A negative dir mirrors the sprite.
    /// </summary>
    private static void DrawSprite(string[] shape, Dictionary<char, Color> colors, float x, float y, int dir)
    {
        var width = shape[0].Length;
        var left = MathF.Round(x);
        var top = MathF.Round(y) - shape.Length + 1f;

        for (var row = 0; row < shape.Length; row++)
        {
            for (var column = 0; column < width; column++)
            {
                var pixel = shape[row][column];

                if (pixel == '.' || !colors.TryGetValue(pixel, out var color))
                {
                    continue;
                }

                // With 9 columns, width >> 1 is 4: facing right, column 0 lands at left − 4;
                // facing left, it lands at left + 4.
                Dot(left + (dir > 0 ? column - (width >> 1) : (width >> 1) - column), top + row, 1f, 1f, color, GameBlendModes.Add);
            }
        }
    }

    /// <summary>
    /// Builds and caches a white disc of the given radius whose rim is thinned by ordered
    /// dithering. It returns null, without caching, when the renderer cannot create pixel textures.
    /// </summary>
    private static IGameTexture? SmokeDisc(int radius)
    {
        if (SmokeDiscs[radius] is { } cached)
        {
            return cached;
        }

        if (Graphics.Renderer is not MonoRenderer renderer)
        {
            return null;
        }

        // The disc is 2r + 1 pixels wide, 4 bytes per pixel, with the center pixel at (r, r).
        var size = (radius * 2) + 1;
        var pixels = new byte[size * size * 4];

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // d is the distance from the center relative to the radius. A pixel survives while
                // its threshold / 16 is at most 1.2 × (1 − d). Every pixel up to d = 0.2 passes,
                // while at d = 0.9 only thresholds 0 and 1 remain: 2 pixels in 16.
                var d = Distance(x - radius, y - radius) / radius;

                // Tramage ordonne : le bord du disque s'effiloche.
                if (d > 1f || Bayer[((y & 3) * 4) + (x & 3)] / 16f > (1f - d) * 1.2f)
                {
                    continue;
                }

                var at = ((y * size) + x) * 4;

                // Kept pixels are opaque white; the puff's tint and alpha are applied when the
                // disc is drawn.
                pixels[at] = pixels[at + 1] = pixels[at + 2] = pixels[at + 3] = 255;
            }
        }

        SmokeDiscs[radius] = renderer.CreerTexturePixels($"ville/fumee/{radius}", size, size, pixels);

        return SmokeDiscs[radius];
    }

    /// <summary>
    /// Inclusive bounds test, with the view grown by margin on all four sides.
    /// </summary>
    private static bool Inside(float x, float y, FloatRect view, float margin) =>
        x >= view.Left - margin && x <= view.Right + margin && y >= view.Top - margin && y <= view.Bottom + margin;

    /// <summary>
    /// Draws a rectangle by stretching the renderer's white pixel, tinted by color. It does nothing
    /// for a fully transparent color or when there is no white pixel.
    /// </summary>
    private static void Dot(float x, float y, float width, float height, Color color, GameBlendModes mode = GameBlendModes.Add)
    {
        if (color.A == 0 || Graphics.Renderer?.WhitePixel is not { } pixel)
        {
            return;
        }

        Graphics.DrawGameTexture(pixel, new FloatRect(0f, 0f, 1f, 1f), new FloatRect(MathF.Round(x), MathF.Round(y), width, height), color, null, mode);
    }

    // --- Etat des habitants ----------------------------------------------

    private sealed class Pigeon
    {
        public float HomeX;
        public float HomeY;
        public float X;
        public float Y;
        /// <summary>
        /// Height above the ground, drawn as an upward offset; it is zero except during Mode 1 and
        /// Mode 3 flights.
        /// </summary>
        public float Z;
        /// <summary>
        /// Fixed roof perch chosen at spawn, the target of every take-off.
        /// </summary>
        public float RoofX;
        public float RoofY;
        /// <summary>
        /// Start point of the current climb, captured by TakeOff.
        /// </summary>
        public float FromX;
        public float FromY;
        /// <summary>
        /// Random offset, in seconds, of the pecking cycle.
        /// </summary>
        public float Phase;
        /// <summary>
        /// 0 on the ground, 1 flying to the roof, 2 on the roof, 3 flying home.
        /// </summary>
        public int Mode;
        /// <summary>
        /// When the current flight started; flight progress is measured from it.
        /// </summary>
        public long ModeAt;
        /// <summary>
        /// Last time a walker was near home while on the roof.
        /// </summary>
        public long CalmSince;
        public long NextStepAt;
        /// <summary>
        /// Facing: 1 right, −1 left; DrawSprite mirrors on −1.
        /// </summary>
        public int Dir = 1;
    }

    private sealed class Car
    {
        public float X;
        public float Y;
        /// <summary>
        /// Signed pixels per second; positive drives east.
        /// </summary>
        public float Speed;
        public float Length;
    }

    private sealed class Puff
    {
        public float X;
        public float Y;
        /// <summary>
        /// Sway offset in radians.
        /// </summary>
        public float Phase;
        public long Born;
        /// <summary>
        /// Lifetime in ms, 3000 to 3799; it scales both growth and fade.
        /// </summary>
        public int LifeMs;
    }

    private sealed class Hen
    {
        public float HomeX;
        public float HomeY;
        public float X;
        public float Y;
        /// <summary>
        /// Flight velocity in px/s, used only in Mode 1.
        /// </summary>
        public float Vx;
        public float Vy;
        /// <summary>
        /// 0 calm, 1 fleeing, any other value returning home (only 2 is set).
        /// </summary>
        public int Mode;
        public long ModeAt;
        /// <summary>
        /// Until this time the pecking frame is forced.
        /// </summary>
        public long ScratchUntil;
        public long NextActAt;
        public bool White;
        public int Dir = 1;
    }

    private sealed class Dust
    {
        public float X;
        public float Y;
        public float Vx;
        public float Vy;
        /// <summary>
        /// Birth time; the speck's position and fade are both computed from age, and it is removed
        /// after 500 ms.
        /// </summary>
        public long Born;
    }
}
