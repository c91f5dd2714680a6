using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// Traces in the sand beneath a character's feet as it walks across sand: one footprint per step frame,
/// fading over a few seconds, with grains and dust kicked up when the boot strikes.
/// </summary>
public static class SandSteps
{
    /// <summary>
    /// One footprint: where it lies on its map, when the foot came down, whether it is a left/right
    /// (horizontal) or front/back print, which way it leads and whether it was made running. The flip is
    /// random so consecutive prints do not read as copies of each other.
    /// </summary>
    private readonly record struct Print(
        Guid MapId,
        int LocalX,
        int LocalY,
        long Born,
        bool Horizontal,
        int Dir,
        bool Running,
        bool Flip
    );

    /// <summary>
    /// A grain sprung out by the foot. Physics in screen pixels.
    /// </summary>
    private sealed class Grain
    {
        public float X;
        public float Y;
        public float Vx;
        public float Vy;

        /// <summary>Initial upward speed; gravity takes it back down.</summary>
        public float Hop;

        public long Born;
        public int LifeMs;
        public Color Color = new(255, 236, 214, 168);
    }

    /// <summary>A small cloud the foot raised.</summary>
    private sealed class Puff
    {
        public float X;
        public float Y;
        public float Vx;
        public float Vy;
        public long Born;
        public int LifeMs;
        public int Size;
    }

    private static readonly List<Print> Prints = new();
    private static readonly List<Grain> Grains = new();
    private static readonly List<Puff> Puffs = new();
    private static readonly Random Noise = new();

    /// <summary>The colours a kicked-up grain is picked from.</summary>
    private static readonly Color[] GrainColors =
    [
        new(255, 236, 214, 168),
        new(255, 205, 160, 110),
        new(255, 250, 236, 200),
    ];

    private const float WindLifeMs = 3500f;

    /// <summary>Colours of a print's shadow, hollow and lit rim.</summary>
    private static readonly (int r, int g, int b) Shade = (58, 30, 8);

    private static readonly (int r, int g, int b) Hollow = (88, 50, 18);

    private static readonly (int r, int g, int b) Rim = (255, 248, 222);

    /// <summary>The oldest print is dropped once this many are laid.</summary>
    private const int MaxPrints = 360;

    private const float LifeMs = 12000f;

    /// <summary>
    /// Longest a print lasts while in the desert.
    /// </summary>
    private const float DesertLifeMs = 8000f;

    private static float Between(float min, float max)
    {
        return min + (float)Noise.NextDouble() * (max - min);
    }

    /// <summary>
    /// Lays a footprint for a walking player whose feet stand on sand, and on the frames where the boot
    /// strikes, throws up grains and dust.
    /// </summary>
    public static void OnWalkFrame(Entity entity, int frame, bool running)
    {
        if (entity is not Player || !entity.IsMoving || entity.Dashing != null || Flight.IsAirborne(entity))
        {
            return;
        }

        var origin = entity.Origin;
        var feetY = origin.Y - 1f;
        // The print is laid one pixel above the origin, so the sand test is made on that row
        // rather than on the origin itself.
        if (!Meteo.EstSable(origin.X, feetY) || !MapInstance.TryGet(entity.MapId, out var map))
        {
            return;
        }

        // Diagonals fold onto the horizontal axis. UpLeft and DownLeft both lead left, and
        // UpRight and DownRight both lead right, so a diagonal print always lies flat.
        var (dirX, dirY) = entity.DirectionFacing switch
        {
            Direction.Left or Direction.UpLeft or Direction.DownLeft => (-1, 0),
            Direction.Right or Direction.UpRight or Direction.DownRight => (1, 0),
            Direction.Up => (0, -1),
            Direction.Down => (0, 1),
            _ => (0, 1),
        };

        var born = Timing.Global.Milliseconds;
        var horizontal = dirX != 0;

        // Slight lateral wander so neat tracks do not read as a printed pattern...
        var lateral = frame % 2 == 0 ? -1 : 1;
        // Horizontal prints sit two pixels behind the origin along the heading. Vertical ones sit
        // three pixels to either side, alternating with the frame's parity.
        var footX = MathF.Round(horizontal ? origin.X - (dirX * 2) : origin.X + (lateral * 3));
        var footY = MathF.Round(horizontal ? feetY + (lateral * 2) : feetY - (dirY * 2));

        // Only the oldest entry is dropped, so the list never grows past MaxPrints. A burst of
        // steps evicts the earliest prints before they fade.
        if (Prints.Count >= MaxPrints)
        {
            Prints.RemoveAt(0);
        }

        Prints.Add(
            new Print(
                entity.MapId,
                (int)(footX - map.X),
                (int)(footY - map.Y),
                born,
                horizontal,
                horizontal ? dirX : dirY,
                running,
                Noise.Next(2) == 0
            )
        );

        // ...and a cloud of worldly stuff only when the boot strikes, two frames out of four.
        if (frame != 1 && frame != 3)
        {
            return;
        }

        // Grains rebound harder once he is moving than they do under a careful walk, so the dash throws
        // more of them and it throws them further — the ring reads as a spray, not a scuff twice as big.
        var grainCount = running ? 7 + Noise.Next(3) : 3 + Noise.Next(2);
        // The 240 cap is checked before every grain, so a full list makes a strike throw fewer
        // grains, or none.
        for (var grain = 0; grain < grainCount && Grains.Count < 240; grain++)
        {
            var speed = Between(8f, 22f) * (running ? 1.7f : 1f);
            var spread = Between(-7f, 7f);
            Grains.Add(new Grain
            {
                X = footX,
                Y = footY,
                Vx = (-dirX * speed) + (horizontal ? 0f : spread),
                Vy = (-dirY * speed * 0.6f) + (horizontal ? spread * 0.4f : 0f),
                Hop = Between(14f, 30f) * (running ? 1.35f : 1f),
                Born = born,
                LifeMs = 300 + Noise.Next(140),
                Color = GrainColors[Noise.Next(GrainColors.Length)],
            });
        }

        // Dust thrown back out of the mark, still standing after the sand is down.
        var dustCount = running ? 5 : 3;
        // Puffs are capped at 120 the same way grains are capped at 240.
        for (var blow = 0; blow < dustCount && Puffs.Count < 120; blow++)
        {
            Puffs.Add(new Puff
            {
                X = footX + Between(-2f, 2f) - (dirX * (running ? Between(2f, 6f) : 0f)),
                Y = footY + Between(-1f, 1f),
                Vx = -dirX * Between(3f, 9f) * (running ? 1.6f : 1f),
                Vy = -dirY * Between(2f, 6f) - Between(1f, 4f),
                Born = born,
                LifeMs = 360 + Noise.Next(160),
                Size = running ? 2 : 1,
            });
        }
    }

    /// <summary>
    /// Draws the footprints, dust and grains, and forgets those that have worn out.
    /// </summary>
    public static void DrawGround()
    {
        // Nothing is fetched and nothing is drawn while all three lists are empty.
        if (Prints.Count == 0 && Grains.Count == 0 && Puffs.Count == 0)
        {
            return;
        }

        var pixel = Graphics.Renderer?.WhitePixel;
        if (pixel is null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        var viewport = Graphics.WorldViewport;

        // Blowing sand wears prints down faster; in the desert they never outlast DesertLifeMs.
        var lifeMs = LifeMs - (8500f * Math.Clamp(Meteo.VentDeSable / 0.4f, 0f, 1f));
        var desert = Meteo.AuDesert;
        if (desert)
        {
            lifeMs = Math.Min(lifeMs, DesertLifeMs);
        }

        // Prints are mostly grouped by map, so the last map looked up is cached. A lookup happens
        // only when the map id changes from one print to the next.
        var mapId = Guid.Empty;
        MapInstance map = null;

        // The loop walks backwards so RemoveAt does not shift prints that have not been visited
        // yet.
        for (var i = Prints.Count - 1; i >= 0; i--)
        {
            var print = Prints[i];
            var life = (now - print.Born) / lifeMs;
            if (life >= 1f)
            {
                Prints.RemoveAt(i);

                continue;
            }

            if (print.MapId != mapId)
            {
                mapId = print.MapId;
                map = MapInstance.TryGet(print.MapId, out var found) ? found : null;
            }

            // A print whose map is not loaded is skipped but kept, and it still expires by age.
            if (map == null)
            {
                continue;
            }

            var worldX = map.X + print.LocalX;
            var worldY = map.Y + print.LocalY;

            // Off-screen prints are not drawn but are kept, and go on ageing.
            const float onScreenMargin = 8f;
            if (worldX < viewport.Left - onScreenMargin ||
                worldX > viewport.Right + onScreenMargin ||
                worldY < viewport.Top - onScreenMargin ||
                worldY > viewport.Bottom + onScreenMargin)
            {
                continue;
            }

            // In the desert the sand fills the print back in over the first three quarters of its life,
            // along an ease-in-out curve (3t² − 2t³) rather than a straight line.
            var fondu = desert ? Math.Clamp(life / 0.75f, 0f, 1f) : 0f;
            var fill = fondu * fondu * (3f - (2f * fondu));
            DrawPrint(
                pixel,
                print,
                worldX,
                worldY,
                life < 0.6f ? 1f : 1f - ((life - 0.6f) / 0.4f),
                fill
            );

            // The streak stops once the fill curve is at 0.85, which is about 64% of the print's
            // life.
            if (!desert || fondu >= 0.85f)
            {
                continue;
            }

            // While the sand is still filling the print, a grain streaks across it.
            var streak = (now - print.Born) % 900L / 900f;
            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(MathF.Round(worldX + (6.9300003f * (1f - streak))), MathF.Round(worldY - 1f + streak), 1, 1),
                new(204, 250, 236, 206)
            );
        }

        for (var g = Puffs.Count - 1; g >= 0; g--)
        {
            var puff = Puffs[g];
            var age = now - puff.Born;
            if (age >= puff.LifeMs)
            {
                Puffs.RemoveAt(g);

                continue;
            }

            // Positions are integrated from birth, not per frame, so drift does not depend on
            // frame rate.
            var t = age / 1000f;
            var life = age / (float)puff.LifeMs;

            // Grows and fades as it drifts.
            var size = puff.Size + (int)MathF.Round(life * 1.5f);
            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(MathF.Round(puff.X + (puff.Vx * t)) - (size >> 1), MathF.Round(puff.Y + (puff.Vy * t)) - (size >> 1), size, size),
                new((int)(66 * (1f - life)), 240, 226, 190)
            );
        }

        for (var g = Grains.Count - 1; g >= 0; g--)
        {
            var grain = Grains[g];
            var age = now - grain.Born;
            var t = age / 1000f;
            // This is a ballistic hop with gravity 110 px/s². For example, with Hop 22 it peaks
            // near t = 0.1 s at about 1.1 px.
            var hop = grain.Hop * t - (110f * t * t);

            // A grain dies when its life runs out or when the hop drops below ground. The 0.05 s
            // grace keeps the first instants from counting as landed.
            if (age >= grain.LifeMs || (hop < 0f && t > 0.05f))
            {
                Grains.RemoveAt(g);

                continue;
            }

            var life = age / (float)grain.LifeMs;

            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(MathF.Round(grain.X + (grain.Vx * t)), MathF.Round(grain.Y + (grain.Vy * t) - MathF.Max(0f, hop)), 1, 1),
                new((int)(242 * (1f - (life * 0.5f))), grain.Color.R, grain.Color.G, grain.Color.B)
            );
        }
    }

    /// <summary>
    /// One boot impression drawn pixel by pixel: a shaded outline, a hollow and a lit rim, thinning and
    /// shortening as the sand fills it.
    /// </summary>
    private static void DrawPrint(IGameTexture pixel, Print print, float x, float y, float fade, float fill = 0f)
    {
        // A filling print also grows fainter: it is at half alpha when fully filled.
        fade *= 1f - (fill * 0.5f);

        // The whole thing shortens as it fills.
        var length = Math.Max(2, (int)MathF.Round((print.Running ? 6 : 5) * (1f - (fill * 0.6f))));

        void Pixel(float px, float py, (int r, int g, int b) color, float alpha)
        {
            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(px, py, 1, 1),
                new((int)(255 * alpha * fade), color.r, color.g, color.b)
            );
        }

        if (print.Horizontal)
        {
            // length / 2 is integer division, so an odd length sits one cell further to the right
            // or below.
            var startX = x - (length / 2);
            for (var i = 0; i < length; i++)
            {
                var end = i == 0 || i == length - 1;

                // Outline first, fill second, so only the first and last cells are cut at all.
                if (!end)
                {
                    Pixel(startX + i, y - 1, Shade, 0.5f);
                    Pixel(startX + i, y + 1, Rim, 0.5f);
                }

                Pixel(startX + i, y, end ? Shade : Hollow, end ? 0.34f : 0.42f);
            }

            // Running puts a little kick behind the arch, the way a heel skids when it leaves the sand.
            if (print.Running)
            {
                // The heel sits just past the end that trails the direction of travel.
                var heel = print.Dir > 0 ? startX - 1 : startX + length;
                Pixel(heel - print.Dir, y + (print.Flip ? -1 : 1), Rim, 0.55f);
                Pixel(heel - (print.Dir * 2), y + (print.Flip ? 1 : 0), Rim, 0.4f);
                Pixel(heel, y, Rim, 0.45f);
            }
        }
        else
        {
            var startY = y - (length / 2);
            for (var i = 0; i < length; i++)
            {
                var end = i == 0 || i == length - 1;

                Pixel(x - 1, startY + i, Shade, end ? 0.25f : 0.42f);
                if (!end)
                {
                    Pixel(x, startY + i, Hollow, 0.42f);
                }

                Pixel(x + 1, startY + i, Shade, end ? 0.15f : 0.28f);
            }

            // Shadow above the print, lit rim below it.
            Pixel(x, startY - 1, Shade, 0.5f);
            Pixel(x, startY + length, Rim, 0.55f);
            Pixel(x - 1, startY + length, Rim, 0.3f);

            if (print.Running)
            {
                var heel = print.Dir > 0 ? startY - 1 : startY + length;
                Pixel(x + (print.Flip ? -1 : 1), heel - print.Dir, Rim, 0.5f);
                Pixel(x, heel - (print.Dir * 2), Rim, 0.35f);
            }
        }
    }
}
