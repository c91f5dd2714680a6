/*
 * Animates a ki charge around entities, keeping one Charge record per entity id and several
 * particle lists shared by every charge. Start creates a record, plays the intro sound and throws
 * an initial burst; Stop captures the current opacity and begins a release fade. Draw must run
 * each frame: it advances each charge by a clamped time step, escalates its tier, hands the intro
 * sound over to a loop and emits streaks, bolts and dust, and it drops a record once its entity is
 * gone or every released effect has settled. DrawAura and DrawGlow render one entity's layers
 * behind and over its sprite, DrawSky handles flashes and airborne particles, and sprite
 * silhouettes are rebuilt from texture pixels, encoded as PNG and cached.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Intersect.Client.Core;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using FloatRect = Intersect.Client.Framework.GenericClasses.FloatRect;
using Timing = Intersect.Framework.Core.Timing;

namespace Intersect.Client.Entities;

/// <summary>
/// Client-side presentation of a ki charge.
/// </summary>
public static class KiCharge
{
    /// <summary>
    /// Seven colours, each with one job: Edge, Outer, Mid and Core tint the aura sheet rows and
    /// halos, Spark feeds the streak colours, Bolt tints the electric arcs and Ground tints the
    /// bright patch under the feet.
    /// </summary>
    private sealed record Palette(
        Color Edge,
        Color Outer,
        Color Mid,
        Color Core,
        Color Spark,
        Color Bolt,
        Color Ground
    );

    /// <summary>
    /// Chosen when the entity has no transformed sprite; sparks and flashes also use its Spark and
    /// Core colours whatever the entity's palette is.
    /// </summary>
    private static readonly Palette Base = new(
        C(96, 128, 186),
        C(168, 196, 236),
        C(222, 236, 255),
        C(255, 255, 255),
        C(200, 228, 255),
        C(150, 200, 255),
        C(170, 205, 255)
    );

    /// <summary>
    /// Fallback for any transformed sprite whose name matches none of the words checked in
    /// PaletteOf.
    /// </summary>
    private static readonly Palette SuperGalvoria = new(
        C(196, 116, 20),
        C(255, 196, 60),
        C(255, 232, 130),
        C(255, 252, 225),
        C(255, 236, 150),
        C(160, 215, 255),
        C(255, 205, 90)
    );

    private static readonly Palette Kaioken = new(
        C(150, 20, 24),
        C(236, 58, 50),
        C(255, 140, 110),
        C(255, 236, 226),
        C(255, 180, 160),
        C(255, 200, 180),
        C(255, 110, 90)
    );

    private static readonly Palette Blue = new(
        C(20, 96, 170),
        C(70, 180, 255),
        C(170, 232, 255),
        C(240, 252, 255),
        C(150, 225, 255),
        C(190, 240, 255),
        C(90, 190, 255)
    );

    private static readonly Palette God = new(
        C(160, 30, 70),
        C(250, 90, 140),
        C(255, 170, 200),
        C(255, 236, 244),
        C(255, 190, 215),
        C(255, 210, 230),
        C(255, 120, 170)
    );

    /// <summary>
    /// Dust and debris shadows use these fixed colours whatever the palette is.
    /// </summary>
    private static readonly Color Dust = new(255, 232, 218, 184);
    private static readonly Color DebrisShadow = new(255, 20, 18, 14);

    /// <summary>
    /// The Color constructor takes alpha first, so this builds a fully opaque colour from three
    /// channels.
    /// </summary>
    private static Color C(int r, int g, int b) => new(255, r, g, b);

    /// <summary>
    /// Keeps the RGB channels and replaces alpha with alpha * 255 clamped to 0..255, so callers can
    /// pass factors above 1 or below 0; 1.18 gives 255 and 0.5 gives 127.
    /// </summary>
    private static Color Tint(Color color, float alpha) =>
        new((int)System.Math.Clamp(alpha * 255f, 0f, 255f), (int)color.R, (int)color.G, (int)color.B);

    /// <summary>
    /// Keyed by entity id; an entry stays here through the release fade until Draw finds all its
    /// debris and dust settled.
    /// </summary>
    private static readonly Dictionary<Guid, Charge> Charges = new();

    /// <summary>
    /// Streaks, bolts, sparks and flashes belong to no charge, so they keep animating after the
    /// charge that spawned them is removed.
    /// </summary>
    private static readonly List<Streak> Streaks = new();
    private static readonly List<Bolt> Bolts = new();
    private static readonly List<Speck> Sparks = new();
    private static readonly List<Flash> Flashes = new();

    private static readonly Random Noise = new();

    /// <summary>
    /// Time of the previous Draw; 0 means no frame yet, which makes the first time step 0.
    /// </summary>
    private static long _lastUpdate;
    /// <summary>
    /// Reset and recomputed on every Draw; true when at least one tracked entity is airborne, which
    /// moves the shared particles into DrawSky.
    /// </summary>
    private static bool _enVol;

    /// <summary>
    /// Per-entity state; its debris and dust lists are owned here and are dropped with the record.
    /// </summary>
    private sealed class Charge
    {
        public long StartedAt;

        /// <summary>
        /// Opacity at the instant the charge stops, so a quick release fades
        /// out from where it was instead of from full.
        /// </summary>
        public float ReleaseFrom;

        /// <summary>
        /// StoppedAt stays -1 while charging and holds the stop time once released, so Stopping is
        /// simply whether that time is set.
        /// </summary>
        public bool Stopping => StoppedAt >= 0;
        public long StoppedAt = -1;

        /// <summary>1 base -> 2 over Tier2Ms -> 3 once the action gauge is full.</summary>
        public int Tier = 1;

        public long NextSurgeAt;
        /// <summary>
        /// Starts far in the past so SurgeNow and Look see no pulse in progress before the first
        /// Surge call.
        /// </summary>
        public long SurgeAt = -100000;
        public float SurgeForce;

        /// <summary>
        /// Set to the start time so the first Update after Start emits streaks straight away.
        /// </summary>
        public long NextStreakAt;
        public long NextBoltAt;

        /// <summary>
        /// Offsets the looping frame index so that entities charging at the same time do not
        /// animate in lockstep; masked to a non-negative value.
        /// </summary>
        public int Seed;

        public MapSound IntroSound;
        public MapSound LoopSound;

        public readonly List<Debris> Debris = new();
        public readonly List<Speck> DustSpecks = new();
    }

    /// <summary>
    /// One piece of ground rubble. X and GroundY are its footprint on the ground, Height is how far
    /// above it the sprite floats, Target is the hover height it eases toward and Rise sets how
    /// fast.
    /// </summary>
    private sealed class Debris
    {
        public float X;
        public float GroundY;
        public float Height;
        public float Target;
        public float Rise;
        public float Phase;
        /// <summary>
        /// Positive means moving down: Update subtracts Vy * dt from Height.
        /// </summary>
        public float Vy;
        /// <summary>
        /// Only the parity of its integer part is read, to pick one of two sprite frames.
        /// </summary>
        public float Spin;

        public int Shape;
        /// <summary>
        /// Spawn time; the piece is neither updated nor drawn before this.
        /// </summary>
        public long At;

        /// <summary>0 floating, 1 falling back down, 2 resting on the ground.</summary>
        public int State;

        public long LandedAt;
    }

    /// <summary>
    /// Shared by dust (drawn with drag in DrawDust) and sparks (drawn with gravity in DrawSparks);
    /// velocities are pixels per second, At and Life are milliseconds.
    /// </summary>
    private readonly record struct Speck(float X, float Y, float Vx, float Vy, long At, long Life, int Size);

    /// <summary>
    /// A rising pixel trail; Length pixels plus two are drawn downward from the head position.
    /// </summary>
    private readonly record struct Streak(
        float X,
        float Y,
        float Vx,
        float Vy,
        long At,
        long Life,
        int Length,
        Color Head,
        Color Tail
    );

    /// <summary>
    /// A short electric arc from (X, Y) in direction Angle; Points holds the current zigzag and is
    /// rebuilt by Jitter.
    /// </summary>
    private sealed class Bolt
    {
        public float X;
        public float Y;
        public float Angle;
        public float Length;
        public long Until;
        public long JitteredAt;
        public Color Glow;
        public (float X, float Y)[] Points = System.Array.Empty<(float X, float Y)>();
    }

    /// <summary>
    /// Duration of the wind-up ramp: intensity reaches 1 after 900 ms. Draw also uses it as the
    /// wait after debris lands before a released charge can be removed.
    /// </summary>
    private static long RampMs => 900;

    private static long FrameMs => 55;

    private static long Tier2Ms => 1000;

    /// <summary>
    /// Tier 3 needs at least 1700 ms of charging; an entity without a known ki maximum reaches it
    /// at 2900 ms instead.
    /// </summary>
    private static long MaxMinimumMs => 1700;

    private static long MaxFallbackMs => 2900;

    /// <summary>
    /// Time between pulses at tier 2 (720 ms) and at tier 3 (540 ms).
    /// </summary>
    private static long SurgeCalmMs => 720;
    private static long SurgeMaxMs => 540;
    /// <summary>
    /// How long the pulse sheet replaces the looping one after each Surge, longer at tier 3.
    /// </summary>
    private static long SurgeShowMs => 150;
    private static long SurgeShowMaxMs => 190;

    /// <summary>
    /// Length of the release fade; Intensity falls linearly from ReleaseFrom to 0 over it.
    /// </summary>
    private static long ReleaseMs => 320;

    /// <summary>
    /// The loop sound is started this long after Start.
    /// </summary>
    private static long IntroDurationMs => 1550;

    /// <summary>
    /// Every sheet is a grid of 12 columns of 72x160 frames; the anchor pixel (36, 146) of a frame
    /// is placed on the feet.
    /// </summary>
    private const int FrameWidth = 72;
    private const int FrameHeight = 160;
    private const int AnchorX = 36;
    private const int AnchorY = 146;
    private const int Frames = 12;

    /// <summary>
    /// Rows 0 to 3 are drawn behind the character in DrawAura, rows 4 and 5 over it in DrawGlow.
    /// </summary>
    private const int RowEdge = 0;
    private const int RowOuter = 1;
    private const int RowMid = 2;
    private const int RowCore = 3;
    private const int RowFrontOuter = 4;
    private const int RowFrontCore = 5;

    /// <summary>
    /// See Look: the first sheet plays during the ramp and the release, the second and third loop
    /// below and at tier 3, and the fourth shows briefly after each pulse.
    /// </summary>
    private const string SheetBirth = "ki_charge_naissance.png";
    private const string SheetCalm = "ki_charge_calme.png";
    private const string SheetMax = "ki_charge_max.png";
    private const string SheetSurge = "ki_charge_pulsation.png";

    private const float Drag = 4f;

    /// <summary>
    /// Starts the charge. Aura_intro.wav plays when this begins and
    /// Aura_boucle.wav loops once that intro is done.
    /// </summary>
    public static void Start(Entity entity)
    {
        // A charge already running is left alone; one that is still fading out is replaced by a
        // fresh record, which also discards its old debris and dust.
        if (Charges.TryGetValue(entity.Id, out var existing) && !existing.Stopping)
        {
            return;
        }

        // A restart during the release fade stops the old sounds first, so two
        // intros or two loops never stack on the same entity.
        existing?.IntroSound?.Stop();
        existing?.LoopSound?.Stop();

        // Foot position is read from the entity's WorldPos here, while the draw methods use the
        // bounds they are given.
        var now = Timing.Global.Milliseconds;
        var (fx, fy) = Feet(entity);

        var charge = new Charge
        {
            StartedAt = now,
            NextStreakAt = now,
            NextSurgeAt = now + Tier2Ms,
            Seed = entity.Id.GetHashCode() & 0x7fff,
            IntroSound = Core.Audio.AddMapSound("Aura_intro.wav", entity.X, entity.Y, entity.MapId, false, 0, 14, entity),
        };

        // Written before anything else reads the dictionary, so a restart overwrites the fading
        // record in place.
        Charges[entity.Id] = charge;
        Meteo.ChargeDeKi(entity, true);

        // Flash at 30 pixels above the feet, living 200 ms with radius 20; DrawFlashes turns that
        // into a 36-pixel-wide column.
        Flashes.Add(new Flash(fx, fy - 30, now, 200, 20));

        // 34 specks at 40 to 110 px/s, with their vertical speed scaled by 0.3 so the burst
        // spreads across the ground.
        BlowDust(charge, fx, fy, now, 34, 40f, 110f, 0.3f);

        // Only the locally controlled entity shakes the camera.
        if (ReferenceEquals(entity, Globals.Me))
        {
            CombatFeedback.StartShake(2f, 160);
        }
    }

    /// <summary>
    /// Releases the charge. The aura collapses in on itself over the same sprite,
    /// and the debris sinks, tilts and settles instead of vanishing.
    /// </summary>
    public static void Stop(Entity entity)
    {
        // Unknown entities and charges already releasing are ignored, so repeated Stop calls are
        // harmless.
        if (!Charges.TryGetValue(entity.Id, out var charge) || charge.Stopping)
        {
            return;
        }

        charge.IntroSound?.Stop();
        charge.LoopSound?.Stop();

        var now = Timing.Global.Milliseconds;

        // ReleaseFrom must be captured before StoppedAt is set, because Intensity switches to its
        // release formula as soon as Stopping is true; a stop 450 ms into the ramp starts the fade
        // from 0.5.
        charge.ReleaseFrom = Intensity(charge, now);
        charge.StoppedAt = now;

        Meteo.ChargeDeKi(entity, false);

        // Only floating pieces start falling, with zero speed, so gravity in Update brings them
        // down; pieces already falling or resting keep their state.
        foreach (var debris in charge.Debris.Where(debris => debris.State == 0))
        {
            debris.State = 1;
            debris.Vy = 0;
        }

        var (fx, fy) = Feet(entity);

        // 14 sparks are thrown upward in a fan: -PI/2 points up on screen and the random offset
        // spreads them about 1.1 radians either side, at 40 to 100 px/s, living 300 to 549 ms.
        for (var index = 0; index < 14; index++)
        {
            var angle = -System.Math.PI / 2 + ((float)Noise.NextDouble() - 0.5f) * 2.2f;
            var speed = 40f + (float)Noise.NextDouble() * 60f;

            Sparks.Add(
                new Speck(
                    fx + ((float)Noise.NextDouble() - 0.5f) * 16,
                    fy - 20 - (float)Noise.NextDouble() * 20,
                    (float)System.Math.Cos(angle) * speed,
                    (float)System.Math.Sin(angle) * speed,
                    now,
                    300 + Noise.Next(250),
                    1
                )
            );
        }

        // A smaller and slower dust puff than the one at Start.
        BlowDust(charge, fx, fy, now, 16, 18f, 44f, 0.3f);
    }

    /// <summary>
    /// Drops every charge at once, stopping their sounds and clearing all effects.
    /// </summary>
    public static void Clear()
    {
        // Sounds are stopped before the records are dropped, since nothing else holds them.
        foreach (var charge in Charges.Values)
        {
            charge.IntroSound?.Stop();
            charge.LoopSound?.Stop();
        }

        // Each charge's debris and dust live inside its record, so clearing the dictionary removes
        // them; the shared lists are cleared separately below.
        Charges.Clear();

        Meteo.ChargesEffacees();

        Streaks.Clear();
        Bolts.Clear();
        Sparks.Clear();
        Flashes.Clear();
    }

    /// <summary>
    /// 0 while it has barely started, 1 once it has ramped up, back down to 0.
    /// </summary>
    private static float Intensity(Charge charge, long now)
    {
        if (!charge.Stopping)
        {
            // Linear ramp over RampMs: 450 ms after Start gives 0.5, and anything from 900 ms on
            // gives 1.
            return System.Math.Clamp((now - charge.StartedAt) / (float)RampMs, 0f, 1f);
        }

        // Scales the value captured at Stop down to 0 over ReleaseMs: with ReleaseFrom 0.5, 160 ms
        // after the stop gives 0.5 * 0.5 = 0.25 and 320 ms gives 0.
        return charge.ReleaseFrom *
               System.Math.Clamp(1f - (now - charge.StoppedAt) / (float)ReleaseMs, 0f, 1f);
    }

    /// <summary>
    /// The flare that accompanies the pulsation overlay.
    /// </summary>
    private static float SurgeNow(Charge charge, long now)
    {
        // Exponential decay with a 90 ms time constant, cut to zero at 260 ms: with force 1.4, 90
        // ms after the pulse gives about 0.52, and just before the cut about 0.08.
        var age = now - charge.SurgeAt;
        return age < 0 || age >= 260 ? 0 : charge.SurgeForce * MathF.Exp(-age / 90f);
    }

    /// <summary>
    /// Bottom centre of the entity, two pixels above its lowest row; the ground
    /// effects anchor here.
    /// </summary>
    private static (float X, float Y) Feet(Entity entity)
    {
        var rect = entity.WorldPos;

        // Two pixels up from the bottom edge, matching the fy computed from bounds in DrawAura and
        // DrawGlow.
        return (rect.X + rect.Width / 2f, rect.Y + rect.Height - 2);
    }

    private static Palette PaletteOf(Entity entity)
    {
        var sprite = entity.TransformedSprite;

        if (string.IsNullOrEmpty(sprite))
        {
            return Base;
        }

        var lower = sprite.ToLowerInvariant();

        // Order matters: a name containing "ssgss" also contains "ssg", and it resolves to Blue
        // only because this test runs first.
        if (lower.Contains("blue") || lower.Contains("ssb") || lower.Contains("ssgss"))
        {
            return Blue;
        }

        if (lower.Contains("god") || lower.Contains("ssg") || lower.Contains("rose"))
        {
            return God;
        }

        // Any other non-empty sprite name falls through to SuperGalvoria.
        return lower.Contains("kaioken") ? Kaioken : SuperGalvoria;
    }

    private static bool KiFull(Entity entity)
    {
        var max = entity.MaxVital[(int)Vital.Mana];

        // A zero or negative maximum never counts as full, so entities without ki vitals go
        // through the fallback timer in Update instead.
        return max > 0 && entity.Vital[(int)Vital.Mana] >= max;
    }

    private static bool KiKnown(Entity entity)
    {
        return entity.MaxVital[(int)Vital.Mana] > 0;
    }

    /// <summary>
    /// Which 72x160 frame is being drawn, and how big.
    /// </summary>
    private static (string Sheet, int Frame, float Height, float Width) Look(
        Charge charge,
        long now,
        float intensity
    )
    {
        // While ramping or releasing, the first sheet is used and its frame follows progress
        // rather than the clock.
        if (charge.Stopping || now - charge.StartedAt < RampMs)
        {
            // Ramping steps through frames by elapsed time, e.g. 450 ms gives 450 * 12 / 900 = 6;
            // releasing derives the frame from intensity, e.g. 0.5 gives ceil(6) - 1 = 5, so the
            // sheet plays backward as the aura fades; intensity 0 would give -1 and is clamped to
            // 0.
            var ramp = charge.Stopping
                ? System.Math.Clamp((int)MathF.Ceiling(intensity * 12) - 1, 0, 11)
                : System.Math.Clamp((int)((now - charge.StartedAt) * 12 / RampMs), 0, 11);

            // Frame 6 gives progress 7/12, about 0.58.
            var progress = (ramp + 1) / 12f;

            // Height and width only size the halos in DrawAura, not the sheet frames. Progress
            // 7/12 gives height 76 * (0.35 + 0.65 * 0.58) ≈ 55.4 and width 13.5 * (0.6 + 0.4 *
            // 0.58) ≈ 11.25.
            return (SheetBirth, ramp, 76f * (0.35f + 0.65f * progress), 13.5f * (0.6f + 0.4f * progress));
        }

        // Past the ramp the frame loops with the clock, advancing every 55 ms and offset by Seed.
        var frame = (int)((now / FrameMs + charge.Seed) % Frames);

        // After each Surge the pulse sheet shows for 150 ms, or 190 ms at tier 3, before the
        // looping sheet returns.
        var surgeMs = charge.Tier >= 3 ? SurgeShowMaxMs : SurgeShowMs;

        if (now - charge.SurgeAt < surgeMs)
        {
            return (SheetSurge, frame, 76f * 1.45f, 13.5f * 1.232f);
        }

        // Tier 3 switches to the third sheet and enlarges the halo size by 16 % in height and 10 %
        // in width.
        return charge.Tier < 3
            ? (SheetCalm, frame, 76f, 13.5f)
            : (SheetMax, frame, 76f * 1.16f, 13.5f * 1.1f);
    }

    /// <summary>
    /// The energy behind the character: a halo and a bright patch at their feet,
    /// the dust and rear debris, then the aura sheet itself and a pale silhouette
    /// over the body.
    /// </summary>
    public static void DrawAura(
        Entity entity,
        FloatRect bounds,
        IGameTexture texture = null,
        FloatRect  source = default
    )
    {
        // Entities that are not charging draw nothing here, so callers can invoke this for every
        // entity.
        if (!Charges.TryGetValue(entity.Id, out var charge))
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        var intensity = Intensity(charge, now);

        // Rounded so every layer lands on whole pixels.
        var fx = MathF.Round(bounds.X + bounds.Width / 2f);
        var fy = MathF.Round(bounds.Y + bounds.Height - 2);

        var palette = PaletteOf(entity);
        var surge = SurgeNow(charge, now);

        if (intensity > 0)
        {
            // Both halos sit above the feet, scaled from Look's size, and brighten by up to 80 %
            // of the surge value during a pulse.
            var (_, _, height, width) = Look(charge, now, intensity);

            // Drawn big and soft rather than wrapped around the silhouette, so the
            // character reads as the thing generating the energy.
            var halo = Globals.ContentManager.GetTexture(TextureType.Misc, "ki_halo.png");

            if (halo != null)
            {
                DrawCentered(
                    halo,
                    fx,
                    fy - height * 0.4f,
                    width * 4.2f,
                    height * 1.24f,
                    Tint(palette.Outer, 0.2f * intensity * (1 + 0.8f * surge)),
                    GameBlendModes.None
                );

                DrawCentered(
                    halo,
                    fx,
                    fy - height * 0.3f,
                    width * 2.2f,
                    height * 0.84f,
                    Tint(palette.Core, 0.16f * intensity * (1 + 0.8f * surge)),
                    GameBlendModes.None
                );
            }

            var sun = Globals.ContentManager.GetTexture(TextureType.Misc, "ki_charge_sol.png");

            if (sun != null)
            {
                // The ground patch grows by 20 % of the surge value, e.g. 32 % at the tier-3 surge
                // of force 1.6.
                var size = 1f + 0.2f * surge;

                DrawCentered(
                    sun,
                    fx,
                    fy + 1,
                    sun.Width * size,
                    sun.Height * size,
                    Tint(palette.Ground, 0.32f * intensity * (1 + 0.5f * surge)),
                    GameBlendModes.None
                );
            }
        }

        // Dust and rear debris are drawn even at intensity 0, so after the fade they keep falling
        // and settling until Draw removes the charge.
        DrawDust(charge, now);
        DrawDebris(charge, fy, false);

        IGameTexture sheetTexture;

        // Nothing more is drawn once the release has faded out or the sheet texture cannot be
        // loaded.
        if (intensity <= 0 || (sheetTexture = Globals.ContentManager.GetTexture(TextureType.Misc, Look(charge, now, intensity).Sheet)) == null)
        {
            return;
        }

        // Look is called again with the same time and intensity, so it returns the same frame as
        // the sheet chosen above.
        var (_, frame, _, _) = Look(charge, now, intensity);
        // The sheet layers reach full strength at intensity 1 / 1.4 ≈ 0.71, earlier than the
        // halos.
        var factor = System.Math.Min(1f, intensity * 1.4f);

        DrawLayer(sheetTexture, frame, RowEdge, fx, fy, Tint(palette.Edge, 0.45f * factor), GameBlendModes.Add);
        DrawLayer(sheetTexture, frame, RowOuter, fx, fy, Tint(palette.Outer, 0.55f * factor), GameBlendModes.Add);
        DrawLayer(sheetTexture, frame, RowMid, fx, fy, Tint(palette.Mid, 0.62f * factor), GameBlendModes.Add);
        DrawLayer(sheetTexture, frame, RowCore, fx, fy, Tint(palette.Core, 0.5f * factor), GameBlendModes.None);

        // The entity's own silhouette is sampled again in a pale colour and drawn
        // on top at a low level, so the body picks up the energy instead of the
        // tint sitting in a detached box.
        if (texture != null && source.Width > 0)
        {
            // With grow 1 the mask is two pixels larger than the source in each dimension, which
            // the destination rectangle below matches by growing the bounds by one pixel on each
            // side.
            var mask = MaskOf(texture, source, 1);

            if (mask != null)
            {
                // Pulses with a sine of period 2π * 70 ≈ 440 ms; the sum can exceed 1 during a
                // strong surge and Tint clamps it.
                var shine = (0.5f + 0.2f * MathF.Sin(now / 70f) + 0.3f * surge) * intensity;

                Core.Graphics.DrawGameTexture(
                    mask,
                    new FloatRect(0, 0, mask.Width, mask.Height),
                    new FloatRect(bounds.X - 1, bounds.Y - 1, bounds.Width + 2, bounds.Height + 2),
                    Tint(palette.Core, shine),
                    null,
                    GameBlendModes.None
                );
            }
        }
    }

    /// <summary>
    /// The light over the character: the sprite drawn again in the aura colour,
    /// the front rows of the aura sheet and the debris in front of the feet.
    /// </summary>
    public static void DrawGlow(Entity entity, IGameTexture texture, FloatRect source, FloatRect destination)
    {
        if (!Charges.TryGetValue(entity.Id, out var charge))
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        var intensity = Intensity(charge, now);
        var palette = PaletteOf(entity);
        var surge = SurgeNow(charge, now);

        var fx = MathF.Round(destination.X + destination.Width / 2f);
        var fy = MathF.Round(destination.Y + destination.Height - 2);

        if (intensity > 0)
        {
            // A faint tint between 0.03 and 0.13 of intensity, plus up to 0.2 times the surge
            // value, laid over the sprite itself.
            var glow = (0.08f + 0.05f * MathF.Sin(now / 95f) + 0.2f * surge) * intensity;

            Core.Graphics.DrawGameTexture(
                texture,
                source,
                destination,
                Tint(palette.Mid, glow),
                null,
                GameBlendModes.None
            );

            // Uses the same sheet and frame choice as DrawAura, so the front rows line up with the
            // rear ones.
            var (sheet, frame, _, _) = Look(charge, now, intensity);
            var sheetTexture = Globals.ContentManager.GetTexture(TextureType.Misc, sheet);

            if (sheetTexture != null)
            {
                DrawLayer(sheetTexture, frame, RowFrontOuter, fx, fy, Tint(palette.Outer, 0.45f * intensity), GameBlendModes.Add);
                DrawLayer(sheetTexture, frame, RowFrontCore, fx, fy, Tint(palette.Core, 0.45f * intensity), GameBlendModes.None);
            }
        }

        // Only pieces whose ground line is at or below the feet are drawn in this pass; the rest
        // went under the character in DrawAura.
        DrawDebris(charge, fy, true);
    }

    /// <summary>
    /// A white silhouette built from the entity's own sprite, a little larger than
    /// the original so an outline holds around it.
    ///
    /// Cached per sprite rectangle; the cache is emptied once it grows past 192
    /// entries.
    /// </summary>
    internal static IGameTexture MaskOf(IGameTexture texture, FloatRect source, int grow)
    {
        // The key holds the texture reference, the integer source rectangle and the growth, so
        // each sprite frame gets its own mask.
        var key = (texture, (int)source.X, (int)source.Y, (int)source.Width, (int)source.Height, grow);

        if (Silhouettes.TryGetValue(key, out var cached))
        {
            return cached;
        }

        try
        {
            var xna = texture.GetTexture<Microsoft.Xna.Framework.Graphics.Texture2D>();

            // Rotated atlas entries are not handled; returning null leaves the body untinted.
            if (xna == null || texture.AtlasReference is { IsRotated: true })
            {
                return null;
            }

            var width = key.Item4;
            var height = key.Item5;

            // The rectangle is local to the sprite, so it has to be shifted into
            // atlas space before it can be read back out of the texture.
            var sourceX = key.Item2;
            var sourceY = key.Item3;

            if (texture.AtlasReference is { } atlas)
            {
                sourceX += atlas.Bounds.X;
                sourceY += atlas.Bounds.Y;
            }

            // GetData reads the rectangle into a row-major array of width * height pixels.
            var pixels = new Microsoft.Xna.Framework.Color[width * height];

            xna.GetData(
                0,
                new Microsoft.Xna.Framework.Rectangle(sourceX, sourceY, width, height),
                pixels,
                0,
                pixels.Length
            );

            // The output gains grow pixels on every side, so a 32x48 source with grow 1 becomes
            // 34x50.
            var side = width + 2 * grow;
            var height2 = height + 2 * grow;
            var rgba = new byte[side * height2 * 4];

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // Pixels at least half opaque (alpha 128 or more) count as part of the
                    // silhouette; the rest stay transparent in the zero-filled output.
                    if (pixels[y * width + x].A < 128)
                    {
                        continue;
                    }

                    // Each solid pixel stamps a (2 * grow + 1)-pixel square whose top-left sits at
                    // its own position in the larger output; since the output is shifted by grow,
                    // the square is centred on the pixel and the shape widens by grow in every
                    // direction.
                    for (var dy = 0; dy <= 2 * grow; dy++)
                    {
                        for (var dx = 0; dx <= 2 * grow; dx++)
                        {
                            // Four bytes per pixel, in RGBA order.
                            var target = ((y + dy) * side + (x + dx)) * 4;

                            rgba[target] = rgba[target + 1] = rgba[target + 2] = 255;
                            rgba[target + 3] = 255;
                        }
                    }
                }
            }

            // Encoding to PNG lets the renderer load the mask through its normal stream-based
            // texture factory.
            var png = Png(rgba, side, height2);

            // The whole cache is dropped once it already holds more than 192 masks, just before
            // the new one is stored.
            if (Silhouettes.Count > 192)
            {
                Silhouettes.Clear();
            }

            // The name encodes the texture name, source position, size and growth, so different
            // frames get distinct names.
            var made = Core.Graphics.Renderer.CreateTextureFromStreamFactory(
                $"ki_silhouette/{texture.Name}_{key.Item2}_{key.Item3}_{width}x{height}_{grow}",
                () => new MemoryStream(png)
            );

            Silhouettes[key] = made;

            return made;
        }
        catch
        {
            // Without the mask the body simply stays untinted.
            return null;
        }
    }

    // Minimal PNG encoder for the RGBA silhouettes.
    private static byte[] Png(byte[] rgba, int width, int height)
    {
        // Writes an 8-bit RGBA PNG made of one IHDR, one IDAT and one IEND chunk.
        using var output = new MemoryStream();

        // The fixed eight-byte PNG signature.
        output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

        // IHDR data: big-endian width and height, then bit depth, colour type, compression, filter
        // and interlace bytes; the last three stay 0.
        var header = new byte[13];
        WriteInt(header, 0, width);
        WriteInt(header, 4, height);
        // Bit depth 8 with colour type 6, which the PNG standard defines as RGBA with alpha.
        header[8] = 8;
        header[9] = 6;

        Chunk(output, "IHDR", header);

        // Each scanline is preceded by one filter-type byte; the array starts zeroed, so every row
        // uses filter 0 (none).
        var raw = new byte[(width * 4 + 1) * height];

        for (var row = 0; row < height; row++)
        {
            // Copies each row of width * 4 bytes in after its filter byte, e.g. row 1 of a
            // 34-pixel image lands at offset 137 + 1 = 138.
            System.Buffer.BlockCopy(rgba, row * width * 4, raw, row * (width * 4 + 1) + 1, width * 4);
        }

        using (var compressed = new MemoryStream())
        {
            // The zlib format is what IDAT data requires; leaveOpen keeps the buffer readable
            // after the stream is disposed, which flushes it.
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, true))
            {
                zlib.Write(raw, 0, raw.Length);
            }

            Chunk(output, "IDAT", compressed.ToArray());
        }

        Chunk(output, "IEND", System.Array.Empty<byte>());

        return output.ToArray();
    }

    /// <summary>
    /// Big-endian order, which PNG lengths, sizes and checksums all use.
    /// </summary>
    private static void WriteInt(byte[] target, int position, int value)
    {
        target[position] = (byte)(value >> 24);
        target[position + 1] = (byte)(value >> 16);
        target[position + 2] = (byte)(value >> 8);
        target[position + 3] = (byte)value;
    }

    /// <summary>
    /// A PNG chunk is length, type, data, then a CRC computed over type and data but not over the
    /// length.
    /// </summary>
    private static void Chunk(Stream output, string type, byte[] data)
    {
        var length = new byte[4];
        WriteInt(length, 0, data.Length);

        output.Write(length);

        var name = Encoding.ASCII.GetBytes(type);

        output.Write(name);
        output.Write(data);

        // The uint CRC is written through an int cast; WriteInt shifts out the same 32 bits either
        // way.
        var crc = Crc(name, data);
        var checksum = new byte[4];
        WriteInt(checksum, 0, (int)crc);

        output.Write(checksum);
    }

    /// <summary>
    /// Built on first use and kept for the process lifetime.
    /// </summary>
    private static uint[] _crcTable;

    private static uint Crc(byte[] type, byte[] data)
    {
        if (_crcTable == null)
        {
            _crcTable = new uint[256];

            for (uint n = 0; n < 256; n++)
            {
                var c = n;

                for (var k = 0; k < 8; k++)
                {
                    // Standard CRC-32 table with the reflected polynomial 0xEDB88320, the one PNG
                    // uses.
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }

                _crcTable[n] = c;
            }
        }

        // The register starts at all ones and the result is inverted at the end, as CRC-32
        // requires; the type bytes are fed before the data.
        var value = 0xFFFFFFFFu;

        foreach (var b in type)
        {
            value = _crcTable[(value ^ b) & 0xFF] ^ (value >> 8);
        }

        foreach (var b in data)
        {
            value = _crcTable[(value ^ b) & 0xFF] ^ (value >> 8);
        }

        return value ^ 0xFFFFFFFF;
    }

    /// <summary>
    /// Mask cache used by MaskOf and emptied there when it grows too large; it keeps its texture
    /// keys alive until then.
    /// </summary>
    private static readonly Dictionary<(IGameTexture Texture, int X, int Y, int Width, int Height, int Grow), IGameTexture> Silhouettes = new();

    #region Drawing

    /// <summary>
    /// Cuts column frame and row of the sheet out as a 72x160 source and places it so the anchor
    /// pixel sits on (fx, fy).
    /// </summary>
    private static void DrawLayer(
        IGameTexture sheet,
        int frame,
        int row,
        float fx,
        float fy,
        Color color,
        GameBlendModes blend
    )
    {
        // A fully transparent tint skips the draw call entirely.
        if (color.A <= 0)
        {
            return;
        }

        Core.Graphics.DrawGameTexture(
            sheet,
            new FloatRect(frame * FrameWidth, row * FrameHeight, FrameWidth, FrameHeight),
            new FloatRect(fx - AnchorX, fy - AnchorY, FrameWidth, FrameHeight),
            color,
            null,
            blend
        );
    }

    /// <summary>
    /// Stretches the whole texture into a width by height box centred on (x, y).
    /// </summary>
    private static void DrawCentered(
        IGameTexture texture,
        float x,
        float y,
        float width,
        float height,
        Color color,
        GameBlendModes blend
    )
    {
        if (color.A <= 0)
        {
            return;
        }

        Core.Graphics.DrawGameTexture(
            texture,
            new FloatRect(0, 0, texture.Width, texture.Height),
            new FloatRect(x - width / 2f, y - height / 2f, width, height),
            color,
            null,
            blend
        );
    }

    /// <summary>
    /// Slow pixel clouds rising off the ground behind the character.
    /// </summary>
    private static void DrawDust(Charge charge, long now)
    {
        // Without a white pixel texture nothing can be drawn, so the dust is skipped for this
        // frame.
        var pixel = Core.Graphics.Renderer?.WhitePixel;

        if (pixel == null)
        {
            return;
        }

        foreach (var speck in charge.DustSpecks)
        {
            var age = now - speck.At;

            // Expired specks are only skipped here; Update removes them.
            if (age < 0 || age >= speck.Life)
            {
                continue;
            }

            var life = (float)age / speck.Life;
            // Distance travelled under a drag of 4 per second: v * (1 - e^(-4t)) / 4, so a speck
            // can never move farther than a quarter of its speed; a 110 px/s speck tops out at
            // 27.5 pixels.
            var t = (1 - MathF.Exp(-4f * age / 1000f)) / 4f;

            // Each speck also rises 3 pixels over its life, is one pixel wider than tall, and
            // fades as 1 - life², staying bright most of its life then dropping quickly.
            Core.Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(
                    MathF.Round(speck.X + speck.Vx * t),
                    MathF.Round(speck.Y + speck.Vy * t - 3 * life),
                    speck.Size + 1,
                    speck.Size
                ),
                Tint(Dust, 0.85f * (1 - life * life)),
                null,
                GameBlendModes.Add
            );
        }
    }

    /// <summary>
    /// The rock debris, drawn in two passes: the pieces behind the feet under the
    /// character, the ones in front over it.
    /// </summary>
    private static void DrawDebris(Charge charge, float feetY, bool front)
    {
        // Charges released before tier 2 have no debris, so this returns early for them.
        if (charge.Debris.Count == 0)
        {
            return;
        }

        var sprites = Globals.ContentManager.GetTexture(TextureType.Misc, "ki_charge_debris.png");
        var pixel = Core.Graphics.Renderer?.WhitePixel;
        var now = Timing.Global.Milliseconds;

        foreach (var debris in charge.Debris)
        {
            if (now < debris.At)
            {
                continue;
            }

            // Pieces on or below the feet line go in front; all others go behind.
            if ((debris.GroundY >= feetY) != front)
            {
                continue;
            }

            // Fades out at the end of its life instead of popping.
            var opacity = debris.State == 2
                ? System.Math.Clamp(1f - (now - debris.LandedAt - 600) / 300f, 0f, 1f)
                : 1f;

            // The shadow is darkest on the ground and gone from 28 pixels up: at height 14 it is
            // 0.5 * 0.45 ≈ 0.23 of the resting piece's opacity.
            if (pixel != null && debris.Height > 0)
            {
                var shadow = System.Math.Max(0f, 1f - debris.Height / 28f) * 0.45f * opacity;

                Core.Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    new FloatRect(MathF.Round(debris.X - 1), MathF.Round(debris.GroundY + 1), 3, 1),
                    Tint(DebrisShadow, shadow),
                    null,
                    GameBlendModes.Add
                );
            }

            if (sprites == null)
            {
                continue;
            }

            // Two frames per shape, swapped as the piece spins.
            var sprite = debris.Shape * 2 + ((int)debris.Spin & 1);

            // The sheet is a single row of 6x6 cells, two per shape, so shapes 0 to 4 use the
            // first ten cells.
            Core.Graphics.DrawGameTexture(
                sprites,
                new FloatRect(sprite * 6, 0, 6, 6),
                new FloatRect(MathF.Round(debris.X - 1), MathF.Round(debris.GroundY - debris.Height - 1), 6, 6),
                new Color((int)(255 * opacity), 255, 255, 255),
                null,
                GameBlendModes.Add
            );
        }
    }

    #endregion

    #region Framework hooks

    /// <summary>
    /// Ticks the physics and prunes finished effects.
    /// </summary>
    public static void Draw()
    {
        var now = Timing.Global.Milliseconds;
        // The time step is clamped to 0.1 s, so a long stall moves debris at most one tenth of a
        // second.
        var dt = _lastUpdate == 0 ? 0f : System.Math.Clamp((now - _lastUpdate) / 1000f, 0f, 0.1f);

        _lastUpdate = now;

        // Cleared before the loop so only entities still tracked this frame can set it.
        _enVol = false;
        List<Guid> ended = null;

        foreach (var (id, charge) in Charges)
        {
            // The local player is checked before the entity table.
            var entity = FindEntity(id);

            // A vanished entity loses its charge at once, sounds stopped, without waiting for
            // effects to settle.
            if (entity == null)
            {
                charge.IntroSound?.Stop();
                charge.LoopSound?.Stop();

                (ended ??= new List<Guid>()).Add(id);

                continue;
            }

            // Checked for every tracked entity, including charges that are releasing.
            _enVol |= Flight.IsAirborne(entity);

            Update(entity, charge, now, dt);

            // A charge still charging, or stopped less than ReleaseMs ago, is never removed.
            if (!charge.Stopping || now - charge.StoppedAt < ReleaseMs)
            {
                continue;
            }

            // Removal waits until every piece has rested for RampMs, which is 900 ms, the same
            // moment its landing fade from 600 to 900 ms ends; an empty debris list passes at
            // once.
            var debrisDone = charge.Debris.All(
                debris => debris.State == 2 && now - debris.LandedAt >= RampMs
            );

            var specksDone = charge.DustSpecks.All(speck => now - speck.At >= speck.Life);

            // Ids are collected and removed after the loop because the dictionary cannot change
            // while it is being enumerated.
            if (debrisDone && specksDone)
            {
                (ended ??= new List<Guid>()).Add(id);
            }
        }

        if (ended != null)
        {
            foreach (var id in ended)
            {
                Charges.Remove(id);
            }
        }

        // While any charging entity is airborne these are drawn from DrawSky instead.
        if (!_enVol)
        {
            DrawStreaks(now);
            DrawBolts(now);
            DrawSparks(now);
        }
    }

    /// <summary>
    /// Draws the flashes, and the streaks, bolts and sparks while any charging
    /// entity is airborne.
    /// </summary>
    public static void DrawSky()
    {
        var now = Timing.Global.Milliseconds;

        // Reads the flag left by the latest Draw, so the particles are drawn in exactly one of the
        // two methods for that frame.
        if (_enVol)
        {
            DrawStreaks(now);
            DrawBolts(now);
            DrawSparks(now);
        }

        DrawFlashes(now);
    }

    private static void Update(Entity entity, Charge charge, long now, float dt)
    {
        var (fx, fy) = Feet(entity);
        var palette = PaletteOf(entity);

        // Everything in this block runs only while charging; once released, only debris and dust
        // keep moving.
        if (!charge.Stopping)
        {
            // Both sounds follow the entity as it moves.
            charge.IntroSound?.UpdatePosition(entity.X, entity.Y, entity.MapId);
            charge.LoopSound?.UpdatePosition(entity.X, entity.Y, entity.MapId);

            // End of the intro, so hand the sound over to the loop
            if (charge.LoopSound == null && now - charge.StartedAt >= IntroDurationMs)
            {
                charge.LoopSound = Core.Audio.AddMapSound(
                    "Aura_boucle.wav",
                    entity.X,
                    entity.Y,
                    entity.MapId,
                    true,
                    0,
                    14,
                    entity
                );
            }

            // Elapsed time since Start drives each tier threshold below.
            var elapsed = now - charge.StartedAt;

            // Tier 2: the debris lifts and the pulsations begin.
            if (charge.Tier == 1 && elapsed >= Tier2Ms)
            {
                // Tier 2 arrives at 1000 ms; this block runs once because it requires tier 1.
                charge.Tier = 2;

                LiftDebris(charge, fx, fy, now);
                Surge(charge, fx, fy, now, 1f);

                // NextSurgeAt is pushed forward before the regular pulse check below, so the first
                // pulse is not doubled in the same frame.
                charge.NextSurgeAt = now + SurgeCalmMs;
            }

            // MAX: the charge gauge is full. An entity that has no KI vitals at
            // all can never be "full" the way a player is, so it falls back to
            // the charge simply going on long enough to count as done.
            if (charge.Tier == 2 && elapsed >= MaxMinimumMs &&
                (KiFull(entity) || (!KiKnown(entity) && elapsed >= MaxFallbackMs)))
            {
                // The tier-3 entry flash is stronger than the Start flash: 220 ms with radius 30.
                charge.Tier = 3;

                Flashes.Add(new Flash(fx, fy - 30, now, 220, 30));

                Surge(charge, fx, fy, now, 1.6f);

                for (var i = 0; i < 3; i++)
                {
                    Bolts.Add(NewBolt(fx, fy, now, true, palette.Bolt));
                }

                if (ReferenceEquals(entity, Globals.Me))
                {
                    CombatFeedback.StartShake(2f, 160);
                }
            }

            // Pulsation gonfle
            if (charge.Tier >= 2 && now >= charge.NextSurgeAt)
            {
                // Tier 2 pulses at force 1 every 720 ms, tier 3 at force 1.4 every 540 ms, with a
                // light shake for the local player.
                var max = charge.Tier >= 3;

                charge.NextSurgeAt = now + (max ? SurgeMaxMs : SurgeCalmMs);

                Surge(charge, fx, fy, now, max ? 1.4f : 1f);

                if (max && ReferenceEquals(entity, Globals.Me))
                {
                    CombatFeedback.StartShake(1f, 90);
                }
            }

            // Intensity while charging, 0 to 1 over the ramp.
            var charging = Intensity(charge, now);

            // Streaks are emitted every 42 ms, or every 26 ms at tier 3.
            if (now >= charge.NextStreakAt)
            {
                var max = charge.Tier >= 3;

                charge.NextStreakAt = now + (max ? 26 : 42);

                var (streakHead, streakTail) = KarmaAura.SparkColors(entity, palette.Spark, palette.Core);

                // Streaks spread wider as the ramp fills: 8.1 pixels at intensity 0, 13.5 at 1.
                var spread = 13.5f * (0.6f + 0.4f * charging);

                // One streak per emission below intensity 2/3, two from there on.
                for (var i = 0; i < 1 + (int)(charging * 1.5f); i++)
                {
                    // Summing two uniform values gives a triangular spread that clusters at the
                    // centre, within ±1.3 times spread; the horizontal speed -(x - fx) * 0.9 then
                    // draws each streak back toward the middle.
                    var x = fx + ((float)Noise.NextDouble() + (float)Noise.NextDouble() - 1) * spread * 1.3f;

                    Streaks.Add(
                        new Streak(
                            x,
                            fy - (float)Noise.NextDouble() * 16,
                            -(x - fx) * 0.9f,
                            -(70 + (float)Noise.NextDouble() * 90) * (max ? 1.3f : 1f),
                            now,
                            380 + Noise.Next(260),
                            3 + Noise.Next(5),
                            streakTail,
                            streakHead
                        )
                    );
                }

                // The list is capped at 500, dropping the oldest entries, which sit at the front
                // because new ones are appended.
                if (Streaks.Count > 500)
                {
                    Streaks.RemoveRange(0, Streaks.Count - 500);
                }
            }

            // At tier 3 a bolt appears every 110 to 339 ms, and about one in five reaches for the
            // ground.
            if (charge.Tier >= 3 && now >= charge.NextBoltAt)
            {
                charge.NextBoltAt = now + 110 + Noise.Next(230);

                Bolts.Add(NewBolt(fx, fy, now, Noise.NextDouble() < 0.22, palette.Bolt));
            }
        }

        // The debris keeps holding the charge for the whole wind-up and only
        // drops back towards the ground once it stops.
        foreach (var debris in charge.Debris)
        {
            if (now < debris.At)
            {
                continue;
            }

            // Floating pieces ease toward their Target height, close a share of the gap each frame
            // and wobble slightly on a sine.
            if (debris.State == 0)
            {
                var swell = debris.Target - debris.Height;

                // The share is min(1, dt * Rise * 2.2): at 60 fps with Rise 1 that is about 3.7 %
                // of the remaining gap per frame.
                debris.Height += swell * System.Math.Min(1f, dt * debris.Rise * 2.2f);
                debris.Height += MathF.Sin(now / 380f + debris.Phase) * 0.05f;
                debris.Spin += dt * (1.5f + debris.Rise);

                continue;
            }

            if (debris.State != 1)
            {
                continue;
            }

            // Gravity of 260 px/s² on falling pieces.
            debris.Vy += 260 * dt;
            debris.Height -= debris.Vy * dt;

            debris.Spin += dt * 4;

            if (debris.Height <= 0)
            {
                // Landing faster than 45 px/s bounces back up at 35 % speed; the small positive
                // height keeps it from counting as landed again at once. A piece hitting at 60
                // px/s bounces at 21 px/s and settles on its next landing.
                if (debris.Vy > 45)
                {
                    debris.Vy = -debris.Vy * 0.35f;
                    debris.Height = 0.01f;
                }
                else
                {
                    debris.Height = 0;
                    debris.State = 2;
                    debris.LandedAt = now;
                }
            }
        }

        // Dust is pruned here for both charging and releasing charges, which lets Draw's
        // specksDone check eventually pass.
        charge.DustSpecks.RemoveAll(speck => now - speck.At >= speck.Life);
    }

    /// <summary>
    /// Marks a pulsation: the flare restarts at the given force and dust is
    /// kicked up around the feet.
    /// </summary>
    private static void Surge(Charge charge, float fx, float fy, long now, float force)
    {
        // The sun is drawn at charge.SurgeForce, so remember it.
        charge.SurgeForce = force;
        charge.SurgeAt = now;

        // Force sets the dust count and top speed: 1 gives 18 specks up to 62 px/s, 1.4 gives 21
        // up to 78, and 1.6 gives 22 up to 86.
        BlowDust(charge, fx, fy, now, 10 + (int)(8 * force), 22f, 22f + 40f * force, 0.35f);
    }

    /// <summary>
    /// A spray of dust thrown across the ground.
    /// </summary>
    private static void BlowDust(
        Charge charge,
        float fx,
        float fy,
        long now,
        int count,
        float minSpeed,
        float maxSpeed,
        float flatten
    )
    {
        // Specks start on a small ellipse around the feet, 5 pixels wide and 2 tall on each side,
        // one pixel below the feet line.
        for (var index = 0; index < count; index++)
        {
            var angle = Noise.NextDouble() * System.Math.PI * 2;
            var speed = minSpeed + (float)Noise.NextDouble() * (maxSpeed - minSpeed);

            // Moving in the same direction they start from, with vertical speed scaled by flatten;
            // life is 380 to 779 ms and 45 % are two pixels tall.
            charge.DustSpecks.Add(
                new Speck(
                    fx + MathF.Cos((float)angle) * 5,
                    fy + 1 + MathF.Sin((float)angle) * 2,
                    MathF.Cos((float)angle) * speed,
                    MathF.Sin((float)angle) * speed * flatten,
                    now,
                    380 + Noise.Next(400),
                    Noise.NextDouble() < 0.45 ? 2 : 1
                )
            );
        }

        // Each charge keeps at most 200 specks, dropping the oldest first.
        if (charge.DustSpecks.Count > 200)
        {
            charge.DustSpecks.RemoveRange(0, charge.DustSpecks.Count - 200);
        }
    }

    #endregion

    /// <summary>
    /// Replaces the debris with 12 pieces ringed around the feet; it runs once, at tier 2.
    /// </summary>
    private static void LiftDebris(Charge charge, float fx, float fy, long now)
    {
        charge.Debris.Clear();

        for (var index = 0; index < Frames; index++)
        {
            // Pieces are evenly spaced around the circle, each nudged by up to 0.5 radians.
            var around = (float)index / Frames * MathF.PI * 2 + (float)Noise.NextDouble() * 0.5f;
            // Pieces lie 12 to 32 pixels from the feet; the vertical offset is multiplied by 0.32
            // below, which flattens the ring onto the ground.
            var spread = 12f + (float)Noise.NextDouble() * 20f;

            // Each piece hovers 5 to 23 pixels up, and they lift one after another 70 ms apart,
            // the last one 770 ms after the first.
            charge.Debris.Add(
                new Debris
                {
                    X = MathF.Round(fx + MathF.Cos(around) * spread),
                    GroundY = MathF.Round(fy + MathF.Sin(around) * spread * 0.32f),
                    Target = 5 + (float)Noise.NextDouble() * 18,
                    Rise = 0.6f + (float)Noise.NextDouble() * 0.8f,
                    Phase = (float)Noise.NextDouble() * 6,
                    Shape = Noise.Next(5),
                    At = now + index * 70,
                }
            );
        }
    }

    /// <summary>
    /// Returns null when the id is neither the local player nor in the entity table, which tells
    /// Draw to drop the charge.
    /// </summary>
    private static Entity FindEntity(Guid id)
    {
        if (Globals.Me != null && Globals.Me.Id == id)
        {
            return Globals.Me;
        }

        return Globals.Entities != null && Globals.Entities.TryGetValue(id, out var entity) ? entity : null;
    }

    #region Electric arcs

    /// <summary>
    /// Ordinary bolts start 8 to 16 pixels to the side of the feet and 12 to 50 above them, point
    /// any way and are 12 to 26 pixels long; every bolt lives 70 to 139 ms.
    /// </summary>
    private static Bolt NewBolt(float fx, float fy, long now, bool toGround, Color glow)
    {
        var around = Noise.NextDouble() * System.Math.PI * 2;

        var bolt = new Bolt
        {
            X = fx + MathF.Cos((float)around) * (8 + (float)Noise.NextDouble() * 8),
            Y = fy - 12 - (float)Noise.NextDouble() * 38,
            Angle = toGround
                ? (float)(System.Math.PI / 2) + ((float)Noise.NextDouble() - 0.5f) * 0.6f
                : (float)(Noise.NextDouble() * System.Math.PI * 2),
            Length = toGround ? 22f + (float)Noise.NextDouble() * 10 : 12f + (float)Noise.NextDouble() * 14,
            Until = now + 70 + Noise.Next(70),
            JitteredAt = -1,
            Glow = glow,
        };

        // Ground bolts are moved to within 9 pixels of centre and 26 pixels up, and point downward
        // within 0.3 radians of vertical, so their 22 to 32 pixel length ends near the feet line.
        if (toGround)
        {
            bolt.X = fx + ((float)Noise.NextDouble() - 0.5f) * 18;
            bolt.Y = fy - 26;
        }

        return bolt;
    }

    /// <summary>
    /// Splits the bolt into 5 to 7 segments along its direction; only the interior points move
    /// sideways.
    /// </summary>
    private static void Jitter(Bolt bolt)
    {
        var segments = 5 + Noise.Next(3);
        var points = new (float X, float Y)[segments + 1];

        var dx = MathF.Cos(bolt.Angle);
        var dy = MathF.Sin(bolt.Angle);

        for (var index = 0; index <= segments; index++)
        {
            var along = bolt.Length * index / segments;
            // Endpoints stay fixed so the arc keeps its start and length; interior points shift up
            // to 2.5 pixels either way.
            var wobble = index == 0 || index == segments ? 0f : ((float)Noise.NextDouble() - 0.5f) * 5;

            // (-dy, dx) is perpendicular to the bolt direction, so the wobble moves points
            // sideways without changing their distance along it.
            points[index] = (bolt.X + dx * along - dy * wobble, bolt.Y + dy * along + dx * wobble);
        }

        bolt.Points = points;
    }

    private static void DrawBolts(long now)
    {
        var pixel = Core.Graphics.Renderer?.WhitePixel;

        // Expired bolts are pruned before the pixel check, so the list does not grow while nothing
        // can be drawn.
        Bolts.RemoveAll(bolt => now >= bolt.Until);

        if (pixel == null)
        {
            return;
        }

        foreach (var bolt in Bolts)
        {
            // A new zigzag every 34 ms or so makes the arc flicker; a JitteredAt of -1 forces the
            // first one.
            if (bolt.JitteredAt < 0 || now - bolt.JitteredAt > 34)
            {
                bolt.JitteredAt = now;
                Jitter(bolt);
            }

            for (var index = 0; index < bolt.Points.Length - 1; index++)
            {
                var (ax, ay) = bolt.Points[index];
                var (bx, by) = bolt.Points[index + 1];

                var glow = Tint(bolt.Glow, 0.45f);

                // Two copies shifted one pixel left and right form the glow, and the white line is
                // drawn last so it sits on top.
                Line(pixel, ax + 1, ay, bx + 1, by, glow);
                Line(pixel, ax - 1, ay, bx - 1, by, glow);
                Line(pixel, ax, ay, bx, by, new Color(255, 255, 255, 255));
            }
        }
    }

    /// <summary>
    /// Integer line stepping that plots one pixel per step and can move in x and y in the same
    /// step, covering every direction.
    /// </summary>
    private static void Line(IGameTexture pixel, float fromX, float fromY, float toX, float toY, Color color)
    {
        int x0 = (int)MathF.Round(fromX), y0 = (int)MathF.Round(fromY);
        int x1 = (int)MathF.Round(toX), y1 = (int)MathF.Round(toY);

        var dx = System.Math.Abs(x1 - x0);
        var dy = -System.Math.Abs(y1 - y0);

        var sx = x0 < x1 ? 1 : -1;
        var sy = y0 < y1 ? 1 : -1;

        // The error term tracks how far the plotted pixel drifts from the ideal line; comparing
        // twice the error against dx and dy decides which axis steps.
        var error = dx + dy;

        // At most 64 pixels are plotted per line; bolt segments are only a few pixels long.
        for (var guard = 0; guard < 64; guard++)
        {
            Core.Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(x0, y0, 1, 1),
                color,
                null,
                GameBlendModes.None
            );

            if (x0 == x1 && y0 == y1)
            {
                break;
            }

            var twice = 2 * error;

            if (twice >= dy)
            {
                error += dy;
                x0 += sx;
            }

            if (twice <= dx)
            {
                error += dx;
                y0 += sy;
            }
        }
    }

    #endregion

    #region Drawing

    private static void DrawStreaks(long now)
    {
        var pixel = Core.Graphics.Renderer?.WhitePixel;

        // Expired streaks are pruned before the pixel check, as with bolts.
        Streaks.RemoveAll(streak => now - streak.At >= streak.Life);

        if (pixel == null)
        {
            return;
        }

        foreach (var streak in Streaks)
        {
            var age = (now - streak.At) / 1000f;
            var life = (float)(now - streak.At) / streak.Life;

            // Streaks move in straight lines with no drag or gravity.
            var x = MathF.Round(streak.X + streak.Vx * age);
            var y = MathF.Round(streak.Y + streak.Vy * age);

            // The trail hangs below the moving head, and both colour and brightness fade along it:
            // with Length 3, five pixels are drawn and the last is at (1 - life) * 0.2.
            for (var index = 0; index < streak.Length + 2; index++)
            {
                Core.Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    new FloatRect(x, y + index, 1, 1),
                    Tint(index < 2 ? streak.Head : streak.Tail, (1 - life) * (1 - index / (float)(streak.Length + 2))),
                    null,
                    GameBlendModes.None
                );
            }
        }
    }

    private static void DrawSparks(long now)
    {
        var pixel = Core.Graphics.Renderer?.WhitePixel;

        Sparks.RemoveAll(spark => now - spark.At >= spark.Life);

        if (pixel == null)
        {
            return;
        }

        foreach (var spark in Sparks)
        {
            var age = (now - spark.At) / 1000f;
            var life = (float)(now - spark.At) / spark.Life;

            // Sparks fall under gravity: 60 * age² is the drop from an acceleration of 120 px/s².
            Core.Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(MathF.Round(spark.X + spark.Vx * age), MathF.Round(spark.Y + spark.Vy * age + 60 * age * age), 1, 1),
                Tint(Base.Spark, 1 - life),
                null,
                GameBlendModes.None
            );
        }
    }

    private static void DrawFlashes(long now)
    {
        Flashes.RemoveAll(flash => now - flash.At >= flash.Life);

        if (Flashes.Count == 0)
        {
            return;
        }

        var halo = Globals.ContentManager.GetTexture(TextureType.Misc, "ki_halo.png");

        if (halo == null)
        {
            return;
        }

        foreach (var flash in Flashes)
        {
            // Runs from 0 to just under 1 over the flash's lifetime, since finished flashes were
            // pruned above.
            var life = (float)(now - flash.At) / flash.Life;

            // A tall narrow column that stretches as it fades: with radius 20 it is 36 pixels wide
            // and grows from about 90 to 154 pixels tall.
            DrawCentered(
                halo,
                flash.X,
                flash.Y,
                flash.Radius * 1.8f,
                flash.Radius * 6.4f * (0.7f + 0.5f * life),
                Tint(Base.Core, 0.8f * (1 - life)),
                GameBlendModes.None
            );

            // A wider glow 10 pixels lower that grows from 0.6 to 1.2 times its base size while
            // fading out.
            DrawCentered(
                halo,
                flash.X,
                flash.Y + 10,
                flash.Radius * 2.4f * (0.6f + 0.6f * life),
                flash.Radius * 2.6f * (0.6f + 0.6f * life),
                Tint(Base.Core, 0.55f * (1 - life)),
                GameBlendModes.None
            );
        }
    }

    /// <summary>
    /// Position, start time and lifetime in milliseconds; Radius scales both halo draws in
    /// DrawFlashes.
    /// </summary>
    private readonly record struct Flash(float X, float Y, long At, long Life, float Radius);

    #endregion
}
