/*
 * Detects sharp turns during a sprint and spawns dust puffs (through SprintDust.AddPuff), ground
 * scuff marks and flying grains. Observe compares the current facing with the facing stored at the
 * player's last running frame. On a quarter turn or a reversal it calls Start, which records a
 * Skid and, outdoors, queues the effects. Draw fires the delayed second puff, expires skids, then
 * positions marks and grains purely from elapsed time. SprintDust.Observe takes a skidded flag so
 * it does not add its own turn puff on top of this one.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Models;

namespace Intersect.Client.Entities;

// The kick when a sprinting player turns sharply mid-run: a puff of dust, a
// spray of grit and two scuff lines in the ground. A reversal throws more grit,
// digs a longer mark and gets a second puff a beat later; a quarter turn gets one.
public static class SprintSkid
{
    /// <summary>
    /// The new facing must appear within 140 ms of the last running frame with the old facing.
    /// </summary>
    private const long TurnSlackMs = 140;
    private const long CooldownMs = 250;
    /// <summary>
    /// Used as the lifetime of every Skid entry, whatever the kind of turn.
    /// </summary>
    private const long HalfTurnMs = 190;
    private const long SecondPuffMs = 70;

    // Marks grow in, hold, then fade. There's a cap too so steering in circles
    // can't leak memory.
    private const long MarksGrowMs = 90;
    private const long MarksHoldMs = 900;
    private const long MarksFadeMs = 1400;

    /// <summary>
    /// Per player: the facing and time of the last running frame, and the time of the last skid.
    /// </summary>
    private static readonly Dictionary<Guid, (Direction Face, long At, long LastSkid)> Runs = new();
    private static readonly Dictionary<Guid, Skid> Skids = new();
    private static readonly List<Mark> Marks = new();
    private static readonly List<Grain> Grains = new();
    private static readonly Random Noise = new();
    /// <summary>
    /// The first byte is alpha, matching the Color(a, r, g, b) calls in Draw.
    /// </summary>
    private static readonly Color MarkColor = new(0xFF, 0x34, 0x26, 0x14);
    private static readonly Color GrainColor = new(0xFF, 0xDE, 0xCC, 0xA6);

    /// <summary>
    /// One per player; a newer skid replaces it. SecondPuff starts true on quarter turns, so only
    /// reversals get the delayed puff.
    /// </summary>
    private sealed class Skid
    {
        public long At;
        public Direction From, To;
        public bool HalfTurn;
        public float FeetX, FeetY;
        public bool Outdoors;
        public bool SecondPuff;
    }

    // A line of scuff, stored relative to its map so it holds still while the
    // camera pans away. The growth is relative to the clock, never an
    // accumulated per-frame step, so a stall can't leave a mark the length of
    // its own glitch.
    private readonly record struct Mark(Guid MapId, float X, float Y, int Dx, int Dy, int Length, long At);

    /// <summary>
    /// Start position, initial velocity in pixels per second, spawn time, lifetime in ms, and
    /// square size in pixels.
    /// </summary>
    private readonly record struct Grain(float X, float Y, float Vx, float Vy, long At, long Life, int Size);

    // Whether a skid started this frame.
    public static bool Observe(Player player)
    {
        var now = Timing.Global.Milliseconds;
        var running = player.IsSprinting && player.IsMoving && player.Dashing == null && !Flight.IsAirborne(player);
        var facing = player.DirectionFacing;

        if (!Runs.TryGetValue(player.Id, out var run))
        {
            // At = 0 means the first running frame can never trigger a skid.
            run = (facing, 0, 0);
        }

        var skidded = false;
        if (running)
        {
            if (run.At > 0 && now - run.At <= TurnSlackMs && facing != run.Face && now - run.LastSkid >= CooldownMs)
            {
                // Examples: Right to Left gives -1, a reversal. Right to Up gives 0, a quarter
                // turn. Right to UpRight gives 0.707, ignored. Right to UpLeft gives -0.707, which
                // counts as a reversal.
                var dot = Dot(run.Face, facing);
                // None maps to a zero vector, whose dot of 0 would pass the quarter-turn test, so
                // it is excluded here.
                if (run.Face != Direction.None && facing != Direction.None && (dot < -0.6f || MathF.Abs(dot) < 0.3f))
                {
                    Start(player, run.Face, facing, halfTurn: dot < -0.6f, now);
                    run.LastSkid = now;
                    skidded = true;
                }
            }

            // Updated only while running. After pausing longer than 140 ms, resuming in a new
            // direction does not skid.
            run.Face = facing;
            run.At = now;
        }

        // Same eviction as SprintDust: the whole table is cleared when a new player arrives over
        // 128.
        if (Runs.Count > 128 && !Runs.ContainsKey(player.Id))
        {
            Runs.Clear();
        }

        Runs[player.Id] = run;
        return skidded;
    }

    private static void Start(Player player, Direction from, Direction to, bool halfTurn, long now)
    {
        var origin = player.Origin;
        var outdoors = player.MapInstance is MapInstance { IsIndoors: false };

        // Recorded even indoors so Draw can expire it. Outdoors = false stops the second puff.
        Skids[player.Id] = new Skid
        {
            At = now,
            From = from,
            To = to,
            HalfTurn = halfTurn,
            FeetX = origin.X,
            FeetY = origin.Y - 2,
            Outdoors = outdoors,
            SecondPuff = !halfTurn,
        };

        if (!outdoors)
        {
            return;
        }

        // Effects are aimed along the old direction, the way the player was carried.
        var (dx, dy) = Vector(from);

        // Plume at the foot that was just planted, a little ahead of the feet
        // in the old direction, half as far on the vertical axis.
        SprintDust.AddPuff(Skids[player.Id].FeetX + dx * 4, Skids[player.Id].FeetY + dy * 2, from);

        // The mark, on the map it was made on.
        if (player.MapInstance is MapInstance map)
        {
            // Marks are stored relative to the map origin. Math.Sign turns diagonals into ±1 on
            // both axes, and Draw gives Dx priority, so diagonal marks are drawn horizontal.
            var length = halfTurn ? 11 : 7;
            Marks.Add(new Mark(map.Id, origin.X - map.X, origin.Y - map.Y, Math.Sign(dx), Math.Sign(dy), length, now));
            // Only the 40 newest marks are kept.
            if (Marks.Count > 40)
            {
                Marks.RemoveAt(0);
            }
        }

        // Grit cloud, forward-biased, arcing slightly like a dust throw.
        var angle = MathF.Atan2(dy, dx);
        var grains = halfTurn ? 12 : 6;
        for (var i = 0; i < grains; i++)
        {
            // Spread is ±0.75 rad around the old direction, and speed is 40 to 110 px/s. Vertical
            // speed is scaled by 0.45 with a 12 px/s upward kick. Life is 280 to 539 ms, and about
            // 40% of grains are 2 px.
            var spread = angle + (((float)Noise.NextDouble() - 0.5f) * 1.5f);
            var speed = 40f + ((float)Noise.NextDouble() * 70f);
            Grains.Add(
                new Grain(
                    origin.X + ((float)Noise.NextDouble() - 0.5f) * 6f,
                    origin.Y - 1f - ((float)Noise.NextDouble() * 3f),
                    MathF.Cos(spread) * speed,
                    MathF.Sin(spread) * speed * 0.45f - 12f,
                    now,
                    280 + Noise.Next(260),
                    Noise.NextDouble() < 0.4 ? 2 : 1
                )
            );
        }

        // Drops the oldest grains beyond 200.
        if (Grains.Count > 200)
        {
            Grains.RemoveRange(0, Grains.Count - 200);
        }
    }

    public static void Draw()
    {
        var now = Timing.Global.Milliseconds;

        // Iterates over a copy because entries are removed inside the loop.
        foreach (var (id, skid) in Skids.ToArray())
        {
            // The second puff lands 70 ms in, 10 px ahead horizontally and 5 px vertically.
            var secondAt = SecondPuffMs;
            if (!skid.SecondPuff && now - skid.At >= secondAt)
            {
                skid.SecondPuff = true;
                if (skid.Outdoors)
                {
                    var (ox, oy) = Vector(skid.From);

                    SprintDust.AddPuff(skid.FeetX + ox * 10, skid.FeetY + oy * 5, skid.From);
                }
            }

            if (now - skid.At > HalfTurnMs)
            {
                Skids.Remove(id);
            }
        }

        var white = Core.Graphics.Renderer?.WhitePixel;
        // Without a white pixel nothing below runs, so marks and grains are not pruned that frame
        // either.
        if (white is null)
        {
            return;
        }

        // A mark lives 900 + 1400 = 2300 ms.
        Marks.RemoveAll(mark => now - mark.At >= MarksHoldMs + MarksFadeMs);
        foreach (var mark in Marks)
        {
            if (!MapInstance.TryGet(mark.MapId, out var map))
            {
                // Skipped but kept while its map is not loaded.
                continue;
            }

            var age = now - mark.At;
            // Example: an age of 1600 ms gives 1 - 700 / 1400 = 0.5, which becomes alpha 57 below.
            var alpha = age < MarksHoldMs ? 1f : 1f - ((age - MarksHoldMs) / (float)MarksFadeMs);
            // Example: a length of 7 at an age of 45 ms gives 7 * 0.5 = 3.5, which rounds to 4 px.
            var grow = (int)MathF.Round(mark.Length * Math.Clamp(age / (float)MarksGrowMs, 0f, 1f));
            if (grow < 1 || alpha <= 0f)
            {
                continue;
            }

            var color = new Color((int)(115 * alpha), MarkColor.R, MarkColor.G, MarkColor.B);
            var x = MathF.Round(map.X + mark.X);
            var y = MathF.Round(map.Y + mark.Y);

            if (mark.Dx != 0)
            {
                var lineX = mark.Dx > 0 ? x : x - grow;
                Core.Graphics.DrawGameTexture(white, new FloatRect(0, 0, 1, 1), new FloatRect(lineX, y - 3, grow, 1), color);
                Core.Graphics.DrawGameTexture(white, new FloatRect(0, 0, 1, 1), new FloatRect(lineX + (mark.Dx > 0 ? 2 : 0), y, Math.Max(1, grow - 2), 1), color);
            }
            else
            {
                var lineY = mark.Dy > 0 ? y : y - grow;
                Core.Graphics.DrawGameTexture(white, new FloatRect(0, 0, 1, 1), new FloatRect(x - 4, lineY, 1, grow), color);
                Core.Graphics.DrawGameTexture(white, new FloatRect(0, 0, 1, 1), new FloatRect(x + 3, lineY + (mark.Dy > 0 ? 2 : 0), 1, Math.Max(1, grow - 2)), color);
            }
        }

        Grains.RemoveAll(grain => now - grain.At >= grain.Life);
        foreach (var grain in Grains)
        {
            var t = (now - grain.At) / 1000f;
            var fade = (now - grain.At) / (float)grain.Life;
            // Travel is velocity * (1 - e^(-4t)) / 4, which never exceeds a quarter of the
            // velocity. For example, Vx = 100 gives at most 25 px, while the 30·t² term keeps
            // pulling the grain down. Alpha falls as 230 * (1 - fade²).
            var drag = (1f - MathF.Exp(-4f * t)) / 4f; // drag caps the travel; gravity keeps pulling
            Core.Graphics.DrawGameTexture(
                white,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(MathF.Round(grain.X + (grain.Vx * drag)), MathF.Round(grain.Y + (grain.Vy * drag) + (30 * t * t)), grain.Size, grain.Size),
                new Color((int)(230 * (1f - (fade * fade))), GrainColor.R, GrainColor.G, GrainColor.B)
            );
        }
    }

    /// <summary>
    /// Diagonals are scaled to unit length so that Dot returns the cosine of the turn angle.
    /// </summary>
    private static (float Dx, float Dy) Vector(Direction direction)
        => direction switch
        {
            Direction.Up => (0, -1),
            Direction.Down => (0, 1),
            Direction.Left => (-1, 0),
            Direction.Right => (1, 0),
            Direction.UpLeft => (-0.7071f, -0.7071f),
            Direction.UpRight => (0.7071f, -0.7071f),
            Direction.DownLeft => (-0.7071f, 0.7071f),
            Direction.DownRight => (0.7071f, 0.7071f),
            _ => (0, 0),
        };

    private static float Dot(Direction a, Direction b)
    {
        var (ax, ay) = Vector(a);
        var (bx, by) = Vector(b);
        return (ax * bx) + (ay * by);
    }
}
