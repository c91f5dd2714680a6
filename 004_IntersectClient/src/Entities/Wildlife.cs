/*
 * Simulates and draws small ambient creatures near the local player: butterflies around flowers,
 * hopping insects kicked up from grass, and flocks of ground birds, all painted as tinted
 * stretches of the renderer's white pixel. DrawGround drives each frame. It computes a clamped
 * time step, then runs Update, which snapshots nearby walkers before advancing hoppers,
 * butterflies and birds, and then draws shadows and grounded shapes. DrawAir only draws, using
 * that same shared static state for butterflies and airborne birds, so positions advance only
 * while DrawGround runs. Scare lets outside code push creatures away from a point. An exception
 * caught in DrawGround sets _broken, and that switches off both updating and drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Core;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Entities;

/// <summary>
/// La petite vie qui vit toute seule, quand il fait beau dehors et qu'on est en plein air : papillons qui papillonnent au-dessus des fleurs, sauterelles dans l'herbe, oiseaux qui picorent le sol et s'envolent devant les gens.
/// </summary>
public static class Wildlife
{
    /// <summary>
    /// Earliest time in ms for the next status log; each log pushes it 20000 ms ahead, so both log
    /// messages share one 20-second throttle.
    /// </summary>
    private static long _reportAt;

    /// <summary>
    /// Time of the previous DrawGround; zero means no frame yet, which DrawGround treats as a 0.016
    /// s step.
    /// </summary>
    private static long _lastUpdate;

    /// <summary>
    /// Time of the last flower rescan; Clear resets it to zero so the next butterfly update rescans
    /// at once.
    /// </summary>
    private static long _flowersAt;

    /// <summary>
    /// Earliest time a new flock may be tried; set 4 to 8 seconds ahead whenever a spawn attempt
    /// starts.
    /// </summary>
    private static long _nextFlockAt;

    /// <summary>
    /// Set when DrawGround catches an exception; DrawGround and DrawAir then return immediately,
    /// and nothing in this class clears it.
    /// </summary>
    private static bool _broken;

    private static readonly List<Butterfly> Butterflies = new();

    private static readonly List<Hopper> Hoppers = new();

    private static readonly List<Flock> Flocks = new();

    /// <summary>
    /// One representative point per 24-pixel grid cell, rebuilt from Raw at most every 2 seconds;
    /// butterflies spawn on these and keep them as home.
    /// </summary>
    private static readonly List<(float X, float Y)> Flowers = new();

    /// <summary>
    /// Scratch buffer that the map and ground flower sources fill before bucketing; reused across
    /// rescans.
    /// </summary>
    private static readonly List<(float X, float Y)> Raw = new();

    /// <summary>
    /// Grid cells already represented in Flowers; when HashSet.Add returns false, later flowers in
    /// the same cell are dropped.
    /// </summary>
    private static readonly HashSet<(int X, int Y)> Cells = new();

    /// <summary>
    /// Per-frame snapshot of nearby grounded players and global entities, with flags for moving and
    /// for charging or transforming; rebuilt before every creature update and read by all three.
    /// </summary>
    private static readonly List<(float X, float Y, bool Moving, bool Charging)> Walkers = new();

    /// <summary>
    /// Last position and accumulated walked distance per entity id, used to spawn hoppers; wiped on
    /// Clear and whenever it exceeds 128 entries.
    /// </summary>
    private static readonly Dictionary<Guid, (float X, float Y, float Travel)> Steps = new();

    private static readonly Random Noise = new();

    private static readonly SuiviGrille Grille = new();

    /// <summary>
    /// Each palette holds the wing colour at index 0 and the accent colour at index 1; a
    /// butterfly's Palette indexes this array.
    /// </summary>
    private static readonly Color[][] Palettes =
    [
        [new Color(255, 244, 244, 232), new Color(255, 60, 60, 70)], // céruléen
        [new Color(255, 250, 214, 70), new Color(255, 120, 80, 20)], // soufre
        [new Color(255, 120, 176, 255), new Color(255, 30, 50, 110)], // morpho
        [new Color(255, 255, 150, 60), new Color(255, 90, 40, 10)], // monarque
    ];

    /// <summary>
    /// Colour for each bird sprite character; DrawBird skips any character missing from this map,
    /// as well as '.'.
    /// </summary>
    private static readonly Dictionary<char, Color> BirdColors = new()
    {
        ['H'] = new Color(255, 110, 74, 44),
        ['E'] = new Color(255, 20, 16, 14),
        ['>'] = new Color(255, 244, 196, 60),
        ['B'] = new Color(255, 132, 92, 56),
        ['T'] = new Color(255, 70, 48, 30),
        ['W'] = new Color(255, 226, 206, 168),
        ['A'] = new Color(255, 92, 62, 38),
        ['l'] = new Color(255, 60, 40, 26),
    };

    /// <summary>
    /// Bird frames are eight columns wide and face right; BirdStand and BirdPeck alternate on the
    /// ground, BirdWingsUp and BirdWingsDown in flight.
    /// </summary>
    private static readonly string[] BirdStand =
    {
        "....HH..",
        "...HHHE>",
        "TBBBBBB.",
        ".TBWWWB.",
        "...WWW..",
        "...l.l..",
    };

    private static readonly string[] BirdPeck =
    {
        "........",
        "........",
        "TBBBBHH.",
        ".TBWWHHE",
        "...WWW.>",
        "...l.l..",
    };

    private static readonly string[] BirdWingsUp =
    {
        "..AA....",
        "..AAA...",
        "TBBBBHE>",
        "..BWWB..",
        "........",
        "........",
    };

    private static readonly string[] BirdWingsDown =
    {
        "........",
        "........",
        "TBBBBHE>",
        "..BWWB..",
        "..AAA...",
        "...AA...",
    };

    /// <summary>
    /// Five-by-five butterfly frames: 'U' takes the wing colour, 'b' the accent colour, 'L' the
    /// wing colour at 80 percent brightness, '.' is left empty.
    /// </summary>
    private static readonly string[] WingsOpen =
    {
        "UU.UU",
        "UUbUU",
        "UUbUU",
        ".LbL.",
        ".L.L.",
    };

    private static readonly string[] WingsClosed =
    {
        "..U..",
        ".UbU.",
        ".UbU.",
        "..b..",
        ".....",
    };

    /// <summary>
    /// Les papillons et les oiseaux en vol flottent au-dessus de tout : on les dessine après le haut du monde, dans le ciel.
    /// </summary>
    public static void DrawAir()
    {
        // Nothing advances here, so skipping on a missing white pixel only hides the creatures.
        if (_broken || Graphics.Renderer?.WhitePixel == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        foreach (var butterfly in Butterflies)
        {
            DrawButterfly(butterfly, now);
        }

        foreach (var flock in Flocks)
        {
            foreach (var bird in flock.Birds)
            {
                if (bird.Mode is 1 or 3)
                {
                    // Only mode 1 (taking off) and mode 3 (landing) are airborne; Z is subtracted
                    // from Y to raise the sprite. The wing frame flips every 70 ms of the bird's
                    // clock: at Time 0.15 s, 150/70 truncates to 2, which is even, so wings are
                    // up.
                    DrawBird(bird.X, bird.Y - bird.Z, bird.Dir, (int)(bird.Time * 1000f / 70f) % 2 == 0 ? BirdWingsUp : BirdWingsDown);
                }
            }
        }
    }

    /// <summary>
    /// Uniform float in [min, max) from the shared Noise.
    /// </summary>
    private static float Between(float min, float max) => min + (float)Noise.NextDouble() * (max - min);

    /// <summary>
    /// Effraie ce qui traîne dans le coin : papillons et oiseaux au sol.
    /// </summary>
    public static void Scare(float x, float y, float radius)
    {
        foreach (var flock in Flocks)
        {
            foreach (var bird in flock.Birds)
            {
                // Only grounded birds react, measured from their resting point X0/Y0; TakeOff then
                // sends them away from x.
                if (bird.Mode == 0 && (Distance(bird.X0 - x, bird.Y0 - y) < radius))
                {
                    TakeOff(bird, x);
                }
            }
        }

        foreach (var butterfly in Butterflies)
        {
            // Butterflies in any mode flee, so one already fleeing restarts its escape away from
            // this point.
            if (Distance(butterfly.X - x, butterfly.Y - y) < radius)
            {
                Flee(butterfly, x, y);
            }
        }
    }

    /// <summary>
    /// Ce qui vit au ras du sol : dessiné avant les gens, comme l'herbe.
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
            // Step in seconds, clamped to 0..0.05, so a 200 ms stall still advances the simulation
            // by only 0.05 s.
            var delta = _lastUpdate == 0 ? 0.016f : Math.Clamp((now - _lastUpdate) / 1000f, 0f, 0.05f);
            _lastUpdate = now;

            // Update runs before the renderer check, so creatures keep moving even on frames that
            // draw nothing.
            Update(now, delta);

            if (Graphics.Renderer?.WhitePixel == null)
            {
                return;
            }

            foreach (var hopper in Hoppers)
            {
                DrawHopper(hopper);
            }

            foreach (var butterfly in Butterflies)
            {
                // Butterfly shadow: a 2x1 dark dot at ground level whose alpha scales with Fade,
                // up to 56.
                Dot(butterfly.X - 1, butterfly.Y, 2, 1, new Color((int)(56 * butterfly.Fade), 20, 30, 10));
            }

            foreach (var flock in Flocks)
            {
                foreach (var bird in flock.Birds)
                {
                    if (bird.Mode == 2)
                    {
                        continue;
                    }

                    // The shadow shrinks and fades with altitude, with a floor of 0.3. At Z 16,
                    // lift is 0.8, giving a 4-pixel-wide shadow at alpha 57. Birds away in mode 2
                    // are skipped entirely.
                    var lift = MathF.Max(0.3f, 1f - bird.Z / 80f);
                    Dot(bird.X - 2 * lift, bird.Y, MathF.Max(1, MathF.Round(5 * lift)), 1, new Color((int)(72 * lift), 20, 30, 10));
                    if (bird.Mode == 0)
                    {
                        // The grounded animation steps every 260 ms over a 5-step cycle; steps 0
                        // and 1 show BirdPeck, steps 2 to 4 BirdStand.
                        DrawBird(bird.X, bird.Y, bird.Dir, (int)(bird.Time * 1000f / 260f) % 5 < 2 ? BirdPeck : BirdStand);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Any failure empties all creature lists and logs once; from the next call both draw
            // methods return immediately.
            _broken = true;
            Clear();
            ApplicationContext.Context.Value?.Logger.LogError(exception, "Petite faune coupee apres un incident");
        }
    }

    private static void Update(long now, float dt)
    {
        var me = Globals.Me;
        // With no local player, or when Meteo.Dehors is false, every creature is removed. The
        // indoor message is logged only when a player exists.
        if (me == null || !Meteo.Dehors)
        {
            Clear();
            if (me != null && now >= _reportAt)
            {
                _reportAt = now + 20000;
                ApplicationContext.Context.Value?.Logger.LogInformation("Faune : pas dehors pour la meteo (interieur ou meteo coupee), aucune bete");
            }

            return;
        }

        // When Grille.Continu returns false, existing creatures are discarded before this frame
        // rebuilds them.
        if (!Grille.Continu())
        {
            Clear();
        }

        // Walkers must be filled before the three updates, since each reads it for scaring and
        // spawning.
        CollectWalkers(dt);

        var view = Graphics.WorldViewport;
        var part = Meteo.PartDuJour;
        var clair = !Meteo.MauvaisTemps;

        UpdateHoppers(dt);
        // Butterflies need clear weather and PartDuJour above 0.3, birds above 0.2; when
        // disallowed, existing ones fade or fly off rather than vanish. Hoppers have no such gate.
        UpdateButterflies(now, dt, view, allowed: clair && part > 0.3f);
        UpdateBirds(now, dt, view, allowed: clair && part > 0.2f);

        if (now >= _reportAt)
        {
            _reportAt = now + 20000;
            ApplicationContext.Context.Value?.Logger.LogInformation(
                "Faune : jour {Jour:0.00}, beau temps {Beau}, fleurs {Fleurs}, papillons {Papillons}, groupes d'oiseaux {Groupes}, sauterelles {Sauterelles}, herbe sous les pieds {Herbe}",
                part,
                clair,
                Flowers.Count,
                Butterflies.Count,
                Flocks.Count,
                Hoppers.Count,
                Meteo.EstHerbe(me.Origin.X, me.Origin.Y - 1)
            );
        }
    }

    /// <summary>
    /// Flowers and Walkers are kept; zeroing _flowersAt makes the next butterfly update rescan
    /// flowers because now minus zero exceeds 2000.
    /// </summary>
    private static void Clear()
    {
        Butterflies.Clear();
        Hoppers.Clear();
        Flocks.Clear();
        Steps.Clear();
        _flowersAt = 0;
    }

    private static void CollectWalkers(float dt)
    {
        Walkers.Clear();
        if (Globals.Entities == null)
        {
            return;
        }

        var view = Graphics.WorldViewport;
        foreach (var entity in Globals.Entities.Values)
        {
            // Skips hidden entities, types other than player and global entity, Critter instances,
            // and anything Flight reports as airborne.
            if (entity == null || entity.IsHidden || entity.Type is not (EntityType.Player or EntityType.GlobalEntity) || entity is Critter || Flight.IsAirborne(entity))
            {
                continue;
            }

            var origin = entity.Origin;
            // A 64-pixel margin beyond the viewport lets creatures just off screen still react to
            // approaching entities.
            if (origin.X < view.Left - 64 || origin.X > view.Right + 64 || origin.Y < view.Top - 64 || origin.Y > view.Bottom + 64)
            {
                continue;
            }

            Walkers.Add((origin.X, origin.Y, entity.IsMoving, entity.IsCharging || entity.IsTransforming));

            // A move of at most 48 pixels (Manhattan distance) since the last frame adds to the
            // entity's travel; a larger jump falls to the else branch and restarts travel at zero.
            // For example, travel 16 plus a 6-pixel step gives 22, which reaches 20, resets to 0
            // and rolls for a hopper.
            if (Steps.TryGetValue(entity.Id, out var previous) && (MathF.Abs(origin.X - previous.X) + MathF.Abs(origin.Y - previous.Y)) <= 48)
            {
                var travel = previous.Travel + MathF.Abs(origin.X - previous.X) + MathF.Abs(origin.Y - previous.Y);
                if (travel >= 20)
                {
                    travel = 0;
                    // A hopper appears with 22 percent chance, only below 24 hoppers and with
                    // grass under the walker. Its starting point is a random spot 5 to 11 px away
                    // horizontally and 3 to 7 px vertically, which must also be grass.
                    if (Noise.NextDouble() < 0.22 && Hoppers.Count < 24 && Meteo.EstHerbe(origin.X, origin.Y))
                    {
                        var angle = Between(0f, MathF.PI * 2);
                        var landingX = origin.X + MathF.Cos(angle) * Between(5, 11);
                        var landingY = origin.Y + MathF.Sin(angle) * Between(3, 7);
                        if (Meteo.EstHerbe(landingX, landingY))
                        {
                            Jump(new Hopper { X1 = landingX, Y1 = landingY }, origin.X, origin.Y);
                        }
                    }
                }

                Steps[entity.Id] = (origin.X, origin.Y, travel);
            }
            else
            {
                Steps[entity.Id] = (origin.X, origin.Y, 0);
            }
        }

        if (Steps.Count > 128)
        {
            Steps.Clear();
        }
    }

    private static void Jump(Hopper hopper, float fromX, float fromY)
    {
        // The jump heads away from (fromX, fromY) through the current landing point, with up to
        // 0.6 rad of jitter. The old landing point becomes the new start. Vertical travel is
        // scaled by 0.6, so a 20-pixel jump straight down covers 12 pixels.
        var angle = MathF.Atan2(hopper.Y1 - fromY, hopper.X1 - fromX) + Between(-0.6f, 0.6f);
        var reach = Between(14, 24);
        hopper.X0 = hopper.X1;
        hopper.Y0 = hopper.Y1;
        hopper.X1 = hopper.X0 + MathF.Cos(angle) * reach;
        hopper.Y1 = hopper.Y0 + MathF.Sin(angle) * reach * 0.6f;
        hopper.Height = Between(9, 15);
        hopper.Duration = Between(0.34f, 0.44f);
        hopper.Time = 0;
        hopper.Jumping = true;
        // The Contains check lets Jump relaunch a hopper already in the list without adding it
        // twice.
        if (!Hoppers.Contains(hopper))
        {
            Hoppers.Add(hopper);
        }
    }

    private static void UpdateHoppers(float dt)
    {
        // Iterating backwards keeps RemoveAt from skipping the element that slides into the freed
        // index.
        for (var index = Hoppers.Count - 1; index >= 0; index--)
        {
            var hopper = Hoppers[index];
            if (hopper.Jumping)
            {
                hopper.Time += dt;
                // On landing the hopper stays for 1.6 s. Each moving walker within 18 (vertical
                // offset weighted 1.4) gets a 50 percent roll, and the first success relaunches
                // the hopper away from that walker.
                if (hopper.Time >= hopper.Duration)
                {
                    hopper.Jumping = false;
                    hopper.Visible = 1.6f;
                    foreach (var walker in Walkers)
                    {
                        if (walker.Moving && (Distance(walker.X - hopper.X1, (walker.Y - hopper.Y1) * 1.4f) < 18) && Noise.NextDouble() < 0.5)
                        {
                            Jump(hopper, walker.X, walker.Y);
                            break;
                        }
                    }
                }

                // Visible counts down only after landing, so a hopper is never removed mid-jump.
                continue;
            }

            hopper.Visible -= dt;
            if (hopper.Visible <= 0)
            {
                Hoppers.RemoveAt(index);
            }
        }
    }

    private static void DrawHopper(Hopper hopper)
    {
        float x;
        float y;
        float lift;
        float alpha;
        if (hopper.Jumping)
        {
            // Ground position interpolates linearly from start to landing, while the lift follows
            // a sine arc that peaks at t 0.5. For example, with Height 12 and t 0.25, lift is
            // sin(π/4)·12, about 8.5 px.
            var t = Math.Clamp(hopper.Time / hopper.Duration, 0f, 1f);
            x = hopper.X0 + (hopper.X1 - hopper.X0) * t;
            y = hopper.Y0 + (hopper.Y1 - hopper.Y0) * t;
            lift = MathF.Sin(MathF.PI * t) * hopper.Height;
            alpha = 1f;
        }
        else
        {
            x = hopper.X1;
            y = hopper.Y1;
            lift = 0;
            // A landed hopper fades over its last 0.5 s: Visible 0.25 gives alpha 0.5.
            alpha = Math.Min(1f, hopper.Visible / 0.5f);
        }

        x = MathF.Round(x);
        y = MathF.Round(y);
        // The shadow stays at ground y while the body pixels are drawn lift pixels higher.
        Dot(x - 1, y, 3, 1, new Color((int)(76 * alpha), 30, 40, 10));
        var height = MathF.Round(y - lift);
        Dot(x - 1, height - 1, 3, 1, new Color((int)(255 * alpha), 118, 162, 40));
        Dot(x + 1, height - 2, 1, 1, new Color((int)(255 * alpha), 80, 110, 24));
        // This leg pixel drops to the body line once the hopper is more than 2 px up.
        Dot(x - 2, lift > 2 ? height : height - 1, 1, 1, new Color((int)(255 * alpha), 60, 80, 20));
    }

    private static void UpdateButterflies(long now, float dt, FloatRect view, bool allowed)
    {
        // Flowers are rescanned at most every 2 seconds, from the visible maps and then from
        // ground flowers.
        if (now - _flowersAt > 2000)
        {
            _flowersAt = now;
            Raw.Clear();
            foreach (var map in Meteo.CartesVisibles())
            {
                map.AjouterFleurs(Raw);
            }

            Meteo.AjouterFleursDuSol(Raw);

            // On regroupe les fleurs proches : c'est l'endroit qu'on cherche, pas un pot par pot.
            Flowers.Clear();
            Cells.Clear();
            foreach (var raw in Raw)
            {
                var (fx, fy) = raw;
                // Flowers more than 32 px outside the view are ignored. The rest bucket into
                // 24-pixel cells, and the first flower in each cell wins: (10,5) and (20,20) both
                // fall in cell (0,0), so only the first is kept.
                if (fx < view.Left - 32 || fx > view.Right + 32 || fy < view.Top - 32 || fy > view.Bottom + 32)
                {
                    continue;
                }

                var cell = ((int)MathF.Floor(fx / 24), (int)MathF.Floor(fy / 24));
                if (Cells.Add(cell))
                {
                    Flowers.Add((fx, fy));
                }
            }
        }

        // Target count is zero when disallowed or flowerless, otherwise 2 plus one per 6 flowers,
        // capped at 8. For example, 15 flowers give 4, and 36 or more give 8.
        var desired = allowed && Flowers.Count > 0 ? Math.Min(8, 2 + Flowers.Count / 6) : 0;

        // At most one spawn per frame, with probability dt·1.5, about 2.4 percent at 0.016 s.
        // Flowers cannot be empty here, because a desired count above zero requires flowers.
        if (Butterflies.Count < desired && Noise.NextDouble() < dt * 1.5)
        {
            var flower = Flowers[Noise.Next(Flowers.Count)];
            Butterflies.Add(new Butterfly
            {
                X = flower.X + Between(-10, 10),
                Y = flower.Y + Between(-6, 6),
                HomeX = flower.X,
                HomeY = flower.Y,
                Phase = Between(0, 6),
                Palette = Noise.Next(Palettes.Length),
                Timer = Between(0.5f, 2),
            });
        }

        for (var index = Butterflies.Count - 1; index >= 0; index--)
        {
            var butterfly = Butterflies[index];
            // A butterfly fades out when disallowed, when the count is more than one above the
            // target, or when it is 160 px beyond the view. Otherwise it fades in. A full fade-out
            // takes about 0.67 s and a fade-in 0.4 s, and removal happens only at zero.
            var outsideView = !allowed
                              || Butterflies.Count > desired + 1
                              || butterfly.X < view.Left - 160
                              || butterfly.X > view.Right + 160
                              || butterfly.Y < view.Top - 160
                              || butterfly.Y > view.Bottom + 160;
            butterfly.Fade = Math.Clamp(butterfly.Fade + (outsideView ? -dt * 1.5f : dt * 2.5f), 0f, 1f);
            if (outsideView && butterfly.Fade <= 0)
            {
                Butterflies.RemoveAt(index);
                continue;
            }

            // A walker within 26 (vertical offset weighted 1.4) sends any butterfly not already
            // fleeing into Flee, including resting ones.
            foreach (var walker in Walkers)
            {
                if (butterfly.Mode != 2 && Distance(walker.X - butterfly.X, (walker.Y - butterfly.Y) * 1.4f) < 26)
                {
                    Flee(butterfly, walker.X, walker.Y);
                }
            }

            butterfly.Timer -= dt;
            // While resting, the butterfly sinks toward Z 0 and stays put until its timer ends. It
            // then flies again without a target, so the next frame picks one.
            if (butterfly.Mode == 1)
            {
                butterfly.Z += (0 - butterfly.Z) * MathF.Min(1, dt * 8);
                if (butterfly.Timer <= 0)
                {
                    butterfly.Mode = 0;
                    butterfly.Timer = Between(1.5f, 3);
                    butterfly.HasTarget = false;
                }

                continue;
            }

            // A new target is chosen when there is none or the butterfly is within 3 px of it. A
            // flying butterfly that reaches its target has a 35 percent chance to land beside its
            // home flower, snapping its position there.
            if (!butterfly.HasTarget || Distance(butterfly.TargetX - butterfly.X, butterfly.TargetY - butterfly.Y) < 3)
            {
                if (butterfly.Mode == 0 && butterfly.HasTarget && Noise.NextDouble() < 0.35)
                {
                    butterfly.Mode = 1;
                    butterfly.Timer = Between(1.2f, 2.6f);
                    butterfly.X = butterfly.HomeX + Between(-5, 5);
                    butterfly.Y = butterfly.HomeY + Between(-3, 3);
                    continue;
                }

                // Le papillon s'éloigne un peu de sa fleur, mais reste autour.
                butterfly.TargetX = butterfly.HomeX + Between(-22, 22);
                butterfly.TargetY = butterfly.HomeY + Between(-14, 14);
                butterfly.HasTarget = true;
            }

            // Fleeing ends when its 2.2 s timer runs out; clearing the target makes the next frame
            // pick a wander target around home.
            if (butterfly.Mode == 2 && butterfly.Timer <= 0)
            {
                butterfly.Mode = 0;
                butterfly.HasTarget = false;
            }

            var speed = butterfly.Mode == 2 ? 70f : 24f;
            // Heading wobbles up to 0.9 rad either side of the straight line, on a sine with a
            // period of about 1.07 s; fleeing speed is 70 px/s against 24 px/s.
            var angle = MathF.Atan2(butterfly.TargetY - butterfly.Y, butterfly.TargetX - butterfly.X) + MathF.Sin(now / 170f + butterfly.Phase) * 0.9f;
            butterfly.X += MathF.Cos(angle) * speed * dt;
            butterfly.Y += MathF.Sin(angle) * speed * dt;
            // Altitude eases toward 22 while fleeing, otherwise toward 9 with a 3-pixel bob.
            var height = butterfly.Mode == 2 ? 22f : 9 + MathF.Sin(now / 260f + butterfly.Phase) * 3;
            butterfly.Z += (height - butterfly.Z) * MathF.Min(1, dt * 3);
        }
    }

    private static void Flee(Butterfly butterfly, float fromX, float fromY)
    {
        // Aims 60 px horizontally and 40 px vertically along the line away from the threat, and
        // holds mode 2 for 2.2 s.
        butterfly.Mode = 2;
        butterfly.Timer = 2.2f;
        var away = MathF.Atan2(butterfly.Y - fromY, butterfly.X - fromX);
        butterfly.TargetX = butterfly.X + MathF.Cos(away) * 60;
        butterfly.TargetY = butterfly.Y + MathF.Sin(away) * 40;
        butterfly.HasTarget = true;
    }

    private static void DrawButterfly(Butterfly butterfly, long now)
    {
        var x = MathF.Round(butterfly.X);
        var height = MathF.Round(butterfly.Y - butterfly.Z);
        // A resting butterfly opens its wings only while the slow sine is above 0.6, giving brief
        // flaps. In flight, wings flap on a cycle of about 283 ms, open half the time.
        var open = butterfly.Mode == 1 ? MathF.Sin(now / 600f + butterfly.Phase) > 0.6f : MathF.Sin(now / 45f + butterfly.Phase) > 0;
        var rows = open ? WingsOpen : WingsClosed;
        var cell = Palettes[butterfly.Palette];
        var alpha = (int)(255 * butterfly.Fade);
        for (var row = 0; row < 5; row++)
        {
            for (var col = 0; col < 5; col++)
            {
                var pixel = rows[row][col];
                if (pixel == '.')
                {
                    continue;
                }

                var color = pixel == 'b' ? cell[1] : pixel == 'L' ? new Color(255, (int)(cell[0].R * 0.8f), (int)(cell[0].G * 0.8f), (int)(cell[0].B * 0.8f)) : cell[0];
                // The 5x5 sprite is centred on x, and its bottom row sits one pixel above the
                // lifted height; Fade scales alpha for every pixel.
                Dot(x - 2 + col, height - 5 + row, 1, 1, new Color(alpha, color.R, color.G, color.B));
            }
        }

        if (open)
        {
            // Les antennes, pour reconnaître un papillon et pas une feuille.
            Dot(x - 2, height - 5, 1, 1, new Color(alpha, cell[1].R, cell[1].G, cell[1].B));
            Dot(x + 2, height - 5, 1, 1, new Color(alpha, cell[1].R, cell[1].G, cell[1].B));
        }
    }

    private static void UpdateBirds(long now, float dt, FloatRect view, bool allowed)
    {
        // At most two flocks exist. One spawn attempt of up to 12 random spots runs every 4 to 8
        // seconds, only while birds are allowed.
        if (allowed && Flocks.Count < 2 && now >= _nextFlockAt)
        {
            _nextFlockAt = now + (long)Between(4000, 8000);
            for (var attempt = 0; attempt < 12; attempt++)
            {
                var cx = Between(view.Left + 40, view.Right - 40);
                var cy = Between(view.Top + 40, view.Bottom - 30);
                // A spot is rejected if it is not grass, has a walker within 110 px, or lies
                // within 80 px of another flock.
                if (!Meteo.EstHerbe(cx, cy) || Walkers.Any(w => Distance(w.X - cx, w.Y - cy) < 110) || Flocks.Any(f => Distance(f.CenterX - cx, f.CenterY - cy) < 80))
                {
                    continue;
                }

                var flock = new Flock { CenterX = cx, CenterY = cy };
                // Two to four candidate birds, and only those on grass are kept; the break ends
                // the attempt even if none survived.
                var count = Noise.Next(2, 5);
                for (var bird = 0; bird < count; bird++)
                {
                    var x = cx + Between(-16, 16);
                    var y = cy + Between(-10, 10);
                    if (Meteo.EstHerbe(x, y))
                    {
                        flock.Birds.Add(new Bird { X0 = x, Y0 = y, X = x, Y = y, Time = Between(0, 1), Dir = Noise.Next(2) == 0 ? -1 : 1 });
                    }
                }

                if (flock.Birds.Count > 0)
                {
                    Flocks.Add(flock);
                }

                break;
            }
        }

        for (var flockIndex = Flocks.Count - 1; flockIndex >= 0; flockIndex--)
        {
            var flock = Flocks[flockIndex];
            // Stays true only if every bird of the flock is in mode 2, away.
            var allIdle = true;
            foreach (var bird in flock.Birds)
            {
                bird.Time += dt;
                switch (bird.Mode)
                {
                    case 0:
                        // Quelqu'un qui bouge, quelqu'un tout près, ou une charge même de plus loin les fait s'envoler.
                        foreach (var walker in Walkers)
                        {
                            var distance = Distance(walker.X - bird.X0, (walker.Y - bird.Y0) * 1.4f);
                            if ((walker.Moving && distance < 50) || (distance < 26) || (walker.Charging && distance < 90))
                            {
                                TakeOff(bird, walker.X);
                                break;
                            }
                        }

                        break;
                    case 1:
                    {
                        // Take-off lasts 1.4 s. X accelerates quadratically up to 110 px in Dir, Y
                        // rises 30 px, and Z gets a 6-pixel hop in the first 0.15 s plus up to 70.
                        // At Time 0.7, t is 0.5, so the bird is 27.5 px out, 15 px up and at Z
                        // 23.5.
                        var t = MathF.Min(1, bird.Time / 1.4f);
                        bird.X = bird.X0 + bird.Dir * 110 * t * t;
                        bird.Y = bird.Y0 - 30 * t;
                        bird.Z = MathF.Min(1, bird.Time / 0.15f) * 6 + t * t * 70;
                        if (t >= 1)
                        {
                            bird.Mode = 2;
                            bird.Time = 0;
                        }

                        break;
                    }
                    case 2:
                        // Birds return only after 1.8 s away, while allowed, and with every walker
                        // more than 110 from their resting point.
                        if (bird.Time > 1.8f && allowed && Walkers.All(w => Distance(w.X - bird.X0, (w.Y - bird.Y0) * 1.4f) > 110))
                        {
                            bird.Mode = 3;
                            bird.Time = 0;
                        }

                        break;
                    case 3:
                    {
                        // Landing mirrors take-off with u = 1 - t over 1.5 s, starting 110 px out
                        // at Z 76. The 6-pixel hop fades out in the last 0.15 s, and at t 1 the
                        // bird snaps exactly to rest.
                        var t = MathF.Min(1, bird.Time / 1.5f);
                        var u = 1 - t;
                        bird.X = bird.X0 + bird.Dir * 110 * u * u;
                        bird.Y = bird.Y0 - 30 * u;
                        bird.Z = MathF.Min(1, (1.5f - bird.Time) / 0.15f) * 6 + u * u * 70;
                        if (t >= 1)
                        {
                            bird.Mode = 0;
                            bird.X = bird.X0;
                            bird.Y = bird.Y0;
                            bird.Z = 0;
                            bird.Time = 0;
                        }

                        break;
                    }
                }

                allIdle &= bird.Mode == 2;
            }

            // Away accumulates only while every bird is gone, and resets to zero otherwise.
            flock.Away = allIdle ? flock.Away + dt : 0;
            var farFromView = flock.CenterX < view.Left - 150
                              || flock.CenterX > view.Right + 150
                              || flock.CenterY < view.Top - 150
                              || flock.CenterY > view.Bottom + 150;
            // When birds are disallowed, a flock whose birds are all away is removed at once,
            // without waiting the 20 s.
            var spent = flock.Away > 20;
            // Un groupe parti depuis 20 s est oublié ; loin de la vue, seulement quand aucun oiseau n'est en vol.
            if (spent || (farFromView && flock.Birds.All(b => b.Mode is 0 or 2)) || (!allowed && allIdle))
            {
                Flocks.RemoveAt(flockIndex);
            }
        }
    }

    private static void TakeOff(Bird bird, float fromX)
    {
        bird.Mode = 1;
        bird.Time = 0;
        // The bird flies away from the threat: a threat at or left of its resting point sends it
        // right (Dir 1).
        bird.Dir = bird.X0 >= fromX ? 1 : -1;
    }

    private static void DrawBird(float x, float y, int dir, string[] rows)
    {
        x = MathF.Round(x);
        y = MathF.Round(y);
        // Rows map to y-5 through y, so the last sprite row sits on y. Facing right, columns span
        // x-4 to x+3; facing left, column 0 lands on x+3.
        for (var row = 0; row < rows.Length; row++)
        {
            for (var column = 0; column < 8; column++)
            {
                var pixel = rows[row][column];
                if (pixel == '.' || !BirdColors.TryGetValue(pixel, out var color))
                {
                    continue;
                }

                // Les oiseaux sont peints face à droite : en allant vers la gauche on les retourne.
                Dot(x + (dir > 0 ? column - 4 : 3 - column), y - 5 + row, 1, 1, color);
            }
        }
    }

    /// <summary>
    /// Euclidean length; callers often multiply dy by 1.4, so a radius of 26 reaches only about
    /// 18.6 px vertically.
    /// </summary>
    private static float Distance(float dx, float dy) => MathF.Sqrt(dx * dx + dy * dy);

    private static void Dot(float x, float y, float width, float height, Color color)
    {
        // Each dot stretches the 1x1 white pixel over the given rectangle with the colour as tint;
        // fully transparent colours are skipped.
        if (color.A <= 0 || Graphics.Renderer?.WhitePixel is not { } white)
        {
            return;
        }

        Graphics.DrawGameTexture(white, new FloatRect(0, 0, 1, 1), new FloatRect(x, y, width, height), color);
    }

    /// <summary>
    /// Home is the flower point it spawned beside, Target is the current wander or flee point, and
    /// Phase offsets its wobble and flapping. Timer's meaning depends on Mode. Fade starts at 0 so
    /// new butterflies fade in.
    /// </summary>
    private sealed class Butterfly
    {
        public float X;

        public float Y;

        public float HomeX;

        public float HomeY;

        public float TargetX;

        public float TargetY;

        public float Phase;

        public bool HasTarget;

        // 0 vole, 1 posé sur une fleur, 2 s'échappe.
        public int Mode;

        public float Timer;

        public int Palette;

        public float Fade;

        public float Z = 9;
    }

    /// <summary>
    /// Each jump runs from X0/Y0 to X1/Y1 over Duration seconds, arcing up to Height. Visible
    /// counts the seconds left after landing. Jumping starts true, so a new hopper is mid-jump.
    /// </summary>
    private sealed class Hopper
    {
        public float X0;

        public float Y0;

        public float X1;

        public float Y1;

        public float Height;

        public float Duration;

        public float Time;

        public float Visible;

        public bool Jumping = true;
    }

    /// <summary>
    /// X0/Y0 is the resting spot that every flight starts from and returns to; Time is reset on
    /// each mode change, and Dir is 1 for right and -1 for left.
    /// </summary>
    private sealed class Bird
    {
        public float X0;

        public float Y0;

        public float X;

        public float Y;

        public float Z;

        public float Time;

        // 0 au sol, 1 s'envole, 2 parti au loin, 3 revient se poser.
        public int Mode;

        public int Dir = 1;
    }

    /// <summary>
    /// The centre is used for spacing new flocks and for the off-view removal check; Away holds
    /// seconds with every bird in mode 2.
    /// </summary>
    private sealed class Flock
    {
        public float CenterX;

        public float CenterY;

        public float Away;

        public readonly List<Bird> Birds = new();
    }
}
