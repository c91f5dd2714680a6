/*
 * Spawns short dust puffs at a sprinting player's feet and draws them as four-frame animations.
 * Observe keeps, for each player, whether they were running, which way they faced and when they
 * last puffed. It adds a puff only when a run starts or the facing changes outdoors, at most once
 * per 250 ms. AddPuff queues puffs directly with no such checks. Draw both drops expired puffs and
 * renders the rest, so puffs only age out while Draw is being called.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

public static class SprintDust
{
    private const int Frames = 4;
    private const long FrameMs = 60;
    private const long CooldownMs = 250;

    /// <summary>
    /// A player with no entry reads as the default tuple: not moving, default facing, LastPoof 0.
    /// </summary>
    private static readonly Dictionary<Guid, (bool Moving, Direction Face, long LastPoof)> States = new();
    private static readonly List<(float X, float Y, Direction Direction, long At)> Puffs = new();

    public static void Observe(Player player, bool skidded = false)
    {
        var now = Timing.Global.Milliseconds;
        var running = player.IsSprinting && player.IsMoving && player.Dashing == null && !Flight.IsAirborne(player);
        var facing = player.DirectionFacing;

        States.TryGetValue(player.Id, out var state);

        // A skid already threw up its own plume at the turn (SprintSkid).
        var startedRunning = running && !state.Moving;
        // The skidded flag suppresses only the turn puff; a run start still puffs.
        var turned = running && state.Moving && facing != state.Face && !skidded;
        // Example: a puff at 1000 ms and a turn at 1200 ms gives 200 < 250, so no puff.
        if ((startedRunning || turned) && now - state.LastPoof >= CooldownMs)
        {
            // Indoors or with no map instance, no puff is added and LastPoof is left as it was.
            if (player.MapInstance is MapInstance { IsIndoors: false } map)
            {
                var origin = player.Origin;
                Puffs.Add((origin.X, origin.Y - 2f, facing, now));
                // The cap of 32 drops the oldest puff. AddPuff allows up to 48, so the list may
                // already be longer than 32 here.
                if (Puffs.Count > 32)
                {
                    Puffs.RemoveAt(0);
                }

                state.LastPoof = now;
            }
        }

        // A new player arriving when more than 128 are tracked clears everyone's state. Their next
        // running frame then counts as a fresh start.
        if (States.Count > 128 && !States.ContainsKey(player.Id))
        {
            States.Clear();
        }

        // Written every call, so stopping resets Moving and the next run start puffs again.
        States[player.Id] = (running, facing, state.LastPoof);
    }

    public static void AddPuff(float feetX, float feetY, Direction direction)
    {
        Puffs.Add((feetX, feetY, direction, Timing.Global.Milliseconds));
        if (Puffs.Count > 48)
        {
            Puffs.RemoveAt(0);
        }
    }

    public static void Draw()
    {
        if (Puffs.Count == 0)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // A puff lives FrameMs * Frames = 240 ms.
        Puffs.RemoveAll(puff => now - puff.At >= FrameMs * Frames);

        foreach (var (x, y, direction, at) in Puffs)
        {
            // Every sheet is a row of 4 frames; the trim shifts each sheet
            // so its plume lines up with the feet.
            var (sheet, trim) = direction switch
            {
                Direction.Right or Direction.UpRight or Direction.DownRight => ("poussiere_droite.png", 24),
                Direction.Left or Direction.UpLeft or Direction.DownLeft => ("poussiere_gauche.png", 8),
                _ => ("poussiere_verticale.png", 16),
            };

            var texture = Globals.ContentManager.GetTexture(TextureType.RawImage, sheet);
            if (texture is null)
            {
                // The puff stays in the list until it ages out.
                continue;
            }

            // Example: an age of 130 ms gives 130 / 60 = 2, so frame 2. The Min holds the last
            // frame at 3.
            var frame = (int)Math.Min(Frames - 1, (now - at) / FrameMs);
            var width = texture.Width / Frames;
            Core.Graphics.DrawGameTexture(
                texture,
                new FloatRect(frame * width, 0, width, texture.Height),
                new FloatRect(MathF.Round(x - trim), MathF.Round(y - 17), width, texture.Height),
                new Color(255, 255, 255, 255)
            );
        }
    }
}
