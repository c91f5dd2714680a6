using System;
using System.Collections.Generic;

using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// The blood system. Nothing here is a sprite, a particle or a texture - every droplet is drawn
/// with <see cref="Graphics.DrawGameTexture"/> on the stock white pixel, at the exact size and
/// in exact colours this code says.
/// </summary>
public static class Blood
{
    private const float Gravity = 555; // px/s*s

    private const long BurstFrameMs = 60;
    private const long StainMs = 4000;
    private const long StainHoldMs = 600;

    public const float HeavyHealthRatio = 0.15f;

    // Below this share of their health an entity starts to drip.
    private const float TrailHealthRatio = 0.4f;
    private const long SplashMs = 60;
    private const long DropLifeMs = 1500;

    // Stains left by dripping stay longer than spray stains and dry towards a darker colour.
    private const long TrailStainMs = 12000;
    private const long TrailStainHoldMs = 7200;
    private const long TrailDryMs = 5500;

    /// <summary>
    /// Defaults to on when there is no database yet.
    /// </summary>
    public static bool Enabled => Globals.Database?.ShowBlood ?? true;

    /// <summary>
    /// &amp;&amp; binds tighter than ||: players always bleed, monsters only when flagged and not
    /// critters.
    /// </summary>
    public static bool Bleeds(Entity entity) => entity.Type == EntityType.Player || entity.Type == EntityType.Monster && entity.Bleeds && entity is not Critter;

    /// <summary>
    /// Called when an entity has taken a hit the server has actually recorded.
    /// </summary>
    public static void OnHit(Entity target, bool heavy)
    {
        if (!Bleeds(target))
        {
            return;
        }

        Gicler(target, heavy);
    }

    public static void Gicler(Entity target, bool heavy)
    {
        if (!Enabled)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        var body = target.BodyWorldPos;
        var floor = target.WorldPos.Y + target.WorldPos.Height;

        var dir = target.HitRecoilX;
        var dirY = target.HitRecoilY;

        if (dir == 0 && dirY == 0)
        {
            // No fresh recoil to read the direction from, so fall back to where the body is
            // looking, then to a coin flip, because something still has to move.
            dir = target.DirectionFacing switch
            {
                Direction.Right => 1f,
                Direction.RightDown => 1f,
                Direction.Down => 1f,

                Direction.Left => -1f,
                Direction.LeftDown => -1f,
                Direction.LeftUp => -1f,

                _ => Noise.Next(2) == 0 ? -1f : 1f,
            };
        }

        var x = MathF.Floor(body.X + body.Width / 2f + dir * 2f);
        var y = MathF.Floor(body.Y + body.Height * 0.55f);

        Bursts.Add(new(x, y, dir, dirY, heavy, now));

        // Caps keep the oldest entries going first; list order is creation order.
        if (Bursts.Count > 32)
        {
            Bursts.RemoveAt(0);
        }

        // the spray points along the recoil
        var away = MathF.Atan2(dirY, dir);

        // Heavy hits throw 14 to 17 drops, ordinary ones 4 to 6.
        var dropCount = heavy ? 14 + Noise.Next(4) : 4 + Noise.Next(3);

        for (var i = 0; i < dropCount; ++i)
        {
            // a blob, a smaller drop or a fleck, because real blood is never all one size;
            // a heavy hit always throws a few big ones
            var size = heavy && i < 3 ? 3 : Noise.NextDouble() < (heavy ? 0.45 : 0.5) ? 2 : 1;
            // Bigger drops fly slower: a size-3 drop keeps 60 % of the rolled speed.
            var weight = size == 3 ? 0.6f : size == 2 ? 0.85f : 1f;

            var spread = heavy ? 1.1f : 0.8f;
            // Spread is a half-angle in radians, so heavy drops scatter within about ±63° of the
            // recoil, light ones ±46°.
            var angle = away + ((float)Noise.NextDouble() - 0.5f) * 2f * spread;

            var speed = (heavy ? 30f + (float)Noise.NextDouble() * 77f : 27f + (float)Noise.NextDouble() * 46f) * weight;

            var lift = heavy ? 17f + (float)Noise.NextDouble() * 83f : 23f + (float)Noise.NextDouble() * 54f;

            Drops.Add(
                new()
                {
                    MapId = target.MapId,
                    X = x + Noise.Next(-1, 2),
                    Y = y + Noise.Next(-2, 3),
                    Vx = MathF.Cos(angle) * speed,
                    Vy = MathF.Sin(angle) * speed * 0.6f - lift,
                    StartedAt = now + Noise.Next(30),
                    GroundY = floor - 4f + Noise.Next(5) + dirY * (6 + Noise.Next(10)),
                    Size = size,
                }
            );
        }

        // Only the newest 240 drops survive a large volley.
        if (Drops.Count > 240)
        {
            Drops.RemoveRange(0, Drops.Count - 240);
        }
    }

    /// <summary>
    /// Stains go down over the floor before anything else, so a droplet that has already landed
    /// is underfoot and one still falling sits over it.
    /// </summary>
    public static void DrawGround()
    {
        if (Stains.Count == 0)
        {
            return;
        }

        // Turning blood off drops every stain at once rather than fading them.
        if (!Enabled)
        {
            Stains.Clear();
            return;
        }

        var pixel = Graphics.Renderer?.WhitePixel;

        if (pixel == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;

        // Iterates backwards so RemoveAt does not skip the next stain.
        for (var i = Stains.Count - 1; i >= 0; --i)
        {
            var stain = Stains[i];
            var age = now - stain.LandedAt;
            var life = stain.Trail ? TrailStainMs : StainMs;
            var hold = stain.Trail ? TrailStainHoldMs : StainHoldMs;

            if (age >= life)
            {
                Stains.RemoveAt(i);
                continue;
            }

            // A stain on an unloaded map is kept, not drawn, and it still ages and expires on
            // schedule.
            if (!MapInstance.TryGet(stain.MapId, out var map))
            {
                continue;
            }

            // Full opacity for the hold period, then a linear fade to zero at the end of life. A
            // spray stain at 2300 ms: 1 - 1700 / 3400 = 0.5.
            var alpha = age < hold ? 1f : 1f - (age - hold) / (float)(life - hold);
            var x = map.X + stain.LocalX;
            var y = map.Y + stain.LocalY;

            // Spray stains keep their colour and only fade; trail stains dry as they age.
            var mid = Fade(StainMid, alpha);
            var dark = Fade(StainDark, alpha);

            if (stain.Trail)
            {
                // Drying runs independently of the fade: a trail stain is fully dry at 5.5 s,
                // while it is still fully opaque until 7.2 s.
                var dry = System.Math.Clamp(age / (float)TrailDryMs, 0f, 1f);

                mid = Fade(Mix(TrailFresh, TrailDry, dry), alpha);
                dark = Fade(Mix(TrailFreshDark, TrailDryDark, dry), alpha);
            }

            switch (stain.Size)
            {
                case 1:
                    Dot(pixel, x, y, mid, 1);

                    break;

                case 2:
                    Dot(pixel, x, y, mid, 1);
                    Dot(pixel, x + 1, y, dark, 1);

                    break;

                default:
                    Dot(pixel, x - 1, y, mid, 4);
                    Dot(pixel, x - 2, y + 1, dark, 6);
                    Dot(pixel, x, y - 1, dark, 1);

                    break;
            }

            // A fresh spray stain splashes out a little wider for the first moments.
            if (age < SplashMs && !stain.Trail)
            {
                Dot(pixel, x - 2, y - 1, Mid, 1);
                Dot(pixel, x + stain.Size + 1, y - 1, Mid, 1);
            }
        }
    }

    public static void Draw()
    {
        // Switching off discards in-flight drops, bursts and drip schedules, so nothing resumes
        // mid-air when it is turned back on.
        if (!Enabled)
        {
            Drops.Clear();
            Bursts.Clear();
            NextDrip.Clear();

            return;
        }

        var pixel = Graphics.Renderer?.WhitePixel;

        if (pixel == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;

        Drip(now);
        DrawBursts(pixel, now);
        DrawDrops(pixel, now);
    }

    private static void DrawBursts(IGameTexture pixel, long now)
    {
        for (var i = Bursts.Count - 1; i >= 0; --i)
        {
            var burst = Bursts[i];
            var age = now - burst.StartedAt;

            // A burst lasts two frames: the first draws full rays plus the centre flash, the
            // second only the outer 40 % of each ray.
            if (age >= BurstFrameMs * 2)
            {
                Bursts.RemoveAt(i);

                continue;
            }

            var flash = age < BurstFrameMs;

            // A mostly horizontal hit mirrors the rays left or right; any other hit turns them
            // towards the hit's direction.
            var along = MathF.Abs(burst.DirectionX) >= MathF.Abs(burst.DirectionY);

            foreach (var ray in burst.Heavy ? HeavyRays : NormalRays)
            {
                var degrees = ray.degrees;
                var length = ray.length;

                var spread = degrees * MathF.PI / 180f;
                float dx, dy;

                if (along)
                {
                    // Sign is 0 when DirectionX is 0, which in this branch only happens when
                    // DirectionY is 0 too; every ray then collapses to a vertical line.
                    dx = MathF.Cos(spread) * MathF.Sign(burst.DirectionX);
                    dy = MathF.Sin(spread);
                }
                else
                {
                    var toward = MathF.Atan2(burst.DirectionY, burst.DirectionX);

                    dx = MathF.Cos(spread + toward);
                    dy = MathF.Sin(spread + toward);
                }

                // On the second frame only the tail of each ray remains, from 60 % of its length.
                // For a length-8 ray that is pixels 4..8.
                for (var s = flash ? 0 : (int)(length * 0.6f); s <= length; ++s)
                {
                    var color = s <= 1 ? Bright : s < length ? Mid : Dark;

                    Dot(pixel, MathF.Floor(burst.X + dx * s), MathF.Floor(burst.Y + dy * s), color, 1);
                }
            }

            if (flash)
            {
                Dot(pixel, burst.X, burst.Y, Gleam, 1);
                Dot(pixel, burst.X + 1, burst.Y, Bright, 1);
                Dot(pixel, burst.X, burst.Y + 1, Bright, 1);
                Dot(pixel, burst.X + 1, burst.Y + 1, Mid, 1);
            }
        }
    }

    private static void DrawDrops(IGameTexture pixel, long now)
    {
        for (var i = Drops.Count - 1; i >= 0; --i)
        {
            var drop = Drops[i];

            // Drops can be scheduled up to 29 ms ahead to stagger a spray; until then they are
            // neither drawn nor aged.
            if (now < drop.StartedAt)
            {
                continue;
            }

            var age = now - drop.StartedAt;
            var seconds = age / 1000f;

            var (x, y) = PositionOf(drop, seconds);
            // Vertical velocity at this moment; a drop still travelling upward can pass its
            // GroundY without landing, so one thrown from below the floor line rises through it
            // first.
            var falling = drop.Vy + Gravity * seconds > 0;

            // A drop is removed either when it lands while moving downward or once it is older
            // than DropLifeMs; only a landing within that life leaves a stain, so a drop that
            // rises and never comes back down vanishes without one.
            if (falling && y >= drop.GroundY || age > DropLifeMs)
            {
                Drops.RemoveAt(i);

                if (age <= DropLifeMs && MapInstance.TryGet(drop.MapId, out var map))
                {
                    // Stains are stored relative to their map's origin, so they stay put on the
                    // floor when the map's world position changes; a drop whose map is not loaded
                    // lands and leaves nothing.
                    Stains.Add(new(drop.MapId, MathF.Floor(x) - map.X, MathF.Floor(drop.GroundY) - map.Y, drop.Size, now, drop.Trail));

                    if (Stains.Count > 400)
                    {
                        Stains.RemoveAt(0);
                    }
                }

                continue;
            }

            // A line of dots from where this one was to where it is instead of a single dot -
            // any one frame jumps further than a pixel where they fly, and that is what makes
            // them look like teleports.
            var (prevX, prevY) = PositionOf(drop, MathF.Max(0f, seconds - 0.03f));

            var dashX = x - prevX;
            var dashY = y - prevY;

            // At least one step, so a drop that barely moves still draws both ends.
            var steps = System.Math.Max(1, (int)MathF.Round(MathF.Max(MathF.Abs(dashX), MathF.Abs(dashY))));

            for (var s = 0; s <= steps; ++s)
            {
                var color = s == steps ? Bright : s == steps - 1 ? Mid : Dark;

                Dot(
                    pixel,
                    MathF.Floor(prevX + dashX * s / steps),
                    MathF.Floor(prevY + dashY * s / steps),
                    color,
                    1
                );
            }

            // Bigger drops get a head of their own, so they are not a streak of identical pixels.
            var px = MathF.Floor(x);
            var py = MathF.Floor(y);

            if (drop.Size >= 2)
            {
                Dot(pixel, px, py, Gleam, 1);
                Dot(pixel, px + 1, py, Bright, 1);
                Dot(pixel, px, py + 1, Mid, 1);
                Dot(pixel, px + 1, py + 1, Dark, 1);
            }

            if (drop.Size >= 3)
            {
                Dot(pixel, px + 2, py + 1, Mid, 1);
                Dot(pixel, px + 1, py + 2, Dark, 1);
                Dot(pixel, px - 1, py + 1, Mid, 1);
                Dot(pixel, px, py - 1, Bright, 1);
            }
        }
    }

    private static void Drip(long now)
    {
        // Clearing the whole table bounds it when many entities have come and gone; everyone still
        // bleeding just gets rescheduled.
        if (NextDrip.Count > 128)
        {
            NextDrip.Clear();
        }

        foreach (var entity in Globals.Entities.Values)
        {
            if (entity == null || !Bleeds(entity))
            {
                continue;
            }

            var max = entity.MaxVital[(int)Vital.Health];
            var current = entity.Vital[(int)Vital.Health];

            // Dead, full-health-less or above the threshold entities lose their schedule, so
            // falling back below starts again with a fresh wait instead of an instant drop.
            if (max <= 0 || current <= 0 || current >= max * TrailHealthRatio)
            {
                NextDrip.Remove(entity.Id);

                continue;
            }

            // how far below the threshold they are; moving makes them drip far more often
            var severity = System.Math.Clamp((TrailHealthRatio - current / (float)max) / 0.35f, 0.05f, 1f);

            var flow = severity * (entity.IsMoving ? 5f : 1.4f);
            // Example: severity 1 while moving gives flow 5, a base of 200 ms, jittered by
            // 0.65..1.35 to 130..270 ms. The base is capped at 4 s.
            var wait = System.Math.Min(4000f, 1000f / flow) * (0.65f + 0.7f * (float)Noise.NextDouble());

            if (!NextDrip.TryGetValue(entity.Id, out var dueAt))
            {
                // first sight of this one only schedules its first drop
                NextDrip[entity.Id] = now + (long)wait;
            }
            else if (now >= dueAt)
            {
                NextDrip[entity.Id] = now + (long)wait;

                var body = entity.BodyWorldPos;

                // A trail drop falls from the body rather than being sprayed.
                Drops.Add(new()
                {
                    MapId = entity.MapId,
                    X = MathF.Floor(body.X + body.Width / 2f) + Noise.Next(-4, 5),
                    Y = MathF.Floor(body.Y + body.Height * (0.3f + 0.3f * (float)Noise.NextDouble())),
                    Vx = Noise.Next(-8, 9),
                    Vy = Noise.Next(-10, 6),
                    StartedAt = now,
                    GroundY = entity.WorldPos.Y + entity.WorldPos.Height - 2f + Noise.Next(4),
                    Size = Noise.NextDouble() < 0.3 ? 2 : 1,
                    Trail = true,
                });
            }
        }
    }

    /// <summary>
    /// Constant-acceleration motion: x + vx*t, y + vy*t + g*t²/2, with y growing downward.
    /// </summary>
    private static (float X, float Y) PositionOf(Drop drop, float seconds) => (drop.X + drop.Vx * seconds, drop.Y + drop.Vy * seconds + Gravity / 2f * seconds * seconds);

    /// <summary>
    /// Alpha is forced to 255 here; Fade applies the transparency afterwards.
    /// </summary>
    private static Color Mix(Color from, Color to, float amount)
    {
        return new Color(
            255,
            (int)(from.R + (to.R - from.R) * amount),
            (int)(from.G + (to.G - from.G) * amount),
            (int)(from.B + (to.B - from.B) * amount)
        );
    }

    /// <summary>
    /// Only alpha is scaled; colour channels stay, so fading does not darken.
    /// </summary>
    private static Color Fade(Color color, float alpha) => new((int)(color.A * System.Math.Clamp(alpha, 0f, 1f)), color.R, color.G, color.B);

    private static void Dot(IGameTexture pixel, float x, float y, Color color, int width = 1)
    {
        // Fully faded dots skip the draw call.
        if (color.A <= 0)
        {
            return;
        }

        Graphics.DrawGameTexture(
            pixel,
            new FloatRect(0, 0, 1, 1),
            new FloatRect(x, y, width, 1),
            color
        );
    }

    // trail drops, fresh and dried
    private static readonly Color TrailFresh = new(255, 150, 16, 26);
    private static readonly Color TrailFreshDark = new(255, 96, 10, 16);
    private static readonly Color TrailDry = new(255, 92, 26, 22);
    private static readonly Color TrailDryDark = new(255, 58, 16, 14);

    private static readonly Color Dark = new(255, 92, 8, 14);
    private static readonly Color Mid = new(255, 170, 18, 26);
    private static readonly Color Bright = new(255, 222, 40, 40);
    private static readonly Color Gleam = new(255, 255, 130, 118);

    // spray stains
    private static readonly Color StainDark = new(255, 64, 6, 10);
    private static readonly Color StainMid = new(255, 108, 12, 18);

    // the angle of each ray in degrees, and how many pixels long it is
    private static readonly (float degrees, int length)[] NormalRays =
    {
        (-40, 3),
        (-10, 4),
         (18, 3),
         (42, 2),
        (-80, 2),
    };

    private static readonly (float degrees, int length)[] HeavyRays =
    {
        (-60, 5),
        (-35, 7),
        (-15, 8),
         (0,  6),
         (15, 7),
         (35, 5),
         (60, 4),
        (-95, 3),
        (190, 2),
        (-150, 2),
    };

    private static readonly List<Drop> Drops = [];
    private static readonly List<Stain> Stains = [];
    private static readonly List<Burst> Bursts = [];

    private static readonly Dictionary<Guid, long> NextDrip = [];

    private static readonly Random Noise = new();

    private sealed class Drop
    {
        public Guid MapId;

        public float X, Y;
        public float Vx, Vy;
        public long StartedAt;
        public float GroundY;

        public int Size;

        /// <summary>
        /// Dripped rather than flung - its stain lasts longer and dries to a darker colour.
        /// </summary>
        public bool Trail;
    }

    private readonly record struct Stain(Guid MapId, float LocalX, float LocalY, int Size, long LandedAt, bool Trail = false);

    private readonly record struct Burst(float X, float Y, float DirectionX, float DirectionY, bool Heavy, long StartedAt);
}
