/*
 * Draws animated flame auras around player sprites whose transformed sprite name marks one of
 * three forms, each described by a static Style. DrawBehind runs per entity per frame: it finds or
 * creates a State keyed by entity id and picks the style. It spawns flames from the sprite's
 * cached pixel contour, ages all particles, and draws the foot pool, back flames, afterimage
 * ghosts and outline rings. DrawFront only draws from that same State: the body tint, flames
 * flagged Front, the torso halo, and wisps and motes. It does nothing for an entity DrawBehind has
 * not set up. After a form ends, the State keeps its last Style so leftover particles fade out,
 * and a periodic sweep drops states not updated for five seconds.
 */
using System.IO;
using Intersect.Framework.Core;
using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;

namespace Intersect.Client.Entities;

/// <summary>
/// All state lives in static fields shared by every entity, so each entity is told apart only by
/// its id in States.
/// </summary>
public static class FormAura
{
    /// <summary>
    /// Three layers: an additive back layer and two Front layers. The last one starts 35% of its
    /// flames on any opaque pixel rather than the rim. Ghosts enables movement afterimages, and
    /// Wisps adds about five crown wisps per second.
    /// </summary>
    private static readonly Style UltraInstinct = new()
    {
        Layers =
        [
            new() { Rate = 95, Life = (620, 900), Rise = (12, 22), Width = (8, 12), Height = (9, 14), Push = 5, Tint = new Color(255, 52, 36, 150), Alpha = 0.30f, Blend = GameBlendModes.Add },
            new() { Rate = 115, Life = (480, 720), Rise = (16, 28), Width = (6, 9), Height = (8, 12), Push = 3, Tint = new Color(255, 80, 130, 255), Alpha = 0.40f, Blend = GameBlendModes.None, Front = true },
            new() { Rate = 135, Life = (340, 540), Rise = (20, 32), Width = (4.5f, 6.5f), Height = (6, 9), Push = 1.4f, Tint = new Color(255, 220, 248, 255), Alpha = 0.50f, Blend = GameBlendModes.None, Front = true, Body = 0.35f },
        ],
        Rings =
        [
            (new Color(255, 110, 205, 255), 0.24f, 1),
            (new Color(255, 110, 205, 255), 0.10f, 2),
        ],
        RingBlend = GameBlendModes.None,
        Pool = new Color(255, 170, 230, 255),
        PoolAlpha = 0.34f,
        PoolBlend = GameBlendModes.None,
        Torso = new Color(255, 160, 220, 255),
        Ghosts = true,
        Wisps = 5,
        Motes = 14,
        MoteTint = new Color(255, 225, 245, 255),
    };

    /// <summary>
    /// Beats makes the pulse come from Transformation.KaiokenBeat instead of the surge clock. There
    /// is no Torso, so no halo is drawn, and Ghosts is off. The third layer keeps the default
    /// Jitter of 1.2 with a faster JitterMs.
    /// </summary>
    private static readonly Style Kaioken = new()
    {
        Layers =
        [
            new() { Rate = 80, Life = (420, 640), Rise = (14, 24), Width = (6, 9), Height = (8, 12), Push = 3, Tint = new Color(255, 190, 20, 40), Alpha = 0.40f, Blend = GameBlendModes.Add, Jitter = 1.4f, JitterMs = 160 },
            new() { Rate = 95, Life = (360, 560), Rise = (16, 26), Width = (5, 7), Height = (7, 10), Push = 1.8f, Tint = new Color(255, 255, 70, 70), Alpha = 0.38f, Blend = GameBlendModes.Add, Jitter = 1.4f, JitterMs = 160, Front = true },
            new() { Rate = 90, Life = (280, 440), Rise = (18, 28), Width = (3.5f, 5), Height = (5, 8), Push = 0.8f, Tint = new Color(255, 255, 195, 200), Alpha = 0.45f, Blend = GameBlendModes.Add, JitterMs = 160, Front = true, Body = 0.30f },
        ],
        Rings =
        [
            (new Color(255, 255, 90, 100), 0.36f, 1),
            (new Color(255, 200, 30, 50), 0.16f, 2),
        ],
        RingBlend = GameBlendModes.Add,
        Pool = new Color(255, 225, 50, 70),
        PoolAlpha = 0.18f,
        PoolBlend = GameBlendModes.Add,
        Motes = 5,
        MoteTint = new Color(255, 255, 150, 120),
        Beats = true,
        Swell = 1,
    };

    /// <summary>
    /// Six layers fit within the eight Debt slots of a State. The fifth spawns at the crown and the
    /// sixth at the feet, both with a narrower Core tongue. Surges drives the pulse from the 2.6 s
    /// cycle, and Burst adds 14 motes at each peak. BodyTint makes DrawFront wash the sprite
    /// silhouette.
    /// </summary>
    private static readonly Style God = new()
    {
        Layers =
        [
            new() { Rate = 120, Life = (640, 960), Rise = (22, 36), Width = (9, 13), Height = (12, 18), Push = 4, Tint = new Color(255, 140, 14, 44), Alpha = 0.46f, Blend = GameBlendModes.Add, Jitter = 1.8f, JitterMs = 230 },
            new() { Rate = 120, Life = (520, 800), Rise = (26, 42), Width = (7, 10), Height = (10, 15), Push = 2.4f, Tint = new Color(255, 232, 40, 68), Alpha = 0.42f, Blend = GameBlendModes.Add, Jitter = 1.6f, JitterMs = 200, Front = true },
            new() { Rate = 100, Life = (400, 640), Rise = (30, 48), Width = (5, 7), Height = (8, 12), Push = 1.2f, Tint = new Color(255, 255, 140, 50), Alpha = 0.36f, Blend = GameBlendModes.None, Jitter = 1.4f, JitterMs = 180, Front = true },
            new() { Rate = 90, Life = (300, 480), Rise = (34, 52), Width = (3.5f, 5), Height = (6, 9), Push = 0.4f, Tint = new Color(255, 255, 222, 150), Alpha = 0.42f, Blend = GameBlendModes.None, JitterMs = 160, Front = true, Body = 0.30f },
            new() { Rate = 26, Life = (520, 780), Rise = (30, 46), Width = (8, 11), Height = (18, 26), Push = 1.5f, Tint = new Color(255, 200, 26, 56), Alpha = 0.50f, Blend = GameBlendModes.Add, Jitter = 2.2f, JitterMs = 260, From = Origin.Top, Core = new Color(255, 255, 190, 90), CoreAlpha = 0.50f },
            new() { Rate = 34, Life = (380, 620), Rise = (10, 20), Width = (6, 9), Height = (12, 20), Push = 0, Tint = new Color(255, 190, 20, 50), Alpha = 0.45f, Blend = GameBlendModes.Add, Jitter = 1.6f, JitterMs = 200, Front = true, From = Origin.Ground, Core = new Color(255, 255, 170, 80), CoreAlpha = 0.45f },
        ],
        Rings =
        [
            (new Color(255, 255, 198, 96), 0.42f, 1),
            (new Color(255, 170, 18, 50), 0.26f, 2),
        ],
        RingBlend = GameBlendModes.Add,
        Pool = new Color(255, 255, 110, 50),
        PoolAlpha = 0.32f,
        PoolBlend = GameBlendModes.None,
        PoolSize = 1.4f,
        PoolSwell = 0.15f,
        Torso = new Color(255, 255, 170, 90),
        TorsoAlpha = 0.12f,
        BodyTint = new Color(255, 255, 150, 80),
        BodyTintAlpha = (0.05f, 0.16f),
        Motes = 16,
        MoteTint = new Color(255, 255, 200, 96),
        MoteAlt = new Color(255, 255, 110, 50),
        MoteRise = (24, 58),
        MoteLife = (800, 1600),
        Surges = true,
        PulseRate = 0.8f,
        Swell = 1.4f,
        Tall = 0.3f,
        Burst = 14,
    };

    /// <summary>
    /// Length of one surge cycle in ms.
    /// </summary>
    private const long SurgeMs = 2600;
    /// <summary>
    /// Duration of the surge's rise. It is also the offset Emit subtracts so that burst cycle
    /// boundaries land at the peak.
    /// </summary>
    private const long SurgePeakMs = 450;

    /// <summary>
    /// Ghost and wisp tints are shared by every style.
    /// </summary>
    private static readonly Color GhostTint = new(255, 150, 190, 255);
    private static readonly Color WispTint = new(255, 180, 225, 255);
    /// <summary>
    /// A gap between DrawBehind calls longer than this clears the entity's particles and its
    /// velocity baseline. The particles are dropped instead of resuming where they were.
    /// </summary>
    private const long StaleMs = 250;

    /// <summary>
    /// One entry per entity that has or recently had an aura. It is removed when the form has ended
    /// and nothing is left to fade, or by Sweep.
    /// </summary>
    private static readonly Dictionary<Guid, State> States = new();
    /// <summary>
    /// Keyed by texture plus the integer-truncated source cell. The values are cell-local pixel
    /// coordinates of rim and solid pixels.
    /// </summary>
    private static readonly Dictionary<(IGameTexture, int, int, int, int), (
        (int X, int Y)[] Rim,
        (int X, int Y)[] Solid
        )> Contours = new();
    /// <summary>
    /// One generator feeds all random choices for every entity.
    /// </summary>
    private static readonly Random Random = new();

    /// <summary>
    /// Uniform float in [Min, Max); for example, (8, 12) yields values from 8 up to but not
    /// including 12.
    /// </summary>
    private static float Between((float Min, float Max) range) => range.Min + (float)Random.NextDouble() * (range.Max - range.Min);

    /// <summary>
    /// Random.Next excludes its upper bound, so the +1 makes Max inclusive: (500, 800) yields 500
    /// through 800.
    /// </summary>
    private static long Between((int Min, int Max) range) => Random.Next(range.Min, range.Max + 1);

    /// <summary>
    /// Scales the color's own alpha by the factor and keeps RGB. For example, A = 150 at alpha 0.30
    /// gives 45, and factors pushing past 255 are clamped.
    /// </summary>
    private static Color Tint(Color color, float alpha) =>
        new(
            (int)Math.Clamp(255f * alpha * color.A / 255f, 0f, 255f),
            color.R,
            color.G,
            color.B);

    /// <summary>
    /// Non-players never get an aura. The form checks run in order, so a sprite matching the Ultra
    /// test never reaches the God or Kaioken tests.
    /// </summary>
    private static Style StyleOf(Entity entity)
    {
        if (entity is not Player)
        {
            return null;
        }

        if (Transformation.IsUltraForm(entity.TransformedSprite)) return UltraInstinct;
        if (IsGodForm(entity.TransformedSprite)) return God;
        if (Transformation.IsKaiokenForm(entity.TransformedSprite)) return Kaioken;
        return null;
    }

    private static bool IsGodForm(string form)
    {
        if (string.IsNullOrEmpty(form))
        {
            return false;
        }

        // Compares only the lowercased file name, without directory or extension.
        var name = Path.GetFileNameWithoutExtension(form).ToLowerInvariant();
        // For example, "SSG.png" and "god_form" match, while "ssgss" or any name containing "blue"
        // is rejected even though it contains "ssg".
        return (name.Contains("ssg") || name.Contains("god")) && !name.Contains("ssgss") && !name.Contains("blue");
    }

    /// <summary>
    /// Offsets each entity's surge clock by its id hash so that auras don't pulse in lockstep.
    /// </summary>
    private static long SurgeClock(Entity entity, long now) => now + (entity.Id.GetHashCode() & 2047);

    /// <summary>
    /// Returns a 0..1 pulse; Beats takes precedence over Surges, and a style with neither never
    /// pulses.
    /// </summary>
    private static float PulseOf(Entity entity, Style style, long now)
    {
        // Smoothstep: 0 → 0, 0.5 → 0.5, 1 → 1, with zero slope at both ends so the rise and drain
        // start and stop softly.
        static float Ease(float k) => k * k * (3f - 2f * k);

        if (style.Beats)
        {
            return Transformation.KaiokenBeat(entity, now);
        }

        if (!style.Surges)
        {
            return 0f;
        }

        // 2.6s cycle: quick rise to full, a short hold, a long drain, then rest.
        var t = SurgeClock(entity, now) % SurgeMs;

        // For example, t = 225 gives Ease(0.5) = 0.5 while rising, t = 500 is the hold at 1, t =
        // 1200 gives 1 − Ease(0.5) = 0.5 while draining, and t = 2000 is rest at 0.
        return t < SurgePeakMs ? Ease(t / 450f) : t < 700 ? 1f : t < 1700 ? 1f - Ease((t - 700) / 1000f) : 0f;
    }

    public static void DrawBehind(Entity entity, FloatRect destination, IGameTexture texture, FloatRect source)
    {
        var now = Timing.Global.Milliseconds;

        Sweep(now);

        // A missing texture or an empty source cell counts as no form, which lets an existing aura
        // fade out as if the form had ended.
        var style = texture != null && source.Width > 0 ? StyleOf(entity) : null;
        // A State is allocated only when a style applies, so entities that never transform cost
        // only a dictionary lookup.
        if (!States.TryGetValue(entity.Id, out var state))
        {
            if (style == null)
            {
                return;
            }

            state = new State { LastUpdate = now };
            States[entity.Id] = state;
        }

        // Switching forms discards old particles and spawn debt, because each Flame.Layer indexes
        // into the current style's Layers. The previous Style stays in state.Style when style is
        // null, so fading particles keep their look.
        if (style != null && style != state.Style)
        {
            Clear(state);
            state.Style = style;
        }

        var fading = state.Style;
        if (fading == null)
        {
            States.Remove(entity.Id);
            return;
        }

        // Clamped to 0..50 ms so a long frame gap cannot spawn a flood of flames or move particles
        // far; a 120 ms gap counts as 50.
        var dt = Math.Clamp(now - state.LastUpdate, 0, 50);
        // The stale check uses the real gap before LastUpdate is overwritten. Resetting
        // LastCenterX keeps the first frame back from reading a velocity spike.
        if (now - state.LastUpdate > StaleMs)
        {
            Clear(state);
            state.LastCenterX = float.NaN;
        }

        state.LastUpdate = now;

        // Inactive means the form has ended and only leftover particles are still being aged and
        // drawn.
        var active = style != null;
        state.Active = active;

        // Smoothed velocity in screen px/s, read from the rendered center. A jump of more than
        // 48px (a teleport) reads as standing still.
        var cx = destination.X + destination.Width / 2f;
        var footY = destination.Y + destination.Height - 2f;
        // dt > 0 guards the division. The blend factor dt/90 closes part of the gap each frame:
        // from Velocity 0, a 2 px move in 16 ms reads 125 px/s, and Velocity becomes about 22.2.
        if (!float.IsNaN(state.LastCenterX) && dt > 0)
        {
            var dx = cx - state.LastCenterX;
            var raw = Math.Abs(dx) > 48f ? 0f : dx * 1000f / dt;
            state.Velocity += (raw - state.Velocity) * Math.Min(1f, dt / 90f);
        }

        state.LastCenterX = cx;

        // Moving fast enough to leave afterimages.
        var flaring = Math.Abs(state.Velocity) > 12f;

        // A slow 0..1 sine with a period of about 5.65 s that adds a gentle breathing to the pool,
        // rings and halo.
        var step = 0.5f + 0.5f * MathF.Sin(now / 900f);
        var pulse = PulseOf(entity, fading, now);
        // Strength scales the time fed to Emit, so a weaker aura spawns fewer particles; dt 16 at
        // strength 0.5 gives 8 ms. It also scales pool and ring alpha.
        var strength = Transformation.FormAuraStrength(entity, now);

        if (active)
        {
            // With no contour, for example from a rotated atlas entry or a failed read, no flames
            // or ghosts spawn, but the pool and rings still draw.
            var shape = ContourOf(texture, source);
            if (shape != null)
            {
                Emit(state, fading, now, (long)(dt * strength), SurgeClock(entity, now), destination, shape.Value, pulse);

                // Afterimages spawn every 60 ms above 80 px/s, otherwise every 100 ms, and only
                // for styles with Ghosts while the entity is moving.
                if (fading.Ghosts && flaring && now - state.LastGhost > (Math.Abs(state.Velocity) > 80f ? 60 : 100))
                {
                    var mask = KiCharge.MaskOf(texture, source, 0);
                    if (mask != null)
                    {
                        state.LastGhost = now;
                        // The ghost keeps this frame's destination, so it stays where the sprite
                        // was while the entity moves on.
                        state.Ghosts.Add(new() { Mask = mask, Destination = destination, Born = now });
                    }
                }
            }
        }

        // Bright disc at the feet.
        if (active && Globals.ContentManager.GetTexture(TextureType.Misc, "ki_charge_sol.png") is { } solGlow)
        {
            // For God at pulse 1 the scale is 1.4 × 1.15 = 1.61, giving a 103 × 38.6 px disc
            // centered on the feet.
            var scale = fading.PoolSize * (1f + fading.PoolSwell * pulse);
            var width = 64f * scale;
            var height = 24f * scale;
            Graphics.DrawGameTexture(
                solGlow,
                new FloatRect(0, 0, solGlow.Width, solGlow.Height),
                new FloatRect(cx - width / 2f, footY + 1f - height / 2f, width, height),
                Tint(fading.Pool, (fading.PoolAlpha + 0.10f * step + 0.15f * pulse) * strength),
                blendMode: fading.PoolBlend);
        }

        // Update runs even when inactive so leftover particles keep moving and get removed once
        // expired, which lets the State eventually empty.
        Update(state, now, dt);

        // With front false every flame is drawn, including Front ones, so those also appear again
        // in DrawFront at reduced strength.
        DrawFlames(state, fading, now, pulse, false);

        // Ghost lifetime depends on the current speed, so already-born ghosts shorten or lengthen
        // as speed changes. The loop runs backwards so RemoveAt does not skip entries.
        var lag = Math.Abs(state.Velocity) > 80f ? 300f : 380f;
        for (var ix = state.Ghosts.Count - 1; ix >= 0; ix--)
        {
            var ghost = state.Ghosts[ix];
            var k = (now - ghost.Born) / lag;
            if (k >= 1f)
            {
                state.Ghosts.RemoveAt(ix);

                continue;
            }

            // Quadratic fade: halfway through life, k = 0.5 gives 0.25, so alpha is 0.42 × 0.25 ≈
            // 0.105.
            var e = (1f - k) * (1f - k);
            Graphics.DrawGameTexture(
                ghost.Mask,
                new FloatRect(0, 0, ghost.Mask.Width, ghost.Mask.Height),
                ghost.Destination,
                Tint(GhostTint, 0.42f * e));
        }

        // Glow rings hugging the body outline; the inner ring beats with the aura.
        if (active)
        {
            // Recomputed each active frame for DrawFront to use; null for styles without BodyTint.
            state.BodyMask = fading.BodyTint != null ? KiCharge.MaskOf(texture, source, 0) : null;
            foreach (var (color, alpha, grow) in fading.Rings)
            {
                // Only the ring with grow 1 beats; wider rings keep their base alpha.
                var beat = grow == 1 ? 0.08f * step + 0.12f * pulse : 0f;
                DrawRing(texture, source, destination, grow, Tint(color, (alpha + beat) * strength), fading.RingBlend);
            }
        }

        // The entry survives until every flame, extra and ghost has expired, so the aura fades out
        // instead of vanishing.
        if (!active && Empty(state))
        {
            States.Remove(entity.Id);
        }
    }

    /// <summary>
    /// Draws the silhouette mask built with the given grow into the destination widened by grow
    /// pixels on every side. For example, grow 2 on a 32 × 48 cell draws 36 × 52 starting 2 px up
    /// and left.
    /// </summary>
    private static void DrawRing(
        IGameTexture texture,
        FloatRect source,
        FloatRect destination,
        int grow,
        Color color,
        GameBlendModes blend)
    {
        var mask = KiCharge.MaskOf(texture, source, grow);
        if (mask == null)
        {
            return;
        }

        Graphics.DrawGameTexture(
            mask,
            new FloatRect(0, 0, mask.Width, mask.Height),
            new FloatRect(
                destination.X - grow,
                destination.Y - grow,
                destination.Width + 2 * grow,
                destination.Height + 2 * grow),
            color,
            blendMode: blend);
    }

    public static void DrawFront(Entity entity, FloatRect destination)
    {
        // Only entities that DrawBehind has given a State are drawn here; this method never spawns
        // or ages anything.
        if (!States.TryGetValue(entity.Id, out var state) || state.Style is not { } style)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        var step = 0.5f + 0.5f * MathF.Sin(now / 900f);
        var pulse = PulseOf(entity, style, now);

        // BodyTintAlpha.max is added at full pulse rather than used as an upper bound. For God the
        // wash ranges from 0.05 to 0.21, so at pulse 1 the tint alpha is 53.
        if (state.Active && style.BodyTint is { } bodyTint && state.BodyMask is { } bodyMask)
        {
            Graphics.DrawGameTexture(
                bodyMask,
                new FloatRect(0, 0, bodyMask.Width, bodyMask.Height),
                destination,
                Tint(bodyTint, style.BodyTintAlpha.min + style.BodyTintAlpha.max * pulse));
        }

        // Only flames flagged Front are drawn here, at 0.55 of their back-pass strength.
        DrawFlames(state, style, now, pulse, true);

        // A halo over the torso.
        if (state.Active && style.Torso is { } torso && Globals.ContentManager.GetTexture(TextureType.Misc, "ki_halo.png") is { } halo)
        {
            var cx = destination.X + destination.Width / 2f;
            // The 36 × 36 halo is centered 28 px above the bottom of the destination.
            var cy = destination.Y + destination.Height - 28;
            Graphics.DrawGameTexture(
                halo,
                new FloatRect(0, 0, halo.Width, halo.Height),
                new FloatRect(cx - 18, cy - 18, 36, 36),
                Tint(torso, style.TorsoAlpha + 0.05f * step + 0.10f * pulse));
        }

        var langue = Globals.ContentManager.GetTexture(TextureType.Misc, "ui_langue.png");
        var point = Globals.ContentManager.GetTexture(TextureType.Misc, "ui_point.png");

        foreach (var extra in state.Extras)
        {
            // Expired extras are skipped here; removal happens in Update during DrawBehind.
            var k = (float)(now - extra.Born) / extra.Life;
            if (k >= 1f)
            {
                continue;
            }

            // Fades in over the first 20% of life, then out: k = 0.6 gives 1 − 0.4/0.8 = 0.5.
            var fade = k < 0.2f ? k / 0.2f : 1f - (k - 0.2f) / 0.8f;

            if (extra.Wisp)
            {
                // Wisps lick upward with the same tongue shape, narrowing as they rise.
                if (langue != null)
                {
                    // Over its life a wisp narrows to half width, grows from 0.8 to 1.3 times its
                    // height, and sways with a sine lean.
                    DrawTongue(langue, extra.X, extra.Y, extra.W * (1f - k * 0.5f), extra.H * (0.8f + k * 0.5f), MathF.Sin(k * 5f + extra.Seed) * 2f, Tint(WispTint, 0.4f * fade), GameBlendModes.None);
                }

                continue;
            }

            // Motes are small rising points.
            if (point != null)
            {
                // Twinkle applies only to styles with MoteAlt and oscillates between 0.2 and 1.0
                // with a period of about 345 ms. Positions are rounded so points land on whole
                // pixels.
                var twinkle = style.MoteAlt != null ? 0.6f + 0.4f * MathF.Sin(now / 55f + extra.Seed) : 1f;
                Graphics.DrawGameTexture(
                    point,
                    new FloatRect(0, 0, point.Width, point.Height),
                    new FloatRect(MathF.Round(extra.X), MathF.Round(extra.Y), extra.Size, extra.Size),
                    Tint(extra.Tint ?? style.MoteTint, 0.85f * fade * twinkle));
            }
        }
    }

    /// <summary>
    /// Runs each layer's renew clock: debt grows by rate per second, one flame per whole unit of
    /// debt.
    /// </summary>
    private static void Emit(
        State state,
        Style style,
        long now,
        long dt,
        long clock,
        FloatRect destination,
        ((int X, int Y)[] Rim, (int X, int Y)[] Solid) shape,
        float beat)
    {
        // No opaque pixels means nothing spawns at all, including wisps and motes.
        if (shape.Rim.Length == 0)
        {
            return;
        }

        var cx = destination.X + destination.Width / 2f;
        // The push center sits at 55% of the height, so flames on the upper body are pushed up and
        // those below pushed down.
        var cy = destination.Y + destination.Height * 0.55f;
        var footY = destination.Y + destination.Height - 2f;
        (int X, int Y)[] topLane = null;

        // Layers beyond the eight Debt slots never emit.
        for (var ix = 0; ix < style.Layers.Length && ix < state.Debt.Length; ix++)
        {
            var layer = style.Layers[ix];
            // Fractional debt carries across frames. For example, Rate 120, PulseRate 0.8, beat 1
            // and dt 16 add 3.456, so three flames spawn and 0.456 carries over.
            state.Debt[ix] += layer.Rate * (1f + style.PulseRate * beat) * dt / 1000f;
            while (state.Debt[ix] >= 1f)
            {
                state.Debt[ix] -= 1f;

                float x;
                float y;
                int sourceY;
                if (layer.From == Origin.Ground)
                {
                    // Ground flames start within 13 px of the center at the feet. Their sourceY is
                    // set to the full height so they count as near the feet for the Front choice.
                    x = cx + Between((-13f, 13f));
                    y = footY + Between((-1.5f, 0.5f));
                    sourceY = (int)destination.Height;
                }
                else
                {
                    (int X, int Y)[] lane;
                    if (layer.From == Origin.Top)
                    {
                        // Built once per Emit call and only when a Top layer needs it: the rim
                        // pixels within 6 rows of the highest rim row.
                        if (topLane == null)
                        {
                            var crown = shape.Rim.Min(point => point.Y);
                            topLane = shape.Rim.Where(point => point.Y <= crown + 6).ToArray();
                        }

                        lane = topLane;
                    }
                    else
                    {
                        // With probability Body a flame starts on any opaque pixel, otherwise on
                        // the rim.
                        lane = layer.Body > 0 && Random.NextDouble() < layer.Body && shape.Solid.Length > 0 ? shape.Solid : shape.Rim;
                    }

                    (int X, int Y) origin = lane[Random.Next(lane.Length)];
                    sourceY = origin.Y;
                    x = destination.X + origin.X + 0.5f;
                    y = destination.Y + origin.Y + 0.5f;
                    // Push the flame outward from the body's center.
                    var dx = x - cx;
                    var dy = y - cy;
                    var dist = MathF.Max(1f, MathF.Sqrt(dx * dx + dy * dy));
                    // The random factor spans 0.55..1.0 of the base push. For example, Push 3 and
                    // beat 0 give at most 3, and a point level with the center then moves 3 + 3 ×
                    // 0.35 = 4.05 px outward.
                    var push = (layer.Push + style.Swell * beat) * (0.55f + 0.45f * (float)Random.NextDouble());
                    // A point exactly on the center line still gets pushed, to a random side.
                    var side = dx != 0 ? MathF.Sign(dx) : Random.Next(2) == 0 ? -1 : 1;
                    x += side * (MathF.Abs(dx) / dist * push + push * style.Side);
                    // Vertical push is damped to 40% so flames mostly spread sideways.
                    y += dy / dist * push * 0.4f;
                }

                // Vy is negative so flames rise. Vx subtracts 0.18 of the smoothed velocity so
                // flames trail behind a moving entity.
                state.Flames.Add(
                    new()
                    {
                        Layer = ix,
                        X = x,
                        Y = y,
                        Born = now,
                        Life = Between(layer.Life),
                        Vy = -Between(layer.Rise),
                        Vx = Between((-3f, 3f)) - state.Velocity * 0.18f,
                        W = Between(layer.Width),
                        H = Between(layer.Height),
                        Seed = (float)(Random.NextDouble() * Math.PI * 2),
                        // Some of a front layer's flames born near the feet draw in front of the body.
                        Front = layer.Front && sourceY > destination.Height - 18 && Random.NextDouble() < 0.3,
                    });
            }
        }

        // Occasional wisps rising from the crown.
        if (style.Wisps > 0 && Random.NextDouble() < dt / 1000.0 * style.Wisps)
        {
            var crown = shape.Rim.Min(point => point.Y);
            state.Extras.Add(
                new()
                {
                    Wisp = true,
                    X = cx + Between((-7f, 7f)),
                    Y = destination.Y + crown - Between((4f, 12f)),
                    Vx = Between((-4f, 4f)) - state.Velocity * 0.2f,
                    Vy = -Between((20f, 30f)),
                    Born = now,
                    Life = Between((500, 800)),
                    W = Between((3, 4.5f)),
                    H = Between((8f, 13f)),
                    Seed = (float)(Random.NextDouble() * Math.PI * 2),
                });
        }

        // Motes rise more often while the aura pulses.
        if (Random.NextDouble() < dt / 1000.0 * style.Motes * (1f + beat))
        {
            AddMote(state, style, now, destination, cx);
        }

        // A burst of motes once per surge cycle, at its peak.
        if (style.Burst > 0)
        {
            // Shifting the clock by SurgePeakMs makes the index change exactly at a surge peak.
            // The first observation after Clear only records the index, so a new aura does not
            // burst at once.
            var cycleIx = (clock - SurgePeakMs) / SurgeMs;
            if (cycleIx != state.SurgeCycle)
            {
                if (state.SurgeCycle != long.MinValue)
                {
                    for (var burst = 0; burst < style.Burst; burst++)
                    {
                        AddMote(state, style, now, destination, cx);
                    }
                }

                state.SurgeCycle = cycleIx;
            }
        }
    }

    /// <summary>
    /// Motes appear within 18 px of the center between 8 px below the top and the bottom of the
    /// destination. One in five is 2 px; with MoteAlt set, 45% take that tint, and the rest are
    /// null and fall back to MoteTint when drawn.
    /// </summary>
    private static void AddMote(State state, Style style, long now, FloatRect destination, float centerX)
    {
        state.Extras.Add(
            new()
            {
                X = centerX + Between((-18f, 18f)),
                Y = destination.Y + Between((8f, destination.Height)),
                Vx = Between((-3f, 3f)) - state.Velocity * 0.25f,
                Vy = -Between(style.MoteRise),
                Born = now,
                Life = Between(style.MoteLife),
                Size = Random.NextDouble() < 0.2 ? 2 : 1,
                Seed = (float)(Random.NextDouble() * Math.PI * 2),
                Tint = style.MoteAlt != null && Random.NextDouble() < 0.45 ? style.MoteAlt : null,
            });
    }

    /// <summary>
    /// Moves every particle by dt seconds and removes expired ones, iterating backwards so removal
    /// does not skip entries.
    /// </summary>
    private static void Update(State state, long now, long dt)
    {
        var k = dt / 1000f;

        for (var ix = state.Flames.Count - 1; ix >= 0; ix--)
        {
            var flame = state.Flames[ix];
            var life = (float)(now - flame.Born) / flame.Life;
            if (life >= 1f)
            {
                state.Flames.RemoveAt(ix);

                continue;
            }

            // Flames sway sideways with a 5 px/s sine, and their rise slows to 60% of Vy by the
            // end of life.
            flame.X += (flame.Vx + MathF.Sin(now / 260f + flame.Seed) * 5f) * k;
            flame.Y += flame.Vy * (1f - life * 0.4f) * k;
        }

        for (var ix = state.Extras.Count - 1; ix >= 0; ix--)
        {
            var extra = state.Extras[ix];
            if (now - extra.Born >= extra.Life)
            {
                state.Extras.RemoveAt(ix);

                continue;
            }

            // Wisps sway with a 6 px/s sine; motes move in straight lines.
            extra.X += (extra.Vx + (extra.Wisp ? MathF.Sin(now / 240f + extra.Seed) * 6f : 0f)) * k;
            extra.Y += extra.Vy * k;
        }
    }

    /// <summary>
    /// With front true, only flames flagged Front are drawn, and at 0.55 strength.
    /// </summary>
    private static void DrawFlames(State state, Style style, long now, float beat, bool front)
    {
        var langue = Globals.ContentManager.GetTexture(TextureType.Misc, "ui_langue.png");
        if (langue == null)
        {
            return;
        }

        foreach (var flame in state.Flames)
        {
            if (front && !flame.Front)
            {
                continue;
            }

            // Skips flames whose layer index does not exist in the given style.
            if (flame.Layer >= style.Layers.Length)
            {
                continue;
            }

            var life = (float)(now - flame.Born) / flame.Life;
            if (life >= 1f)
            {
                continue;
            }

            var layer = style.Layers[flame.Layer];
            // Fade in over the first quarter of life, then out to zero at death.
            var fade = life < 0.25f ? life / 0.25f : 1f - (life - 0.25f) / 0.75f;

            // Pulsing forms stretch their flames taller on the beat.
            var stretch = (0.7f + life * 0.9f) * (1f + style.Tall * beat);
            // Height grows from 0.7 at birth to 1.6 of H at death, times 1 + Tall × beat; for God
            // at beat 1 that is up to 1.3 more.
            var height = flame.H * stretch;

            // One tongue per point, all rolling and stretching the same way, tapered and faded
            // toward the top - like fire climbing a column.
            var lean = flame.Vx * 0.12f + MathF.Sin(now / layer.JitterMs + flame.Seed) * layer.Jitter;

            var depth = front ? 0.55f : 1f;
            // Width tapers from 1.1 to 0.55 of W. drawScale raises alpha by up to half on the
            // beat, and Tint clamps the result at 255.
            var width = flame.W * (1.1f - life * 0.55f);
            var drawScale = 1f + 0.5f * beat;

            DrawTongue(langue, flame.X, flame.Y, width, height, lean, Tint(layer.Tint, layer.Alpha * fade * depth * drawScale), layer.Blend);

            // A hotter, narrower core near the base.
            if (layer.Core != null)
            {
                // The core always uses GameBlendModes.None, whatever the layer's blend is.
                DrawTongue(langue, flame.X, flame.Y, width * 0.45f, height * 0.62f, lean * 0.8f, Tint(layer.Core, layer.CoreAlpha * fade * depth * (1f + 0.4f * beat)), GameBlendModes.None);
            }
        }
    }

    /// <summary>
    /// Skips fully transparent or sub-pixel tongues. Otherwise it draws the texture 16% taller than
    /// h with its top 0.86 of that height above y, so the base dips slightly below y. It is shifted
    /// by half the lean and rotated by atan2(lean, h): lean 2 on h 10 tilts about 11.3°.
    /// </summary>
    private static void DrawTongue(IGameTexture langue, float x, float y, float w, float h, float lean, Color color, GameBlendModes blend)
    {
        if (color.A <= 0 || w <= 0.2f || h <= 0.2f)
        {
            return;
        }

        var renderHeight = h * 1.16f;
        var angle = MathF.Atan2(lean, h) * 180f / MathF.PI;

        Graphics.DrawGameTexture(
            langue,
            new FloatRect(0, 0, langue.Width, langue.Height),
            new FloatRect(x + lean / 2f - w / 2f, y - renderHeight * 0.86f, w, renderHeight),
            color,
            blendMode: blend,
            rotationDegrees: angle);
    }

    private static bool Empty(State state) => state.Flames.Count == 0 && state.Extras.Count == 0 && state.Ghosts.Count == 0;

    /// <summary>
    /// SurgeCycle returns to its sentinel so the next burst waits for a full cycle boundary.
    /// Velocity, LastGhost and Style are left as they are.
    /// </summary>
    private static void Clear(State state)
    {
        state.Flames.Clear();
        state.Extras.Clear();
        state.Ghosts.Clear();
        Array.Clear(state.Debt);
        state.SurgeCycle = long.MinValue;
    }

    /// <summary>
    /// Time of the last sweep; it starts at zero so the first call sweeps.
    /// </summary>
    private static long _lastSweep;

    /// <summary>
    /// Runs at most once every 5 s and drops states not updated in the last 5 s, such as entities
    /// no longer being drawn.
    /// </summary>
    private static void Sweep(long now)
    {
        if (now - _lastSweep < 5000)
        {
            return;
        }

        _lastSweep = now;
        // The keys are copied with ToList because removing from a dictionary while enumerating it
        // throws.
        foreach (var id in States.Where(pair => now - pair.Value.LastUpdate > 5000).Select(pair => pair.Key).ToList())
        {
            States.Remove(id);
        }
    }

    // Scans the sprite cell's opaque pixels: Solid holds every one, Rim those with an open left,
    // right or top neighbour. Rotated atlas entries are skipped.
    internal static ((int X, int Y)[] Rim, (int X, int Y)[] Solid)? ContourOf(IGameTexture texture, FloatRect source)
    {
        var key = (texture, (int)source.X, (int)source.Y, (int)source.Width, (int)source.Height);
        // Only successful scans are stored, so a failing cell is rescanned on every call.
        if (Contours.TryGetValue(key, out var cached))
        {
            return cached;
        }

        try
        {
            if (texture.GetTexture<Microsoft.Xna.Framework.Graphics.Texture2D>() is not { } tex || texture.AtlasReference is { IsRotated: true })
            {
                return null;
            }

            int w = (int)source.Width;
            int h = (int)source.Height;
            int x = (int)source.X;
            int y = (int)source.Y;
            // Atlas entries are read at their offset within the atlas page.
            if (texture.AtlasReference is { } reference)
            {
                x += reference.Bounds.X;
                y += reference.Bounds.Y;
            }

            var colors = new Microsoft.Xna.Framework.Color[w * h];
            // Reads the cell row by row into colors; any exception here or below makes the method
            // return null.
            tex.GetData(0, new Microsoft.Xna.Framework.Rectangle(x, y, w, h), colors, 0, colors.Length);

            // A pixel counts as opaque above alpha 40. Anything outside the cell counts as open,
            // so pixels on the cell's border are always rim.
            bool Opaque(int px, int py) => px >= 0 && py >= 0 && px < w && py < h && colors[py * w + px].A > 40;

            var rim = new List<(int X, int Y)>();
            var solid = new List<(int X, int Y)>();
            for (var py = 0; py < h; py++)
            {
                for (var px = 0; px < w; px++)
                {
                    if (!Opaque(px, py))
                    {
                        continue;
                    }

                    solid.Add((px, py));
                    // The pixel below is not checked, so a pixel open only underneath is not rim
                    // and flames do not start from undersides.
                    if (!Opaque(px - 1, py) || !Opaque(px + 1, py) || !Opaque(px, py - 1))
                    {
                        rim.Add((px, py));
                    }
                }
            }

            // Keep the cache bounded.
            if (Contours.Count > 256)
            {
                Contours.Clear();
            }

            var shape = (rim.ToArray(), solid.ToArray());
            Contours[key] = shape;

            return shape;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rate is flames per second; Life is an inclusive ms range; Rise, Width and Height are pixel
    /// ranges, Rise in px/s. Body is the chance of spawning on a solid pixel. Jitter is the sway
    /// amplitude and JitterMs the sine's time divisor. Core adds an inner tongue when set.
    /// </summary>
    private sealed class Layer
    {
        public required float Rate;
        public required (int Min, int Max) Life;
        public required (float Min, float Max) Rise;
        public required (float Min, float Max) Width;
        public required (float Min, float Max) Height;
        public required float Push;
        public required Color Tint;
        public required float Alpha;
        public required GameBlendModes Blend;
        public bool Front;
        public float Body;
        public float Jitter = 1.2f;
        public float JitterMs = 340;
        public Origin From;
        public Color Core;
        public float CoreAlpha;
    }

    /// <summary>
    /// Where a layer's flames are born: along the body outline, at the crown, or at the feet.
    /// </summary>
    private enum Origin { Edge, Top, Ground }

    /// <summary>
    /// Rings holds a tint, base alpha and grow in pixels. Swell adds push per unit of pulse, Side
    /// adds sideways push as a fraction of push, and Tall stretches flames on the beat. Wisps and
    /// Motes are approximate spawns per second.
    /// </summary>
    private sealed class Style
    {
        public required Layer[] Layers;
        public required (Color Tint, float Alpha, int Grow)[] Rings;
        public required GameBlendModes RingBlend;
        public required Color Pool;
        public required float PoolAlpha;
        public required GameBlendModes PoolBlend;
        public Color Torso;
        public bool Ghosts;
        public float Wisps;
        public required float Motes;
        public required Color MoteTint;
        public bool Beats;
        public bool Surges;
        public float Swell = 2f;
        public float PulseRate = 1f;
        public float PoolSize = 1f;
        public float PoolSwell;
        public float TorsoAlpha = 0.16f;
        public float Tall;
        public Color BodyTint;
        public (float min, float max) BodyTintAlpha;
        public float Side = 0.35f;
        public Color MoteAlt;
        public (float Min, float Max) MoteRise = (8, 24);
        public (int Min, int Max) MoteLife = (600, 1200);
        public int Burst;
    }

    /// <summary>
    /// Debt has eight slots, which caps how many layers can emit. SurgeCycle uses long.MinValue to
    /// mean no cycle seen yet, and LastCenterX NaN means no position baseline.
    /// </summary>
    private sealed class State
    {
        public readonly List<Flame> Flames = new();
        public readonly float[] Debt = new float[8];
        public long SurgeCycle = long.MinValue;
        public readonly List<Extra> Extras = new();
        public readonly List<Ghost> Ghosts = new();
        public float LastCenterX = float.NaN;
        public Style Style;
        public IGameTexture BodyMask;
        public long LastUpdate;
        public long LastGhost;
        public float Velocity;
        public bool Active;
    }

    /// <summary>
    /// Positions are screen pixels, velocities are px/s, and Born and Life are ms. Layer indexes
    /// the Layers of the style active at spawn.
    /// </summary>
    private sealed class Flame
    {
        public int Layer;
        public float X;
        public float Y;
        public float Vx;
        public float Vy;
        public float W;
        public float H;
        public float Seed;
        public long Born;
        public long Life;
        public bool Front;
    }

    /// <summary>
    /// Either a wisp, which uses W and H, or a mote, which uses Size. A null Tint means the style's
    /// MoteTint.
    /// </summary>
    private sealed class Extra
    {
        public bool Wisp;
        public float X;
        public float Y;
        public float Vx;
        public float Vy;
        public float W;
        public float H;
        public float Seed;
        public float Size;
        public long Born;
        public long Life;
        public Color Tint;
    }

    /// <summary>
    /// A snapshot of the sprite silhouette and where it was drawn, faded out by DrawBehind.
    /// </summary>
    private sealed class Ghost
    {
        public IGameTexture Mask;
        public FloatRect Destination;
        public long Born;
    }
}
