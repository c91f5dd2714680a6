/*
 * Renders the client-side look of ki-ball projectiles and decides locally when a flying ball has
 * hit something. OnFlight is fed each spawn's position on every update: it tracks the heading,
 * leaves trail motes, and ends the ball when Casse reports scenery or, for the local player's own
 * balls, when a body is in reach. OnEnd, OnClash and OnKiKill handle a spawn closing, a
 * server-reported collision of two balls, and a death caused by a ball. These entry points only
 * queue short-lived effects (motes, flashes, bursts, clashes, scorches, chips, recoils, hit
 * records) in static collections shared by the whole class, which size caps and age checks trim.
 * The Draw methods read and age those collections each frame against Timing.Global.Milliseconds,
 * and PreparerLesRangees must run before DessinerDansLaRangee and DrawBehind in a frame so that
 * balls drawn in rows are not haloed twice.
 */
using Intersect.Client.Core;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Framework.Audio;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.GameObjects;
using Intersect.Network.Packets.Server;
using System.Linq;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Animations;
using Intersect.Utilities;
using Newtonsoft.Json;
using NVorbis;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Numerics;
using Intersect.Client.Networking;
using Intersect.Configuration;

namespace Intersect.Client.Entities.Projectiles;

/// <summary>
/// Holds no per-instance state: every collection below lives for the whole client session and
/// shrinks only through the caps and lifetimes enforced in the methods.
/// </summary>
public static class KiBlast
{
    /// <summary>
    /// Lifetime of a muzzle flash in DrawFlashes, which keeps it fully opaque for the first 45
    /// percent of that time.
    /// </summary>
    private const long LaunchMs = 130;
    /// <summary>
    /// Time per sprite-sheet frame of an impact burst, and also the hit-stop length when the local
    /// player owns a clashing ball.
    /// </summary>
    private const long ImpactFrameMs = 45;
    /// <summary>
    /// How long the soft halo under a burst that starts at frame 0 lasts, growing while it fades.
    /// </summary>
    private const long ImpactGlowMs = 150;
    /// <summary>
    /// Shockwave ring duration and the minimum life of any burst that has a ring; OnClash also uses
    /// it as the owner's shake length.
    /// </summary>
    private const long RingMs = 220;
    private const long ClashFrameMs = 55;
    /// <summary>
    /// The two-colour glow at a clash point lasts this long; the clash itself lives for the longest
    /// of this, its frames and its sparks.
    /// </summary>
    private const long ClashGlowMs = 200;
    /// <summary>
    /// Window after a clash in which a weakened winner blinks, hidden for alternate 40 ms slices.
    /// </summary>
    private const long ClashFlickerMs = 240;
    /// <summary>
    /// Radius in tiles within which a bystander feels a clash; OnClash compares squared distances,
    /// so the bound is 36.
    /// </summary>
    private const float ClashShakeTiles = 6;
    /// <summary>
    /// One trail mote per 3 pixels travelled, capped by TrailPerFrameMax so fast balls do not flood
    /// the mote list.
    /// </summary>
    private const float TrailSpacing = 3;
    private const int TrailPerFrameMax = 8;

    /// <summary>
    /// Base diameter in pixels of the flying halo, before pulse and strength scaling.
    /// </summary>
    private const float HaloSize = 28;

    /// <summary>How close the shown front must be to a body to be read as having reached it.</summary>
    private const float ContactReach = 14;
    /// <summary>
    /// Wider reach used when the spawn ends without a named target; also the horizontal radius of a
    /// fatal scorch's ember ring.
    /// </summary>
    private const float EndReach = 24;
    private const float Drag = 5;
    /// <summary>
    /// Motes beyond this count are dropped oldest first in AddMote.
    /// </summary>
    private const int MaxMotes = 700;
    /// <summary>
    /// How many pixels ahead of the last known position JusquAuMur searches for a wall.
    /// </summary>
    private const float RattrapageMax = 64;
    private const long ClashSparksMs = 480;

    /// <summary>
    /// Last row index passed to PreparerLesRangees; balls whose row falls outside 0 to this value
    /// are drawn on this last row instead.
    /// </summary>
    private static int sDerniereRangee;
    private const long RecoilMs = 160;
    /// <summary>
    /// Peak recoil offset in pixels, reached halfway through RecoilMs by the sine curve in
    /// LaunchRecoil.
    /// </summary>
    private const float RecoilPixels = 2.5f;
    /// <summary>
    /// Vertical pixels from a ball to the ground point below it, used for its shadow, row sorting,
    /// wall tests and ground splashes.
    /// </summary>
    private const float FlightGroundDrop = 14;
    private const long ScorchLifeMs = 3000;
    /// <summary>
    /// A scorch turned fatal by OnKiKill lives this long, counted from its original StartedAt, not
    /// from FatalAt.
    /// </summary>
    private const long FatalScorchLifeMs = 4000;
    private const long ScorchFadeMs = 800;
    private const long EmbersMs = 1800;
    private const long CracksGrowMs = 700;
    /// <summary>
    /// A hit recorded in LocalHits still counts as the cause of a death if the death arrives within
    /// this many milliseconds.
    /// </summary>
    private const long KillWindowMs = 700;
    /// <summary>
    /// Distance a ball-killed body slides along the kill heading, reached after KillProjectionMs on
    /// an ease-out curve.
    /// </summary>
    private const float KillProjectionPixels = 48;
    private const long KillProjectionMs = 380;
    /// <summary>
    /// Stored as the entity's DeathDurationMs when OnKiKill claims a death.
    /// </summary>
    private const long KillDeathMs = 950;
    private const long SlowMotionMs = 280;
    private const float SlowMotionSpeed = 0.6f;
    /// <summary>
    /// Downward acceleration of ground chips in pixels per second squared.
    /// </summary>
    private const float ChipGravity = 520;

    /// <summary>
    /// Shared unseeded generator for one-off randomness; effects that must look the same on every
    /// frame (clash sparks, embers) build their own seeded Random instead.
    /// </summary>
    private static readonly Random Noise = new Random();

    /// <summary>
    /// Fallback palette used when the sprite name is empty, the texture is not loaded or its pixels
    /// cannot be read.
    /// </summary>
    private static readonly Palette Warm = new Palette(
        new Color(255, 248, 248, 248),
        new Color(255, 248, 248, 72),
        new Color(255, 248, 208, 0),
        new Color(255, 248, 176, 40)
    );

    /// <summary>
    /// Derived palettes keyed by sprite name, case-insensitive; only successful derivations are
    /// stored and nothing removes them.
    /// </summary>
    private static readonly Dictionary<string, Palette> Palettes = new Dictionary<string, Palette>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Spawns in flight with their palette; drives halos, live lights, ground glow and row drawing.
    /// Entries leave on impact, on end, or when a clash silences them.
    /// </summary>
    private static readonly Dictionary<ProjectileSpawns, Palette> Live = new Dictionary<ProjectileSpawns, Palette>();
    private static readonly List<Mote> Motes = new List<Mote>();
    private static readonly List<Flash> Flashes = new List<Flash>();
    private static readonly List<Burst> Bursts = new List<Burst>();
    private static readonly List<Clash> Clashes = new List<Clash>();
    /// <summary>
    /// Balls waiting to be drawn during the current frame's row pass, sorted by ground Y in
    /// PreparerLesRangees and consumed by DessinerDansLaRangee.
    /// </summary>
    private static readonly List<BouleRangee> sARanger = new List<BouleRangee>();
    /// <summary>
    /// Animations already drawn by the row pass this frame, so DrawBehind does not draw their halo
    /// a second time.
    /// </summary>
    private static readonly HashSet<Animation> sDessineesDansLesRangees = new HashSet<Animation>();
    /// <summary>
    /// Launch recoil per shooter id: start time and the direction opposite the shot.
    /// </summary>
    private static readonly Dictionary<Guid, (long StartedAt, float HeadingX, float HeadingY)> Recoils = new Dictionary<Guid, (long StartedAt, float HeadingX, float HeadingY)>();
    /// <summary>
    /// Ground marks; a Scorch is a mutable class so OnKiKill can upgrade an existing mark to fatal
    /// in place.
    /// </summary>
    private static readonly List<Scorch> Scorches = new List<Scorch>();
    private static readonly List<Chip> Chips = new List<Chip>();
    /// <summary>
    /// Most recent ball hit per struck entity id, with heading and shooter, consumed by OnKiKill;
    /// the whole map is cleared once it passes 64 entries.
    /// </summary>
    private static readonly Dictionary<Guid, (long StartedAt, float HeadingX, float HeadingY, Guid Owner)> LocalHits = new Dictionary<Guid, (long StartedAt, float HeadingX, float HeadingY, Guid Owner)>();

    /// <summary>
    /// Colours for the dirt chips thrown by ground impacts, one chosen per chip.
    /// </summary>
    private static readonly Color[] EarthColors =
    {
        new Color(255, 138, 106, 58),
        new Color(255, 164, 131, 78),
        new Color(255, 107, 82, 48),
        new Color(255, 194, 162, 106),
    };

    /// <summary>
    /// Called on each update with the spawn's current world position: the first call sets the
    /// heading and plays the launch, later calls derive the heading from movement and test the
    /// segment travelled for scenery and bodies.
    /// </summary>
    public static void OnFlight(
        ProjectileSpawns spawn,
        float x,
        float y,
        Guid ownerId,
        Guid targetId
    )
    {
        // An ended spawn is ignored, so one ball can never produce two impacts even if updates
        // keep coming.
        if (spawn.Anim == null || spawn.KiImpacted)
        {
            return;
        }

        var sprite = SpriteOf(spawn);
        var palette = PaletteOf(sprite);
        var now = Timing.Global.Milliseconds;

        // The previous position is captured before being overwritten, because the scenery test
        // below checks the segment from it to the new position.
        var priorX = spawn.KiX;
        var priorY = spawn.KiY;
        var wasStarted = spawn.KiStarted;

        // KiTireur lets the row pass skip balls fired by a given body.
        spawn.KiTireur = ownerId;

        if (!spawn.KiStarted)
        {
            spawn.KiStarted = true;
            (spawn.KiHeadingX, spawn.KiHeadingY) = InitialHeading(spawn, x, y, targetId);
            spawn.KiX = x;
            spawn.KiY = y;
            Live[spawn] = palette;
            Launch(spawn, sprite, palette, x, y, ownerId, now);
        }
        else
        {
            var dx = x - spawn.KiX;
            var dy = y - spawn.KiY;
            var distance = MathF.Sqrt(dx * dx + dy * dy);
            // Sub-half-pixel moves keep the previous heading, so jitter cannot spin it; e.g. a
            // move of (3, 4) gives distance 5, heading (0.6, 0.8) and a trail laid over those 5
            // pixels.
            if (distance > 0.5f)
            {
                spawn.KiHeadingX = dx / distance;
                spawn.KiHeadingY = dy / distance;
                Trail(spawn.KiX, spawn.KiY, x, y, spawn.KiHeadingX, spawn.KiHeadingY, distance, palette, now);
            }

            spawn.KiX = x;
            spawn.KiY = y;
            Live[spawn] = palette;
        }

        if (Heritage.Actif)
        {
            Heritage.Boule.EnVol(spawn, x, y, spawn.KiHeadingX, spawn.KiHeadingY, ownerId);
        }

        // Flicker after a clash: while under 240 ms, (sinceClash / 40) even hides the ball, so
        // 0-39 ms hidden, 40-79 shown, and so on; at 240 ms the mark resets to 0 and the ball is
        // shown.
        if (spawn.KiClashedAt > 0)
        {
            var sinceClash = now - spawn.KiClashedAt;
            if (sinceClash < ClashFlickerMs && (sinceClash / 40) % 2 == 0)
            {
                spawn.Anim.Hide();
            }
            else
            {
                spawn.Anim.Show();
            }

            if (sinceClash >= ClashFlickerMs)
            {
                spawn.KiClashedAt = 0;
            }
        }

        // The first update only stores what Casse.ObjetsSous reports at the starting point, since
        // no segment exists yet; every later PremierImpact call receives that value together with
        // the projectile's Percant option.
        if (!wasStarted)
        {
            spawn.KiDecorSous = Casse.ObjetsSous(x, y);
        }
        else if (
            Casse.PremierImpact(
                priorX,
                priorY,
                x,
                y,
                spawn.KiDecorSous,
                out var gravatedX,
                out var gravatedY,
                Options.Instance.Casse.Percant(spawn.ProjectileDescriptor?.Id ?? Guid.Empty)
            )
        )
        {
            // Flagging, hiding and leaving Live before Impact stops further updates, halos and
            // lights for this ball.
            spawn.KiImpacted = true;
            spawn.Anim.Hide();
            Live.Remove(spawn);
            Impact(
                sprite,
                palette,
                gravatedX,
                gravatedY,
                spawn.KiHeadingX,
                spawn.KiHeadingY,
                null,
                ownerId,
                spawn,
                now,
                surLeDecor: true
            );
            return;
        }

        // Only balls fired by the local player are ended on body contact here; other balls reach
        // bodies through OnEnd.
        if (ownerId == Globals.Me?.Id)
        {
            var struck = FindContact(x, y, ownerId, targetId, ContactReach);
            if (struck != null)
            {
                spawn.KiImpacted = true;
                spawn.Anim.Hide();
                Live.Remove(spawn);
                var body = struck.WorldPos;
                // The impact point is halfway between the ball and the body's aim point
                // (horizontal centre, 16 px above its bottom); e.g. ball (100, 50) and body X 80,
                // width 32, Y 40, height 48 give aim (96, 72) and impact (98, 61).
                var centerX = (x + body.X + (body.Width / 2f)) / 2f;
                var centerY = (y + body.Y + body.Height - 16f) / 2f;
                Impact(sprite, palette, centerX, centerY, spawn.KiHeadingX, spawn.KiHeadingY, struck, ownerId, spawn, now);
            }
        }
    }

    /// <summary>The authored spawn's clock can close while the ball is still in flight (range, target gone) -- it ends with a fizzle, not a spark.</summary>
    public static void OnEnd(ProjectileSpawns spawn, Guid ownerId, Guid targetId, Guid? touche = null)
    {
        // Removed from Live before the early return, so even a spawn that never started or already
        // hit leaves no halo behind.
        Live.Remove(spawn);
        if (!spawn.KiStarted || spawn.KiImpacted)
        {
            return;
        }

        spawn.KiImpacted = true;
        var sprite = SpriteOf(spawn);
        var palette = PaletteOf(sprite);
        var now = Timing.Global.Milliseconds;

        // A named, still-present target gets the same midpoint impact as a contact in flight.
        if (touche is { } quem && quem != Guid.Empty && Globals.Entities.TryGetValue(quem, out var tocado) && tocado != null && !tocado.IsDisposed)
        {
            var body = tocado.WorldPos;
            var centerX = (spawn.KiX + body.X + (body.Width / 2f)) / 2f;
            var centerY = (spawn.KiY + body.Y + body.Height - 16f) / 2f;
            Impact(sprite, palette, centerX, centerY, spawn.KiHeadingX, spawn.KiHeadingY, tocado, ownerId, spawn, now);
            return;
        }

        // The reach search runs only when no target was named; a named target that is gone or
        // disposed skips it and falls to the range test.
        var contact = touche is null ? FindContact(spawn.KiX, spawn.KiY, ownerId, targetId, EndReach) : null;
        if (contact != null)
        {
            Impact(sprite, palette, spawn.KiX, spawn.KiY, spawn.KiHeadingX, spawn.KiHeadingY, contact, ownerId, spawn, now);
        }
        else if (spawn.ProjectileDescriptor != null && spawn.Distance >= spawn.ProjectileDescriptor.Range + spawn.RangeBonus)
        {
            Meteo.GerbeDeKi(spawn.KiX, spawn.KiY + FlightGroundDrop, 22f);
            Fizzle(sprite, palette, spawn.KiX, spawn.KiY, spawn.KiHeadingX, spawn.KiHeadingY, now);
        }
        else
        {
            // Ending short of range with no body means it was stopped early, so the impact is
            // placed at the wall JusquAuMur finds ahead, flagged as scenery.
            var (rattrapageX, rattrapageY) = JusquAuMur(spawn);
            Impact(
                sprite,
                palette,
                rattrapageX,
                rattrapageY,
                spawn.KiHeadingX,
                spawn.KiHeadingY,
                null,
                ownerId,
                spawn,
                now,
                surLeDecor: true
            );
        }
    }

    /// <summary>
    /// Finds where a ball stopped short of its range met a wall: first a PremierImpact segment test
    /// 64 px along the heading, then 4 px steps (17 samples from 0 to 64) checking blocked tiles at
    /// ground level; with neither, it returns the last known position.
    /// </summary>
    private static (float X, float Y) JusquAuMur(ProjectileSpawns spawn)
    {
        var startX = spawn.KiX;
        var startY = spawn.KiY;
        var headingX = spawn.KiHeadingX;
        var headingY = spawn.KiHeadingY;

        if (Casse.PremierImpact(startX, startY, startX + (headingX * RattrapageMax), startY + (headingY * RattrapageMax), spawn.KiDecorSous, out var parX, out var parY, false))
        {
            return (parX, parY);
        }

        const float step = 4f;
        for (var d = 0f; d <= RattrapageMax; d += step)
        {
            var x = startX + (headingX * d);
            var y = startY + (headingY * d);
            if (Casse.CaseBloquee(x, y + FlightGroundDrop))
            {
                return (x, y);
            }
        }
        return (startX, startY);
    }

    /// <summary>
    /// Applies a server-reported collision of two balls: resolves both spawns, places the mark,
    /// silences or weakens them according to the outcome, queues the visual clash, plays sounds and
    /// shakes nearby cameras.
    /// </summary>
    public static void OnClash(KiClashPacket packet)
    {
        var now = Timing.Global.Milliseconds;
        var (firstProjectile, firstSpawn) = FindSpawn(packet.FirstProjectileId, packet.FirstSpawn);
        var (secondProjectile, secondSpawn) = FindSpawn(packet.SecondProjectileId, packet.SecondSpawn);

        var firstLive = firstSpawn != null && firstSpawn.KiStarted && !firstSpawn.KiImpacted;
        var secondLive = secondSpawn != null && secondSpawn.KiStarted && !secondSpawn.KiImpacted;
        // A ball counts as live only if it started and has not ended on this client; only when
        // both are live is the mark taken from their own positions.
        var locallyClashing = firstLive && secondLive;
        float markX;
        float markY;
        if (locallyClashing)
        {
            markX = (firstSpawn.KiX + secondSpawn.KiX) / 2f;
            markY = (firstSpawn.KiY + secondSpawn.KiY) / 2f;
        }
        else
        {
            var map = MapInstance.Get(packet.MapId);
            // When neither ball is live locally and the map is not loaded, the method returns
            // before the outcome is applied, so neither spawn is silenced or weakened here.
            if (map is null)
            {
                return;
            }

            // Tile centre in world pixels; e.g. map X 0, packet X 5 and tile width 32 give 176.
            markX = map.X + (packet.X * Options.Instance.Map.TileWidth) + (Options.Instance.Map.TileWidth / 2f);
            markY = map.Y + (packet.Y * Options.Instance.Map.TileHeight) + (Options.Instance.Map.TileHeight / 2f);
        }

        // Defaults to a horizontal clash with a positive axis when no ball gives a direction.
        var direction = 1f;
        var directionY = 0f;
        // With both live and more than 2 px apart (Manhattan), the axis is the vector from first
        // to second; otherwise one ball's heading is used, the second's negated because it points
        // back toward the first.
        if (locallyClashing && Math.Abs(secondSpawn.KiX - firstSpawn.KiX) + Math.Abs(secondSpawn.KiY - firstSpawn.KiY) > 2f)
        {
            directionY = secondSpawn.KiY - firstSpawn.KiY;
            direction = secondSpawn.KiX - firstSpawn.KiX;
        }
        else if (firstLive)
        {
            var h = firstSpawn.KiHeadingX;
            directionY = firstSpawn.KiHeadingY;
            direction = h;
        }
        else if (secondLive)
        {
            var h = -secondSpawn.KiHeadingX;
            directionY = -secondSpawn.KiHeadingY;
            direction = h;
        }

        // Vertical when the Y part dominates. A positive sign on the dominant axis puts the first
        // ball's sprite and palette in the clash's leading slot, which DrawClashHalf places left
        // of (or above) the mark; e.g. first at x 100 and second at x 140 give 40, so the first
        // ball's half is drawn on the left.
        var vertical = Math.Abs(directionY) > Math.Abs(direction);
        var firstIsRight = vertical ? directionY > 0f : direction > 0f;
        // Falls back to the other ball's sprite when one spawn is gone, and to an empty name (Warm
        // palette) when both are.
        var firstSprite = firstSpawn != null ? SpriteOf(firstSpawn) : secondSpawn != null ? SpriteOf(secondSpawn) : string.Empty;
        var secondSprite = secondSpawn != null ? SpriteOf(secondSpawn) : firstSprite;
        var firstPalette = PaletteOf(firstSprite);
        var secondPalette = PaletteOf(secondSprite);
        (var rightSprite, var leftSprite) = firstIsRight ? (firstSprite, secondSprite) : (secondSprite, firstSprite);
        (var rightPalette, var leftPalette) = firstIsRight ? (firstPalette, secondPalette) : (secondPalette, firstPalette);

        // A tie silences both balls; otherwise the loser is silenced and the winner keeps flying
        // at WinnerStrength, clamped by Weaken, and starts flickering.
        switch (packet.Outcome)
        {
            case KiClashOutcome.Tie:
                Silence(firstSpawn);
                Silence(secondSpawn);
                break;

            case KiClashOutcome.FirstStronger:
                Silence(secondSpawn);
                Weaken(firstSpawn, packet.WinnerStrength, now);
                break;

            case KiClashOutcome.SecondStronger:
                Silence(firstSpawn);
                Weaken(secondSpawn, packet.WinnerStrength, now);
                break;
        }

        // TileY is packet.Y rounded up, which RowOf uses to sort the clash among the map rows.
        Clashes.Add(
            new Clash(
                ClashTexture(rightSprite),
                ClashTexture(leftSprite),
                MathF.Round(markX),
                MathF.Round(markY),
                vertical,
                now,
                rightPalette,
                leftPalette,
                packet.MapId,
                (int)MathF.Ceiling(packet.Y),
                Noise.Next()
            )
        );
        // At most 16 clashes are kept, the oldest dropped first.
        if (Clashes.Count > 16)
        {
            Clashes.RemoveAt(0);
        }

        // Both sounds play at the rounded tile on the clash's map, the explosion pitched down and
        // the spark pitched up.
        var tileX = (int)MathF.Round(packet.X);
        var tileY = (int)MathF.Round(packet.Y);
        var boom = Audio.AddMapSound("explosion.wav", tileX, tileY, packet.MapId, false, 0, 16);
        if (boom != null)
        {
            boom.Pitch = -0.3f;
        }

        var spark = Audio.AddMapSound("kiblast.wav", tileX, tileY, packet.MapId, false, 0, 16);
        if (spark != null)
        {
            spark.Pitch = +0.2f;
        }

        var me = Globals.Me;
        if (me == null)
        {
            return;
        }

        var impactDirectionX = vertical ? 0f : 1f;
        var impactDirectionY = vertical ? 1f : 0f;

        // A player who owns either ball gets a hit stop and the stronger shake along the clash
        // axis, and the return skips the proximity shake below.
        var shake = firstProjectile?.OwnerId == me.Id || secondProjectile?.OwnerId == me.Id;
        if (shake)
        {
            CombatFeedback.HitStop(ImpactFrameMs);
            CombatFeedback.StartShake(
                3f,
                RingMs,
                impactDirectionX,
                impactDirectionY);
            return;
        }

        var myBody = me.WorldPos;
        // Distance from the player's centre to the mark in tiles; e.g. 3 tiles across and 4 down
        // give 25, within the 36 bound, so a lighter shake plays.
        var clashShakeX = (myBody.X + (myBody.Width / 2f) - markX) / Options.Instance.Map.TileWidth;
        var clashShakeY = (myBody.Y + (myBody.Height / 2f) - markY) / Options.Instance.Map.TileHeight;
        if ((clashShakeX * clashShakeX) + (clashShakeY * clashShakeY) <= ClashShakeTiles * ClashShakeTiles)
        {
            CombatFeedback.StartShake(
                1.6f,
                RecoilMs,
                impactDirectionX,
                impactDirectionY);
        }
    }

    /// <summary>
    /// Ends a ball without effects; the impacted flag makes later OnFlight and OnEnd calls for it
    /// do nothing. Null is tolerated because a clash may refer to a spawn this client no longer
    /// has.
    /// </summary>
    private static void Silence(ProjectileSpawns spawn)
    {
        if (spawn is null)
        {
            return;
        }

        spawn.KiImpacted = true;
        spawn.Anim?.Hide();
        Live.Remove(spawn);
    }

    /// <summary>
    /// Adds one light 10 px below each visible live ball; the shrink factor runs from 0.6 at the
    /// minimum strength 0.2 to 1.0 at full strength.
    /// </summary>
    internal static void AddLiveLights(List<(float X, float Y, Color Color, float Shrink)> lights)
    {
        foreach (var (spawn, palette) in Live)
        {
            if (!spawn.KiStarted || spawn.KiImpacted || spawn.Anim is not { IsDisposed: false, Hidden: false })
            {
                continue;
            }

            lights.Add((spawn.KiX, spawn.KiY + 10, palette.Light, 0.5f + (0.5f * spawn.KiStrength)));
        }
    }

    /// <summary>
    /// Ignores null or already-ended spawns; strength is clamped to 0.2..1, so a winner never
    /// becomes invisible through halo or light scaling.
    /// </summary>
    private static void Weaken(ProjectileSpawns spawn, float strength, long now)
    {
        if (spawn is not { KiImpacted: false })
        {
            return;
        }

        spawn.KiStrength = Math.Clamp(strength, 0.2f, 1f);
        spawn.KiClashedAt = now;
    }

    /// <summary>The ball a packet refers to, and the spawn of it -- null once either one is off this client.</summary>
    private static (Projectile? Projectile, ProjectileSpawns? Spawn) FindSpawn(Guid projectileId, int spawnIndex)
    {
        // Only an entity that is a Projectile can yield a spawn, by index through SpawnAt.
        if (Globals.Entities.TryGetValue(projectileId, out var entity) && entity is Projectile projectile)
        {
            return (projectile, projectile.SpawnAt(spawnIndex));
        }

        return (null, null);
    }

    /// <summary>
    /// Prefers the sprite's "_choc" companion when that texture is loaded, else the "_impact"
    /// companion of the sprite or of "boule_energie.png"; e.g. "ball.png" gives "ball_choc.png",
    /// else "ball_impact.png".
    /// </summary>
    private static string ClashTexture(string sprite)
    {
        var companion = Companion(sprite, "choc");

        return !string.IsNullOrEmpty(companion) && (Globals.ContentManager?.GetTexture(TextureType.Animation, companion) != null)
            ? companion
            : Companion(string.IsNullOrEmpty(sprite) ? "boule_energie.png" : sprite, "impact");
    }

    /// <summary>A boca da bola e o brilho de lancamento, so no inicio; depois, a esteira.</summary>
    private static void Launch(ProjectileSpawns spawn, string sprite, Palette palette, float x, float y, Guid ownerId, long now)
    {
        var headingX = spawn.KiHeadingX;
        var headingY = spawn.KiHeadingY;
        // The flash and launch motes start 12 px ahead of the ball along its heading.
        var muzzleX = x + (headingX * 12f);
        var muzzleY = y + (headingY * 12f);
        Flashes.Add(new Flash(Companion(sprite, "depart"), muzzleX, muzzleY, headingX, headingY, now));
        if (Flashes.Count > 32)
        {
            Flashes.RemoveAt(0);
        }

        // Eight motes spread within about ±0.65 rad of the heading, at 55-130 px/s, living 150-279
        // ms; every third is 2 px.
        for (var mote = 0; mote < 8; mote++)
        {
            var angle = MathF.Atan2(headingY, headingX) + (((float)Noise.NextDouble() - 0.5f) * 1.3f);
            var speed = 55f + ((float)Noise.NextDouble() * 75f);
            AddMote(
                muzzleX,
                muzzleY,
                MathF.Cos(angle) * speed,
                MathF.Sin(angle) * speed,
                now,
                150 + Noise.Next(130),
                Pick(palette, 0.35f),
                mote % 3 == 0 ? 2f : 1f,
                false
            );
        }

        // A known shooter gets positional audio, a recoil and dust, plus a small camera shake
        // opposite the shot when it is the local player; otherwise the sound plays at the spawn's
        // tile.
        if (Globals.Entities.TryGetValue(ownerId, out var owner) && owner != null)
        {
            CombatAudio.Play("ki_depart.wav", owner, 0.06f);

            OnLaunchGesture(owner, headingX, headingY, now);

            if (owner == Globals.Me)
            {
                CombatFeedback.StartShake(1f, 80, -headingX, -headingY);
            }
        }
        else
        {
            Audio.AddMapSound("ki_depart.wav", spawn.X, spawn.Y, spawn.MapId, false, 0, 12);
        }
    }

    private static void Trail(float fromX, float fromY, float toX, float toY, float hx, float hy, float distance, Palette palette, long now)
    {
        // One mote per 3 px plus one, at most 8; e.g. 10 px gives 4 motes, 30 px would give 11 but
        // is capped at 8.
        var segments = Math.Min(TrailPerFrameMax, (int)(distance / TrailSpacing) + 1);
        for (var i = 0; i < segments; i++)
        {
            // Each mote sits at a jittered spot inside its own slice of the segment and up to 2 px
            // to either side, drifting backward along the heading with a sideways spread of ±13
            // px/s.
            var t = (i + (float)Noise.NextDouble()) / segments;
            var side = ((float)Noise.NextDouble() - 0.5f) * 4f;
            var px = fromX + ((toX - fromX) * t) - (hy * side);
            var py = fromY + ((toY - fromY) * t) + (hx * side);
            var speed = 8f + ((float)Noise.NextDouble() * 18f);
            var spread = ((float)Noise.NextDouble() - 0.5f) * 26f;
            var size = Noise.NextDouble() < 0.35 ? 2f : 1f;
            AddMote(px, py, -hx * speed - (hy * spread), -hy * speed + (hx * spread), now, 170 + Noise.Next(150), Pick(palette, 0.1f), size, false);
        }
    }

    /// <summary>
    /// Plays a ball's hit. When Heritage is active a body hit may be held by RetenirLEclatHeritage,
    /// which returns early and replays this method later through its callback; scenery hits
    /// (surLeDecor) skip ground marks and hit records.
    /// </summary>
    private static void Impact(string sprite, Palette palette, float x, float y, float hx, float hy, Entity? struck, Guid ownerId, ProjectileSpawns? spawn, long now, bool surLeDecor = false)
    {
        bool contraHeritage = Heritage.Actif && Heritage.Garde.NoterLaBoule(struck, palette.Light, palette.Mid, palette.Dark, now);
        if (Heritage.Actif && struck != null && !surLeDecor)
        {
            if (RetenirLEclatHeritage(sprite, palette, x, y, hx, hy, struck!, ownerId, spawn!, now))
                return;
        }

        if (!surLeDecor)
        {
            OnImpactGround(x, y, hx, hy, struck, ownerId, now);
        }

        KiLight.AddFlash(x, y + 14f, palette.Light, false);

        // Heritage.Boule.EclatDouble may take over the burst; otherwise a ringed burst is queued,
        // and the list is capped at 32.
        if (!Heritage.Actif || !Heritage.Boule.EclatDouble(Companion(sprite, "impact"), x, y, now))
        {
            Bursts.Add(new Burst(Companion(sprite, "impact"), x, y, now, 0, 255, palette.Light, Ring: true));
        }
        if (Bursts.Count > 32)
        {
            Bursts.RemoveAt(0);
        }

        // Fourteen front-layer motes burst in every direction at 45-140 px/s, each pushed 30 px/s
        // along the heading.
        for (var i = 0; i < 14; i++)
        {
            var angle = (float)(Noise.NextDouble() * Math.PI * 2);
            var speed = 45f + ((float)Noise.NextDouble() * 95f);
            AddMote(
                x,
                y,
                (MathF.Cos(angle) * speed) + (hx * 30f),
                (MathF.Sin(angle) * speed) + (hy * 30f),
                now,
                220 + Noise.Next(200),
                Pick(palette, 0.25f),
                i % 4 == 0 ? 2f : 1f,
                true
            );
        }

        // A struck body gets positional audio unless the Heritage guard noted this ball; a scenery
        // hit plays the sound at the spawn's tile, and every caller in this class passes a spawn.
        if (struck != null)
        {
            if (!contraHeritage)
            {
                CombatAudio.Play("ki_impact.wav", struck, 0.08f);
            }
        }
        else
        {
            Audio.AddMapSound("ki_impact.wav", spawn!.X, spawn.Y, spawn.MapId, false, 0, 12);
        }

        var me = Globals.Me;
        // Local feedback only when the local player fired the ball or is the one struck; the
        // weight depends on whether the local player is the body hit.
        if (struck != null && me != null && (ownerId == me.Id || struck == me))
        {
            CombatFeedback.MarkPredictedHit(struck.Id);
            CombatFeedback.Impact(
                struck == me ? CombatFeedback.Poids.Coup : CombatFeedback.Poids.Recu,
                hx,
                hy,
                0f,
                2.2f
            );
        }
    }

    /// <summary>
    /// A ball that ran out of range: its burst starts at frame 3 at alpha 190 with no ring or glow,
    /// and seven dimmer motes scatter within ±1.2 rad of the heading.
    /// </summary>
    private static void Fizzle(string sprite, Palette palette, float x, float y, float hx, float hy, long now)
    {
        Bursts.Add(new Burst(Companion(sprite, "impact"), x, y, now, FirstFrame: 3, Alpha: 190, palette.Light, Ring: false));
        KiLight.AddFlash(x, y + 14f, palette.Light, true);
        for (var i = 0; i < 7; i++)
        {
            var angle = MathF.Atan2(hy, hx) + (((float)Noise.NextDouble() - 0.5f) * 2.4f);
            var speed = 20f + ((float)Noise.NextDouble() * 40f);
            AddMote(x, y, MathF.Cos(angle) * speed, MathF.Sin(angle) * speed, now, 200 + Noise.Next(150), Pick(palette, 0.1f), 1f, true);
        }
    }

    /// <summary>
    /// Finds the nearest body whose aim point (horizontal centre, 16 px above its bottom) lies
    /// within a square of the given reach around the ball; only the intended target or hostile
    /// attackable NPCs qualify.
    /// </summary>
    private static Entity? FindContact(float x, float y, Guid ownerId, Guid targetId, float reach)
    {
        Entity? best = null;
        var bestDistance = float.MaxValue;
        foreach (var entity in Globals.Entities.Values)
        {
            // A dying entity still counts as a target only if it already carries a kill heading,
            // i.e. it is being thrown by a ball kill.
            var ruindo = entity is { IsDying: true, KiKillHeadingX: var ruindoX, KiKillHeadingY: var ruindoY } && ((ruindoX * ruindoX) + (ruindoY * ruindoY)) > 0.1f;
            if (entity == null || entity.IsDisposed || (entity.IsDying && !ruindo) || entity.Id == ownerId || entity is Projectile or Resource)
            {
                continue;
            }

            // Non-target bodies qualify only as global entities that are not critters, not Neutral
            // or Interact, and attackable; the shooter, projectiles and resources never do.
            var npc = entity.Type == EntityType.GlobalEntity && entity is not Critter;
            if (entity.Id != targetId && !(npc && entity.Aggression is not (NpcAggression.Neutral or NpcAggression.Interact) && entity.CanBeAttacked))
            {
                continue;
            }

            var body = entity.WorldPos;
            var distX = x - (body.X + (body.Width / 2f));
            var distY = y - (body.Y + body.Height - 16f);
            if (Math.Abs(distX) > reach || Math.Abs(distY) > reach)
            {
                continue;
            }

            var sq = (distX * distX) + (distY * distY);
            if (sq < bestDistance)
            {
                bestDistance = sq;
                best = entity;
            }
        }

        return best;
    }

    private static (float X, float Y) InitialHeading(ProjectileSpawns spawn, float x, float y, Guid targetId)
    {
        // Homing and direct-shot balls aim at the target's aim point when it is more than 1 px
        // away; otherwise the spawn's facing gives one of eight unit headings, diagonals at
        // 0.7071, and an unknown direction gives up.
        if (targetId != Guid.Empty && Globals.Entities.TryGetValue(targetId, out var target) && target != null && spawn.ProjectileDescriptor is { HomingBehavior: true } or { DirectShotBehavior: true })
        {
            var body = target.WorldPos;
            var distX = (body.X + (body.Width / 2f)) - x;
            var distY = (body.Y + body.Height - 16f) - y;
            var distance = MathF.Sqrt((distX * distX) + (distY * distY));
            if (distance > 1f)
            {
                return (distX / distance, distY / distance);
            }
        }

        return spawn.Dir switch
        {
            Direction.Up => (0f, -1f),
            Direction.Down => (0f, 1f),
            Direction.Left => (-1f, 0f),
            Direction.Right => (1f, 0f),
            Direction.UpLeft => (-0.7071f, -0.7071f),
            Direction.UpRight => (0.7071f, -0.7071f),
            Direction.DownLeft => (-0.7071f, 0.7071f),
            Direction.DownRight => (0.7071f, 0.7071f),
            _ => (0f, -1f),
        };
    }

    private static string SpriteOf(ProjectileSpawns spawn)
    {
        // Without an animation descriptor there is no sprite, which leads to the Warm palette and
        // empty companion names.
        var descriptor = spawn.Anim?.Descriptor;
        if (descriptor == null)
        {
            return string.Empty;
        }

        // Qual das duas camadas "carrega" a bola: a de baixo, quando a de cima esta vazia.
        return string.IsNullOrEmpty(descriptor.Upper.Sprite) ? descriptor.Lower.Sprite ?? string.Empty : descriptor.Upper.Sprite;
    }

    /// <summary>
    /// Inserts "_suffix" before the extension and keeps only the file name; e.g. "fx/ball.png" with
    /// "impact" gives "ball_impact.png". An empty sprite gives an empty name.
    /// </summary>
    private static string Companion(string sprite, string suffix)
    {
        return string.IsNullOrEmpty(sprite) ? string.Empty : Path.GetFileNameWithoutExtension(sprite) + "_" + suffix + Path.GetExtension(sprite);
    }

    /// <summary>
    /// Derives a palette from the sprite's pixels: counts each opaque (alpha 200 or more) RGB
    /// colour, keeps the four most frequent, orders them by luma brightest first and maps them to
    /// Core, Light, Mid and Dark.
    /// </summary>
    private static Palette PaletteOf(string sprite)
    {
        if (string.IsNullOrEmpty(sprite))
        {
            return Warm;
        }

        if (Palettes.TryGetValue(sprite, out var cached))
        {
            return cached;
        }

        var gameTexture = Globals.ContentManager?.GetTexture(TextureType.Animation, sprite);
        // An unreadable or short pixel array returns Warm without caching, so the next call tries
        // the texture again.
        if (gameTexture is not { } || !PixelsPlanche.Lire(gameTexture, out var pixels) || pixels.Length < gameTexture.Width * gameTexture.Height)
        {
            return Warm;
        }

        var counts = new Dictionary<int, int>();
        foreach (var color in pixels)
        {
            if (color == null || color.A < 200)
            {
                continue;
            }

            // Packs RGB into one 24-bit key so identical colours are counted together.
            var key = (color.R << 16) | (color.G << 8) | color.B;
            counts[key] = counts.TryGetValue(key, out var n) ? n + 1 : 1;
        }

        var dominant = counts.OrderByDescending(entry => entry.Value).Take(4).Select(entry => new Color(255, (entry.Key >> 16) & 0xFF, (entry.Key >> 8) & 0xFF, entry.Key & 0xFF)).OrderByDescending(color => 0.299f * color.R + 0.587f * color.G + 0.114f * color.B).ToList();

        // Fewer than four colours are spread over the slots; e.g. two colours give Core and Light
        // the brighter one, Mid and Dark the darker.
        Palette palette = dominant.Count switch
        {
            0 => Warm,
            1 => new Palette(dominant[0], dominant[0], dominant[0], dominant[0]),
            2 => new Palette(dominant[0], dominant[0], dominant[1], dominant[1]),
            3 => new Palette(dominant[0], dominant[1], dominant[1], dominant[2]),
            _ => new Palette(dominant[0], dominant[1], dominant[2], dominant[3]),
        };

        Palettes[sprite] = palette;
        return palette;
    }

    /// <summary>
    /// Returns Core with probability core; the rest of the roll is rescaled to 0..1 and split
    /// 45/35/20 between Light, Mid and Dark. E.g. core 0.35 and roll 0.6 give (0.25 / 0.65) ≈ 0.38,
    /// so Light.
    /// </summary>
    private static Color Pick(Palette palette, float core)
    {
        var roll = (float)Noise.NextDouble();
        if (roll < core)
        {
            return palette.Core;
        }

        roll = (roll - core) / Math.Max(0.001f, 1f - core);
        return roll < 0.45f ? palette.Light : roll < 0.8f ? palette.Mid : palette.Dark;
    }

    /// <summary>
    /// Every particle goes through here so the 700 cap holds; the oldest mote is dropped when it is
    /// exceeded.
    /// </summary>
    private static void AddMote(float x, float y, float vx, float vy, long now, long life, Color color, float size, bool front)
    {
        Motes.Add(new Mote(x, y, vx, vy, now, life, color, size, front));
        if (Motes.Count > MaxMotes)
        {
            Motes.RemoveAt(0);
        }
    }

    /// <summary>
    /// Draws halos for visible live balls not already drawn by the row pass this frame, then
    /// back-layer motes and launch flashes.
    /// </summary>
    public static void DrawBehind()
    {
        var now = Timing.Global.Milliseconds;
        var halo = Globals.ContentManager?.GetTexture(TextureType.Misc, "ki_halo.png");
        if (halo != null)
        {
            foreach (var (spawn, palette) in Live)
            {
                if (!spawn.KiStarted || spawn.KiImpacted || spawn.Anim is not { IsDisposed: false, Hidden: false })
                    continue;

                if (!DessineeDansLesRangees(spawn.Anim))
                {
                    DessinerLeHalo(halo, spawn, palette, now);
                }
            }
        }

        DrawMotes(false, now);
        DrawFlashes(now);
    }

    /// <summary>
    /// Impact bursts, then front-layer motes, so the burst sprites sit under the sparks.
    /// </summary>
    public static void DrawFront()
    {
        var now = Timing.Global.Milliseconds;
        DrawBursts(now);
        DrawMotes(true, now);
    }

    private static void DrawFlashes(long now)
    {
        // Iterating backward lets expired flashes be removed during the loop.
        for (var i = Flashes.Count - 1; i >= 0; i--)
        {
            var flash = Flashes[i];
            var age = now - flash.StartedAt;
            if (age >= LaunchMs)
            {
                Flashes.RemoveAt(i);
                continue;
            }

            var texture = Globals.ContentManager?.GetTexture(TextureType.Animation, flash.Texture);
            if (texture == null)
            {
                continue;
            }

            var progress = age / (float)LaunchMs;
            // Full alpha until 45 percent of the 130 ms (about 58 ms), then a linear fade to zero;
            // the flash also slides 5 px forward over its life.
            var alpha = progress < 0.45f ? 255 : (int)(255 * (1f - ((progress - 0.45f) / 0.55f)));

            var projeziere = 5f * progress;
            // The heading angle in degrees plus 90, so a heading of (1, 0) draws the texture at 90
            // degrees.
            var angle = MathF.Atan2(flash.HeadingY, flash.HeadingX) * 180f / MathF.PI + 90f;
            Graphics.DrawGameTexture(
                texture,
                new FloatRect(0, 0, texture.Width, texture.Height),
                new FloatRect(
                    MathF.Round(flash.X + (flash.HeadingX * projeziere) - (texture.Width / 2f)),
                    MathF.Round(flash.Y + (flash.HeadingY * projeziere) - (texture.Height / 2f)),
                    texture.Width,
                    texture.Height
                ),
                new Color(alpha, 255, 255, 255),
                null,
                GameBlendModes.Add,
                null,
                angle,
                false
            );
        }
    }

    /// <summary>
    /// Called once per row with the last row index; each clash draws in its own row, and clashes
    /// with no row (-1) or beyond lastRow draw on lastRow. Expired clashes are removed on whichever
    /// row call sees them first.
    /// </summary>
    public static void DrawClashes(int row, int lastRow)
    {
        if (Clashes.Count == 0)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        var halo = Globals.ContentManager?.GetTexture(TextureType.Misc, "ki_halo.png");

        for (var i = Clashes.Count - 1; i >= 0; i--)
        {
            var clash = Clashes[i];
            var age = now - clash.StartedAt;
            var leadingTexture = Globals.ContentManager?.GetTexture(TextureType.Animation, clash.LeadingTexture);
            var trailingTexture = Globals.ContentManager?.GetTexture(TextureType.Animation, clash.TrailingTexture);
            var frames = Math.Max(FrameCount(leadingTexture), FrameCount(trailingTexture));
            // A clash lives for the longest of its frames at 55 ms each, its 200 ms glow and its
            // 480 ms of sparks.
            if (age >= Math.Max(Math.Max(frames * ClashFrameMs, ClashGlowMs), ClashSparksMs))
            {
                Clashes.RemoveAt(i);
                continue;
            }

            var clashRow = RowOf(clash);
            if (clashRow != row && (row != lastRow || (clashRow >= 0 && clashRow <= lastRow)))
            {
                continue;
            }

            DrawClashSparks(clash, age);

            if (halo != null && age < ClashGlowMs)
            {
                var progress = age / (float)ClashGlowMs;
                // Two halos 9 px to either side of the mark along the clash axis, one per ball
                // colour, growing from 60 to 104 px while fading from 230 alpha.
                var spreadX = clash.Vertical ? 0f : 9f;
                var spreadY = clash.Vertical ? 9f : 0f;
                var glowSize = 60 + (44 * progress);
                var glowAlpha = (int)(230 * (1f - progress));
                var leadingCore = clash.LeadingPalette.Light;
                var trailingCore = clash.TrailingPalette.Light;
                DrawCentered(halo, clash.X - spreadX, clash.Y - spreadY, glowSize, new Color(glowAlpha, leadingCore.R, leadingCore.G, leadingCore.B), GameBlendModes.None);
                DrawCentered(halo, clash.X + spreadX, clash.Y + spreadY, glowSize, new Color(glowAlpha, trailingCore.R, trailingCore.G, trailingCore.B), GameBlendModes.None);
            }

            var frame = (int)(age / ClashFrameMs);
            DrawClashHalf(leadingTexture, frame, clash, leading: true);
            DrawClashHalf(trailingTexture, frame, clash, leading: false);
        }
    }

    /// <summary>
    /// Row number in the same numbering as PreparerLesRangees: the local player's map is grid row 0
    /// at offset 2 map heights; e.g. map height 20, the map just below (1) and tile Y 5 give 65.
    /// Maps more than one grid row away, or unknown, give -1.
    /// </summary>
    private static int RowOf(Clash clash)
    {
        var anchor = Globals.Me?.MapInstance;
        if (anchor is null || !MapInstance.TryGet(clash.MapId, out var map) || map is null)
        {
            return -1;
        }

        var gridRow = map.GridY - anchor.GridY;
        if (gridRow is < (-1) or > 1)
        {
            return -1;
        }

        return Options.Instance.Map.MapHeight * (2 + gridRow) + clash.TileY;
    }

    private static void DrawClashSparks(Clash clash, long age)
    {
        var pixel = Graphics.Renderer?.WhitePixel;
        if (pixel == null || age >= ClashSparksMs)
        {
            return;
        }

        var (lateralX, lateralY) = clash.Vertical ? (0f, 1f) : (1f, 0f);
        // Seeded with the clash's own seed, so every frame rebuilds the same 22 sparks and their
        // positions come from age alone; all rolls happen before the life check, so a spark that
        // has died still consumes its numbers and the later sparks stay unchanged.
        var random = new Random(clash.Seed);
        var seconds = age / 1000f;

        const float decayK = 5f;
        // Eased travel: (1 - e^(-5t)) / 5 approaches 0.2, so a spark at 100 px/s never goes past
        // about 20 px.
        var displacement = (1 - MathF.Exp(-decayK * seconds)) / decayK;

        for (var i = 0; i < 22; i++)
        {
            var side = i % 2 == 0 ? -1f : 1f;
            var palette = side < 0 ? clash.LeadingPalette : clash.TrailingPalette;
            var outward = random.NextDouble() < 0.5 ? -1f : 1f;
            // For a horizontal clash (lateral 1, 0) the base angle is ±π/2, so sparks fly mostly
            // up or down, pushed 25 px/s toward their own ball's side; even indices use the
            // leading palette, odd the trailing.
            var angle = MathF.Atan2(lateralX * outward, lateralY * outward) + ((float)random.NextDouble() - 0.5f) * 1.5f;
            var speed = 60f + ((float)random.NextDouble() * 100f);
            var life = 240 + random.Next(220);
            var colorRoll = (float)random.NextDouble();
            if (age >= life)
            {
                continue;
            }

            var travelX = MathF.Cos(angle) * speed + (lateralX * side * 25f);
            var travelY = MathF.Sin(angle) * speed + (lateralY * side * 25f);
            var size = i % 3 == 0 && age < life * SlowMotionSpeed ? 2f : 1f;

            var progress = age / (float)life;
            var color = colorRoll < 0.3f ? palette.Core : colorRoll < SlowMotionSpeed ? palette.Light : colorRoll < 0.85f ? palette.Mid : palette.Dark;
            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0f, 0f, 1f, 1f),
                new FloatRect(
                    MathF.Round(clash.X + (lateralX * side * 5f) + (travelX * displacement) - (size / 2f)),
                    MathF.Round(clash.Y + (lateralY * side * 5f) + (travelY * displacement) - (size / 2f)),
                    size,
                    size
                ),
                new Color((int)(255 * (1 - progress * progress)), color.R, color.G, color.B)
            );
        }
    }

    private static int FrameCount(IGameTexture? texture)
    {
        // Sheets are horizontal strips of square frames, so width over height gives the count, at
        // least 1; a missing or zero-height texture gives 0.
        return texture == null || texture.Height <= 0 ? 0 : Math.Max(1, texture.Width / texture.Height);
    }

    private static void DrawClashHalf(IGameTexture? texture, int frame, Clash clash, bool leading)
    {
        if (texture == null || frame >= FrameCount(texture))
        {
            return;
        }

        var frameSize = texture.Height;
        var half = frameSize / 2;
        // The leading ball shows the left half of each frame and the trailing ball the right half,
        // so the two halves meet at the mark.
        var source = new FloatRect(frame * frameSize + (leading ? 0 : half), 0f, half, frameSize);

        if (!clash.Vertical)
        {
            Graphics.DrawGameTexture(
                texture,
                source,
                new FloatRect(leading ? clash.X - half : clash.X, clash.Y - half, half, frameSize),
                Color.White,
                null,
                GameBlendModes.Add
            );
            return;
        }

        // Vertical clashes rotate the half 90 degrees and shift it a quarter frame above (leading)
        // or below (trailing) the mark.
        var quarterDirection = leading ? clash.Y - (frameSize / 4f) : clash.Y + (frameSize / 4f);

        Graphics.DrawGameTexture(
            texture,
            source,
            new FloatRect(MathF.Round(clash.X - (frameSize / 4f)), MathF.Round(quarterDirection - half), half, frameSize),
            Color.White,
            null,
            GameBlendModes.Add,
            null,
            90f,
            false
        );
    }

    private static void DrawBursts(long now)
    {
        var halo = Globals.ContentManager?.GetTexture(TextureType.Misc, "ki_halo.png");
        var ring = Globals.ContentManager?.GetTexture(TextureType.Misc, "hit_shockwave.png");

        for (var i = Bursts.Count - 1; i >= 0; i--)
        {
            var burst = Bursts[i];
            var age = now - burst.StartedAt;
            var texture = Globals.ContentManager?.GetTexture(TextureType.Animation, burst.Texture);
            var frames = texture != null && texture.Height > 0 ? Math.Max(1, texture.Width / texture.Height) : 1;
            var remaining = frames - burst.FirstFrame;
            // Lifetime covers the frames left from FirstFrame, at least one, and at least RingMs
            // when ringed; e.g. 6 frames from 0 give 270 ms, a fizzle from frame 3 gives 135 ms.
            var life = Math.Max(Math.Max(remaining, 1) * ImpactFrameMs, burst.Ring ? RingMs : 0);
            if (age >= life)
            {
                Bursts.RemoveAt(i);
                continue;
            }

            // Only bursts starting at frame 0 (impacts, not fizzles) get the halo glow.
            if (halo != null && burst.FirstFrame == 0 && age < ImpactGlowMs)
            {
                var progress = age / (float)ImpactGlowMs;
                var glowSize = 40 + (30 * progress);
                DrawCentered(halo, burst.X, burst.Y, glowSize, new Color((int)(220 * (1 - progress)), burst.Glow.R, burst.Glow.G, burst.Glow.B), GameBlendModes.None);
            }

            if (burst.Ring && ring != null && age < RingMs)
            {
                var progress = age / (float)RingMs;
                // Ease-out diameter from 14 to 60 px over RingMs, fading from 200 alpha.
                var diameter = 14f + (46f * (1f - ((1f - progress) * (1f - progress))));
                DrawCentered(ring, burst.X, burst.Y, diameter, new Color((int)(200 * (1 - progress)), burst.Glow.R, burst.Glow.G, burst.Glow.B), GameBlendModes.None);
            }

            // Glow and ring still play when the burst texture is missing.
            if (texture == null || remaining < 1)
            {
                continue;
            }

            var frame = burst.FirstFrame + (int)(age / ImpactFrameMs);
            if (frame >= frames)
            {
                continue;
            }

            var frameSize = texture.Height;
            Graphics.DrawGameTexture(
                texture,
                new FloatRect(frame * frameSize, 0f, frameSize, frameSize),
                new FloatRect(MathF.Round(burst.X - (frameSize / 2f)), MathF.Round(burst.Y - (frameSize / 2f)), frameSize, frameSize),
                new Color(burst.Alpha, 255, 255, 255),
                null,
                GameBlendModes.Add
            );
        }
    }

    /// <summary>
    /// Either pass removes expired motes, while each draws only its own layer. A negative age
    /// (motes OnKiKill schedules in the future) is neither drawn nor removed until its start time
    /// comes.
    /// </summary>
    private static void DrawMotes(bool front, long now)
    {
        var pixel = Graphics.Renderer?.WhitePixel;
        if (Motes.Count == 0 || pixel == null)
        {
            return;
        }

        for (var i = Motes.Count - 1; i >= 0; i--)
        {
            var mote = Motes[i];
            var age = now - mote.StartedAt;
            if (age >= mote.Life)
            {
                Motes.RemoveAt(i);
            }
            else if (mote.Front == front && age >= 0f)
            {
                const float decayK = 5f;
                var seconds = age / 1000f;
                // Same eased travel as clash sparks: a mote moves at most a fifth of its velocity
                // in pixels.
                var displacement = (1 - MathF.Exp(-decayK * seconds)) / decayK;

                var progress = age / (float)mote.Life;
                // Two-pixel motes shrink to one after 60 percent of their life; alpha falls as 1 -
                // progress².
                var size = progress > 0.6f && mote.Size > 1f ? mote.Size - 1f : mote.Size;
                Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0f, 0f, 1f, 1f),
                    new FloatRect(
                        MathF.Round(mote.X + (mote.Vx * displacement) - (size / 2f)),
                        MathF.Round(mote.Y + (mote.Vy * displacement) - (size / 2f)),
                        size,
                        size
                    ),
                    new Color((int)(mote.Color.A * (1 - progress * progress)), mote.Color.R, mote.Color.G, mote.Color.B)
                );
            }
        }
    }

    private static void DrawCentered(IGameTexture texture, float x, float y, float size, Color color, GameBlendModes blend)
    {
        Graphics.DrawGameTexture(
            texture,
            new FloatRect(0f, 0f, texture.Width, texture.Height),
            new FloatRect(x - (size / 2f), y - (size / 2f), size, size),
            color,
            null,
            blend
        );
    }

    /// <summary>
    /// Heritage.Boule.Retenir may hold the hit and later call Impact with its own position and
    /// time; when it holds, the hit is recorded now for OnKiKill and the caller skips the immediate
    /// impact.
    /// </summary>
    private static bool RetenirLEclatHeritage(string sprite, Palette palette, float x, float y, float hx, float hy, Entity struck, Guid ownerId, ProjectileSpawns spawn, long now)
    {
        if (!Heritage.Boule.Retenir(struck, x, y, hx, hy, ownerId, now, (bx, by, quand) => Impact(sprite, palette, bx, by, hx, hy, struck, ownerId, spawn, quand)))
        {
            return false;
        }

        NoterLeCoupRetenuHeritage(struck.Id, now, hx, hy, ownerId);
        return true;
    }

    /// <summary>
    /// Same 64-entry clear-all rule as the hit record in OnImpactGround.
    /// </summary>
    private static void NoterLeCoupRetenuHeritage(Guid toucheId, long now, float hx, float hy, Guid ownerId)
    {
        if (LocalHits.Count > 64)
        {
            LocalHits.Clear();
        }

        LocalHits[toucheId] = (now, hx, hy, ownerId);
    }

    /// <summary>
    /// Starts the frame's row pass: clears last frame's queue and drawn set, then queues each
    /// visible live ball with its ground Y and row. E.g. tile height 32, map height 20 and ground Y
    /// 100 px below the anchor map's top give floor(99 / 32) + 40 = 43.
    /// </summary>
    public static void PreparerLesRangees(int derniereRangee)
    {
        sARanger.Clear();
        sDessineesDansLesRangees.Clear();
        sDerniereRangee = derniereRangee;
        if (Live.Count == 0 || Globals.Me?.MapInstance is not { } anchor)
        {
            return;
        }

        var tileHeight = Options.Instance.Map.TileHeight;
        var mapHeight = Options.Instance.Map.MapHeight;

        foreach (var (spawn, palette) in Live)
        {
            if (!spawn.KiStarted || spawn.KiImpacted || spawn.Anim is not { IsDisposed: false, Hidden: false })
                continue;

            var visibilityY = spawn.KiY + FlightGroundDrop;
            var rangee = (int)MathF.Floor((visibilityY - anchor.Y - 1) / tileHeight) + (mapHeight * 2);
            sARanger.Add(new(spawn, palette, visibilityY, rangee));
        }

        // Sorted by ground Y so balls come out nearest-last within a row.
        sARanger.Sort((a, b) => a.Sol.CompareTo(b.Sol));
    }

    /// <summary>
    /// Draws queued balls of this row (or out-of-range balls on the last row) whose ground Y is
    /// above piedsSuivants; float.MaxValue flushes them all. Balls fired by corps are left for a
    /// later call.
    /// </summary>
    public static void DessinerDansLaRangee(int rangee, float piedsSuivants, Guid corps = default)
    {
        if (sARanger.Count == 0)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        var halo = Globals.ContentManager?.GetTexture(TextureType.Misc, "ki_halo.png");
        for (var index = 0; index < sARanger.Count; index++)
        {
            var item = sARanger[index];
            var prise = item.Rangee < 0 || item.Rangee > sDerniereRangee;
            if (item.Rangee == rangee || (rangee == sDerniereRangee && prise))
            {
                if (!(item.Sol >= piedsSuivants) || prise && piedsSuivants == float.MaxValue)
                {
                    if (!(corps != default && item.Spawn.KiTireur == corps))
                    {
                        // The index is stepped back after removal so the loop does not skip the
                        // next item.
                        sARanger.RemoveAt(index--);

                        if (item.Spawn.Anim is { IsDisposed: false } animation)
                        {
                            if (halo != null)
                            {
                                DessinerLeHalo(halo, item.Spawn, item.Palette, now);
                            }

                            // Halo first, then the animation's two layers, and the animation is
                            // recorded so DrawBehind skips its halo.
                            animation.Draw(false, true);
                            animation.Draw(true, true);
                            sDessineesDansLesRangees.Add(animation);
                        }
                    }
                }
            }
        }
    }

    public static bool DessineeDansLesRangees(Animation animation)
    {
        return sDessineesDansLesRangees.Contains(animation);
    }

    private static void DessinerLeHalo(IGameTexture halo, ProjectileSpawns spawn, Palette palette, long now)
    {
        // Halo size pulses ±3 px, phase-shifted per spawn by its hash; the strength factor runs
        // 0.6 to 1. E.g. full strength gives 25-31 px at alpha 150, strength 0.2 scales size by
        // 0.64 and alpha to 90; the inner core halo is 42 percent of the size.
        var pulso = MathF.Sin((now / 45f) + (spawn.GetHashCode() % 7));
        var fatorFonte = 0.5f + (0.5f * spawn.KiStrength);
        var size = (HaloSize + (3f * pulso)) * (0.1f + (0.9f * fatorFonte));
        DrawCentered(halo, spawn.KiX, spawn.KiY, size, new Color((int)(150 * fatorFonte), palette.Light.R, palette.Light.G, palette.Light.B), GameBlendModes.None);
        DrawCentered(halo, spawn.KiX, spawn.KiY, size * 0.42f, new Color((int)(120 * fatorFonte), palette.Core.R, palette.Core.G, palette.Core.B), GameBlendModes.None);
    }

    private static void OnLaunchGesture(Entity owner, float headingX, float headingY, long now)
    {
        // Recoils are cleared wholesale past 64 entries; storing the opposite heading makes
        // LaunchRecoil push the shooter backward.
        if (Recoils.Count > 64)
        {
            Recoils.Clear();
        }

        Recoils[owner.Id] = (now, -headingX, -headingY);

        // Dust puffs at the shooter's feet only outdoors and while not dying.
        if (owner.MapInstance is MapInstance { IsIndoors: true } || owner.IsDying)
        {
            return;
        }

        var feet = owner.Origin;
        SprintDust.AddPuff(feet.X, feet.Y - 2f, Direction.Right);
        SprintDust.AddPuff(feet.X, feet.Y - 2f, Direction.Left);
    }

    /// <summary>A few pixels opposite the way the ball went, easing back down.</summary>
    public static (float X, float Y) LaunchRecoil(Entity entity)
    {
        if (Recoils.Count == 0 || !Recoils.TryGetValue(entity.Id, out var recoil))
        {
            return (0f, 0f);
        }

        // A negative age returns zero but keeps the entry; once RecoilMs has passed the entry is
        // removed. E.g. 40 ms in gives 2.5 × sin(π/4) ≈ 1.77 px.
        var age = Timing.Global.Milliseconds - recoil.StartedAt;
        if (age < 0 || age >= RecoilMs)
        {
            if (age >= RecoilMs)
            {
                Recoils.Remove(entity.Id);
            }

            return (0f, 0f);
        }

        var strength = RecoilPixels * MathF.Sin(MathF.PI * age / RecoilMs);
        return (recoil.HeadingX * strength, recoil.HeadingY * strength);
    }

    /// <summary>
    /// Places the ground effects of a hit: the struck body's feet (3 px up) or 14 px below the
    /// ball, then a scorch, dirt chips and a world mark unless Meteo.GerbeDeKi returns true; body
    /// hits are recorded for OnKiKill either way.
    /// </summary>
    private static void OnImpactGround(float x, float y, float headingX, float headingY, Entity? struck, Guid ownerId, long now)
    {
        float groundX;
        float groundY;
        if (struck is { LatestMap: not null })
        {
            var feet = struck.Origin;
            groundX = feet.X;
            groundY = feet.Y - 3f;
        }
        else
        {
            groundX = x;
            groundY = y + FlightGroundDrop;
        }

        if (!Meteo.GerbeDeKi(groundX, groundY, 16f))
        {
            Scorches.Add(new Scorch
            {
                X = groundX,
                Y = groundY,
                StartedAt = now,
                Variant = Noise.Next(3),
                Seed = Noise.Next(),
            });
            // Scorches are capped at 24 and chips at 96, oldest first.
            if (Scorches.Count > 24)
            {
                Scorches.RemoveAt(0);
            }

            for (var i = 0; i < 8; i++)
            {
                // Chips fly sideways with a 40 px/s bias along the heading plus ±40 px/s, and
                // upward at 60-150 px/s.
                var sideways = (headingX * 40f) + (((float)Noise.NextDouble() - 0.5f) * 80f);
                var upward = -(60f + ((float)Noise.NextDouble() * 90f));
                var color = EarthColors[Noise.Next(EarthColors.Length)];
                Chips.Add(new Chip(groundX, groundY - 2f, sideways, upward, now, 420 + Noise.Next(160), color, Noise.NextDouble() < 0.3 ? 2 : 1));
            }

            if (Chips.Count > 96)
            {
                Chips.RemoveRange(0, Chips.Count - 96);
            }

            WorldMarks.OnKiImpact(groundX, groundY, false);
        }

        if (struck != null)
        {
            if (LocalHits.Count > 64)
            {
                LocalHits.Clear();
            }

            LocalHits[struck.Id] = (now, headingX, headingY, ownerId);
        }
    }

    /// <summary>
    /// Claims an entity's death for a ball: uses a hit recorded within 700 ms, else a ball found
    /// near the body; with neither it returns false and changes nothing.
    /// </summary>
    public static bool OnKiKill(Entity entity, long now)
    {
        if (!LocalHits.TryGetValue(entity.Id, out var hit) || now - hit.StartedAt > KillWindowMs)
        {
            var digital = FindBallNear(entity);
            if (digital is not (float headingX, float headingY, Guid owner))
            {
                return false;
            }

            hit = (now, headingX, headingY, owner);
        }

        // The kill heading drives KillProjection and lets FindContact keep treating the dying body
        // as hittable.
        LocalHits.Remove(entity.Id);
        entity.KiKillHeadingX = hit.HeadingX;
        entity.KiKillHeadingY = hit.HeadingY;
        entity.DeathDurationMs = KillDeathMs;

        // Only the killer on this client gets slow motion, zoom and a shake along the kill
        // heading.
        if (hit.Owner == Globals.Me?.Id)
        {
            CombatFeedback.SlowMotion(SlowMotionMs, SlowMotionSpeed);
            CombatFeedback.PunchZoom(0.035f, 420);
            CombatFeedback.StartShake(3f, 260, hit.HeadingX, hit.HeadingY);
        }

        Audio.AddMapSound("ki_fatal.wav", entity.X, entity.Y, entity.MapId, false, 0, 16);

        var feet = entity.Origin;
        // Reuses the latest scorch within 28 × 20 px of the feet that is under 1200 ms old,
        // otherwise adds one (Variant 0); either way it becomes fatal.
        var scorch = Scorches.LastOrDefault(s => MathF.Abs(s.X - feet.X) < 28f && MathF.Abs(s.Y - (feet.Y - 3f)) < 20f && now - s.StartedAt < 1200);
        if (scorch == null)
        {
            scorch = new Scorch
            {
                X = feet.X,
                Y = feet.Y - 3f,
                StartedAt = now,
                Seed = Noise.Next(),
            };
            Scorches.Add(scorch);
        }

        scorch.Fatal = true;
        scorch.FatalAt = now;

        WorldMarks.OnKiImpact(feet.X, feet.Y - 3f, true);

        var body = entity.WorldPos;
        // Thirty sparks start at random delays of 0-449 ms, each placed where the sliding body
        // will be at its start; e.g. a 190 ms delay gives progress 0.5 and 36 px along the
        // heading.
        for (var i = 0; i < 30; i++)
        {
            var offsetMs = Noise.Next(450);
            var progress = MathF.Min(1f, offsetMs / (float)KillProjectionMs);
            var displacement = KillProjectionPixels * (1f - ((1f - progress) * (1f - progress)));
            var x = body.X + 6f + ((float)Noise.NextDouble() * MathF.Max(1f, body.Width - 12f)) + (hit.HeadingX * displacement);
            var y = body.Y + (body.Height * 0.2f) + ((float)Noise.NextDouble() * body.Height * 0.7f) + (hit.HeadingY * displacement * SlowMotionSpeed);
            var color = new Color(255, 255, 210+Noise.Next(45), 120);
            AddMote(x, y, ((float)Noise.NextDouble() - 0.5f) * 30f, -(90f + ((float)Noise.NextDouble() * 90f)), now + offsetMs, 520 + Noise.Next(320), color, i % 5 == 0 ? 2f : 1f, true);
        }

        return true;
    }

    /// <summary>
    /// Returns the heading and shooter of the first started spawn (indices 0-7) of any projectile
    /// not owned by the entity within 48 px of its aim point; the first match wins, not the
    /// nearest, and ended spawns still count.
    /// </summary>
    private static (float HeadingX, float HeadingY, Guid Owner)? FindBallNear(Entity entity)
    {
        var body = entity.WorldPos;
        var cx = body.X + (body.Width / 2f);
        var cy = body.Y + body.Height - 16f;
        foreach (var other in Globals.Entities.Values)
        {
            if (other is not Projectile projectile || projectile.OwnerId == entity.Id)
            {
                continue;
            }

            for (var i = 0; i < 8; i++)
            {
                var spawn = projectile.SpawnAt(i);
                if (spawn is not { KiStarted: true })
                {
                    continue;
                }

                var dx = spawn.KiX - cx;
                var dy = spawn.KiY - cy;
                if (dx * dx + dy * dy <= 48f * 48f)
                {
                    return (spawn.KiHeadingX, spawn.KiHeadingY, projectile.OwnerId);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Shifts a dying entity's drawn rectangle along its kill heading on the same ease-out curve as
    /// the sparks in OnKiKill, vertical motion scaled by 0.6; e.g. 190 ms after dying it is 36 px
    /// along.
    /// </summary>
    public static FloatRect KillProjection(Entity entity, FloatRect rectangle)
    {
        if (!entity.IsDying || entity.KiKillHeadingX * entity.KiKillHeadingX + entity.KiKillHeadingY * entity.KiKillHeadingY < 0.1f)
        {
            return rectangle;
        }

        var progress = Math.Clamp((Timing.Global.Milliseconds - entity.DyingAt) / (float)KillProjectionMs, 0f, 1f);
        var displacement = KillProjectionPixels * (1f - ((1f - progress) * (1f - progress)));
        return new FloatRect(
            MathF.Round(rectangle.X + (entity.KiKillHeadingX * displacement)),
            MathF.Round(rectangle.Y + (entity.KiKillHeadingY * displacement * SlowMotionSpeed)),
            rectangle.Width,
            rectangle.Height
        );
    }

    /// <summary>
    /// Ground layer order: flight shadows, then scorches, then chips on top.
    /// </summary>
    public static void DrawGround()
    {
        var now = Timing.Global.Milliseconds;
        DrawFlightGround(now);
        DrawScorches(now);
        DrawChips(now);
    }

    private static void DrawFlightGround(long now)
    {
        if (Live.Count == 0)
        {
            return;
        }

        var halo = Globals.ContentManager?.GetTexture(TextureType.Misc, "ki_halo.png");
        if (halo == null)
        {
            return;
        }

        var halfSource = new FloatRect(0f, 0f, halo.Width, halo.Height);
        foreach (var (spawn, palette) in Live)
        {
            if (!spawn.KiStarted || spawn.KiImpacted || spawn.Anim is not { IsDisposed: false, Hidden: false })
            {
                continue;
            }

            var x = spawn.KiX;
            var y = spawn.KiY + FlightGroundDrop;

            var pulso = MathF.Sin((now / 60f) + (spawn.GetHashCode() % 5));

            var fatorFontemWone = 0.5f + (0.5f * spawn.KiStrength);
            // Meteo.KiSurLEau may draw its own effect for the ball; when it returns true the usual
            // ground glow is skipped.
            if (Meteo.KiSurLEau(spawn, x, y, spawn.KiHeadingX, spawn.KiHeadingY, fatorFontemWone, palette.Light))
            {
                continue;
            }

            // A 34 × 11 ellipse in the ball's light colour, alpha 80 to 110 with the pulse, scaled
            // by strength.
            Graphics.DrawGameTexture(
                halo,
                halfSource,
                new FloatRect(MathF.Round(x - 17f), MathF.Round(y - 5.5f), 34f, 11f),
                new Color((int)((95f + (15 * pulso)) * fatorFontemWone), palette.Light.R, palette.Light.G, palette.Light.B)
            );
            Graphics.DrawGameTexture(
                halo,
                halfSource,
                new FloatRect(MathF.Round(x - 7f), MathF.Round(y - 2f), 14f, 5f),
                new Color((int)(90f * fatorFontemWone), 0, 0, 0),
                null,
                GameBlendModes.Add
            );
        }
    }

    private static void DrawScorches(long now)
    {
        if (Scorches.Count == 0)
        {
            return;
        }

        // Expired scorches are removed before drawing, fatal ones after 4000 ms and others after
        // 3000 ms.
        Scorches.RemoveAll(scorch => now - scorch.StartedAt >= (scorch.Fatal ? FatalScorchLifeMs : ScorchLifeMs));

        var decal = Globals.ContentManager?.GetTexture(TextureType.Misc, "ki_brulure.png");
        var big = Globals.ContentManager?.GetTexture(TextureType.Misc, "ki_brulure_grande.png");
        var fissuresTexture = Globals.ContentManager?.GetTexture(TextureType.Misc, "ssj_cracks.png");
        var pixel = Graphics.Renderer?.WhitePixel;
        foreach (var scorch in Scorches)
        {
            var age = now - scorch.StartedAt;
            var lifeMs = scorch.Fatal ? FatalScorchLifeMs : ScorchLifeMs;
            // Fades in over 60 ms, drawn at 45 percent on sand, and fades out over the last 800
            // ms; e.g. a normal scorch at 2600 ms gets (3000 - 2600) / 800 = 0.5.
            var strength = MathF.Min(1f, age / 60f) * (Meteo.EstSable(scorch.X, scorch.Y) ? 0.45f : 1f);
            if (age > lifeMs - ScorchFadeMs)
            {
                strength = MathF.Min(strength, (lifeMs - age) / (float)ScorchFadeMs);
            }

            if (strength <= 0f)
            {
                continue;
            }

            var tint = new Color((int)(255 * strength), 255, 255, 255);

            if (scorch.Fatal && big != null)
            {
                Graphics.DrawGameTexture(
                    big,
                    new FloatRect(0f, 0f, big.Width, big.Height),
                    new FloatRect(MathF.Round(scorch.X - (big.Width / 2f)), MathF.Round(scorch.Y - (big.Height / 2f)), big.Width, big.Height),
                    tint,
                    null,
                    GameBlendModes.Add
                );
            }
            else if (decal != null)
            {
                // The decal holds three variants side by side; Variant picks the third to draw.
                var third = decal.Width / 3;
                Graphics.DrawGameTexture(
                    decal,
                    new FloatRect(scorch.Variant * third, 0f, third, decal.Height),
                    new FloatRect(MathF.Round(scorch.X - (third / 2f)), MathF.Round(scorch.Y - decal.Height / 2f), third, decal.Height),
                    tint,
                    null,
                    GameBlendModes.Add
                );
            }

            if (scorch.Fatal && fissuresTexture != null && fissuresTexture.Height > 0)
            {
                // Crack frames are 64 px wide and advance over 700 ms from FatalAt, then hold on
                // the last frame.
                var frames = Math.Max(1, fissuresTexture.Width / 64);
                var frame = (int)Math.Min(frames - 1, ((now - scorch.FatalAt) * frames) / CracksGrowMs);
                Graphics.DrawGameTexture(
                    fissuresTexture,
                    new FloatRect(frame * 64, 0f, 64f, fissuresTexture.Height),
                    new FloatRect(MathF.Round(scorch.X - 32f), MathF.Round(scorch.Y - (fissuresTexture.Height / 2f)), 64f, fissuresTexture.Height),
                    tint,
                    null,
                    GameBlendModes.Add
                );
            }

            if (pixel != null && age < EmbersMs)
            {
                var progress = 1f - (age / (float)EmbersMs);
                // Reseeded every 90 ms bucket mixed with the scorch's seed, so embers flicker in
                // steps but stay stable within a bucket.
                var random = new Random(((int)(now / 90)) * 131 ^ scorch.Seed);
                var reach = scorch.Fatal ? EndReach : 15f;
                var reachY = scorch.Fatal ? 9f : 6f;
                // Fourteen points on an ellipse (24 × 9 fatal, 15 × 6 otherwise), about 35 percent
                // skipped each bucket, fading out over 1800 ms.
                for (var i = 0; i < 14; i++)
                {
                    var variation = random.NextDouble();
                    var heat = 140 + random.Next(80);
                    var alpha = 0.5f + (0.5f * (float)random.NextDouble());
                    if (variation < 0.35)
                        continue;

                    var angle = i / 14f * MathF.PI * 2f;
                    Graphics.DrawGameTexture(
                        pixel,
                        new FloatRect(0f, 0f, 1f, 1f),
                        new FloatRect(MathF.Round(scorch.X + (MathF.Cos(angle) * reach)), MathF.Round(scorch.Y + (MathF.Sin(angle) * reachY)), 1f, 1f),
                        new Color((int)(255 * progress * alpha * strength), 255, heat, 40)
                    );
                }
            }
        }
    }

    /// <summary>The loose bits the impact threw up : flying during its own window, settling to the floor after.</summary>
    private static void DrawChips(long now)
    {
        var pixel = Graphics.Renderer?.WhitePixel;
        if (pixel == null || Chips.Count == 0)
        {
            return;
        }

        Chips.RemoveAll(chip => now - chip.StartedAt >= chip.Life);
        foreach (var chip in Chips)
        {
            var age = (now - chip.StartedAt) / 1000f;
            var x = chip.X + (chip.Vx * age);
            // Ballistic path under 520 px/s²; clamping to 2 px below the launch point makes chips
            // land and rest there. E.g. vy -100 at 0.3 s gives -30 + 23.4 = -6.6 px.
            var y = chip.Y + (chip.Vy * age) + (0.5f * ChipGravity * age * age);
            if (y > chip.Y + 2)
                y = chip.Y + 2;

            var progress = (float)(now - chip.StartedAt) / chip.Life;
            // Fully opaque for the first 60 percent of life, then a linear fade to zero at the
            // end.
            var alpha = progress < SlowMotionSpeed ? 1f : 1f - ((progress - SlowMotionSpeed) / 0.4f);
            Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0f, 0f, 1f, 1f),
                new FloatRect(MathF.Round(x), MathF.Round(y), chip.Size, chip.Size),
                new Color((int)(chip.Color.A * alpha * 0.9f), chip.Color.R, chip.Color.G, chip.Color.B),
                null,
                GameBlendModes.Add
            );
        }
    }

    /// <summary>
    /// Colours for one ball; when derived from a sprite, Core is the brightest and Dark the darkest
    /// of its dominant colours.
    /// </summary>
    private sealed record Palette(Color Core, Color Light, Color Mid, Color Dark);

    /// <summary>
    /// Starting position and velocity; the position drawn comes from age. Front selects DrawFront
    /// over DrawBehind.
    /// </summary>
    private readonly record struct Mote(float X, float Y, float Vx, float Vy, long StartedAt, long Life, Color Color, float Size, bool Front);

    private readonly record struct Flash(string Texture, float X, float Y, float HeadingX, float HeadingY, long StartedAt);

    /// <summary>
    /// FirstFrame skips leading frames of the sheet; Ring adds the shockwave and its minimum
    /// lifetime; Glow tints the halo and ring.
    /// </summary>
    private readonly record struct Burst(string Texture, float X, float Y, long StartedAt, int FirstFrame, int Alpha, Color Glow, bool Ring);

    /// <summary>
    /// Leading fields belong to the ball drawn left of or above the mark; TileY and MapId place it
    /// in the row pass; Seed makes its sparks repeatable.
    /// </summary>
    private readonly record struct Clash(string LeadingTexture, string TrailingTexture, float X, float Y, bool Vertical, long StartedAt, Palette LeadingPalette, Palette TrailingPalette, Guid MapId, int TileY, int Seed);

    /// <summary>
    /// Sol is the ball's ground Y used for sorting and the feet comparison; Rangee is its row
    /// number.
    /// </summary>
    private readonly record struct BouleRangee(ProjectileSpawns Spawn, Palette Palette, float Sol, int Rangee);

    /// <summary>
    /// FatalAt times the crack growth, while StartedAt still times life and fade.
    /// </summary>
    private sealed class Scorch
    {
        public float X;
        public float Y;
        public long StartedAt;
        public int Variant;
        public int Seed;
        public bool Fatal;
        public long FatalAt;
    }

    /// <summary>
    /// A dirt chip launched from (X, Y) at time StartedAt, with Size in whole pixels.
    /// </summary>
    private readonly record struct Chip(float X, float Y, float Vx, float Vy, long StartedAt, long Life, Color Color, int Size);
}
