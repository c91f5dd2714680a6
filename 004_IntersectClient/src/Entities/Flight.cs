/*
 * Animates client-side flight for entities in two modes: a low Ki hover, and a ride on a magic
 * cloud. Each entity's flight memory is a State, kept in a shared dictionary keyed by entity id.
 * OnPacket and SetState write that state. Altitude, TryPose, ShiftX/ShiftY and the Is* queries
 * read it, working from the time since EventAt, so every transition is a pure function of
 * Timing.Global.Milliseconds. TryPose also calls Observe, which smooths velocity from observed
 * positions and advances float, lean, Ki breathing and sprint effects, so those only move on while
 * poses are requested. The sky, cloud, ground and air draw methods share static particle, ring and
 * breath lists, pruning expired items as they draw. The soft disc and sky patch textures are
 * generated on first use, and only when the renderer is a MonoRenderer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Intersect.Client.Framework;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using GameGraphics = Intersect.Client.Core.Graphics;
using Intersect.Client.Maps;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

/// <summary>
/// Vol côté client : le Ki (l'avatar flotte bas) et le nuage magique (l'avatar monte dessus). Altitude animée, poses
/// tirées des feuilles « _vol » et « _nuage » de la forme affichée, nuage, ombres, sillages, particules et sons.
/// </summary>
public static class Flight
{
    // Durée de vie d'un point du sillage du nuage, plus longue en course.
    private const long ContrailMs = 900;
    private const long ContrailSprintMs = 1600;

    // Alpha de la deuxième voile devant l'avatar en course.
    private const int VoileMax = 56;
    /// <summary>
    /// Cached 64x64 soft disc built by TextureDouce. It stays null while the renderer is not a
    /// MonoRenderer, and CloudGlow then draws nothing.
    /// </summary>
    private static IGameTexture _texDouce;

    /// <summary>
    /// Time of the previous DessinerAltitude call. Zero means no call yet, so the first frame gets
    /// a zero time step instead of one spanning the whole clock.
    /// </summary>
    private static long _altitudeAt;
    // Élongation actuelle des lignes de vitesse, de 0 (arrêt) à 1 (course).
    private static float _course;
    /// <summary>
    /// Unit direction of the local player's cloud sprint. It is kept after the sprint ends, so the
    /// speed lines keep sliding the same way while _course fades them out.
    /// </summary>
    private static float _dirX;
    private static float _dirY;

    // Nappes du ciel, sur un repère local enroulé.
    private const float NappesLargeur = 2600f;
    /// <summary>
    /// The wrapped sky frame is 2600 by 2000 px, so each patch reappears after moving that far.
    /// </summary>
    private const float NappesHauteur = 2000f;
    /// <summary>
    /// Patch positions subtract 1.5 times the view centre, so patches shift faster than the camera
    /// and appear to pass the viewer.
    /// </summary>
    private const float NappesParallaxe = 1.5f;

    #region nuage

    // Altitudes finales. Le nuage porte plus haut que le Ki.
    private const float CloudAltitude = 56f;
    private const long CloudRiseMs = 900;
    private const long CloudLandMs = 700;
    private const float KiAltitude = 26f;
    // Décalage vertical des poses couchées du Ki.
    private const float LyingLift = 9f;
    // Feuille de vol découpée en 16 colonnes.
    private const int Columns = 16;
    // Ki : accroupissement court puis montée.
    private const long KiCrouchMs = 140;
    private const long KiRiseMs = 340;
    /// <summary>
    /// Altitude, TryPose and DrawCloudPart each compare the time since EventAt against these same
    /// durations, so changing one shifts the height, the pose and the cloud drawing together.
    /// </summary>
    private const long CloudArriveMs = 520;
    private const long CloudHopMs = 300;
    private const long LandMs = 320;
    private const long DiveMs = 240;
    private const long FallMs = 520;
    // Glissements de 1.2 ms par pixel, bornés à 900 ms.
    private const float GlideMsPerPixel = 1.2f;
    /// <summary>
    /// Worked example for a landing glide: 100 px gives 120 ms, raised to the 320 ms LandMs floor.
    /// 1000 px gives 1200 ms, capped to 900.
    /// </summary>
    private const long GlideMsMax = 900;
    // Après la chute, la pose d'impact dure 380 ms.
    private const long CrashMs = 380;
    /// <summary>
    /// Flight-sheet column shown during the impact pose after a fall.
    /// </summary>
    private const int CrashColumn = 4;
    // Le nuage attend un peu puis quitte l'avatar de côté.
    private const long CloudWaitMs = 1400;
    private const long CloudLeaveMs = 650;
    // Nuage face à face : 48x36, 2 px plus bas.
    private const int CloudWidth = 48, CloudHeight = 36, CloudSink = 2;
    private const int CloudPoseColumns = 16;

    // Période du flottement.
    private const float FloatPeriod = 430f;
    #endregion

    // Vitesse de base ajoutée aux particules du sprint.
    private const float PreviewSpeed = 127f;
    // 36 px de traînée, 280 ms.
    private const float TrailLength = 36f;
    /// <summary>
    /// Distance in pixels between two ghost images. Ghost i is drawn i times this far behind the
    /// body, against the sprint direction.
    /// </summary>
    private const float GhostSpacing = 5.7f;
    // Une image fantôme toutes les 45 ms, chacune s'efface sur 240 ms.
    private const long GhostEveryMs = 45;
    private const long TrailMs = 280;
    private const long GhostMs = 240;
    // Flash au départ du sprint, 200 ms.
    private const long FlashMs = 200;

    /// <summary>
    /// Time of the previous DrawSprintWakes call. Zero means none, and a 16 ms step is then
    /// assumed.
    /// </summary>
    private static long _lastWakeAt;

    /// <summary>
    /// Blanc indexes this table instead of building a new Color for every drawn pixel.
    /// </summary>
    private static readonly Color[] Blancs = CreerBlancs();
    private static readonly Color PailletteOr = new Color(230, 255, 236, 150);
    private static readonly Color PailletteBlanche = new Color(210, 255, 255, 255);
    private static readonly List<LigneDeVitesse> LignesDeVitesse = new List<LigneDeVitesse>();
    /// <summary>
    /// Width, height and random seed for each sky patch shape. Fixed seeds make TextureNappe
    /// produce the same patch every run.
    /// </summary>
    private static readonly (int Width, int Height, int Seed)[] FormesDeNappes = { (136, 56, 11), (104, 44, 23), (168, 64, 37) };
    /// <summary>
    /// One lazily built texture per entry of FormesDeNappes, filled by TextureNappe.
    /// </summary>
    private static readonly IGameTexture[] TexturesDeNappes = new IGameTexture[FormesDeNappes.Length];
    /// <summary>
    /// Must stay below FormesDeNappes: static initialisers run in text order, and CreerNappes reads
    /// FormesDeNappes.Length.
    /// </summary>
    private static readonly Nappe[] Nappes = CreerNappes();
    /// <summary>
    /// Top-band height of the cloud sprite for each facing row (down, left, right, up). DrawCloudAt
    /// uses it to place the rider's feet and to split the sprite between the behind and front
    /// passes.
    /// </summary>
    private static readonly float[] CloudFeet = { 17f, 14f, 14f, 17f };
    /// <summary>
    /// Flight memory per entity id. Only StateOf adds entries, and only the pruning in DrawAirborne
    /// removes them, once more than 64 exist.
    /// </summary>
    private static readonly Dictionary<Guid, State> States = new Dictionary<Guid, State>();
    /// <summary>
    /// Particles drawn in the air by DrawTrails. Emitters check its count against caps of 300 to
    /// 400 before adding more.
    /// </summary>
    private static readonly List<Particle> Particles = new List<Particle>();
    /// <summary>
    /// Particles drawn at ground level by DrawGround: Ki breath bursts, sprint dust and the
    /// start-of-sprint spray.
    /// </summary>
    private static readonly List<Particle> GroundParticles = new List<Particle>();
    private static readonly List<Breath> Breaths = new List<Breath>();
    private static readonly Random Noise = new Random();
    /// <summary>
    /// Ping-pong over flight-sheet columns 4 to 7 for the lying Ki loop. HairPhase indexes it in
    /// the range [0, 6).
    /// </summary>
    private static readonly int[] LyingLoop = { 4, 5, 6, 7, 6, 5 };
    /// <summary>
    /// Expanding ellipses spawned by Burst. DrawAirRings draws them and removes them once they
    /// expire.
    /// </summary>
    private static readonly List<AirRing> AirRings = new List<AirRing>();

    // Un blanc par intensité (0-255), mis en cache.
    private static Color[] CreerBlancs()
    {
        // The Color constructor here takes alpha first, so entry i is plain white with alpha i.
        var couleurs = new Color[256];
        for (var i = 0; i < couleurs.Length; i++)
        {
            couleurs[i] = new Color(i, 255, 255, 255);
        }

        return couleurs;
    }

    /// <summary>
    /// The value is truncated, then clamped. For example 300 maps to entry 255, and any negative
    /// value maps to fully transparent.
    /// </summary>
    private static Color Blanc(float alpha) => Blancs[Math.Clamp((int)alpha, 0, 255)];

    /// <summary>
    /// Landing from the cloud lasts 700 ms; landing from Ki or any other mode lasts 320 ms.
    /// </summary>
    private static long LandDuration(State state) => state.PreviousMode == FlightMode.Nuage ? CloudLandMs : LandMs;

    /// <summary>
    /// Returns the local player's altitude as a fraction of the cloud height. A full Ki hover of 26
    /// px gives about 0.46 and a full cloud ride gives 1. The result is 0 when the player has no
    /// flight state.
    /// </summary>
    private static float HauteurLocale()
    {
        var me = Globals.Me;

        return me != null && States.ContainsKey(me.Id) ? Math.Clamp(Altitude(me) / CloudAltitude, 0f, 1f) : 0f;
    }

    /// <summary>Ombres des nuages, voile du ciel, nappes et lignes de vitesse selon l'altitude du joueur local.</summary>
    public static void DessinerAltitude()
    {
        // Runs before the altitude check, so other riders' cloud shadows still show while the
        // local player is on the ground.
        DrawAirShadows();

        var now = Timing.Global.Milliseconds;
        // The step is capped at 100 ms, so a stall does not make the speed lines or _course jump.
        var dt = _altitudeAt == 0 ? 0 : Math.Clamp(now - _altitudeAt, 0, 100);
        _altitudeAt = now;

        var h = HauteurLocale();
        // Near the ground, or with no white pixel, the speed lines and _course are reset. A later
        // climb then starts with no leftover lines.
        if (h <= 0.01f || Core.Graphics.Renderer?.WhitePixel == null)
        {
            LignesDeVitesse.Clear();
            _course = 0f;

            return;
        }

        var view = GameGraphics.WorldViewport;

        // Voile bleu sur toute la vue du monde, selon l'altitude.
        GameGraphics.DrawGameTexture(
            Core.Graphics.Renderer.WhitePixel,
            new FloatRect(0, 0, 1, 1),
            view,
            new Color((int)(56f * h), 206, 226, 255),
            null,
            GameBlendModes.Add
        );

        // Patches are drawn before the speed lines, so the lines sit on top of them.
        DessinerNappes(view, h, now);
        DessinerLignesDeVitesse(Core.Graphics.Renderer.WhitePixel, view, h, dt);
    }

    /// <summary>
    /// Tells whether the cloud currently carries the rider. It is true once the cloud has arrived
    /// during a call, while steadily in Nuage mode, and for the first 80 % of a landing from the
    /// cloud; it is never true during a refusal. Example: a landing with ShiftMs 400 uses max(700,
    /// 400) × 0.8 = 560 ms.
    /// </summary>
    private static bool RidesCloud(State state, long now)
    {
        // Can be very large when EventAt still holds its default far-past value. Every comparison
        // below then falls into the finished branch.
        var age = now - state.EventAt;

        return state.Event switch
        {
            FlightEvent.Cloud when state.Mode == FlightMode.Nuage => age >= CloudArriveMs,

            // Le nuage ne quitte le joueur qu'à 80 % de l'atterrissage.
            FlightEvent.Land when state.PreviousMode == FlightMode.Nuage && state.Mode == FlightMode.None =>
                age < Math.Max(CloudLandMs, state.ShiftMs) * 0.8f,

            FlightEvent.Refuse => false,
            _ => state.Mode == FlightMode.Nuage
        };
    }

    /// <summary>
    /// Shadows come from every tracked rider, not only the local player.
    /// </summary>
    private static void DrawAirShadows()
    {
        if (States.Count == 0)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        foreach (var (id, state) in States)
        {
            // Skips ids whose entity is unknown or hidden, while their state stays in the
            // dictionary.
            if (RidesCloud(state, now) && Globals.Entities.TryGetValue(id, out var entity) && entity is { IsHidden: false })
            {
                var altitude = Altitude(entity);
                var origin = entity.Origin;
                // The shadow sits on the ground line (origin Y plus altitude). The altitude is
                // floored at 4 px so a low cloud still gets a shrunk, paler shadow.
                CloudShadow(origin.X + RiderSway(entity), origin.Y + altitude, Math.Max(4f, altitude), 1f);
            }
        }
    }

    /// <summary>Halo chaud sous le nuage, d'autant plus visible qu'il est haut.</summary>
    private static void CloudGlow(float x, float feetY, float altitude, State state, long now)
    {
        // Without the generated disc texture the glow is skipped.
        var texture = TextureDouce();
        if (texture == null)
        {
            return;
        }

        // The glow is invisible up to 8 px of altitude and full at 56 px, the cloud's final
        // height. At 32 px it is at half strength.
        var degage = Math.Clamp((altitude - 8f) / 48f, 0f, 1f);
        // A product of two sines with unrelated periods lies in [-1, 1], so the pulse wanders
        // between 0.7 and 1.0 without a visible rhythm.
        var pulse = 0.85f + 0.15f * MathF.Sin(now / 137f) * MathF.Sin(now / 322f);
        GameGraphics.DrawGameTexture(
            texture,
            new FloatRect(0, 0, texture.Width, texture.Height),
            new FloatRect(MathF.Round(x - 30), MathF.Round(feetY + 4 - 15), 60, 30),
            new Color((int)(78f * degage * pulse), 255, 196, 70)
        );
    }

    private static void CloudSparkles(float x, float feetY, State state, long now)
    {
        // First call after creation sees SparkleAt 0 and emits nothing. Later steps are capped at
        // 100 ms so a stall cannot release a burst.
        var dt = state.SparkleAt == 0 ? 0 : Math.Clamp(now - state.SparkleAt, 0, 100);
        state.SparkleAt = now;

        // Une quinzaine de paillettes par seconde, davantage quand le nuage va vite.
        if (Particles.Count > 300)
        {
            return;
        }

        // The rate is 14 sparkles per second at rest and rises to 54 at 0.2 px/ms or faster. The
        // fractional debt carries between frames. Example: at rest with 16 ms frames, debt grows
        // by 0.224, giving one sparkle about every 4 to 5 frames.
        var speed = Speed(state);
        state.SparkleDebt += dt * (14f + 40f * Math.Clamp(speed / 0.2f, 0f, 1f)) / 1000f;

        // Below 0.01 px/ms there is no usable direction, so sparkles drift only at random.
        var nx = speed > 0.01f ? state.VelocityX / speed : 0f;
        var ny = speed > 0.01f ? state.VelocityY / speed : 0f;

        // Each whole unit of debt becomes one sparkle. The sparkle is thrown backwards at 26 px/s
        // plus jitter, with a slight upward bias from the -10 offset.
        while (state.SparkleDebt >= 1f)
        {
            state.SparkleDebt--;
            // Sparkles start on a flattened ring, 6 to 16 px wide and 3 to 8 px high, around the
            // cloud's underside.
            var angle = (float)(Noise.NextDouble() * Math.PI * 2);
            Particles.Add(
                new Particle
                {
                    X = x + MathF.Cos(angle) * (6f + (float)Noise.NextDouble() * 10f),
                    Y = feetY + 4 + MathF.Sin(angle) * (3f + (float)Noise.NextDouble() * 5f),
                    Vx = -nx * 26f + (float)(Noise.NextDouble() * 12 - 6),
                    Vy = -ny * 26f + (float)(Noise.NextDouble() * 12 - 10),
                    BornAt = now,
                    LifeMs = 400 + Noise.Next(400),
                    Size = 1,
                    Color = Noise.NextDouble() < 0.55 ? PailletteOr : PailletteBlanche,
                    Additive = true
                }
            );
        }
    }

    /// <summary>La ligne étroite du sillage, bordée par les deux coins arrière du nuage.</summary>
    private static void RecordContrail(float x, float feetY, State state, long now)
    {
        // No contrail points are recorded below 0.03 px/ms (30 px/s). Existing points still age
        // out in DrawContrails.
        var speed = Speed(state);
        if (speed < 0.03f)
        {
            return;
        }

        // Un point neuf au plus toutes les 16 ms.
        var contrail = state.Contrail;
        // Points are appended in time order, so the last entry is the newest.
        if (contrail.Count > 0 && now - contrail[^1].At < 16)
        {
            return;
        }

        // Unit direction of motion. It is safe to divide here because the speed check above rules
        // out near-zero speed.
        var nx = state.VelocityX / speed;
        var ny = state.VelocityY / speed;

        // 14 px derrière le centre du nuage, les deux bords à 6 px de part et d'autre.
        var bx = x - nx * 14;
        // The base point is 14 px behind along X but only 5 px along Y, which flattens vertical
        // motion on screen.
        var by = feetY + 3 - ny * 5;
        var dx = -ny * 6;
        // The edges sit 6 px out on the perpendicular of the motion; the Y part is scaled by 0.6
        // to match the flattened view.
        var dy = nx * 6 * 0.6f;

        contrail.Add(
            new ContrailPoint(
                bx + dx,
                by + dy,
                bx - dx,
                by - dy,
                now,
                state.CloudSprint ? ContrailSprintMs : ContrailMs
            )
        );

        // At most 160 points are kept per entity; the oldest is dropped first.
        if (contrail.Count > 160)
        {
            contrail.RemoveAt(0);
        }
    }

    /// <summary>
    /// Also ages contrails of states whose entity is no longer drawn, so they fade even after their
    /// last RecordContrail.
    /// </summary>
    private static void DrawContrails(IGameTexture pixel, long now)
    {
        foreach (var state in States.Values)
        {
            var pts = state.Contrail;
            // Only points at the front are pruned. A point that has outlived a longer-lived one
            // ahead of it stays in the list, but its fraction passes 1, its alpha goes negative
            // and the check below skips it.
            while (pts.Count > 0 && now - pts[0].At >= pts[0].Life)
            {
                pts.RemoveAt(0);
            }

            // Deux traits fins qui s'effacent avec l'âge.
            for (var i = 1; i < pts.Count; i++)
            {
                var p0 = pts[i - 1];
                var p1 = pts[i];
                var f = (float)(now - p1.At) / p1.Life;
                // Alpha falls from 150 to 0 over the point's life, a little faster early on.
                // Example: halfway gives 150 × 0.5 × 0.85 ≈ 64.
                var a = 150f * (1f - f) * (1f - f * 0.3f);
                if (a < 4)
                {
                    continue;
                }

                // Both rails use the same alpha, taken from the newer end of the segment.
                var color = Blanc(a);
                Ligne(pixel, p0.LeftX, p0.LeftY, p1.LeftX, p1.LeftY, color);
                Ligne(pixel, p0.RightX, p0.RightY, p1.RightX, p1.RightY, color);
            }
        }
    }

    /// <summary>Segment tracé par paliers d'un pixel de large.</summary>
    private static void Ligne(IGameTexture pixel, float x0, float y0, float x1, float y1, Color color)
    {
        // Rasterises a segment as axis-aligned runs. Pixels that share a row (or a column on steep
        // lines) are merged into one rectangle, so a shallow line costs a few draws instead of one
        // per pixel.
        var dx = x1 - x0;
        var dy = y1 - y0;
        // A gap over 40 px on either axis, such as a teleport or map change between two contrail
        // points, draws nothing.
        if (MathF.Abs(dx) > 40 || MathF.Abs(dy) > 40)
        {
            return; // Saut trop grand : pas de trait géant.
        }

        // Example from (0,0) to (5,2): 5 steps along X, giving the runs (0..1, 0), (2..3, 1) and
        // (4..5, 2), each drawn as one rectangle.
        var steps = (int)MathF.Ceiling(MathF.Max(MathF.Abs(dx), MathF.Abs(dy)));
        if (steps == 0)
        {
            return;
        }

        // The main axis is the longer one; runs extend along it.
        var majX = MathF.Abs(dx) >= MathF.Abs(dy);
        var bx = MathF.Round(x0);
        var by = MathF.Round(y0);

        for (var s = 1; s <= steps; s++)
        {
            var cx = MathF.Round(x0 + dx * s / steps);
            var cy = MathF.Round(y0 + dy * s / steps);
            // While the cross-axis coordinate stays the same, the run keeps growing. The last step
            // always flushes the run.
            var memeLigne = majX ? cy == by : cx == bx;
            if (memeLigne && s < steps)
            {
                continue;
            }

            // When the row changed, the run ends at the previous step's position. The current
            // point then starts the next run.
            var prevX = memeLigne ? cx : MathF.Round(x0 + dx * (s - 1) / steps);
            var prevY = memeLigne ? cy : MathF.Round(y0 + dy * (s - 1) / steps);
            var rect = majX
                ? new FloatRect(MathF.Min(bx, prevX), by, MathF.Abs(prevX - bx) + 1, 1)
                : new FloatRect(bx, MathF.Min(by, prevY), 1, MathF.Abs(prevY - by) + 1);
            GameGraphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), rect, color, null, GameBlendModes.Add);
            // The next run starts here.
            bx = cx;
            by = cy;
        }
    }

    private static Nappe[] CreerNappes()
    {
        // Fixed seed, so the twelve patches land in the same places in the wrapped frame every
        // run.
        var random = new Random(761);
        var nappes = new Nappe[12];
        for (var i = 0; i < nappes.Length; i++)
        {
            // Patches take the three shapes in turn: 0, 1, 2, 0, and so on.
            nappes[i] = new Nappe((float)random.NextDouble() * NappesLargeur, (float)random.NextDouble() * NappesHauteur, i % FormesDeNappes.Length);
        }

        return nappes;
    }

    /// <summary>Les nappes sur un repère local enroulé autour du centre de la vue.</summary>
    private static void DessinerNappes(FloatRect vue, float h, long now)
    {
        // The wrapped frame is centred on the view centre, so patches are always laid out around
        // what is on screen.
        var centreX = vue.X + vue.Width / 2;
        var centreY = vue.Y + vue.Height / 2;

        // Le vent porte les nappes d'un côté à l'autre de l'écran.
        var derive = now / 100f;

        // Patches brighten with altitude. At h 0.5 they are drawn at alpha 127.
        var teinte = Blanc(255 * h);
        foreach (var nappe in Nappes)
        {
            // A null texture (non-Mono renderer) skips the patch.
            var texture = TextureNappe(nappe.Forme);
            if (texture == null)
            {
                continue;
            }

            // Example: patch X 2000, view centre X 400, no drift: 2000 − 600 = 1400, wrapped stays
            // 1400, minus 1300 gives 100, scaled by 0.8 gives 80, so the patch centre is at 480.
            var x = centreX + (Enroule(nappe.X - (centreX * NappesParallaxe) + derive, NappesLargeur) - NappesLargeur / 2) * 0.8f;
            var y = centreY + (Enroule(nappe.Y - (centreY * NappesParallaxe), NappesHauteur) - NappesHauteur / 2) * 0.8f;
            // Culling allows a full texture size of margin, so patches slide in and out instead of
            // popping at the view edge.
            if (x + texture.Width < vue.Left || x - texture.Width > vue.Right || y + texture.Height < vue.Top || y - texture.Height > vue.Bottom)
            {
                continue;
            }

            GameGraphics.DrawGameTexture(
                texture,
                new FloatRect(0, 0, texture.Width, texture.Height),
                new FloatRect(MathF.Round(x - texture.Width / 2), MathF.Round(y - texture.Height / 2), texture.Width, texture.Height),
                teinte,
                null,
                GameBlendModes.Add
            );
        }
    }

    /// <summary>Ramène dans [0, taille[ : les nappes défilent en boucle.</summary>
    private static float Enroule(float valeur, float taille) => (valeur % taille + taille) % taille;

    /// <summary>
    /// Draws screen-wide streaks while the local player sprints on the cloud. _course fades them in
    /// and out, and the lines slide against the sprint direction at 900 px/s.
    /// </summary>
    private static void DessinerLignesDeVitesse(IGameTexture pixel, FloatRect vue, float h, long dt)
    {
        var me = Globals.Me;
        var sprint = false;
        // Only the local player's sprint on the cloud, with a real speed, turns the lines on.
        if (me != null && States.TryGetValue(me.Id, out var state) && state.Mode == FlightMode.Nuage && me.IsSprinting)
        {
            var vitesse = Speed(state);
            if (vitesse > 0.05f)
            {
                sprint = true;
                _dirX = state.VelocityX / vitesse;
                _dirY = state.VelocityY / vitesse;
            }
        }

        // _course eases toward 1 or 0 with a 250 ms time scale. At 16 ms frames it closes 6.4 % of
        // the gap per frame.
        _course += ((sprint ? 1f : 0f) - _course) * Math.Min(1f, dt / 250f);
        if (_course < 0.02f)
        {
            LignesDeVitesse.Clear();
            return;
        }

        // The drawing axis is picked once from the dominant direction, so every line is strictly
        // horizontal or vertical.
        var horizontal = MathF.Abs(_dirX) >= MathF.Abs(_dirY);
        // Keeps 22 lines while sprinting. During the fade-out no new lines are added, and the
        // existing ones leave the view one by one.
        while (sprint && LignesDeVitesse.Count < 22)
        {
            LignesDeVitesse.Add(
                new LigneDeVitesse
                {
                    X = vue.X + (float)Noise.NextDouble() * vue.Width,
                    Y = vue.Y + (float)Noise.NextDouble() * vue.Height,
                    Longueur = 50f + (float)Noise.NextDouble() * 70f,
                    Alpha = 0.10f + (float)Noise.NextDouble() * 0.14f
                }
            );
        }

        var glissement = 900 * dt / 1000f;
        for (var i = LignesDeVitesse.Count - 1; i >= 0; i--)
        {
            var ligne = LignesDeVitesse[i];
            ligne.X -= _dirX * glissement;
            ligne.Y -= _dirY * glissement;
            // Lines are dropped 150 px outside the view, far enough that their full length has
            // left the screen.
            if (ligne.X < vue.Left - 150 || ligne.X > vue.Right + 150 || ligne.Y < vue.Top - 150 || ligne.Y > vue.Bottom + 150)
            {
                LignesDeVitesse.RemoveAt(i);
                continue;
            }

            // 3 segments de plus en plus pâles.
            for (var segment = 0; segment < 3; segment++)
            {
                // Segment 0 touches the line's anchor; later, paler segments extend further
                // against the sprint direction.
                var decalage = ligne.Longueur * segment / 3;
                var longueur = ligne.Longueur / 3;
                // When moving right or down, the rectangle ends at the anchor side; otherwise it
                // starts there, because a FloatRect always grows toward positive X and Y.
                var rect = horizontal
                    ? new FloatRect(
                        MathF.Round(ligne.X - MathF.Sign(_dirX) * (decalage + (_dirX > 0 ? longueur : 0))),
                        MathF.Round(ligne.Y),
                        MathF.Round(longueur),
                        1)
                    : new FloatRect(
                        MathF.Round(ligne.X),
                        MathF.Round(ligne.Y - MathF.Sign(_dirY) * (decalage + (_dirY > 0 ? longueur : 0))),
                        1,
                        MathF.Round(longueur));
                // Alpha combines the line's own 10–24 %, the fade, the altitude and the segment:
                // 100 %, 67 % and 34 %.
                GameGraphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    rect,
                    Blanc(255 * ligne.Alpha * _course * h * (1f - segment * 0.33f)),
                    null,
                    GameBlendModes.Add
                );
            }
        }
    }

    /// <summary>Disque blanc à bord flou.</summary>
    private static IGameTexture TextureDouce()
    {
        // Built once. If the renderer is not a MonoRenderer, it stays null and callers skip the
        // glow.
        if (_texDouce == null && Core.Graphics.Renderer is MonoGame.Graphics.MonoRenderer renderer)
        {
            var pixels = new byte[64 * 64 * 4];
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    // Maps pixel centres to [-1, 1], so d is the distance from the disc centre,
                    // clipped at the rim.
                    var u = (x + 0.5f) / 64 * 2 - 1;
                    var v = (y + 0.5f) / 64 * 2 - 1;
                    var d = MathF.Min(1f, MathF.Sqrt(u * u + v * v));
                    // Quadratic falloff. Alpha is about 1 at the centre, 0 at the rim, and 0.25
                    // (byte 63) halfway out.
                    var a = (1 - d) * (1 - d);
                    // Four bytes per pixel in R, G, B, A order, with white colour channels.
                    var i = (y * 64 + x) * 4;
                    pixels[i] = 255;
                    pixels[i + 1] = 255;
                    pixels[i + 2] = 255;
                    pixels[i + 3] = (byte)(a * 255);
                }
            }

            // The texture name lets the renderer register this generated texture.
            _texDouce = renderer.CreerTexturePixels("vol/douce", 64, 64, pixels);
        }

        return _texDouce;
    }

    /// <summary>Nappe pâle à bord fondu, une texture par forme, à fond plat.</summary>
    private static IGameTexture TextureNappe(int forme)
    {
        // Built once per shape. The fixed seed from FormesDeNappes makes the shape the same each
        // run.
        if (TexturesDeNappes[forme] == null && Core.Graphics.Renderer is MonoGame.Graphics.MonoRenderer renderer)
        {
            var (width, height, seed) = FormesDeNappes[forme];
            var rng = new Random(seed);

            // Une pile de bulbes qui se chevauchent.
            var lobes = new List<(float Cx, float Cy, float Rayon)>();
            // 5 to 7 overlapping lobes, each 24 % to 38 % of the height in radius.
            var count = 5 + rng.Next(3);
            for (var i = 0; i < count; i++)
            {
                var rayon = height * (0.24f + (float)rng.NextDouble() * 0.14f);
                // Keeps each lobe inside the width with a 2 px margin on each side.
                var cx = rayon + 2 + (float)rng.NextDouble() * (width - 2 * rayon - 4);
                // Lobes sit near the bottom edge with a little random lift, but never closer than
                // radius + 1 to the top.
                var cy = MathF.Max(rayon + 1, height - rayon * 1.05f - (float)rng.NextDouble() * height * 0.15f);
                lobes.Add((cx, cy, rayon));
            }

            // Un gros bulbe de fond.
            var rayonFond = height * 0.42f;
            // One large lobe (42 % of the height) centred between 40 % and 60 % of the width and
            // touching the top. It gives the patch its domed top.
            lobes.Add((width * (0.4f + (float)rng.NextDouble() * 0.2f), rayonFond + 1, rayonFond));

            // Rows below height − 3, the last two, stay transparent and give the patch a flat
            // base.
            var assiseY = height - 3;
            var pixels = new byte[width * height * 4];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    if (y > assiseY)
                    {
                        continue; // La bande du bas reste transparente.
                    }

                    var d = 0f;
                    foreach (var (cx, cy, rayon) in lobes)
                    {
                        var dx = x + 0.5f - cx;
                        var dy = y + 0.5f - cy;
                        // d is the best closeness over all lobes: 1 at a lobe centre, 0 on its
                        // rim, negative outside any lobe.
                        d = MathF.Max(d, 1 - MathF.Sqrt(dx * dx + dy * dy) / rayon);
                    }

                    int r, g, b, a;
                    // Three tiers from the core out: bright core, softer body, then a checkered
                    // fringe. Anything further out stays transparent.
                    if (d > 0.45f)
                    {
                        (r, g, b, a) = (175, 255, 255, 255);
                    }
                    else if (d > 0.22f)
                    {
                        (r, g, b, a) = (125, 246, 250, 255);
                    }
                    else if (d > 0.06f && (x + y & 1) == 0)
                    {
                        // Vapeur : un pixel sur deux au bord.
                        (r, g, b, a) = (80, 236, 243, 255);
                    }
                    else
                    {
                        continue;
                    }

                    // Le bas d'un bulbe tire vers le bleu.
                    if (y > height * 0.62f && d > 0.22f)
                    {
                        (g, b, a) = (226, 235, 250);
                    }

                    // Byte 3 is alpha, as in TextureDouce. The first tuple value, held in r, goes
                    // there, so (175, 255, 255, 255) is white at alpha 175.
                    var i = (y * width + x) * 4;
                    pixels[i] = (byte)g;
                    pixels[i + 1] = (byte)b;
                    pixels[i + 2] = (byte)a;
                    pixels[i + 3] = (byte)r;
                }
            }

            // Each shape gets its own name, so the three textures stay distinct.
            TexturesDeNappes[forme] = renderer.CreerTexturePixels($"vol/nappe/{forme}", width, height, pixels);
        }

        return TexturesDeNappes[forme];
    }

    /// <summary>
    /// Sets a flight mode with no animation, for example when an entity's state must be restored
    /// directly. It also writes FlightMode on the entity itself.
    /// </summary>
    public static void SetState(Entity entity, FlightMode mode)
    {
        entity.FlightMode = mode;
        // Going to None for an entity with no state creates no entry, which keeps ground entities
        // out of the dictionary.
        if (mode == FlightMode.None && !States.ContainsKey(entity.Id))
        {
            return;
        }

        // État posé sans transition : l'événement est daté loin dans le passé.
        var vol = StateOf(entity);
        vol.Mode = mode;
        vol.PreviousMode = mode;
        vol.Event = FlightEvent.None;
        // EventAt 60 s in the past puts every timed branch (arrival, hop, landing) past its end,
        // so the entity shows the mode's final height and pose at once.
        vol.EventAt = Timing.Global.Milliseconds - 60000;
        vol.ShiftX = vol.ShiftY = 0;
    }

    /// <summary>
    /// Starts a flight transition from a server packet. It captures the current animated altitude
    /// and the place of the cloud being left, replaces mode and event, turns any position change
    /// into a timed glide, and sets fall or refuse timers, dust and sounds.
    /// </summary>
    public static void OnPacket(Entity entity, EntityFlightPacket packet)
    {
        var now = Timing.Global.Milliseconds;
        var state = StateOf(entity);
        // Read before the state is overwritten, so it is the height shown on screen right now.
        // FromAltitude then lets a landing descend smoothly from there, even mid-rise.
        var altitude = Altitude(entity);

        // Le point de départ, l'altitude incluse.
        var cloudX = entity.Origin.X;
        var cloudY = entity.Origin.Y + altitude;

        // The old mode is kept in PreviousMode; landing and cloud-leaving code use it to know a
        // cloud was ridden.
        state.PreviousMode = state.Mode;
        state.FromAltitude = altitude;
        state.Mode = packet.Mode;
        state.Event = packet.Event;
        state.EventAt = now;
        state.ShiftX = state.ShiftY = 0;
        state.ShiftMs = 0;
        // Re-arms the single impact dust and the one-time cloud parking for this new event.
        state.CrashDustDone = false;
        state.CloudParked = false;
        entity.FlightMode = packet.Mode;

        // Le nuage quitté garde la position où le joueur l'a laissé.
        if (state.PreviousMode == FlightMode.Nuage && packet.Mode != FlightMode.Nuage)
        {
            state.CloudX = cloudX;
            state.CloudY = cloudY;
            state.CloudAltitude = altitude;
            state.CloudRow = CloudRowOf(entity);
        }

        // Position reçue différente : l'entité est placée sur la nouvelle case et glisse depuis l'ancienne.
        if (packet.MapId != entity.MapId || entity.X != packet.X || entity.Y != packet.Y)
        {
            // If either map is not loaded, the packet's position is not applied here and no glide
            // is set.
            if (MapInstance.TryGet(entity.MapId, out var previous) && MapInstance.TryGet(packet.MapId, out var map))
            {
                var tileWidth = Options.Instance.Map.TileWidth;
                var tileHeight = Options.Instance.Map.TileHeight;
                // World pixel position before the move, including any walking offset, used as the
                // glide's start.
                var worldX = previous.X + entity.X * tileWidth + entity.OffsetX;
                var worldY = previous.Y + entity.Y * tileHeight + entity.OffsetY;

                if (packet.MapId != entity.MapId)
                {
                    entity.MapId = packet.MapId;
                    if (entity == Globals.Me)
                    {
                        // A map change for the local player loads the new surrounding maps.
                        Player.FetchNewMaps();
                    }
                }

                // Tile coordinates are stored in a byte, so packet values are clamped to 0–255
                // first.
                entity.X = (byte)Math.Clamp(packet.X, 0, 255);
                entity.Y = (byte)Math.Clamp(packet.Y, 0, 255);
                entity.OffsetX = 0;
                entity.OffsetY = 0;
                entity.IsMoving = false;

                // The shift is old minus new position. ShiftX/ShiftY multiply it by a factor that
                // eases from 1 to 0, so the entity starts drawn at the old spot and slides into
                // the new tile.
                state.ShiftX = worldX - (map.X + packet.X * tileWidth);
                state.ShiftY = worldY - (map.Y + packet.Y * tileHeight);

                // Minimum glide time per event: 240 ms dive, 520 ms fall, 320 ms otherwise.
                var shiftDuration = packet.Event switch
                {
                    FlightEvent.Chute => DiveMs,
                    FlightEvent.Fall => FallMs,
                    _ => LandMs
                };
                var distance = MathF.Sqrt(state.ShiftX * state.ShiftX + state.ShiftY * state.ShiftY);
                // A dive always lasts 240 ms. Other events scale with distance at 1.2 ms per
                // pixel, between the minimum above and 900 ms.
                state.ShiftMs = packet.Event == FlightEvent.Chute
                    ? DiveMs
                    : Math.Clamp((long)(distance * GlideMsPerPixel), shiftDuration, GlideMsMax);

            }
        }

        switch (packet.Event)
        {
            case FlightEvent.Fall:
                // The entity stays down through the fall glide, then the longer of the 380 ms
                // impact and the configured fall-down time.
                state.DownUntil = now + Math.Max(FallMs, state.ShiftMs) + Math.Max(CrashMs, Options.Instance.Flight.FallDownMilliseconds);
                break;
            case FlightEvent.Refuse:
                // A refusal keeps the entity down for 520 + 300 + 260 + 380 = 1460 ms, the same
                // span as the refuse animation in TryPose.
                state.DownUntil = now + CloudArriveMs + CloudHopMs + 260 + CrashMs;
                break;
            case FlightEvent.Cloud when packet.Mode == FlightMode.Ki:
                // Le Ki soulève de la poussière au décollage.
                Dust(cloudX, cloudY, 14, 1f);
                break;
        }

        // Sounds follow a separate switch: the cloud call, the refusal, and a landing from the
        // cloud.
        switch (packet.Event)
        {
            case FlightEvent.Cloud when packet.Mode == FlightMode.Nuage:
                SonDuNuage(entity, "nuage_appel.wav");
                break;
            case FlightEvent.Refuse:
                SonDuNuage(entity, "nuage_refus.wav");
                break;
            case FlightEvent.Land when state.PreviousMode == FlightMode.Nuage && packet.Mode == FlightMode.None:
                SonDuNuage(entity, "nuage_atterrissage.wav");
                break;
        }
    }

    /// <summary>Le son du nuage, joué comme un son de carte à la position du joueur.</summary>
    private static void SonDuNuage(Entity entity, string fichier)
    {
        Core.Audio.AddMapSound(fichier, entity.X, entity.Y, entity.MapId, false, 0, 14, entity);
    }

    /// <summary>
    /// True while a received move is still being eased in.
    /// </summary>
    public static bool IsGliding(Entity entity)
    {
        return States.TryGetValue(entity.Id, out var state) && ShiftLeft(state, Timing.Global.Milliseconds) > 0;
    }

    /// <summary>
    /// True until DownUntil, set only for falls and refusals.
    /// </summary>
    public static bool IsDown(Entity entity)
    {
        return States.TryGetValue(entity.Id, out var state) && Timing.Global.Milliseconds < state.DownUntil;
    }

    /// <summary>L'entité est en l'air dès que son altitude dépasse un demi-pixel.</summary>
    public static bool IsAirborne(Entity entity)
    {
        // Half a pixel is the threshold, so a descent that has nearly finished counts as grounded.
        return Altitude(entity) > 0.5f;
    }

    /// <summary>L'ombre du corps disparaît quand l'entité est portée par le nuage.</summary>
    public static bool HidesBodyShadow(Entity entity)
    {
        // The body shadow is hidden only while the cloud carries the rider. In that state
        // DrawAirShadows draws the cloud's shadow instead.
        return States.TryGetValue(entity.Id, out var state)
               && Altitude(entity) > 0.5f
               && RidesCloud(state, Timing.Global.Milliseconds);
    }

    /// <summary>Altitude animée selon le dernier événement de vol reçu.</summary>
    public static float Altitude(Entity entity)
    {
        // Entities with no flight state are always at ground level.
        if (!States.TryGetValue(entity.Id, out var state))
        {
            return 0;
        }

        // Each case below turns this elapsed time into a height in pixels.
        var elapsed = Timing.Global.Milliseconds - state.EventAt;
        switch (state.Event)
        {
            case FlightEvent.Cloud when state.Mode == FlightMode.Ki:
                // Accroupissement court, puis montée en 340 ms.
                if (elapsed < KiCrouchMs)
                {
                    return 0;
                }

                // Ki rise after a 140 ms crouch. Example: 170 ms into the rise, Ease(0.5) = 0.875
                // gives about 22.8 px of the full 26.
                return KiAltitude * Ease((elapsed - KiCrouchMs) / (float)KiRiseMs);

            // Cloud boarding: ground level while the cloud flies in, then a 300 ms hop, then a
            // climb from 4 to 56 px over 900 ms.
            case FlightEvent.Cloud when state.Mode == FlightMode.Nuage:
                if (elapsed < CloudArriveMs)
                {
                    return 0;
                }

                var nuage = elapsed - CloudArriveMs;
                if (nuage < CloudHopMs)
                {
                    // Le petit saut sur le nuage.
                    var f = nuage / (float)CloudHopMs;
                    // Hop arc: a linear climb to 4 px plus a sine bump. At the midpoint this gives
                    // 2 + 12 = 14 px, and it ends at 4 px, where the climb starts.
                    return 4 * f + MathF.Sin(f * MathF.PI) * 12;
                }

                return 4 + 52 * Ease(Math.Clamp((nuage - CloudHopMs) / 900f, 0, 1));

            // Refusal uses the same arrival and hop, then drops from 4 px to 0 over 260 ms instead
            // of climbing.
            case FlightEvent.Refuse:
                if (elapsed < CloudArriveMs)
                {
                    return 0;
                }

                var refuse = elapsed - CloudArriveMs;
                if (refuse < CloudHopMs)
                {
                    var f = refuse / (float)CloudHopMs;
                    return 4 * f + MathF.Sin(f * MathF.PI) * 12;
                }

                var t = (refuse - CloudHopMs) / 260f;
                return t < 1f ? 4 * (1 - t * t) : 0;

            case FlightEvent.Land:
            case FlightEvent.Chute:
                // A dive uses its fixed 240 ms. A landing uses its base duration, or the glide
                // time if that is longer.
                var shiftMs = state.Event == FlightEvent.Chute ? DiveMs : Math.Max(LandDuration(state), state.ShiftMs);

                // Encore en vol : altitude du mode courant.
                if (state.Mode != FlightMode.None)
                {
                    return AltitudeOf(state.Mode);
                }

                // Descent from the captured FromAltitude, eased so it is quick at first and slow
                // near the ground.
                return elapsed < shiftMs ? state.FromAltitude * (1 - Ease((float)elapsed / shiftMs)) : 0;
            case FlightEvent.Fall:
                // Chute jusqu'au sol avec un petit rebond.
                var shift = Math.Max(FallMs, state.ShiftMs);
                if (elapsed >= shift)
                {
                    return 0;
                }

                var f2 = (float)elapsed / shift;

                // A quadratic drop from FromAltitude plus a 10·f·(1−f) bump. Example: from 56 px
                // at f2 = 0.5 this gives 42 + 2.5 = 44.5 px.
                return Math.Max(0f, state.FromAltitude * (1 - (f2 * f2)) + (10 * f2 * (1 - f2)));
        }

        // With no transition running, the mode's final height: 56, 26 or 0.
        return AltitudeOf(state.Mode);
    }

    /// <summary>Décalage amorti d'un déplacement reçu : l'entité glisse au lieu de sauter.</summary>
    public static float ShiftX(Entity entity) => States.TryGetValue(entity.Id, out var state)
        ? ShiftXOf(state, Timing.Global.Milliseconds)
        : 0;

    public static float ShiftY(Entity entity) => States.TryGetValue(entity.Id, out var state)
        ? ShiftYOf(state, Timing.Global.Milliseconds)
        : 0;

    /// <summary>
    /// Remaining shift in pixels; it reaches 0 once the glide time has passed.
    /// </summary>
    private static float ShiftXOf(State state, long now) => state.ShiftX * ShiftLeft(state, now);
    private static float ShiftYOf(State state, long now) => state.ShiftY * ShiftLeft(state, now);

    /// <summary>
    /// Share of the glide still ahead, going from 1 to 0. It is 0 when no glide is set.
    /// </summary>
    private static float ShiftLeft(State state, long now)
    {
        if (state.ShiftMs <= 0 || (state.ShiftX == 0 && state.ShiftY == 0))
        {
            return 0;
        }

        // Measured from EventAt, since the glide starts with the packet. Example: halfway, 1 −
        // Ease(0.5) = 0.125 of the shift remains.
        var t = (float)(now - state.EventAt) / state.ShiftMs;
        return t >= 1 ? 0 : 1 - Ease(t);
    }

    /// <summary>Vol interdit sur la case visée, y compris chez une carte voisine ; voisine absente ou non chargée = interdit.</summary>
    public static bool BlocksFlight(Entity entity, Point tile)
    {
        // If the entity's own map is not loaded, flight counts as blocked.
        if (!MapInstance.TryGet(entity.MapId, out var map))
        {
            return true;
        }

        var width = Options.Instance.Map.MapWidth;
        var height = Options.Instance.Map.MapHeight;
        var mapId = entity.MapId;
        // Tiles off the edge of the map are looked up in the neighbouring map through the map
        // grid.
        if (tile.X < 0 || tile.Y < 0 || tile.X >= width || tile.Y >= height)
        {
            // Each axis offsets by −1, 0 or +1 on its own, so a diagonal tile reaches the diagonal
            // neighbour.
            var gridX = map.GridX + (tile.X < 0 ? -1 : tile.X >= width ? 1 : 0);
            var gridY = map.GridY + (tile.Y < 0 ? -1 : tile.Y >= height ? 1 : 0);
            // A missing grid or a cell outside it counts as blocked.
            if (Globals.MapGrid == null || gridX < 0 || gridY < 0 || gridX >= Globals.MapGrid.GetLength(0) || gridY >= Globals.MapGrid.GetLength(1))
            {
                return true;
            }

            // Guid.Empty in the grid means there is no neighbour there, which is blocked too.
            mapId = Globals.MapGrid[gridX, gridY];
            if (mapId == Guid.Empty)
            {
                return true;
            }
        }

        // The chosen map must be loaded and must not be flagged as no-flight.
        return !MapInstance.TryGet(mapId, out var voisine) || voisine.VolInterdit;
    }

    #region rendu des poses

    /// <summary>Remplace la texture et la source par les poses de vol ou du nuage, si la forme en a.</summary>
    public static bool TryPose(Entity entity, int row, ref IGameTexture texture, ref FloatRect source, out float lift)
    {
        // Picks the flight or cloud pose for the current moment and replaces texture and source.
        // False leaves the caller's sprite untouched. The vertical lift comes back separately
        // through lift.
        lift = 0;
        if (!States.TryGetValue(entity.Id, out var state))
        {
            return false;
        }

        var now = Timing.Global.Milliseconds;
        // Motion smoothing runs here, so float, lean, Ki breath and sprint effects advance only
        // while poses are requested.
        Observe(entity, state, now);
        // Starting lift is the float oscillation. KiColumn and the dive add their own offsets on
        // top.
        lift = RiderFloat(state, now);

        var elapsed = now - state.EventAt;
        int column;
        switch (state.Event)
        {
            // Ki take-off columns: crouch for 140 ms, rise pose for 340 ms, then the lying loop.
            case FlightEvent.Cloud when state.Mode == FlightMode.Ki:
                column = elapsed switch
                {
                    < KiCrouchMs => 1,
                    < KiCrouchMs + KiRiseMs => 2,
                    _ => KiColumn(state, ref lift)
                };

                break;
            // While the cloud flies in, the normal sprite shows. Once the hop has ended, the cloud
            // sheet takes over.
            case FlightEvent.Cloud when state.Mode == FlightMode.Nuage:
                if (elapsed < CloudArriveMs)
                {
                    return false;
                }

                if (elapsed >= CloudArriveMs + CloudHopMs)
                {
                    return CloudPose(entity, row, ref texture, ref source);
                }

                // The hop uses column 1 for 110 ms, then column 2.
                column = elapsed < CloudArriveMs + 110 ? 1 : 2;
                break;
            case FlightEvent.Refuse:
                if (elapsed < CloudArriveMs)
                {
                    return false;
                }

                // Refusal columns: the hop, then 8 and 9 alternating every 80 ms for 260 ms, then
                // column 4 until 640 ms after the hop. After that the normal sprite returns.
                var t = elapsed - CloudArriveMs;
                column = t switch
                {
                    < 110 => 1,
                    < CloudHopMs => 2,
                    < CloudHopMs + 260 => 8 + (int)(t / 80) % 2,
                    < CloudHopMs + 640 => 4,
                    _ => -1
                };

                if (column < 0)
                {
                    return false;
                }

                break;
            // Landing from the cloud keeps the cloud pose for 80 % of the landing, then shows
            // column 2 until the landing ends.
            case FlightEvent.Land when state.Mode == FlightMode.None:
                var apRetard = state.PreviousMode == FlightMode.Nuage
                    ? Math.Max(CloudLandMs, state.ShiftMs)
                    : LandMs;

                // Le nuage garde sa pose jusqu'à 80 % de l'atterrissage.
                if (state.PreviousMode == FlightMode.Nuage && elapsed < apRetard * 0.8f)
                {
                    return CloudPose(entity, row, ref texture, ref source);
                }

                if (elapsed >= apRetard)
                {
                    return false;
                }

                column = 2;
                break;
            // Dive: column 4 with 9 px extra lift after Ki, column 2 otherwise, for 240 ms.
            case FlightEvent.Chute when state.Mode == FlightMode.None:
                if (elapsed >= DiveMs)
                {
                    return false;
                }

                column = state.PreviousMode == FlightMode.Ki ? 4 : 2;

                if (state.PreviousMode == FlightMode.Ki)
                {
                    lift += 9;
                }

                break;
            // Fall timeline: tumble columns 8 to 11 every 80 ms, impact column 4, lying columns 4
            // to 7 every 160 ms, then column 1 for the last 200 ms before DownUntil.
            case FlightEvent.Fall:
                if (elapsed < FallMs)
                {
                    column = 8 + (int)(elapsed / 80) % 4;
                }
                else if (elapsed < FallMs + CrashMs)
                {
                    // L'impact soulève la poussière une seule fois.
                    if (!state.CrashDustDone)
                    {
                        // The flag makes the impact dust appear once, though this branch is
                        // reached on every call for 380 ms.
                        state.CrashDustDone = true;

                        var origin = entity.Origin;
                        Dust(origin.X, origin.Y, 18, 1.3f);
                    }

                    column = CrashColumn;
                }
                else if (now < state.DownUntil - FlashMs)
                {
                    // Counts from the end of the impact, so the lying loop starts at column 4.
                    column = 4 + (int)((elapsed - CrashMs - FallMs) / 160) % 4;
                }
                else if (now < state.DownUntil)
                {
                    column = 1;
                }
                else
                {
                    return false;
                }

                break;
            default:
                // Steady flight. A rider on the cloud gets the cloud pose. A Ki flyer gets the
                // lying loop unless it is transforming.
                if (state.Mode == FlightMode.Nuage)
                {
                    return CloudPose(entity, row, ref texture, ref source);
                }

                if (state.Mode != FlightMode.Ki || entity.IsTransforming)
                {
                    return false;
                }

                column = KiColumn(state, ref lift);
                break;
        }

        // Every flight-sheet branch ends here. A form without a _vol sheet keeps its normal
        // sprite.
        var sheet = FlightSheet(entity);
        if (sheet == null)
        {
            return false;
        }

        // The sheet holds 16 equal columns and one row per sprite direction.
        var columns = sheet.Width / Columns;
        var rows = sheet.Height / Math.Max(1, Options.Instance.Sprites.Directions);
        texture = sheet;
        // The caller's row picks the facing.
        source = new FloatRect(column * columns, row * rows, columns, rows);
        return true;
    }

    /// <summary>La pose sur le nuage, sauf pendant une action qui garde son propre sprite.</summary>
    private static bool CloudPose(Entity entity, int row, ref IGameTexture texture, ref FloatRect source)
    {
        // Attacks, blocks, casts, charges, beams, transformations and other sprite animations keep
        // their own sprite over the cloud pose.
        if (entity.IsTransforming || entity.IsAttacking || entity.IsBlocking || entity.IsCasting || entity.IsCharging || KiBeam.IsActive(entity) || entity.SpriteAnimation is not (SpriteAnimations.Normal or SpriteAnimations.Idle or SpriteAnimations.Run))
        {
            return false;
        }

        var texture2 = CloudSheet(entity);
        if (texture2 == null)
        {
            return false;
        }

        // The cloud sheet also holds 16 columns, grouped as 4 frames × 4 variants by CloudColumn.
        var columns = texture2.Width / CloudPoseColumns;
        var rows = texture2.Height / Math.Max(1, Options.Instance.Sprites.Directions);
        texture = texture2;
        // The sprite frame is used only when there is no state. Otherwise CloudColumn picks the
        // column.
        var column = Math.Max(0, entity.SpriteFrame) % CloudPoseColumns;
        if (States.TryGetValue(entity.Id, out var state))
        {
            column = CloudColumn(entity, state, row, Timing.Global.Milliseconds);
        }

        source = new FloatRect(column * columns, row * rows, columns, rows);
        return true;
    }

    /// <summary>Quatre variantes par frame : deux au repos, deux en course de profil.</summary>
    private static int CloudColumn(Entity entity, State state, int row, long now)
    {
        // True during the half of the float cycle where the cosine is positive, about 1351 ms of
        // every 2702 ms.
        var respire = MathF.Cos((now - 120) / FloatPeriod) > 0;
        var pourForce = entity.IsSprinting && !IsStill(state, now) && Speed(state) > 0.02f;

        // Side rows (1 and 2) in a moving sprint use variants 2 and 3. Every other case uses
        // variants 0 and 1.
        var variante = row is 1 or 2 && pourForce
            ? respire ? 2 : 3
            : respire ? 1 : 0;
        // Example: sprite frame 2, variant 3 gives column 11.
        return variante + 4 * (Math.Max(0, entity.SpriteFrame) % 4);
    }

    /// <summary>
    /// Sine above 0.55 holds for about 31 % of the float cycle. During it the rider sits 1 px lower
    /// and the cloud's back band is squashed by 1 px.
    /// </summary>
    private static bool Tasse(State state, long now) => MathF.Sin((now - 120) / FloatPeriod) > 0.55f;

    /// <summary>Inclinaison du nuage en course de profil, arrondie au demi-pixel.</summary>
    public static float CloudLean(Entity entity)
    {
        // Only cloud riders lean. The value is eased in Observe toward ±3 in a side-on sprint.
        if (!States.TryGetValue(entity.Id, out var state) || state.Mode != FlightMode.Nuage)
        {
            return 0;
        }

        // Rounded to half a pixel. Example: 2.3 becomes 2.5 and 1.2 becomes 1.
        return MathF.Round(state.CloudLean * 2) / 2;
    }

    /// <summary>Ki : la boucle des poses couchées, à cadence variable.</summary>
    private static int KiColumn(State state, ref float lift)
    {
        // Every lying pose is lifted 9 px.
        lift += LyingLift;

        // HairPhase moves forward in Observe at a variable rate. Truncating it picks the loop
        // step.
        return LyingLoop[(int)state.HairPhase % LyingLoop.Length];
    }

    /// <summary>
    /// MovingUntil is pushed 220 ms ahead while the entity moves, so short pauses between tiles
    /// still count as moving.
    /// </summary>
    private static bool IsStill(State state, long now) => now >= state.MovingUntil;

    /// <summary>
    /// Rider's horizontal sway on the cloud: the rounded lean plus the idle drift. It is 0 outside
    /// cloud mode.
    /// </summary>
    public static float RiderSway(Entity entity) => States.TryGetValue(entity.Id, out var state) && state.Mode == FlightMode.Nuage
        ? MathF.Round(state.Lean) + CloudDrift(state, Timing.Global.Milliseconds)
        : 0;

    private static float RiderFloat(State state, long now)
    {
        // No bob during take-off or boarding, while Altitude0 holds, so the rise animation is not
        // disturbed.
        if (state.Mode == FlightMode.None || Altitude0(state, now))
        {
            return 0;
        }

        // Sur le nuage, l'avatar suit le flottement et se tasse un peu en bas.
        return state.Mode == FlightMode.Nuage
            ? -state.FloatAmplitude * MathF.Sin((now - 120) / FloatPeriod) - (Tasse(state, now) ? 1 : 0)
            : KiBob(state, now);
    }

    /// <summary>Le souffle du Ki : oscillation arrondie au pixel.</summary>
    private static float KiBob(State state, long now) => MathF.Round(-state.KiFloat * MathF.Sin(now / FloatPeriod));

    /// <summary>L'ombre du Ki varie de 6 % par pixel de souffle.</summary>
    public static float ShadowStrength(Entity entity)
    {
        // Example: a KiBob of +2 px gives 0.88 and −2 gives 1.12.
        return States.TryGetValue(entity.Id, out var state) && state.Mode == FlightMode.Ki
            ? 1f - 0.06f * KiBob(state, Timing.Global.Milliseconds)
            : 1;
    }

    /// <summary>
    /// True only during the boarding or take-off part of a Cloud event: 820 ms for the cloud, 480
    /// ms for Ki.
    /// </summary>
    private static bool Altitude0(State state, long now)
    {
        return state.Event == FlightEvent.Cloud && now - state.EventAt < (state.Mode == FlightMode.Nuage ? CloudArriveMs + CloudHopMs : KiCrouchMs + KiRiseMs);
    }

    /// <summary>
    /// La dérive propre du nuage à l'arrêt : amplitude inverse de la vitesse.
    /// </summary>
    private static float CloudDrift(State state, long now)
    {
        // Full drift at rest, none at 0.2 px/ms or more. The swing is up to 1.2 px over roughly a
        // 6 s period.
        var still = 1 - Math.Clamp(Speed(state) / 0.2f, 0, 1);
        return still * MathF.Sin(now / 950f) * GlideMsPerPixel;
    }

    #endregion

    #region rendu du nuage

    /// <summary>
    /// Full draws the whole cloud with its shadow. Back draws only the top band down to the feet
    /// line, behind the rider. Front draws from 2 px above the feet to the bottom, in front of the
    /// rider.
    /// </summary>
    private enum CloudPart
    {
        Full,
        Back,
        Front
    }

    /// <summary>
    /// Le nuage devant l'avatar : arrivée, trajet, refus et départ sur le côté.
    /// </summary>
    public static void DrawCloud(Entity entity, FloatRect body) => DrawCloudPart(entity, true);

    /// <summary>
    /// La partie du nuage derrière l'avatar, avec halo, paillettes, sillage et fumée.
    /// </summary>
    public static void DrawCloudBehind(Entity entity) => DrawCloudPart(entity, false);

    /// <summary>
    /// Shared body of the two public draw calls. It picks what the cloud is doing from the last
    /// event (arriving, carrying, refusing, parked, leaving) and draws the matching part.
    /// </summary>
    private static void DrawCloudPart(Entity entity, bool front)
    {
        if (!States.TryGetValue(entity.Id, out var state))
        {
            return;
        }

        // No cloud texture means nothing to draw.
        var cloud = Globals.ContentManager.GetTexture(TextureType.Misc, "nuage_magique.png");
        if (cloud == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        var elapsed = now - state.EventAt;
        var origin = entity.Origin;

        // Point de départ du corps de l'avatar, l'altitude incluse.
        var altitude = Altitude(entity);
        // x and feetY form the ground point under the rider; DrawCloudAt raises the sprite by the
        // altitude.
        var x = origin.X;
        var feetY = origin.Y + altitude;
        var row = CloudRowOf(entity);
        // The cloud's own float offset. It is the opposite sign from the rider's RiderFloat term.
        var bob = CloudFloat(state, now);

        // The sprint sound plays only on the behind pass, at the start of a sprint, above 8 px,
        // and at most once per second.
        if (!front && entity.IsSprinting && !state.CloudSprint && RidesCloud(state, now) && altitude > 8 && now - state.CourseSonAt > 1000)
        {
            state.CourseSonAt = now;
            SonDuNuage(entity, "nuage_course.wav");
        }

        // Updated after the check above, so the check sees the previous pass's sprint flag.
        state.CloudSprint = entity.IsSprinting;
        var part = front ? CloudPart.Front : CloudPart.Back;

        switch (state.Event)
        {
            case FlightEvent.Cloud when state.Mode == FlightMode.Nuage:
            case FlightEvent.Refuse:
            {
                // Le nuage arrive de côté, seul, puis porte l'avatar.
                if (elapsed < CloudArriveMs)
                {
                    if (!front)
                    {
                        return;
                    }

                    // The cloud flies in from 90 px to the side and 74 px up, easing to 4 px high
                    // under the rider. It is drawn whole in the front pass only.
                    var pas = Ease(elapsed / (float)CloudArriveMs);
                    DrawCloudAt(cloud, x + 90 * (1 - pas), feetY, 4 + 70 * (1 - pas), 1, bob, 1, true, state, now, CloudPart.Full);

                    return;
                }

                // Boarded and not refused: the cloud carries the rider at the animated altitude,
                // split into back and front parts.
                if (state.Event != FlightEvent.Refuse)
                {
                    DrawCloudAt(cloud, x + RiderSway(entity), feetY, Math.Max(4f, altitude), row, bob, 1, false, state, now, part);

                    return;
                }

                if (!front)
                {
                    return;
                }

                // Refus : le nuage reste au ras du sol, clignote, puis s'en va.
                const long refusMs = CloudArriveMs + CloudHopMs + 640;
                // The refusal lasts 520 + 300 + 640 = 1460 ms on the ground.
                if (elapsed < refusMs)
                {
                    // After the hop, alpha alternates between 0.55 and 1 every 60 ms.
                    var clignote = elapsed > CloudArriveMs + CloudHopMs && elapsed / 60 % 2 == 0 ? 0.55f : 1f;
                    DrawCloudAt(cloud, x, feetY, 4, 1, bob, clignote, false, state, now, CloudPart.Full);

                    return;
                }

                // Then the cloud leaves, timed from the end of the refusal.
                DrawLeaving(cloud, x, feetY, 4, 1, elapsed - refusMs, bob, state, now);

                return;
            }

            case FlightEvent.Land when state.PreviousMode == FlightMode.Nuage && state.Mode == FlightMode.None:
            {
                // Le nuage porte l'avatar jusqu'à 80 % de l'atterrissage, puis file sur le côté depuis l'endroit quitté.
                var retard = Math.Max(CloudLandMs, state.ShiftMs) * 0.8f;
                // For the first 80 % of the landing, the cloud still carries the rider down.
                if (elapsed < retard)
                {
                    DrawCloudAt(cloud, x + RiderSway(entity), feetY, Math.Max(4f, altitude), row, bob, 1, false, state, now, part);

                    return;
                }

                if (!front)
                {
                    return;
                }

                // The leaving spot is captured once, at the first frame past 80 %, then kept while
                // the cloud leaves.
                if (!state.CloudParked)
                {
                    state.CloudParked = true;
                    state.CloudX = x;
                    state.CloudY = feetY;
                    state.CloudAltitude = Math.Max(4f, altitude);
                    state.CloudRow = row;
                }

                // Leaving time counts from the 80 % mark.
                DrawLeaving(cloud, state.CloudX, state.CloudY, state.CloudAltitude, state.CloudRow, elapsed - (long)retard, bob, state, now);

                return;
            }

            case FlightEvent.Land:
            case FlightEvent.Chute:
            case FlightEvent.Fall:
                // Only when a cloud was left without boarding another one.
                if (state.PreviousMode == FlightMode.Nuage && state.Mode != FlightMode.Nuage)
                {
                    if (!front)
                    {
                        return;
                    }

                    // Après une chute, le nuage quitté reste un instant sur place, puis s'en va.
                    var attente = state.Event == FlightEvent.Chute ? CloudWaitMs : 0;
                    // After a dive, the empty cloud waits 1400 ms where it was left. After a
                    // landing or fall, it leaves at once.
                    if (elapsed < attente)
                    {
                        DrawCloudAt(cloud, state.CloudX, state.CloudY, state.CloudAltitude, state.CloudRow, bob, 1, false, state, now, CloudPart.Full);

                        return;
                    }

                    DrawLeaving(cloud, state.CloudX, state.CloudY, state.CloudAltitude, state.CloudRow, elapsed - attente, bob, state, now);

                    return;
                }

                break;
        }

        // Steady ride. The rounded lean is removed again, so the cloud follows only the drift
        // while the rider also leans.
        if (state.Mode == FlightMode.Nuage)
        {
            DrawCloudAt(cloud, x + RiderSway(entity) - MathF.Round(state.Lean), feetY, altitude, row, bob, 1, true, state, now, part);
        }
    }

    /// <summary>Le nuage qui file sur le côté en montant et en pâlissant.</summary>
    private static void DrawLeaving(IGameTexture texture, float x, float y, float altitude, int row, long t, float bob, State state, long now)
    {
        // Nothing is drawn once the 650 ms exit is over.
        if (t >= CloudLeaveMs)
        {
            return;
        }

        float s = Ease(t / (float)CloudLeaveMs);
        // A cloud facing right leaves to the right; every other row leaves to the left.
        var cote = row == 2 ? 1 : -1;
        // Example halfway: Ease(0.5) = 0.875 gives 96 px sideways, 79 px higher, and alpha 0.74.
        DrawCloudAt(texture, x + cote * 110 * s, y, altitude + 90 * s, row, bob, 1 - s * 0.3f, true, state, now, CloudPart.Full);
    }

    /// <summary>Le nuage à sa position, tiré de l'atlas d'orientation, étiré avec la vitesse.</summary>
    private static void DrawCloudAt(IGameTexture texture, float groundX, float groundY, float altitude, int row, float bob, float alpha, bool trail, State state, long now, CloudPart part)
    {
        // Rows outside 0–3 are clamped so the atlas row and CloudFeet index stay valid.
        row = Math.Clamp(row, 0, 3);
        if (part == CloudPart.Full)
        {
            CloudShadow(groundX, groundY, altitude, alpha);
        }

        // Each cell is a quarter of the texture in both directions. DrawCloudColumns reads only
        // the first column of cells and picks the row by facing.
        var colonnes = texture.Width / 4;
        var lignes = texture.Height / 4;
        var pieds = (int)CloudFeet[row];
        // Top edge of the sprite on screen: the ground point raised by the altitude and the feet
        // band, plus the float offset.
        var feetY = MathF.Round(groundY - altitude - pieds + bob);
        // The sprite is centred on the ground X.
        var left = MathF.Round(groundX - colonnes / 2f);

        var teinte = new Color((int)(255 * Math.Clamp(alpha, 0f, 1f)), 255, 255, 255);

        // Derrière l'avatar, le halo chaud.
        if (part == CloudPart.Back && altitude > 8f)
        {
            // The glow is part of the behind pass only, so it never covers the rider.
            CloudGlow(groundX, feetY + pieds, altitude, state, now);
        }

        // Band split: back pass from the top to the feet line; front pass from 2 px above it to
        // the bottom. Full draws every row of the cell.
        var (firstBand, bandHeight) = ((int, int))(part switch
        {
            CloudPart.Back => (0, pieds),
            CloudPart.Front => (pieds - 2, lignes - pieds + 2),
            _ => (0, lignes)
        });

        var speed = Math.Clamp(Speed(state) / 0.2f, 0f, 1f);
        var moving = speed > 0.06f;
        // Stretch is 0.82 at rest, 1.55 at full speed, and 1.715 at full speed while sprinting.
        // The −0.18 applies only while not moving.
        var stretch = 1f + 0.55f * speed * (state.CloudSprint ? 1.3f : 1f) - (moving ? 0f : 0.18f);
        // Horizontal sign of motion, used only for the echo copy.
        var nx = state.VelocityX > 0.01f ? 1 : state.VelocityX < -0.01f ? -1 : 0;

        // Une copie pâle 3 px en arrière, en mouvement de profil.
        if (part == CloudPart.Back && moving && nx != 0 && row is 1 or 2)
        {
            // A faint wider copy 3 px behind, drawn before the main sprite so it shows underneath.
            DrawCloudColumns(
                texture,
                row,
                0,
                lignes,
                left - nx * 3,
                feetY,
                stretch + 0.3f,
                false,
                now,
                new Color((int)(56 * Math.Clamp(alpha, 0f, 1f)), 255, 255, 255)
            );
        }

        // The back pass applies the 1 px squash during the dip of the float cycle.
        DrawCloudColumns(
            texture,
            row,
            firstBand,
            bandHeight,
            left,
            feetY,
            stretch,
            part == CloudPart.Back && Tasse(state, now),
            now,
            teinte
        );

        // Traînée, paillettes, sillage et fumée, hors partie avant.
        if (part != CloudPart.Front)
        {
            // The Front pass never emits particles, so each frame's effects are spawned once.
            if (trail)
            {
                CloudTrail(groundX, feetY + lignes * 0.45f, state, now);
            }

            // Sparkles, contrail and puffs need the behind pass and a cloud clearly off the
            // ground.
            if (part == CloudPart.Back && altitude > 8f)
            {
                CloudSparkles(groundX, feetY + pieds, state, now);
                RecordContrail(groundX, feetY + pieds, state, now);
                CloudPuffs(groundX, feetY + pieds, row, state, now);
            }
        }
    }

    /// <summary>
    /// Draws the cloud one source column at a time. Each column gets its own 1 px ripple, and
    /// side-facing rows push their rear columns outward with the stretch.
    /// </summary>
    private static void DrawCloudColumns(IGameTexture texture, int row, int from, int height, float left, float top, float etire, bool tasse, long now, Color color)
    {
        var colonnes = texture.Width / 4;
        var lignes = texture.Height / 4;

        // De profil, la partie arrière s'étire avec la vitesse.
        var haut = row == 1;
        var droite = row == 2;
        var h = tasse ? height - 1 : height;
        if (h <= 0)
        {
            return;
        }

        var tassementY = tasse ? 1 : 0;
        for (var column = 0; column < colonnes; column++)
        {
            var shiftX = 0;
            if (MathF.Abs(etire - 1f) > 0.001f)
            {
                var distance = haut ? column - 30 : droite ? 17 - column : -1;
                if (distance > 0)
                {
                    // Example: stretch 1.55, row 1, column 40: distance 10 × 0.55 = 5.5 rounds to
                    // 6, so the column moves 6 px right.
                    shiftX = (int)MathF.Round(distance * (etire - 1f)) * (haut ? 1 : -1);
                }
            }

            // Ondulation de 0 à 1 px par colonne.
            var ripple = (int)MathF.Round(MathF.Sin(now / 260f + column / 4.5f));

            // Une colonne décalée est doublée pour ne pas laisser de trou.
            var decolle = shiftX != 0 && etire > 1f;
            // Shifted columns are drawn 2 px wide, so stretching leaves no gap between neighbours.
            GameGraphics.DrawGameTexture(
                texture,
                new FloatRect(column, row * lignes + from, 1, h),
                new FloatRect(
                    left + column + shiftX - (decolle && haut ? 1 : 0),
                    top + from + tassementY + ripple,
                    decolle ? 2 : 1,
                    h
                ),
                color,
                null,
                GameBlendModes.Add
            );
        }
    }

    /// <summary>Fumée pâle derrière le nuage, plus dense en mouvement, et un souffle au freinage.</summary>
    private static void CloudPuffs(float x, float feetY, int row, State state, long now)
    {
        // Puffs behind the cloud plus one braking burst, rate limited through PuffAt.
        var speed = Speed(state);
        var moving = Math.Clamp(speed / 0.2f, 0f, 1f) > 0.06f;
        var nx = speed > 0.01f ? state.VelocityX / speed : 0f;
        var ny = speed > 0.01f ? state.VelocityY / speed : 0f;
        var stretch = 1f + 0.55f * Math.Clamp(speed / 0.2f, 0f, 1f) * (state.CloudSprint ? 1.3f : 1f) - (moving ? 0f : 0.18f);
        // Puffs start 25 px from the centre, pushed further back as the cloud stretches. Example:
        // stretch 1.55 gives about 34 px.
        var back = 25 + 17 * Math.Max(0f, stretch - 1f);

        // De profil, derrière ; de face ou de dos, au centre.
        var px = x + row switch
        {
            2 => -back,
            1 => back,
            _ => (float)(Noise.NextDouble() * 10 - 5)
        };

        // Front-facing puffs start below the centre, back-facing ones above it, side ones about 4
        // px below.
        var py = feetY + row switch
        {
            3 => 20,
            0 => -16,
            _ => 4 + (float)(Noise.NextDouble() * 6 - 3)
        };

        // Plus le nuage va vite, plus la fumée est fréquente.
        var intervalMs = moving ? 90 / Math.Max(0.5f, Math.Clamp(speed / 0.2f, 0f, 1f)) : 700;

        // Moving puffs come every 90 ms at full speed and at most every 180 ms, since the speed
        // factor is floored at 0.5. Resting puffs come every 700 ms. Emission stops at 350 air
        // particles.
        if (now - state.PuffAt > intervalMs && Particles.Count < 350)
        {
            state.PuffAt = now;
            // Moving puffs are thrown backwards at 40 to 90 px/s; resting puffs rise slowly.
            var back2 = moving ? -nx * (40 + 50 * Math.Clamp(speed / 0.2f, 0f, 1f)) : (float)(Noise.NextDouble() * 6 - 3);
            var down = moving ? -ny * (40 + 50 * Math.Clamp(speed / 0.2f, 0f, 1f)) - 4 : -11;
            Puff(px, py, back2, down, moving ? 2 + Noise.Next(2) : 1 + Noise.Next(2), moving ? 420 : 650, now);
        }

        // Un souffle quand le nuage freine.
        if (state.LastSpeed01 > 0.3f && !moving)
        {
            // The braking burst fires on the one call where the previous speed factor was over 0.3
            // and the cloud now counts as stopped. Three puffs go back against the last direction.
            for (var i = 0; i < 3; i++)
            {
                Puff(px + i * 3 - 3, py, -state.LastNx * 45 + (i - 1) * 8, -10, 2, 500, now);
            }
        }

        // Saved for the next call's braking test.
        state.LastSpeed01 = Math.Clamp(speed / 0.2f, 0f, 1f);
        state.LastNx = nx;
    }

    /// <summary>Une bouffée du nuage, pâle ou dorée au hasard.</summary>
    private static void Puff(float x, float y, float vx, float vy, int size, int lifeMs, long now)
    {
        // 40 % of puffs use the first colour and the rest the second. Both shrink and fade.
        var color = Noise.NextDouble() < 0.4
            ? new Color(217, 255, 240, 168)
            : new Color(217, 255, 211, 77);

        Particles.Add(
            new Particle
            {
                X = x,
                Y = y,
                Vx = vx,
                Vy = vy,
                BornAt = now,
                LifeMs = lifeMs,
                Size = size,
                Color = color,
                Shrinks = true
            }
        );
    }

    /// <summary>
    /// L'ombre du nuage au sol, plus petite et plus pâle avec l'altitude.
    /// </summary>
    private static void CloudShadow(float groundX, float groundY, float altitude, float alpha)
    {
        // No shadow texture, no shadow.
        var texture = Globals.ContentManager.GetTexture(TextureType.Misc, "ombre_grande.png");
        if (texture == null)
        {
            return;
        }

        // Size and alpha scale with 1 − altitude/110, floored at 0.3. Example: 56 px gives 0.49;
        // 77 px or more gives 0.3.
        var s = Math.Clamp(1f - altitude / 110, 0.3f, 1f);
        var width = texture.Width * s;
        var height = texture.Height * s;
        GameGraphics.DrawGameTexture(
            texture,
            new FloatRect(0, 0, texture.Width, texture.Height),
            new FloatRect(MathF.Round(groundX - width / 2), MathF.Round(groundY - 2 - height / 2), width, height),
            new Color((int)(200 * s * alpha), 255, 255, 255),
            null,
            GameBlendModes.Add
        );
    }

    /// <summary>Léger flottement du nuage.</summary>
    private static float CloudFloat(State state, long now) => state.FloatAmplitude * MathF.Sin(now / FloatPeriod);

    /// <summary>
    /// Row index into the cloud atlas: 0 facing down, 1 any left, 2 any right, 3 straight up.
    /// </summary>
    private static int CloudRowOf(Entity entity)
    {
        return entity.DirectionFacing switch
        {
            Direction.Left or Direction.DownLeft or Direction.UpLeft => 1,
            Direction.Right or Direction.DownRight or Direction.UpRight => 2,
            Direction.Up => 3,
            _ => 0
        };
    }

    #endregion

    #region amortissement et mémoire par entité

    /// <summary>
    /// Vitesse amortie à partir des positions observées, flottement, inclinaisons, souffle du Ki et effets de sprint.
    /// Un saut de position trop grand ne compte pas comme une vitesse.
    /// </summary>
    private static void Observe(Entity entity, State state, long now)
    {
        // Called from TryPose. Smooths motion from where the entity actually is drawn, then
        // advances every time-based per-entity effect.
        var origin = entity.Origin;
        var dt = now - state.LastAt;
        // A second call in the same millisecond changes nothing.
        if (dt <= 0)
        {
            return;
        }

        // Gaps of 200 ms or more give no velocity sample, so after a pause the old velocity is
        // kept and the position is just updated.
        if (dt < FlashMs)
        {
            var vx = (origin.X - state.LastX) / dt;
            var vy = (origin.Y - state.LastY) / dt;
            // More than 1 px/ms on either axis counts as a jump (teleport or glide reset), not
            // speed.
            if (MathF.Abs(vx) > 1 || MathF.Abs(vy) > 1)
            {
                vx = vy = 0; // Saut de position : pas une vitesse.
            }

            // Eases velocity toward the sample over about 90 ms, so tile steps become a smooth
            // speed.
            var t = Math.Min(1f, dt / 90f);
            state.VelocityX += (vx - state.VelocityX) * t;
            state.VelocityY += (vy - state.VelocityY) * t;
        }

        state.LastX = origin.X;
        state.LastY = origin.Y;
        state.LastAt = now;

        // Le flottement diminue avec la vitesse.
        var s = Math.Clamp(Speed(state) / 0.2f, 0, 1);
        var h = Math.Min(1, dt / 250f);
        // Float amplitude heads to 1.8 px at rest and 0.45 px at 0.2 px/ms or faster, easing over
        // 250 ms.
        state.FloatAmplitude += (1.8f + (-1.35f) * s - state.FloatAmplitude) * h;

        // L'avatar se penche face à la course.
        var leanTarget = Speed(state) > 0.01f ? -state.VelocityX / Speed(state) * s : 0;
        // The rider leans against the horizontal direction, in proportion to speed, easing over
        // 180 ms.
        state.Lean += (leanTarget - state.Lean) * Math.Min(1f, dt / 180f);

        // Le nuage s'incline en course de profil.
        var row = CloudRowOf(entity);
        // The cloud tilts −3 facing left and +3 facing right, only when sprinting on the cloud
        // above 0.06 px/ms.
        var lean = state.Mode == FlightMode.Nuage && entity.IsSprinting && s > 0.3f && row is 1 or 2
            ? row == 1 ? -3f : 3f
            : 0f;

        // Tilt eases over 150 ms.
        state.CloudLean += (lean - state.CloudLean) * Math.Min(1, dt / 150f);

        if (entity.IsMoving)
        {
            // Keeps counting as moving for 220 ms after the entity stops reporting movement.
            state.MovingUntil = now + 220;
        }

        var asleep = IsStill(state, now);
        var sprintKi = IsSprintingInFlight(entity, state, now);

        // Souffle du Ki : ample au repos, nul en sprint.
        state.KiFloat += ((asleep ? 2 : sprintKi ? 0 : 0.8f) - state.KiFloat) * Math.Min(1f, dt / (sprintKi ? 200f : 600f));

        // Cadence de la boucle couchée : lente au repos, rapide en sprint.
        state.HairFrameMs += ((asleep ? 210 : sprintKi ? 70 : 110) - state.HairFrameMs) * Math.Min(1f, dt / (sprintKi ? 300f : 500f));
        // Advances one loop step per HairFrameMs. Example: 110 ms per step and a 55 ms frame add
        // 0.5. The wrap keeps it in [0, 6).
        state.HairPhase = (state.HairPhase + dt / state.HairFrameMs) % LyingLoop.Length;

        // The sprint state is updated every call, including its stop burst and trail pruning.
        UpdateSprint(entity, state, origin.X, origin.Y, sprintKi, dt, now);

        // Ki sparks only in steady Ki flight or take-off, above 4 px, while not sprinting and
        // under 400 air particles.
        if (!sprintKi && state.Mode == FlightMode.Ki && state.Event is FlightEvent.None or FlightEvent.Cloud && Altitude(entity) > 4 && Particles.Count < 400)
        {
            KiSparks(entity, state, origin.X, origin.Y, asleep, dt, now);
        }
        else
        {
            // Clearing the breath cycle means the next resting call only records the cycle, so no
            // breath burst fires the moment sparks resume.
            state.BreathCycle = long.MinValue;
        }
    }

    /// <summary>Petites braises du Ki et souffle au sol à chaque cycle de repos.</summary>
    private static void KiSparks(Entity entity, State state, float originX, float originY, bool still, long dt, long now)
    {
        // Spark colour follows the Ki colour of the current transformation, at full alpha.
        var ki = Transformation.KiColorOf(entity.TransformedSprite);
        var jaune = new Color(255, ki.R, ki.G, ki.B);

        const float HEURE_DU_COEUR = 42f;
        // Height of the heart: 57 px above the origin, minus the bob, plus 42. That is about 15 px
        // above the origin.
        var cy = originY - 48f - 9f - KiBob(state, now) + HEURE_DU_COEUR;

        if (!still)
        {
            // En mouvement : une braise qui file derrière.
            state.BreathCycle = long.MinValue;
            // The chance per call is dt/25, about 64 % at 16 ms frames, so the rate stays near 40
            // embers per second whatever the frame rate.
            if (Noise.NextDouble() < dt / 25f)
            {
                var sp = Speed(state);
                var ux = sp > 0.01f ? state.VelocityX / sp : 0;
                var uy = sp > 0.01f ? state.VelocityY / sp : 0;
                Particles.Add(new Particle
                {
                    X = originX - ux * 13 + (float)(Noise.NextDouble() * 4 - 2),
                    Y = cy - 4 - uy * 6 + (float)(Noise.NextDouble() * 4 - 2),
                    Vx = -ux * 30 + (float)(Noise.NextDouble() * 8 - 4),
                    Vy = -uy * 30 + (float)(Noise.NextDouble() * 4 - 2),
                    BornAt = now,
                    LifeMs = 220 + Noise.Next(160),
                    Size = 1,
                    Color = jaune,
                    Additive = true
                });
            }

            return;
        }

        // At rest, about 13 embers per second fall from a band 11 px wide each side when facing
        // sideways, 5 px otherwise.
        if (Noise.NextDouble() < dt / 75f)
        {
            // Au repos : une braise qui tombe, plus large de profil.
            var row = CloudRowOf(entity);
            var spanX = row is 1 or 2 ? 11 : 5;
            Particles.Add(new Particle
            {
                X = originX + (float)(Noise.NextDouble() * 2 - 1) * spanX,
                Y = cy + (float)Noise.NextDouble() * 2,
                Vx = (float)(Noise.NextDouble() - 0.5) * 4,
                Vy = 10 + (float)Noise.NextDouble() * 12,
                BornAt = now,
                LifeMs = 380 + Noise.Next(260),
                Size = 1,
                Color = jaune,
                Additive = true
            });
        }

        // Un souffle au sol à chaque nouveau cycle, une fois l'immobilité installée.
        var cycle = (long)MathF.Floor((now / FloatPeriod - MathF.PI / 2f) / (MathF.PI * 2));
        // A breath fires when a new float cycle starts, only after a previous cycle was recorded
        // and 500 ms of stillness have passed.
        if (state.BreathCycle != long.MinValue && cycle != state.BreathCycle && now - (state.MovingUntil - 220) > 500)
        {
            // The breath lands on the ground line under the flyer.
            var groundY = originY + Altitude(entity);
            // Sur l'eau, l'effet d'eau remplace le souffle au sol.
            if (!Meteo.SouffleDeVolSurLEau(originX, groundY, 1f))
            {
                // The meteo call handles water and returns true there; otherwise a ring and 7 dust
                // grains spread on the ground.
                Breaths.Add(new Breath { X = originX, Y = groundY, BornAt = now });
                for (var i = 0; i < 7; i++)
                {
                    var angle = (float)(Noise.NextDouble() * Math.PI * 2);
                    GroundParticles.Add(
                        new Particle
                        {
                            X = originX + MathF.Cos(angle) * 5,
                            Y = groundY + MathF.Sin(angle) * 2,
                            Vx = MathF.Cos(angle) * (16 + (float)Noise.NextDouble() * 14),
                            Vy = MathF.Sin(angle) * 5 - 2,
                            BornAt = now,
                            LifeMs = 520 + Noise.Next(240),
                            Size = Noise.NextDouble() < 0.4 ? 2 : 1,
                            Color = new Color(128, 205, 196, 170),
                            Shrinks = true
                        }
                    );
                }
            }
        }

        // Recorded on every resting call, so the next change of cycle is detected.
        state.BreathCycle = cycle;
    }

    /// <summary>
    /// Speed in pixels per millisecond, from the smoothed velocity. 0.2 px/ms is used throughout as
    /// full speed.
    /// </summary>
    private static float Speed(State state) => MathF.Sqrt(state.VelocityX * state.VelocityX + state.VelocityY * state.VelocityY);

    /// <summary>En mouvement, une traînée de paillettes derrière le nuage.</summary>
    private static void CloudTrail(float x, float y, State state, long now)
    {
        // Below 0.06 of full speed, or with 300 air particles, no trail is added.
        var speed = Speed(state);
        var s = Math.Clamp(speed / 0.2f, 0f, 1f);
        if (s < 0.06f || Particles.Count > 300)
        {
            return; // arrêt : rien
        }

        var nx = state.VelocityX / speed;
        var ny = state.VelocityY / speed;

        // Chance per call grows with speed, up to 0.8. Particles are thrown backwards, faster
        // during a cloud sprint.
        if (Noise.NextDouble() < s * 0.8f)
        {
            // Or 35 %, blanc le reste.
            var gold = Noise.NextDouble() < 0.35;
            Particles.Add(
                new Particle
                {
                    X = x - nx * 20 + (float)(Noise.NextDouble() * 4 - 2),
                    Y = y - ny * 6 + (float)(Noise.NextDouble() * 5 - 2),
                    Vx = -nx * (14 + (float)Noise.NextDouble() * 20) * s * (state.CloudSprint ? 1.5f : 1f),
                    Vy = -ny * (14 + (float)Noise.NextDouble() * 20) * s * (state.CloudSprint ? 1.5f : 1f),
                    BornAt = now,
                    LifeMs = (int)((320 + Noise.Next(300)) * (0.6f + 0.4f * s)),
                    Size = Noise.NextDouble() < 0.4 ? 3 : 2,
                    Color = gold ? new Color(230, 254, 240, 164) : new Color(215, 248, 196, 40),
                    Shrinks = true
                }
            );
        }

        // Quelques traits bleus en course rapide.
        if (s > 0.5f && Noise.NextDouble() < (s - 0.5f) * 0.5f)
        {
            // Above half speed, occasional bursts of three blue streaks, up to 25 % per call at
            // full speed.
            for (var i = 0; i < 3; i++)
            {
                Particles.Add(
                    new Particle
                    {
                        X = x - nx * (8 + i * 3) - ny * (float)(Noise.NextDouble() * 20 - 10),
                        Y = y - 10 - (float)Noise.NextDouble() * 14 + nx * (float)(Noise.NextDouble() * 4 - 2),
                        Vx = -nx * 40,
                        Vy = -ny * 40,
                        BornAt = now,
                        LifeMs = 200,
                        Size = 1,
                        Color = new Color(110, 255, 244, 200),
                        Additive = true
                    }
                );
            }
        }
    }

    /// <summary>Poussière au sol autour d'un point, plus forte selon la force.</summary>
    private static void Dust(float x, float y, int count, float force)
    {
        // Grains start on a small ellipse and fly outward and upward. They have neither Additive
        // nor Shrinks, so DrawParticles pulls them down again.
        var now = Timing.Global.Milliseconds;
        for (var i = 0; i < count; i++)
        {
            var angle = (float)(Noise.NextDouble() * Math.PI * 2);
            Particles.Add(new Particle { X = x + MathF.Cos(angle) * 4, Y = y + MathF.Sin(angle) * 1.5f, Vx = MathF.Cos(angle) * (20 + (float)Noise.NextDouble() * 26) * force, Vy = (MathF.Sin(angle) * (6 + (float)Noise.NextDouble() * 8) * force) - 4 - (float)Noise.NextDouble() * 10, BornAt = now, LifeMs = 380 + Noise.Next(240), Size = Noise.NextDouble() < 0.4 ? 2 : 1, Color = new Color(205, 196, 170, 128)
            });
        }
    }

    /// <summary>Anneaux d'air, sillages du nuage et particules en l'air.</summary>
    public static void DrawTrails()
    {
        // Without the white pixel nothing in the air is drawn or pruned.
        var pixel = Core.Graphics.Renderer?.WhitePixel;
        if (pixel == null)
        {
            return;
        }

        // Rings are drawn first, then contrails, then particles on top.
        if (AirRings.Count > 0)
        {
            DrawAirRings(pixel, Timing.Global.Milliseconds);
        }

        DrawContrails(pixel, Timing.Global.Milliseconds);

        if (Particles.Count > 0)
        {
            DrawParticles(pixel, Particles);
        }
    }

    /// <summary>Effets au sol : traces du sprint, ondes des souffles et particules au sol.</summary>
    public static void DrawGround()
    {
        // Sprint wakes are spawned here, before the ground particles are drawn.
        var pixel = Core.Graphics.Renderer?.WhitePixel;
        if (pixel == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        DrawSprintWakes(now);
        for (var i = Breaths.Count - 1; i >= 0; i--)
        {
            var breath = Breaths[i];
            // Breath durations are 900 ms by default and 700 ms for the sprint start.
            var t = (float)(now - breath.BornAt) / breath.Duration;
            if (t >= 1)
            {
                Breaths.RemoveAt(i);
                continue;
            }

            // The ring grows on an ellipse 0.42 times as tall as wide.
            var r = breath.R0 + (breath.R1 - breath.R0) * Ease(t);
            var ry = r * 0.42f;
            var ombre = new Color((int)(breath.Alpha * (1 - t)), 240, 228, 200);

            // About 3 points per pixel of radius, at least 8. Every third point is skipped.
            // Example: radius 22 gives 66 points, 44 drawn.
            for (int points = Math.Max(8, (int)MathF.Round(r * 3)), k = 0; k < points; k++)
            {
                if (k % 3 == 2)
                {
                    continue; // Crénelé : un point sur trois est sauté.
                }

                float angle = (float)k / points * (MathF.PI * 2);
                GameGraphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    new FloatRect(
                        MathF.Round(breath.X + MathF.Cos(angle) * r),
                        MathF.Round(breath.Y + MathF.Sin(angle) * ry),
                        1,
                        1
                    ),
                    ombre,
                    null,
                    GameBlendModes.Add
                );
            }
        }

        if (GroundParticles.Count > 0)
        {
            DrawParticles(pixel, GroundParticles);
        }
    }

    /// <summary>
    /// Draws and expires one particle list, going backwards so removals do not skip items.
    /// </summary>
    private static void DrawParticles(IGameTexture pixel, List<Particle> particles)
    {
        var now = Timing.Global.Milliseconds;
        for (var i = particles.Count - 1; i >= 0; i--)
        {
            var p = particles[i];
            var age = now - p.BornAt;
            if (age >= p.LifeMs)
            {
                particles.RemoveAt(i);
                continue;
            }

            var t = (float)age / p.LifeMs;
            var s = age / 1000f;
            // Shrinking particles slow down, reaching half their speed at the end of life.
            var x = p.X + p.Vx * s * (p.Shrinks ? 1 - t * 0.5f : 1);
            // Only plain particles fall. Example: 40·s² adds 10 px at 0.5 s.
            var y = p.Y + p.Vy * s + (p.Additive || p.Shrinks || p.Length > 0 ? 0 : 40 * s * s);
            // Shrinking particles lose up to 60 % of their size, never going below 1 px.
            var size = p.Shrinks ? Math.Max(1, (int)MathF.Round(p.Size * (1 - 0.6f * t))) : p.Size;
            // Alpha fades linearly to 0 over the particle's life.
            var color = new Color((int)(p.Color.A * (1 - t)), p.Color.R, p.Color.G, p.Color.B);

            if (p.Length > 0)
            {
                // Trait d'un pixel qui file dans sa direction.
                for (var k = 0; k < p.Length; k++)
                {
                    GameGraphics.DrawGameTexture(
                        pixel,
                        new FloatRect(0, 0, 1, 1),
                        new FloatRect(MathF.Round(x + p.LineX * k), MathF.Round(y + p.LineY * k), 1, 1),
                        color,
                        null,
                        p.Additive ? GameBlendModes.Add : GameBlendModes.None
                    );
                }
            }
            else
            {
                GameGraphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    new FloatRect(MathF.Round(x), MathF.Round(y), size, size),
                    color,
                    null,
                    p.Additive ? GameBlendModes.Add : GameBlendModes.None
                );
            }
        }
    }

    /// <summary>Les entités en vol sont redessinées, triées par hauteur, par-dessus le décor.</summary>
    public static int DrawAirborne(TimeSpan deltaTime)
    {
        // With no flight states, nothing is drawn and the count is 0.
        if (States.Count == 0)
        {
            return 0;
        }

        var airborne = new List<Entity>();
        foreach (var entity in Globals.Entities.Values)
        {
            if (entity is { IsHidden: false } && IsAirborne(entity))
            {
                airborne.Add(entity);
            }
        }

        // Sorted by origin Y plus altitude, the ground line used for shadows here, so lower
        // entities on screen draw over higher ones.
        airborne.Sort((a, b) => (a.Origin.Y + Altitude(a)).CompareTo(b.Origin.Y + Altitude(b)));
        foreach (var entity in airborne)
        {
            // Draws each airborne entity again with the same before and after hooks as a normal
            // entity draw.
            Globals.OnGameDraw(DrawStates.BeforeEntity, entity, deltaTime);
            entity.Draw();
            Globals.OnGameDraw(DrawStates.AfterEntity, entity, deltaTime);
        }

        // On jette l'état de vol des entités qui ne sont plus connues.
        if (States.Count > 64)
        {
            // States of entities no longer present are removed only once more than 64 states
            // exist.
            foreach (var id in States.Keys.Where(id => !Globals.Entities.ContainsKey(id)).ToList())
            {
                States.Remove(id);
            }
        }

        // Number of entities drawn in the air this call.
        return airborne.Count;
    }

    #endregion

    /// <summary>
    /// A new state starts with the current position and time, so the first Observe sees no jump and
    /// no huge time step.
    /// </summary>
    private static State StateOf(Entity entity)
    {
        if (!States.TryGetValue(entity.Id, out var state))
        {
            // EventAt keeps its far-past default, so a new state starts with every transition
            // already finished.
            state = new State { LastAt = Timing.Global.Milliseconds, LastX = entity.Origin.X, LastY = entity.Origin.Y };
            States[entity.Id] = state;
        }

        return state;
    }

    /// <summary>Altitude finale d'un mode de vol.</summary>
    private static float AltitudeOf(FlightMode mode) => mode switch
    {
        FlightMode.Nuage => CloudAltitude,
        FlightMode.Ki => KiAltitude,
        _ => 0
    };

    /// <summary>La feuille de poses de vol de la forme affichée.</summary>
    internal static IGameTexture FlightSheet(Entity entity)
    {
        return SheetOfForm(entity, "_vol.png");
    }

    /// <summary>La feuille de poses du nuage magique, mêmes règles que le vol.</summary>
    private static IGameTexture CloudSheet(Entity entity)
    {
        return SheetOfForm(entity, "_nuage.png");
    }

    /// <summary>Texture d'entité dérivée du sprite de la forme affichée, avec le suffixe donné.</summary>
    private static IGameTexture SheetOfForm(Entity entity, string suffix)
    {
        // Uses the transformed sprite's texture when set, otherwise the base sprite.
        var sprite = string.IsNullOrWhiteSpace(entity.TransformedSprite)
            ? entity.Sprite
            : Transformation.TextureNameFor(entity.Sprite, entity.TransformedSprite);
        if (string.IsNullOrWhiteSpace(sprite))
        {
            return null;
        }

        // Example: sprite "hero.png" gives "hero_vol.png".
        return Globals.ContentManager.GetTexture(TextureType.Entity, Path.GetFileNameWithoutExtension(sprite) + suffix);
    }

    /// <summary>
    /// Cubic ease-out on a clamped input. Example: Ease(0.5) = 0.875.
    /// </summary>
    private static float Ease(float t)
    {
        t = Math.Clamp(t, 0, 1);
        return 1 - (1 - t) * (1 - t) * (1 - t);
    }

    #region sprint et charge, côté client

    /// <summary>
    /// Ki sprint effects need Ki mode, a sprint flag, real movement, steady flight or a completed
    /// take-off.
    /// </summary>
    private static bool IsSprintingInFlight(Entity entity, State state, long now)
    {
        return state.Mode == FlightMode.Ki && entity.IsSprinting && !IsStill(state, now) && state.Event is FlightEvent.None or FlightEvent.Cloud && !Altitude0(state, now);
    }

    /// <summary>Vecteur unitaire d'une direction, diagonales à 0.7071.</summary>
    private static (float dx, float dy) DirectionVector(Direction direction) => direction switch
    {
        Direction.Up => (0, -1),
        Direction.Left => (-1, 0),
        Direction.Right => (1, 0),
        Direction.UpLeft => (-0.7071f, -0.7071f),
        Direction.UpRight => (0.7071f, -0.7071f),
        Direction.DownLeft => (-0.7071f, 0.7071f),
        Direction.DownRight => (0.7071f, 0.7071f),
        _ => (0, 1)
    };

    /// <summary>Départ, arrêt, sillage et particules du sprint en Ki.</summary>
    private static void UpdateSprint(Entity entity, State state, float originX, float originY, bool sprinting, long dt, long now)
    {
        // Handles the start and stop bursts, the trail points and the ongoing sprint particles.
        // The stop burst and trail pruning also run after the sprint ends.
        var sprint = state.Sprint;

        // La direction reste celle du dernier instant de sprint.
        if (sprinting)
        {
            (sprint.DirX, sprint.DirY) = DirectionVector(entity.DirectionFacing);
        }

        var dx = sprint.DirX;
        var dy = sprint.DirY;
        var ki = Transformation.KiColorOf(entity.TransformedSprite);
        var kiLight = new Color(255, ki.R, ki.G, ki.B);

        // Centre du corps mesuré sur la frame affichée.
        var cx = originX - 16 + (sprint.BodyLeft + sprint.BodyRight) / 2f;
        // Body centre at the Ki lying position. The body box is measured in frame pixels by
        // MeasureBody, relative to a frame placed 16 px left of and 57 px above the origin.
        var cy = originY - 48f - 9f - KiBob(state, now) + (sprint.BodyTop + sprint.BodyBottom) / 2f;

        // Burst fires only on the first call of a sprint.
        if (sprinting && !sprint.Active)
        {
            sprint.Active = true;
            sprint.StartedAt = now;
            Burst(cx, cy, originX, originY + Altitude(entity), dx, dy, kiLight, now);
        }
        else if (!sprinting && sprint.Active)
        {
            // Le sprint s'arrête : une gerbe courte vers l'avant.
            sprint.Active = false;
            for (var i = 0; i < 7; i++)
            {
                var side = (float)(Noise.NextDouble() * 20 - 10);
                var thrown = 30 + (float)Noise.NextDouble() * 30;
                Particles.Add(
                    new Particle
                    {
                        X = cx + dx * 10,
                        Y = cy + (float)(Noise.NextDouble() * 6 - 3),
                        Vx = dx * thrown - dy * side,
                        Vy = dy * thrown + dx * side,
                        BornAt = now,
                        LifeMs = 200 + Noise.Next(120),
                        Size = 1,
                        Color = kiLight,
                        Additive = true,
                        Shrinks = true
                    }
                );
            }
        }

        // Le sillage perd ses points au bout de 280 ms.
        if (sprint.Active)
        {
            // Newest points go first; DrawTrail walks from the newest backwards.
            sprint.Trail.Insert(0, new TrailPoint(cx, cy, now));
        }

        // Oldest points at the end are dropped after 280 ms, so the trail also fades after the
        // sprint stops.
        while (sprint.Trail.Count > 0 && now - sprint.Trail[^1].At > TrailMs)
        {
            sprint.Trail.RemoveAt(sprint.Trail.Count - 1);
        }

        if (!sprint.Active || Particles.Count > 400)
        {
            return;
        }

        // Smoothed speed converted to px/s and capped at 600.
        var speed = Math.Min(Speed(state) * 1000, 600f); // px/s, plafonnée à 600.

        // Traits blancs qui filent vers l'arrière.
        if (Noise.NextDouble() < dt / 30f)
        {
            var side = (float)(Noise.NextDouble() * 40 - 10);
            var spin = (Noise.Next(2) == 0 ? -1 : 1) * (8 + (float)Noise.NextDouble() * 14);
            // Backward speed of a streak. Example: at 300 px/s of flight, 220–300 + 127 − 300
            // gives 47–127 px/s.
            var laterale = 220 + (float)Noise.NextDouble() * 80 + PreviewSpeed - speed;
            Particles.Add(
                new Particle
                {
                    X = cx + dx * side - dy * spin,
                    Y = cy + dy * side + dx * spin,
                    Vx = -dx * laterale,
                    Vy = -dy * laterale,
                    BornAt = now,
                    LifeMs = 150,
                    Size = 1,
                    Length = 6 + Noise.Next(9), // 6 à 14 px.
                    LineX = -dx,
                    LineY = -dy,
                    Color = new Color(140, 255, 255, 255)
                }
            );
        }

        // Braises de Ki qui suivent derrière.
        if (Noise.NextDouble() < dt / 10f)
        {
            var side = (float)(Noise.NextDouble() * 6 - 3);
            var drift = 60 + (float)Noise.NextDouble() * 40 + PreviewSpeed - speed;
            var wobble = (float)(Noise.NextDouble() * 12 - 6);
            Particles.Add(
                new Particle
                {
                    X = cx - dx * 14 - dy * side,
                    Y = cy - dy * 14 + dx * side,
                    Vx = -dx * drift - dy * wobble,
                    Vy = -dy * drift + dx * wobble,
                    BornAt = now,
                    LifeMs = 160 + Noise.Next(100),
                    Size = 1,
                    Color = kiLight,
                    Additive = true
                }
            );
        }
    }

    /// <summary>Départ du sprint : anneaux d'air, souffle au sol et gerbe de Ki.</summary>
    private static void Burst(float centerX, float centerY, float groundX, float groundY, float nx, float ny, Color kiColor, long now)
    {
        // Two expanding rings: white at once, Ki-coloured 70 ms later. DrawAirRings skips a ring
        // until its start time.
        AirRings.Add(new AirRing { X = centerX, Y = centerY, R0 = 6, R1 = 30, Alpha = 0.9f, Born = now, Duration = CloudHopMs });
        AirRings.Add(new AirRing { X = centerX, Y = centerY, R0 = 4, R1 = 20, Alpha = 0.7f, Color = kiColor, Born = now + 70, Duration = CloudHopMs });
        // On water the meteo effect replaces the ground ring and spray.
        if (!Meteo.SouffleDeVolSurLEau(groundX, groundY, 1.8f))
        {
            Breaths.Add(new Breath { X = groundX, Y = groundY, BornAt = now, R0 = 6, R1 = 34, Duration = CloudLandMs, Alpha = 140 });
            // Spray spreads ±0.7 rad around the direction behind the sprint.
            var back = MathF.Atan2(-ny, -nx);
            for (var i = 0; i < 14; i++)
            {
                var angle = back + (float)(Noise.NextDouble() * 1.4 - 0.7);
                var thrown = (16 + (float)Noise.NextDouble() * 18) * 1.6f;
                GroundParticles.Add(
                    new Particle
                    {
                        X = groundX + MathF.Cos(angle) * 4,
                        Y = groundY + MathF.Sin(angle) * 1.5f,
                        Vx = MathF.Cos(angle) * thrown,
                        Vy = (MathF.Sin(angle) * thrown * 0.3f) - 2 - (float)Noise.NextDouble() * 6,
                        BornAt = now,
                        LifeMs = 420 + Noise.Next(280),
                        Size = Noise.NextDouble() < 0.4 ? 2 : 1,
                        Color = new Color(140, 205, 196, 170),
                        Shrinks = true
                    }
                );
            }
        }

        // Une gerbe de Ki tout autour du centre.
        for (var i = 0; i < 12; i++)
        {
            var angle = (float)(Noise.NextDouble() * Math.PI * 2);
            Particles.Add(
                new Particle
                {
                    X = centerX,
                    Y = centerY,
                    Vx = MathF.Cos(angle) * (40 + (float)Noise.NextDouble() * 40),
                    Vy = MathF.Sin(angle) * (20 + (float)Noise.NextDouble() * 30),
                    BornAt = now,
                    LifeMs = 180 + Noise.Next(140),
                    Size = 1,
                    Color = kiColor,
                    Additive = true,
                    Shrinks = true
                }
            );
        }
    }

    /// <summary>Derrière l'avatar en sprint : langues de Ki nées du contour, sillage et images fantômes.</summary>
    public static void DrawSprintBehind(Entity entity, FloatRect body, IGameTexture texture, FloatRect source)
    {
        // Draws behind the body: Ki tongues, the trail and ghost images. While sprinting it also
        // collects new tongues and ghosts from the frame drawn.
        if (!States.TryGetValue(entity.Id, out var state))
        {
            return;
        }

        var sprint = state.Sprint;
        var now = Timing.Global.Milliseconds;
        // Step capped at 50 ms so a stall does not spawn a flood of tongues.
        var dt = sprint.LastDrawAt == 0 ? 16 : Math.Clamp(now - sprint.LastDrawAt, 0, 50);
        sprint.LastDrawAt = now;

        // Nothing is left to fade once the sprint is over and the lists are empty.
        if (!sprint.Active && sprint.Tongues.Count == 0 && sprint.Ghosts.Count == 0 && sprint.Trail.Count < 2)
        {
            return;
        }

        // Le contour et le corps se mesurent sur la frame réellement affichée.
        if (sprint.Active && source.Width > 0)
        {
            var forme = FormAura.ContourOf(texture, source);
            if (forme is { Rim.Length: > 0 })
            {
                // Uses the solid pixels if any, otherwise the rim, to refresh the body box used by
                // UpdateSprint and DrawSprintFront.
                MeasureBody(sprint, forme.Value.Solid.Length > 0 ? forme.Value.Solid : forme.Value.Rim);
                // 0.16 tongues per millisecond, about 2.6 per 16 ms frame.
                sprint.TongueDebt += dt * 0.16f;
                while (sprint.TongueDebt >= 1f)
                {
                    sprint.TongueDebt--;

                    // 30 % des langues partent du haut du corps.
                    var hauts = forme.Value.Solid.Length > 0 && Noise.NextDouble() < 0.3;
                    var pixels = hauts ? forme.Value.Solid : forme.Value.Rim;
                    var (x, y) = pixels[Noise.Next(pixels.Length)];

                    // Rim tongues pick layer 0 or 1 at random. Layer 2 tongues are shorter and
                    // narrower.
                    var layer = hauts ? 2 : Noise.Next(2);
                    var small = layer == 2 ? 0.7f : 1f;
                    sprint.Tongues.Add(
                        new Tongue
                        {
                            OffsetX = x + 0.5f,
                            OffsetY = y + 0.5f,
                            Push = 40 + (float)Noise.NextDouble() * 40 + PreviewSpeed,
                            Drift = (float)(Noise.NextDouble() * 10 - 5),
                            Born = now,
                            Life = (long)((150 + Noise.Next(140)) * small),
                            Length = (7 + (float)Noise.NextDouble() * 6) * small,
                            Width = (3 + (float)Noise.NextDouble() * 2) * (layer == 2 ? 0.8f : 1f),
                            Seed = (float)(Noise.NextDouble() * Math.PI * 2),
                            Layer = layer
                        }
                    );
                }
            }

            // Une image fantôme toutes les 45 ms.
            if (now - sprint.LastGhostAt > GhostEveryMs && KiCharge.MaskOf(texture, source, 0) is { } mask)
            {
                // Ghost masks are added newest first.
                sprint.LastGhostAt = now;
                sprint.Ghosts.Insert(0, new Ghost { Mask = mask, Born = now });
            }
        }

        // Expired tongues are removed before drawing.
        sprint.Tongues.RemoveAll(tongue => now - tongue.Born >= tongue.Life);
        // Keeps at most six ghosts and drops any older than 240 ms.
        while (sprint.Ghosts.Count > 0 && (sprint.Ghosts.Count > 6 || now - sprint.Ghosts[^1].Born > GhostMs))
        {
            sprint.Ghosts.RemoveAt(sprint.Ghosts.Count - 1);
        }

        var ki = Transformation.KiColorOf(entity.TransformedSprite);
        DrawTrail(sprint, ki, now);

        // Le premier fantôme n'est pas dessiné : la traînée commence à l'image suivante.
        for (var i = 1; i < sprint.Ghosts.Count; i++)
        {
            var ghost = sprint.Ghosts[i];
            // Fade uses whichever is later, real age or index × 45 ms. Example: ghost 3 is at
            // least 135/240 ≈ 0.56 faded even right after it was made.
            var t = Math.Max(i * GhostEveryMs, now - ghost.Born) / (float)GhostMs;
            if (t >= 1)
            {
                continue;
            }

            // Each ghost steps 5.7 px further behind along the sprint direction.
            GameGraphics.DrawGameTexture(
                ghost.Mask,
                new FloatRect(0, 0, ghost.Mask.Width, ghost.Mask.Height),
                new FloatRect(MathF.Round(body.X - sprint.DirX * GhostSpacing * i), MathF.Round(body.Y - sprint.DirY * GhostSpacing * i), body.Width, body.Height),
                new Color((int)(97 * (1 - t)), ki.R, ki.G, ki.B),
                null,
                GameBlendModes.None
            );
        }

        // The back layers of tongues are drawn last here, over the ghosts.
        DrawTongues(entity, sprint, body, now, false);
    }

    /// <summary>Devant l'avatar en sprint : langues avant, voiles et flash de départ.</summary>
    public static void DrawSprintFront(Entity entity, FloatRect body, IGameTexture texture, FloatRect source)
    {
        // Draws in front of the body: layer-2 tongues, two arcs at the leading edge while
        // sprinting, and a white flash for 200 ms after the start.
        if (!States.TryGetValue(entity.Id, out var state))
        {
            return;
        }

        var sprint = state.Sprint;
        var now = Timing.Global.Milliseconds;
        DrawTongues(entity, sprint, body, now, true);

        var pixel = Core.Graphics.Renderer?.WhitePixel;
        if (pixel == null)
        {
            return;
        }

        if (sprint.Active)
        {
            var dx = sprint.DirX;
            var dy = sprint.DirY;
            // True when the sprint is mostly horizontal. The arcs then sit at the left or right
            // edge and span the body's height.
            var vertical = MathF.Abs(dx) >= MathF.Abs(dy);
            var cx = body.X + (sprint.BodyLeft + sprint.BodyRight) / 2f;
            var cy = body.Y + (sprint.BodyTop + sprint.BodyBottom) / 2f;
            // Half the body extent across the sprint direction, measured from the box.
            var half = vertical ? (sprint.BodyBottom - sprint.BodyTop) / 2f : (sprint.BodyRight - sprint.BodyLeft) / 2f;
            var fromCenter = vertical
                ? (dx > 0 ? body.X + sprint.BodyRight + 1 : body.X + sprint.BodyLeft) - cx
                : (dy > 0 ? body.Y + sprint.BodyBottom + 1 : body.Y + sprint.BodyTop) - cy;

            // Deux voiles en arc devant le corps, qui alternent toutes les 50 ms.
            var sway = (int)(now / 50 % 2);
            // Band 0 is the inner arc at alpha 128; band 1 is wider, further out, at alpha 56. The
            // span alternates every 50 ms.
            for (var band = 0; band < 2; band++)
            {
                var span = 4 + band * 2 + sway;
                var reach = Math.Max(4, half + 1) + band * 2;
                var outward = Math.Abs(fromCenter) + 2 + band * 3;
                var ox = vertical ? cx + Math.Sign(dx) * outward : cx + dx * outward * 0.5f;
                var oy = vertical ? cy + dy * outward * 0.5f : cy + Math.Sign(dy) * outward;
                var bandColor = new Color(band == 0 ? 128 : VoileMax, 255, 255, 255);
                // The arc runs from −1.1 to 1.1 rad. The middle point sits furthest forward, and
                // the ends bend back by about 55 % of the span.
                for (var t = -1.1f; t <= 1.1f; t += .12f)
                {
                    var along = MathF.Cos(t) * span - span;
                    var side = MathF.Sin(t) * reach;
                    GameGraphics.DrawGameTexture(
                        pixel,
                        new FloatRect(0, 0, 1, 1),
                        new FloatRect(MathF.Round(ox + dx * along - dy * side), MathF.Round(oy + dy * along + dx * side), 1, 1),
                        bandColor,
                        null,
                        GameBlendModes.None
                    );
                }
            }
        }

        // Flash au départ, 200 ms.
        var age = now - sprint.StartedAt;
        // The flash alpha falls from 217 to 0 over 200 ms, using a mask of the frame drawn.
        if (age < FlashMs && source.Width > 0 && KiCharge.MaskOf(texture, source, 0) is { } maskFlash)
        {
            GameGraphics.DrawGameTexture(
                maskFlash,
                new FloatRect(0, 0, maskFlash.Width, maskFlash.Height),
                body,
                new Color((int)(217 * (1 - age / (float)FlashMs)), 255, 255, 255),
                null,
                GameBlendModes.None
            );
        }
    }

    /// <summary>Boîte englobante des pixels donnés.</summary>
    private static void MeasureBody(SprintState sprint, (int x, int y)[] pixels)
    {
        // An empty set leaves the previous box in place.
        if (pixels.Length == 0)
        {
            return;
        }

        int left = int.MaxValue, right = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
        foreach (var (x, y) in pixels)
        {
            left = Math.Min(left, x);
            right = Math.Max(right, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
        }

        sprint.BodyLeft = left;
        sprint.BodyRight = right;
        sprint.BodyTop = minY;
        sprint.BodyBottom = maxY;
    }

    /// <summary>Sillage bicolore sur les 36 derniers pixels du trajet, bord Ki et âme blanche.</summary>
    private static void DrawTrail(SprintState sprint, Color ki, long now)
    {
        // Walks the trail from the newest point, drawing until 36 px of path are used.
        if (sprint.Trail.Count < 2 || Core.Graphics.Renderer?.WhitePixel is not { } pixel)
        {
            return;
        }

        var nx = sprint.DirX;
        var ny = sprint.DirY;
        var distance = 0f;
        for (var i = 0; i < sprint.Trail.Count - 1 && distance < TrailLength; i++)
        {
            var p0 = sprint.Trail[i];
            var p1 = sprint.Trail[i + 1];
            var dx = p1.X - p0.X;
            var dy = p1.Y - p0.Y;
            // Steps per segment equal its longer axis in whole pixels. Zero-length segments are
            // skipped.
            var count = (int)MathF.Round(MathF.Max(MathF.Abs(dx), MathF.Abs(dy)));
            if (count == 0)
            {
                continue;
            }

            var originalSteps = count;
            // The last segment is cut so the total does not pass 36 px; positions still use the
            // full segment's step size.
            count = Math.Min(count, (int)MathF.Ceiling(TrailLength - distance));

            // S'efface avec l'âge ou la distance, selon le plus avancé.
            var decay = Math.Clamp(Math.Max((now - p0.At) / (float)TrailMs, (distance + count / 2f) / TrailLength), 0f, 1f);
            // decay above combines age and distance, so the trail thins both over time and along
            // its length.
            distance += count;
            // Width goes from 5 down to 1. MathF.Round rounds halves to even, so a width of 5
            // gives an inner core of 2.
            var width = Math.Max(1, (int)MathF.Round(5 * (1 - decay)));
            var inner = Math.Max(1, (int)MathF.Round(width / 2f));
            var bordeau = new Color((int)(82 * (1 - decay)), ki.R, ki.G, ki.B);
            var blanc = new Color((int)(128 * MathF.Pow(1 - decay, 1.5f)), 255, 255, 255);

            var horizontal = MathF.Abs(dx) >= MathF.Abs(dy);
            for (var step = 0; step < count; step++)
            {
                // The trail is drawn 8 px behind each recorded point.
                var px = p0.X + dx * step / originalSteps - nx * 8;
                var py = p0.Y + dy * step / originalSteps - ny * 8;

                // Petite ondulation de 0,6 px.
                var wave = MathF.Sin((px + py + now / 20f) / 5f) * 0.6f;
                if (horizontal)
                {
                    py += wave;
                    GameGraphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(MathF.Round(px), MathF.Round(py - width / 2f - 1), 1, width + 2), bordeau, null, GameBlendModes.None);
                    GameGraphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(MathF.Round(px), MathF.Round(py - inner / 2f), 1, inner), blanc, null, GameBlendModes.None);
                }
                else
                {
                    px += wave;
                    GameGraphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(MathF.Round(px - width / 2f - 1), MathF.Round(py), width + 2, 1), bordeau, null, GameBlendModes.None);
                    GameGraphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(MathF.Round(px - inner / 2f), MathF.Round(py), inner, 1), blanc, null, GameBlendModes.None);
                }
            }
        }
    }

    /// <summary>
    /// Les langues de Ki d'un plan : la couche 2 devant l'avatar, les autres derrière.
    /// </summary>
    private static void DrawTongues(Entity entity, SprintState sprint, FloatRect body, long now, bool front)
    {
        // Without the tongue texture no tongue is drawn, though tongues still expire in
        // DrawSprintBehind.
        if (sprint.Tongues.Count == 0 || Globals.ContentManager?.GetTexture(TextureType.Misc, "ui_langue.png") is not { } langue)
        {
            return;
        }

        var ki = Transformation.KiColorOf(entity.TransformedSprite);
        var edge = Transformation.KiEdgeColorOf(entity.TransformedSprite);
        foreach (var tongue in sprint.Tongues)
        {
            // The front pass draws only layer 2; the behind pass draws layers 0 and 1.
            if ((tongue.Layer == 2) != front)
            {
                continue;
            }

            var t = (float)(now - tongue.Born) / tongue.Life;
            if (t >= 1)
            {
                continue;
            }

            // Monte sur le premier cinquième, puis s'efface.
            float pulse = t < 0.2f ? t / 0.2f : 1 - (t - 0.2f) / 0.8f;
            // Layer 0 uses the Ki edge colour additively at 50 %, layer 1 the Ki colour at 50 %,
            // layer 2 white at 55 %.
            var (color, alpha, blend) = tongue.Layer switch
            {
                0 => (edge, 0.5f, GameBlendModes.Add),
                1 => (ki, 0.5f, GameBlendModes.None),
                _ => (new Color(255, 255, 255, 255), 0.55f, GameBlendModes.None)
            };

            // La langue recule et dérive avec l'âge.
            var age = (now - tongue.Born) / 1000f;
            // Tongues move backwards at their push speed and sideways at their drift, plus a small
            // wobble.
            var ahead = tongue.Push * age;
            var side = tongue.Drift * age + MathF.Sin(now / 60f + tongue.Seed) * 0.8f;
            DrawSprintTongue(
                langue,
                body.X + tongue.OffsetX - sprint.DirX * ahead - sprint.DirY * side,
                body.Y + tongue.OffsetY - sprint.DirY * ahead + sprint.DirX * side,
                tongue.Length * (0.6f + t * 0.9f),
                tongue.Width * (1.1f - t * 0.5f),
                -sprint.DirX,
                -sprint.DirY,
                new Color((int)Math.Clamp(255 * alpha * pulse, 0, 255), color.R, color.G, color.B),
                blend
            );
        }
    }

    /// <summary>Une langue : texture allongée de 1.16, orientée vers sa pointe.</summary>
    private static void DrawSprintTongue(IGameTexture langue, float x, float y, float length, float width, float tipX, float tipY, Color color, GameBlendModes blend)
    {
        // Nearly invisible or degenerate tongues are skipped.
        if (color.A <= 0 || length <= 0.2f || width <= 0.2f)
        {
            return;
        }

        // The quad is 16 % longer than the tongue, and its centre is moved 36 % of that length
        // toward the tip.
        var full = length * 1.16f;

        var rx = x + tipX * full * 0.36f;
        var ry = y + tipY * full * 0.36f;
        // Degrees for the draw call. A tip pointing up gives 0°, and a tip pointing right gives
        // 90°.
        var angle = MathF.Atan2(tipX, -tipY) * 180f / MathF.PI;
        GameGraphics.DrawGameTexture(
            langue,
            new FloatRect(0, 0, langue.Width, langue.Height),
            new FloatRect(rx - width / 2, ry - full / 2, width, full),
            color,
            null,
            blend,
            null,
            angle
        );
    }

    /// <summary>Les anneaux d'air du départ, tracés point par point.</summary>
    private static void DrawAirRings(IGameTexture pixel, long now)
    {
        // Rings are pruned as they are drawn, backwards through the list.
        for (var i = AirRings.Count - 1; i >= 0; i--)
        {
            var ring = AirRings[i];
            var age = now - ring.Born;
            if (age >= ring.Duration)
            {
                AirRings.RemoveAt(i);
                continue;
            }

            // A delayed ring, such as the second ring from Burst, waits until its start time.
            if (age < 0)
            {
                continue; // Anneau encore à venir.
            }

            var t = (float)age / ring.Duration;
            var r = ring.R0 + (ring.R1 - ring.R0) * Ease(t);
            // The ring is an ellipse 0.62 times as tall as wide, eased from R0 to R1.
            var ry = r * 0.62f;
            var color = new Color((int)(255 * ring.Alpha * (1 - t)), ring.Color.R, ring.Color.G, ring.Color.B);
            // About 3.2 points per pixel of radius, at least 10.
            var points = Math.Max(10, (int)MathF.Round(r * 3.2f));
            for (var k = 0; k < points; k++)
            {
                var angle = (float)k / points * (MathF.PI * 2);
                GameGraphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    new FloatRect(MathF.Round(ring.X + MathF.Cos(angle) * r), MathF.Round(ring.Y + MathF.Sin(angle) * ry), 1, 1),
                    color,
                    null,
                    GameBlendModes.None
                );
            }
        }
    }

    /// <summary>Poussière au sol derrière les entités en sprint, ou effet d'eau sur l'eau.</summary>
    private static void DrawSprintWakes(long now)
    {
        // Spawns dust behind every entity with an active sprint, about 29 grains per second,
        // regardless of frame rate.
        var dt = _lastWakeAt == 0 ? 16 : Math.Clamp(now - _lastWakeAt, 0, 50);
        _lastWakeAt = now;
        if (Globals.Entities == null)
        {
            return;
        }

        foreach (var (id, state) in States)
        {
            if (!state.Sprint.Active || !Globals.Entities.TryGetValue(id, out var entity) || entity is null or { IsHidden: true })
            {
                continue;
            }

            var x = entity.Origin.X;
            var originY = entity.Origin.Y + Altitude(entity);

            // On water the meteo call draws its own effect and the dust is skipped.
            if (Meteo.KiSurLEau(entity, x, originY, state.Sprint.DirX, state.Sprint.DirY, 0.6f, Transformation.KiColorOf(entity.TransformedSprite)))
            {
                continue;
            }

            var r = state.Sprint;
            // The chance per call is dt/35, and nothing is added once there are 300 ground
            // particles.
            if (GroundParticles.Count > 300 || Noise.NextDouble() >= dt / 35f)
            {
                continue;
            }

            var back = MathF.Atan2(-r.DirY, -r.DirX) + (float)(Noise.NextDouble() * 1.4 - 0.7);
            var thrown = 16 + (float)Noise.NextDouble() * 18;
            GroundParticles.Add(
                new Particle
                {
                    X = x - r.DirX * 4 + MathF.Cos(back) * 4,
                    Y = originY - r.DirY * 4 + MathF.Sin(back) * 1.5f,
                    Vx = MathF.Cos(back) * thrown,
                    Vy = (MathF.Sin(back) * thrown * 0.3f) - 2 - (float)Noise.NextDouble() * 6,
                    BornAt = now,
                    LifeMs = 420 + Noise.Next(280),
                    Size = Noise.NextDouble() < 0.4 ? 2 : 1,
                    Color = new Color(140, 205, 196, 170),
                    Shrinks = true
                }
            );
        }
    }
    #endregion

    /// <summary>Une langue de Ki du sprint.</summary>
    private sealed class Tongue
    {
        /// <summary>
        /// Tongue start point in pixels relative to the body rectangle, taken from the frame's
        /// contour.
        /// </summary>
        public float OffsetX;
        public float OffsetY;
        public float Push;
        public float Drift;
        public long Born;
        public long Life;
        public float Length;
        public float Width;
        public float Seed;

        // 0 bord Ki 50 %, 1 couleur Ki 50 %, 2 petit blanc 55 %.
        public int Layer;
    }

    /// <summary>
    /// A frame mask and the time it was taken. The ghost is drawn in the Ki colour behind the body.
    /// </summary>
    private sealed class Ghost
    {
        public IGameTexture Mask;
        public long Born;
    }

    /// <summary>Un point du sillage du sprint : position et instant.</summary>
    private readonly record struct TrailPoint(float X, float Y, long At);

    /// <summary>
    /// Un point du sillage du nuage : ses deux bords, l'instant et la durée de vie.
    /// </summary>
    public readonly record struct ContrailPoint(float LeftX, float LeftY, float RightX, float RightY, long At, long Life)
    {
    }

    /// <summary>Une nappe du ciel : position dans le repère enroulé et forme.</summary>
    private readonly record struct Nappe(float X, float Y, int Forme);

    /// <summary>
    /// A screen-space streak for the cloud sprint. X and Y are its anchor; Alpha is its own
    /// strength from 0.10 to 0.24.
    /// </summary>
    private sealed class LigneDeVitesse
    {
        public float X;
        public float Y;
        public float Longueur;
        public float Alpha;
    }

    /// <summary>Mémoire de vol d'une entité.</summary>
    private sealed class State
    {
        public FlightMode Mode;
        public FlightMode PreviousMode;
        public FlightEvent Event;
        /// <summary>
        /// The default is far in the past but not long.MinValue, so now − EventAt cannot overflow.
        /// </summary>
        public long EventAt = long.MinValue / 4;
        public float FromAltitude;
        public float ShiftX;
        public float ShiftY;
        public long ShiftMs;
        public float CloudX;
        public float CloudY;
        public float CloudAltitude;
        /// <summary>
        /// Row 1 (facing left) until a real facing is captured.
        /// </summary>
        public int CloudRow = 1;
        public bool CloudParked;
        public readonly List<ContrailPoint> Contrail = new List<ContrailPoint>();
        public long SparkleAt;
        public float SparkleDebt;
        public bool CloudSprint;
        public long CourseSonAt;
        /// <summary>
        /// Time until which the entity stays down after a fall or refusal.
        /// </summary>
        public long DownUntil;
        public float LastX;
        public float LastY;
        public long LastAt;
        public float VelocityX;
        public float VelocityY;
        public long MovingUntil;
        /// <summary>
        /// Ki bob amplitude in pixels: eased to 2 at rest, 0.8 while moving, 0 in a sprint.
        /// </summary>
        public float KiFloat = 0.8f;
        public float HairFrameMs = 110f;
        public float HairPhase;
        public float Lean;
        /// <summary>
        /// Cloud float amplitude in pixels, reset toward 1.8 or 0.45 by Observe.
        /// </summary>
        public float FloatAmplitude = 1.6f;
        public bool CrashDustDone;
        public long PuffAt;
        public float LastSpeed01;
        public float LastNx;
        public float CloudLean;
        /// <summary>
        /// Last float cycle index seen by KiSparks. long.MinValue means no cycle has been recorded.
        /// </summary>
        public long BreathCycle = long.MinValue;
        public readonly SprintState Sprint = new SprintState();
    }

    /// <summary>
    /// A single particle; its position is worked out at draw time from the start point, velocity
    /// and age.
    /// </summary>
    private sealed class Particle
    {
        public float X;
        public float Y;
        public float Vx;
        public float Vy;
        public long BornAt;
        public int LifeMs;
        public int Size;
        public bool Additive;
        public bool Shrinks;
        /// <summary>
        /// A length above 0 draws a dotted line of that many pixels along (LineX, LineY) instead of
        /// a square.
        /// </summary>
        public int Length;
        public float LineX;
        public float LineY;
        public Color Color = new Color(255, 255, 255, 255);
    }

    /// <summary>Onde au sol qui s'élargit.</summary>
    private sealed class Breath
    {
        /// <summary>
        /// Defaults give the Ki resting breath: 5 to 22 px over 900 ms at alpha 115. Burst sets its
        /// own values.
        /// </summary>
        public float X;
        public float Y;
        public long BornAt;
        public float R0 = 5f;
        public float R1 = 22f;
        public long Duration = 900;
        public int Alpha = 115;
    }

    /// <summary>
    /// Sprint memory. The body box defaults hold until MeasureBody has seen a frame.
    /// </summary>
    private sealed class SprintState
    {
        public bool Active;
        public float DirX = 1f;
        public float DirY;
        public float TongueDebt;
        public long LastDrawAt;
        public long LastGhostAt;
        /// <summary>
        /// Far in the past, so no start flash shows before the first sprint.
        /// </summary>
        public long StartedAt = long.MinValue / 4;
        public float BodyLeft = 2f;
        public float BodyRight = 30f;
        public float BodyTop = 18f;
        public float BodyBottom = 37f;
        public readonly List<Tongue> Tongues = new List<Tongue>();
        public readonly List<TrailPoint> Trail = new List<TrailPoint>();
        public readonly List<Ghost> Ghosts = new List<Ghost>();
    }

    /// <summary>
    /// An expanding ellipse, white by default. Burst sets the Ki colour on its second ring.
    /// </summary>
    private sealed class AirRing
    {
        public float X;
        public float Y;
        public float R0;
        public float R1;
        public float Alpha;
        public long Born;
        public long Duration;
        public Color Color = new Color(255, 255, 255, 255);
    }
}
