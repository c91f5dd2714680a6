/*
 * Keeps the short-lived combat feedback on the client as static, timestamped state keyed by entity
 * Guid: sparks, particles, trails, floating labels, camera shake, zoom punches, hit-stop and slow
 * motion. Event entry points (OnLocalStrike, OnHit, OnImpact, OnGuard, OnDeath, OnExperience,
 * Callout) record entries and start deadlines measured with Timing.Global.Milliseconds. The
 * per-frame draw entry points and AdjustGuardPose read those entries, turn each one's age into
 * size, offset or alpha curves, and drop entries that have expired. A local strike is stored in
 * PredictedHits so that the server's confirming hit, arriving within 400 ms, skips the spark,
 * sound and impact already played. Most camera and timing members call
 * OublierCeQuiVientDUneAutreHorloge first, which wipes every deadline when the clock jumps
 * backwards. When Heritage.Actif is set, parallel paths hand work to Heritage, and warning words
 * ("!" and "!!") can be enlarged, placed and drawn late through the Avertissements members.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Localization;
using Intersect.Configuration;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

public static class CombatFeedback
{
    /// <summary>
    /// Kind sets a spark's base size in AddSpark (32, 48 or 64 px), its tint in DrawSpark and its
    /// lifetime in DrawImpacts. Finisher and Death entries live for ShockwaveMs and also draw a
    /// shockwave ring. Death entries are never drawn as a spark.
    /// </summary>
    private enum SparkKind
    {
        Normal,
        Critical,
        Finisher,
        Death,
    }

    /// <summary>
    /// Labels is keyed by (entity, kind), so an entity holds at most one label of each kind.
    /// Callout also writes the Guard slot, so a callout and a guard word replace each other.
    /// Experience labels are exempt from the newest-only rule in DrawLabels.
    /// </summary>
    private enum LabelKind
    {
        Combo,
        Guard,
        Experience,
    }

    /// <summary>
    /// Label lifetime. DrawLabels keeps alpha full for the first 60% of it (420 ms) and fades to
    /// zero by 700 ms. MotDe and OublierLesPlacesFinies use the same bound.
    /// </summary>
    private const long LabelShownMs = 700;
    private const long FlashMs = 110;
    private const long PerfectFlashMs = 250;
    private const long BreakShownMs = 400;
    private const long RippleMs = 260;
    private const long RecoilMs = 140;
    private const long StanceBlendMs = 90;
    private const long SparkMs = 180;
    /// <summary>
    /// ContactHeight, ContactRadiusX and ContactRadiusY are fractions of the target's WorldPos used
    /// by ContactPoint. The contact point starts 58% down the sprite and is moved toward the
    /// attacker by 32% of the width and 14% of the height.
    /// </summary>
    private const float ContactHeight = 0.58f;
    private const float ContactRadiusX = 0.32f;
    private const float ContactRadiusY = 0.14f;
    // Aplatissement de l'image : le sprite encadre une sphère ronde, sa projection à plat est un disque
    private const float SparkSquash = 0.8f;
    /// <summary>
    /// Pixels added along the attack direction's Y component after the radius offset. For a purely
    /// vertical attack this shifts the contact point 3 px.
    /// </summary>
    private const float SparkLift = 3f;
    /// <summary>
    /// ContactPoint marks a spark as behind when the normalized attacker-to-target Y is below -0.1,
    /// which means the target stands higher on screen than the attacker.
    /// </summary>
    private const float BehindThreshold = 0.1f;
    private const long ShockwaveMs = 320;
    private const long HitShakeMs = 200;
    private const long WhiteFlashMs = 70;
    private const long TrailMs = 150;
    /// <summary>
    /// Public fallback duration, used by DeathDuration when an entity's own DeathDurationMs is not
    /// longer than DeathFlashMs.
    /// </summary>
    public const long DeathMs = 450;
    private const long DeathFlashMs = 110;

    /// <summary>
    /// AddSpark caps this list at 48 entries by dropping the oldest. ContactX and ContactY hold a
    /// random jitter in [-2.5, 2.5) px. Scale holds the final pixel width rather than a multiplier.
    /// OnDeath adds Death entries with scale 0 because they only drive the shockwave.
    /// </summary>
    private static readonly List<(
        Guid EntityId,
        Guid AttackerId,
        SparkKind Kind,
        long At,
        float ContactX,
        float ContactY,
        float Scale
    )> Sparks = [];
    /// <summary>
    /// Entities whose sparks DrawSparksOn handled during the depth-sorted entity pass this frame.
    /// DrawImpacts skips their sparks and then clears the set, so a spark whose entity was not
    /// drawn in that pass is still drawn once on top.
    /// </summary>
    private static readonly HashSet<Guid> DrawnSparks = [];
    /// <summary>
    /// World-pixel positions, velocities in px/s, birth time and Life in ms. AddParticle drops the
    /// oldest entry once there are more than 400.
    /// </summary>
    private static readonly List<
        (
            float X,
            float Y,
            float Vx,
            float Vy,
            long At,
            long Life,
            Color Color,
            float Size
        )
    > Particles = [];
    private static readonly List<(float X1, float Y1, float X2, float Y2, long At, Color Color)> Trails = [];
    /// <summary>
    /// Time of the last critical hit per target, read by WasCritical. The table is cleared whenever
    /// it grows past 256 entries.
    /// </summary>
    private static readonly Dictionary<Guid, long> LastCritical = [];
    /// <summary>
    /// Color arguments are alpha first, then red, green and blue; the fade code builds new
    /// Color(alpha, R, G, B) in the same order.
    /// </summary>
    private static readonly Color Orange = new(255, 255, 122, 26);
    private static readonly Color Gold = new(255, 245, 190, 90);
    private static readonly Color Cyan = new(255, 150, 225, 255);
    private static readonly Color Red = new(255, 255, 90, 80);

    /// <summary>
    /// A start and an end are both kept so that ShakeOffset and StartShake can compute progress. A
    /// zero direction means the shake is random jitter instead of a directed swing.
    /// </summary>
    private static long _shakeStartedAt;
    private static long _shakeUntil;
    private static float _shakeStrength;
    private static float _shakeDirX;
    private static float _shakeDirY;
    /// <summary>
    /// Zoom punch state read by ZoomFactor. _zoomStrength is the peak extra zoom, for example 0.05
    /// for a 5% push at the curve's peak.
    /// </summary>
    private static long _zoomStartedAt;
    private static long _zoomUntil;
    private static float _zoomStrength;

    /// <summary>
    /// Last predicted local strike. OnLocalStrike uses it for the combo window, and Shudder uses it
    /// to assume the local player is the attacker for 600 ms.
    /// </summary>
    private static long _lastLocalStrikeAt;
    private static Guid _lastLocalStrikeTarget;
    private static int _localComboStep;

    /// <summary>
    /// While Timing.Global.Milliseconds is below this value, IsFrozen reports true. HitStop and
    /// ImpactHeritage only ever extend it.
    /// </summary>
    private static long _hitStopUntil;
    private static IFont? _font;
    private static readonly Dictionary<(Guid, LabelKind), (string Text, Color Color, int Size, long At)> Labels = [];
    /// <summary>
    /// Scratch map rebuilt at the start of each DrawLabels call. It holds the newest non-experience
    /// label time for each entity.
    /// </summary>
    private static readonly Dictionary<Guid, long> NewestWords = [];
    /// <summary>
    /// One shared Random for every jitter, spread and particle roll; it is not seeded, so effects
    /// differ from run to run.
    /// </summary>
    private static readonly Random Noise = new();
    /// <summary>
    /// Time of the last predicted local strike per target. It is capped at 64 entries by clearing
    /// everything and re-inserting the current target.
    /// </summary>
    private static readonly Dictionary<Guid, long> PredictedHits = [];
    /// <summary>
    /// Server combo step per target with its arrival time. OnHit only trusts it for HitShakeMs (200
    /// ms); the table is cleared past 128 entries.
    /// </summary>
    private static readonly Dictionary<Guid, (int Step, long At)> ComboSteps = [];
    private static float _slowMotionFactor = 1f;
    private static long _slowMotionUntil;

    /// <summary>
    /// When set, Callout drops every word before it reaches Labels.
    /// </summary>
    internal static bool MotsMuets;

    /// <summary>
    /// Minimum gap between accepted hit-stops, enforced by Impact and ImpactHeritage.
    /// _dernierArretA starts at -150 so the very first stop passes the gap check even when the
    /// clock reads 0.
    /// </summary>
    private const long EcartArretsMs = 150;
    private static long _dernierArretA = -EcartArretsMs;
    private static long _dernierArretMs;

    /// <summary>
    /// Caps on the warning tables. Each table is cleared outright when it reaches its cap, so the
    /// oldest entries are not evicted one by one.
    /// </summary>
    private const int AvertissementsDevantMax = 64;
    private const int AvertissementsDifferesMax = 16;
    /// <summary>
    /// Shrink factor for ordinary words in TailleDuMot. A size of 12 becomes round(8.88) = 9.
    /// </summary>
    internal const float PartDesMots = 0.74f;
    private const int PlacesDesMotsMax = 32;

    /// <summary>
    /// Entity to the label time of the warning that GrandirLAvertissement enlarged. EstDevant needs
    /// an exact time match, so a later warning on the same entity does not inherit the enlargement.
    /// </summary>
    private static readonly Dictionary<Guid, long> AvertissementsDevant = [];
    /// <summary>
    /// Warnings queued by DifferLAvertissement during DrawLabels. DessinerLesAvertissements draws
    /// them at the end of Draw and then empties the list. Encre is the glyph ink rectangle that
    /// EncresDesAvertissements hands out.
    /// </summary>
    private static readonly List<(
        string Texte,
        int Taille,
        float X,
        float Y,
        float Echelle,
        Color Couleur,
        Color Cerne,
        FloatRect Encre
    )> AvertissementsDifferes = [];
    /// <summary>
    /// Per-entity placement of the current Guard word. PlaceDuMot copies a value out, changes it
    /// and stores it back.
    /// </summary>
    private static readonly Dictionary<Guid, PlaceDUnMot> PlacesDesMots = [];

    /// <summary>
    /// True while a hit-stop is running. Reading it also runs the backwards-clock check.
    /// </summary>
    public static bool IsFrozen
    {
        get
        {
            var now = Timing.Global.Milliseconds;
            OublierCeQuiVientDUneAutreHorloge(now);
            return now < _hitStopUntil;
        }
    }

    /// Facteur du temps reçu par le monde local, 1 la plupart du temps.
    public static float SlowMotionFactor
    {
        // Outside the slow-motion window this returns exactly 1, whatever factor was last stored.
        get
        {
            var now = Timing.Global.Milliseconds;
            OublierCeQuiVientDUneAutreHorloge(now);
            return now < _slowMotionUntil ? _slowMotionFactor : 1f;
        }
    }

    /// <summary>
    /// The factor is clamped to 0.1..1, and the end time only grows. A later, shorter call can
    /// still change the factor: with slow motion active until 1000 at now = 900, SlowMotion(50,
    /// 0.5) keeps the end at 1000 but sets the factor to 0.5. Nothing happens when camera effects
    /// are off.
    /// </summary>
    public static void SlowMotion(long durationMs, float factor)
    {
        if (!CameraEffects)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        OublierCeQuiVientDUneAutreHorloge(now);
        _slowMotionFactor = Math.Clamp(factor, 0.1f, 1f);
        _slowMotionUntil = Math.Max(_slowMotionUntil, now + durationMs);
    }

    /// <summary>
    /// Threshold for OublierCeQuiVientDUneAutreHorloge. Forward jumps never trigger a wipe; only
    /// backward ones do.
    /// </summary>
    private const long DureeMaxDUnEffetMs = 10000;

    /// Quand l'horloge recule de plus que la durée maximale d'un effet, toutes les échéances sont oubliées.
    private static void OublierCeQuiVientDUneAutreHorloge(long now)
    {
        // Example: with _horlogeVue at 50000, now = 39999 wipes everything while now = 40000 keeps
        // it. _horlogeVue is then updated on every call, wipe or not.
        if (now < _horlogeVue - DureeMaxDUnEffetMs)
        {
            // Going through OublierLesArrets also resets the hit-stop gap tracker, so the first
            // stop after the jump is accepted. Shake and zoom strengths stay stored, but their
            // zero end times make them inactive.
            OublierLesArrets();
            _slowMotionUntil = 0;
            _shakeStartedAt = 0;
            _shakeUntil = 0;
            _zoomStartedAt = 0;
            _zoomUntil = 0;
            _lastLocalStrikeAt = 0;
            Sparks.Clear();
            DrawnSparks.Clear();
            Particles.Clear();
            Trails.Clear();
            LastCritical.Clear();
            Labels.Clear();
            NewestWords.Clear();
            PredictedHits.Clear();
            ComboSteps.Clear();
        }

        _horlogeVue = now;
    }

    /// <summary>
    /// Starts at 0, so no call with a clock at or above -10000 can trigger a wipe before a real
    /// time has been seen.
    /// </summary>
    private static long _horlogeVue;
    /// <summary>
    /// Falls back to true when no client database is loaded.
    /// </summary>
    private static bool CameraEffects => Globals.Database?.CameraEffects ?? true;

    /// <summary>
    /// Returns a whole-pixel camera offset whose strength decays linearly from _shakeStrength to 0
    /// over the shake.
    /// </summary>
    public static (float X, float Y) ShakeOffset
    {
        get
        {
            var now = Timing.Global.Milliseconds;
            OublierCeQuiVientDUneAutreHorloge(now);
            // Also returns zero for a shake of zero length and for a start time that is still in
            // the future.
            if (!CameraEffects || now >= _shakeUntil || _shakeUntil <= _shakeStartedAt || now < _shakeStartedAt)
            {
                return (0, 0);
            }

            var progress = (now - _shakeStartedAt) / (float)(_shakeUntil - _shakeStartedAt);
            var strength = _shakeStrength * (1f - progress);
            // Without a direction, each axis gets independent noise in ±strength. Example:
            // strength 4 at progress 0.25 gives 3, so offsets fall in -3..3 after rounding.
            if (_shakeDirX == 0 && _shakeDirY == 0)
            {
                return (
                    (float)Math.Round((Noise.NextDouble() * 2 - 1) * strength),
                    (float)Math.Round((Noise.NextDouble() * 2 - 1) * strength)
                );
            }

            // A cosine of 1.5 periods swings the offset along the direction, back past zero and
            // out again, with 25% noise on top. At progress 0 the swing is the full strength along
            // the direction; at progress 0.5 cos(1.5π) = 0 leaves only the noise.
            var shock = MathF.Cos(progress * MathF.PI * 3) * strength;
            var trace = strength * 0.25f;
            return (
                MathF.Round(_shakeDirX * shock + (float)(Noise.NextDouble() * 2 - 1) * trace),
                MathF.Round(_shakeDirY * shock + (float)(Noise.NextDouble() * 2 - 1) * trace)
            );
        }
    }

    /// <summary>
    /// Returns the camera zoom multiplier. It is Transformation.CameraPush at rest, and exactly 1
    /// when camera effects are off.
    /// </summary>
    public static float ZoomFactor
    {
        get
        {
            var now = Timing.Global.Milliseconds;
            OublierCeQuiVientDUneAutreHorloge(now);
            if (!CameraEffects || now >= _zoomUntil || _zoomUntil <= _zoomStartedAt || now < _zoomStartedAt)
            {
                return CameraEffects ? Transformation.CameraPush : 1f;
            }

            // The intensity eases out to 1 over the first 25% and then falls linearly to 0, and it
            // is squared before use. Example: strength 0.05 at progress 0.125 gives an intensity
            // of 0.75, squared 0.5625, so the factor is 1.028 times CameraPush; at progress 0.25
            // the factor peaks at 1.05.
            var progress = (now - _zoomStartedAt) / (float)(_zoomUntil - _zoomStartedAt);
            var intensity =
                progress < 0.25f
                    ? 1f - (1f - progress / 0.25f) * (1f - progress / 0.25f)
                    : 1f - (progress - 0.25f) / 0.75f;
            return (1f + _zoomStrength * intensity * intensity) * Transformation.CameraPush;
        }
    }

    /// <summary>
    /// A weaker punch is ignored while another one runs; an equal or stronger punch restarts the
    /// curve. CameraEffects is not checked here, because ZoomFactor already ignores the state when
    /// effects are off.
    /// </summary>
    public static void PunchZoom(float strength, long durationMs)
    {
        var now = Timing.Global.Milliseconds;
        OublierCeQuiVientDUneAutreHorloge(now);
        if (now < _zoomUntil && strength < _zoomStrength)
        {
            return;
        }

        _zoomStrength = strength;
        _zoomStartedAt = now;
        _zoomUntil = now + durationMs;
    }

    /// <summary>
    /// Plays predicted feedback the moment the local player strikes, before the server answers.
    /// Resources, blocking targets and allied players get nothing.
    /// </summary>
    public static void OnLocalStrike(Entity target, long attackTimeMs)
    {
        if (target is Resource || target.IsBlocking || target is Player ally && Globals.Me?.IsAllyOf(ally) == true)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        var comboWindow = Options.Instance.Combat.ComboWindow;
        // The combo continues only on the same target, and only when the gap is no longer than the
        // attack time plus Combat.ComboWindow.
        var withinWindow = target.Id == _lastLocalStrikeTarget && now - _lastLocalStrikeAt <= attackTimeMs + comboWindow;
        // The step cycles from 1 to ComboHits. With ComboHits = 3 the sequence is 1, 2, 3, 1,
        // because 3 % 3 + 1 = 1. Math.Max guards against a ComboHits of 0.
        _localComboStep = withinWindow ? _localComboStep % Math.Max(1, Options.Instance.Combat.ComboHits) + 1 : 1;
        _lastLocalStrikeAt = now;
        _lastLocalStrikeTarget = target.Id;

        // OnHit reads this entry to recognize the server's confirming hit within BreakShownMs and
        // avoid a second spark, sound and impact.
        PredictedHits[target.Id] = now;
        if (PredictedHits.Count > 64)
        {
            PredictedHits.Clear();
            PredictedHits[target.Id] = now;
        }
        // The spark grows with the step. Step 3 gives StepScale 1.44, so the spark is 46.08 px
        // wide.
        AddSpark(target.Id, Globals.Me?.Id ?? Guid.Empty, SparkKind.Normal, now, StepScale(_localComboStep));
        Core.Sounds.CombatAudio.Play("coup.wav", target, 0.08f);

        // The vector runs from the player to the target. Under 0.5 px of distance it counts as no
        // direction, and the shake turns into random jitter.
        var (recoilX, recoilY) = Globals.Me == null ? (0f, 0f) : Between(Globals.Me, target);
        var distance = MathF.Sqrt(recoilX * recoilX + recoilY * recoilY);
        Impact(

            CombatFeedback.Poids.Coup,
            distance > 0.5f ? recoilX / distance : 0f,
            distance > 0.5f ? recoilY / distance : 0f
        );
    }

    /// <summary>
    /// Records a prediction without any visuals, with the same 64-entry cap as OnLocalStrike.
    /// </summary>
    public static void MarkPredictedHit(Guid entityId)
    {
        PredictedHits[entityId] = Timing.Global.Milliseconds;
        if (PredictedHits.Count > 64)
        {
            PredictedHits.Clear();
            PredictedHits[entityId] = Timing.Global.Milliseconds;
        }
    }

    /// <summary>
    /// Removes the prediction and every Normal spark on the entity younger than 400 ms, whoever
    /// caused it.
    /// </summary>
    public static void CancelPredictedStrike(Guid entityId)
    {
        var now = Timing.Global.Milliseconds;
        PredictedHits.Remove(entityId);
        Sparks.RemoveAll(spark => spark.EntityId == entityId && spark.Kind == SparkKind.Normal && now - spark.At < BreakShownMs);
    }

    /// <summary>
    /// Spark size multiplier for a combo step: 1 for step 1 or lower, then +0.22 per step (1.22,
    /// 1.44, ...).
    /// </summary>
    private static float StepScale(int step) => step <= 1 ? 1f : 1f + 0.22f * (step - 1);

    /// <summary>
    /// Reacts to a server-confirmed hit. Shudder picks the attacker and the recoil, then the flash,
    /// blood and sound play. Feedback that OnLocalStrike or OnImpact already played is skipped, and
    /// a Normal spark is added last only when nothing else claimed the hit.
    /// </summary>
    public static void OnHit(Guid entityId, long damage = 0, Guid attackerId = default)
    {
        // Hits on entities the client does not know are ignored.
        if (!Globals.Entities.TryGetValue(entityId, out Entity? target) || target == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        var attacker = Shudder(target, now, attackerId);
        target.HitWhiteUntil = now + WhiteFlashMs;
        if (target.BossVisual != BossVisual.Normal)
        {
            Dungeons.DungeonWorld.BossFrappe(target, attacker);
        }
        // A successful parry later suppresses the burst, the trail, the pain sound and the final
        // spark.
        var parrySuccess = Heritage.Actif && Heritage.Garde.EncaisseEnGarde(target, now);

        // Le hit du coup maîtrisé du local arrive ici : il n'a ni recul ni étincelle en trop.
        bool anticipedByHitPacket = PredictedHits.TryGetValue(entityId, out var predictedAt) && now - predictedAt < BreakShownMs;
        if (anticipedByHitPacket)
        {
            PredictedHits.Remove(entityId);
        }
        // Checked after PredictedHits, so a hit confirmed by either path counts as anticipated.
        var predite = Heritage.Actif && PreditParLHeritage(target, now, attackerId);
        if (predite)
        {
            anticipedByHitPacket = true;
        }

        // Looks for a non-Normal spark that OnImpact added in the last 120 ms. With none found,
        // the default tuple's Kind is Normal, so finisher is false; a recent Death spark also
        // counts.
        var existing = Sparks.LastOrDefault(spark => spark.EntityId == entityId && spark.Kind != SparkKind.Normal && now - spark.At < 120);
        var finisher = existing.Kind != SparkKind.Normal;
        // Uses the server combo step only if it arrived within the last 200 ms; otherwise the step
        // is 1.
        var step = ComboSteps.TryGetValue(entityId, out var recorded) && now - recorded.At < HitShakeMs
            ? recorded.Step
            : 1;
        var maxHp = target.MaxVital[(int)Vital.Health];
        // Blood is heavy for a finisher or for damage of at least 15% of max HP. With 200 max HP,
        // 30 damage is heavy and 29 is not.
        Blood.OnHit(target, finisher || maxHp > 0 && damage >= maxHp * 0.15f);
        if (target == Globals.Me)
        {
            LowHealth.OnLocalHit(target.HitRecoilX);
            Globals.Me.AnnulerLaRecolteAuClic();
            if (Heritage.Actif)
            {
                // When no attacker id came with the packet, the attacker Shudder found is used
                // instead, or Guid.Empty when there is none.
                Heritage.NoterUnCoupRecu(attackerId != Guid.Empty ? attackerId : (attacker?.Id ?? Guid.Empty));
            }
        }

        // 2.5 tiles measured between foot points; with 32 px tiles that is 80 px. The trail and
        // the hit sound need a close attacker.
        var nearAttacker = attacker != null && Distance(attacker, target) <= Options.Instance.Map.TileWidth * 2.5f;
        var heritageParle = Heritage.Actif && !parrySuccess && Heritage.Effets.PrendLeCoup(attacker, target, anticipedByHitPacket);
        if (!heritageParle && !parrySuccess)
        {
            // 6 particles for a first step and 2 more per extra step, or 12 orange particles for a
            // finisher.
            Burst(
                target,
                attacker,
                finisher ? 12 : 6 + 2 * (step - 1),
                finisher ? Orange : new Color(255, 255, 240, 200),
                now
            );
        }
        if (attacker != null && nearAttacker)
        {
            if (!heritageParle && !parrySuccess)
            {
                AddTrail(attacker, target, finisher ? Orange : new Color(255, 255, 250, 230), now);
            }
            // When the hit was anticipated, OnLocalStrike already played this sound.
            if (!anticipedByHitPacket && (!Heritage.Actif || !Heritage.Son.CoupConfirme(attacker, target)))
            {
                Core.Sounds.CombatAudio.Play("coup.wav", target, 0.08f);
            }
        }
        if (!parrySuccess)
        {
            Core.Sounds.CombatAudio.Pain(target, damage);
        }
        if (target == Globals.Me || attacker == Globals.Me)
        {
            // Damage measured against a quarter of max HP and clamped to 1. Example: 50 damage of
            // 400 max gives 0.125 / 0.25 = 0.5.
            var localDamage = maxHp > 0 ? Math.Clamp((float)damage / maxHp / 0.25f, 0f, 1f) : 0f;
            // The impact weight follows the recent OnImpact spark. A Death spark falls into the
            // default branch.
            var poids = existing.Kind switch
            {
                SparkKind.Critical => CombatFeedback.Poids.Critique,
                SparkKind.Finisher => CombatFeedback.Poids.Final,
                _ => target == Globals.Me
                    ? CombatFeedback.Poids.Recu
                    : CombatFeedback.Poids.Coup,
            };
            // For a Heritage-predicted hit, only heavy damage (localDamage ≥ 0.5, which is 12.5%
            // of max HP) can trigger a second impact.
            if (predite)
            {
                finisher = false;
            }
            if (!anticipedByHitPacket || finisher || localDamage >= 0.5f)
            {
                Impact(poids, target.HitRecoilX, target.HitRecoilY, localDamage);
            }
        }
        // No Normal spark is added when a parry or Heritage handled the hit, when OnImpact already
        // drew a larger spark, or when the prediction already drew one.
        if (parrySuccess || heritageParle || finisher || anticipedByHitPacket)
        {
            return;
        }

        var sparkScale = StepScale(step);
        AddSpark(entityId, attacker?.Id ?? Guid.Empty, SparkKind.Normal, now, sparkScale);
    }

    /// <summary>
    /// Resets the recoil and finds an attacker, in this order: the named attacker id, then the
    /// local player if it was plausibly striking within 2.5 tiles, then the nearest attacking
    /// entity within 2.5 tiles. The recoil is set to the unit vector from that attacker to the
    /// target.
    /// </summary>
    private static Entity? Shudder(Entity target, long now, Guid attackerId = default)
    {
        target.HitShakeAt = now;
        target.HitRecoilX = 0;
        target.HitRecoilY = 0;
        var attackRange = Options.Instance.Map.TileWidth * 2.5f;
        var attacker = default(Entity?);
        var me = Globals.Me;
        // The local player counts as the striker while attacking, within 600 ms of its last
        // predicted strike on this target, or within 400 ms of a marked prediction.
        var alreadyPredicted =
            me != null
            && (me.IsAttacking
                || _lastLocalStrikeTarget == target.Id && now - _lastLocalStrikeAt < 600
                || PredictedHits.TryGetValue(target.Id, out var hitAt) && now - hitAt < BreakShownMs);
        if (attackerId != Guid.Empty
            && attackerId != target.Id
            && Globals.Entities.TryGetValue(attackerId, out var named)
            && named != null)
        {
            attacker = named;
        }
        else if (me != null && target != me && alreadyPredicted && Distance(me, target) <= attackRange)
        {
            attacker = me;
        }
        else
        {
            var bestDistance = attackRange;
            foreach (var
                entity
                in Globals.Entities.Values)
            {
                if (entity == null || entity == target || !entity.IsAttacking)
                {
                    continue;
                }

                var distance = Distance(entity, target);
                // <= means a later entity at the same distance replaces an earlier one; the first
                // candidate must be within attackRange.
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    attacker = entity;
                }
            }
        }

        if (attacker != null)
        {
            var (dirX, dirY) = Between(attacker, target);
            var dist = MathF.Sqrt(dirX * dirX + dirY * dirY);
            // Below 0.5 px the recoil stays (0, 0), and Burst and AdjustGuardPose then skip the
            // directional parts.
            if (dist > 0.5f)
            {
                target.HitRecoilX = dirX / dist;
                target.HitRecoilY = dirY / dist;
            }
        }

        return attacker;
    }

    /// <summary>
    /// Vector from the first entity's bottom-centre point to the second's: X uses horizontal
    /// centres, Y uses bottom edges, so vertical distance is measured between feet.
    /// </summary>
    private static (float X, float Y) Between(Entity from, Entity to) =>
        (
            to.WorldPos.X + to.WorldPos.Width / 2f - (from.WorldPos.X + from.WorldPos.Width / 2f),
            to.WorldPos.Y + to.WorldPos.Height - (from.WorldPos.Y + from.WorldPos.Height)
        );

    private static float Distance(Entity from, Entity to)
    {
        var (dx, dy) = Between(from, to);
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Spawns particles from 55% down the target. With an attacker and a recoil, the angles spread
    /// ±1.05 rad around the recoil direction; otherwise they spread uniformly. Speeds are 45–130
    /// px/s with a 30 px/s upward kick and lives of 260–419 ms, and every other particle uses a
    /// second, warm tint.
    /// </summary>
    private static void Burst(Entity target, Entity? attacker, int count, Color color, long now)
    {
        var bounds = target.WorldPos;
        var originX = bounds.X + bounds.Width / 2f;
        var originY = bounds.Y + bounds.Height * 0.55f;
        var forward =
            attacker != null && (target.HitRecoilX != 0 || target.HitRecoilY != 0)
                ? MathF.Atan2(target.HitRecoilY, target.HitRecoilX)
                : (float?)null;
        for (var i = 0; i < count; i++)
        {
            var angle = forward.HasValue
                ? forward.Value + ((float)Noise.NextDouble() - 0.5f) * 2.1f
                : (float)(Noise.NextDouble() * Math.PI * 2);
            var speed = 45f + (float)Noise.NextDouble() * 85f;
            var tint = i % 2 == 0 ? color : new Color(255, 196, 170, 130);
            AddParticle(
                originX,
                originY,
                MathF.Cos(angle) * speed,
                MathF.Sin(angle) * speed - 30,
                now,
                260 + Noise.Next(160),
                tint,
                2f + (float)Noise.NextDouble() * 1.5f
            );
        }
    }

    /// <summary>
    /// Appends and drops the oldest particle past 400, so the list never holds more than 400.
    /// </summary>
    private static void AddParticle(
        float x,
        float y,
        float vx,
        float vy,
        long now,
        long life,
        Color color,
        float size
    )
    {
        Particles.Add((x, y, vx, vy, now, life, color, size));
        if (Particles.Count > 400)
        {
            Particles.RemoveAt(0);
        }
    }

    /// <summary>
    /// Stores the line from the attacker's centre to the target's, both taken 55% down the sprite;
    /// DrawTrails fades it over TrailMs. Past 32 entries the oldest is dropped.
    /// </summary>
    private static void AddTrail(Entity attacker, Entity target, Color color, long now)
    {
        var from = attacker.WorldPos;
        var to = target.WorldPos;
        Trails.Add(
            (
                from.X + from.Width / 2f,
                from.Y + from.Height * 0.55f,
                to.X + to.Width / 2f,
                to.Y + to.Height * 0.55f,
                now,
                color
            )
        );
        if (Trails.Count > 32)
        {
            Trails.RemoveAt(0);
        }
    }

    /// <summary>
    /// The stored size is scale times the base size. Example: a Critical at scale 1 is 48 px, and a
    /// Normal at step 2 is 39.04 px. The contact jitter is rolled here once so the spark does not
    /// wander between frames.
    /// </summary>
    private static void AddSpark(Guid entityId, Guid attackerId, SparkKind kind, long now, float scale = 1f)
    {
        var baseSize = kind switch
        {
            SparkKind.Critical => 48f,
            SparkKind.Finisher => 64f,
            _ => 32f,
        };
        var size = scale * baseSize;
        Sparks.Add(
            (
                entityId,
                attackerId,
                kind,
                now,
                (float)(Noise.NextDouble() * 5 - 2.5),
                (float)(Noise.NextDouble() * 5 - 2.5),
                size
            )
        );
        if (Sparks.Count > 48)
        {
            Sparks.RemoveAt(0);
        }
    }

    /// <summary>
    /// Handles the server's combo, critical and finisher report for one strike. Ecrase packets are
    /// handed off entirely.
    /// </summary>
    public static void OnImpact(CombatImpactPacket packet)
    {
        if (packet.Ecrase)
        {
            Echanges.OnEcrase(packet);
            return;
        }
        var now = Timing.Global.Milliseconds;

        Globals.Entities.TryGetValue(packet.AttackerId, out Entity? attacker);
        Globals.Entities.TryGetValue(packet.TargetId, out Entity? target);
        if (packet.IsFinisher && target != null)
        {
            Echanges.OnCoupFinal(attacker, target);
        }
        // Stored before the early return below so that OnHit can scale the Normal spark for every
        // step, not only for criticals and finishers.
        ComboSteps[packet.TargetId] = ((int)packet.ComboStep, now);
        if (ComboSteps.Count > 128)
        {
            ComboSteps.Clear();
            ComboSteps[packet.TargetId] = ((int)packet.ComboStep, now);
        }

        // The combo label sits on the attacker, shows the step count, and is hidden when Heritage
        // is active and the Heritage setting CacherCoupFinal is on.
        if (packet.ComboStep >= 2 && packet.IsFinisher && attacker != null
            && (!Heritage.Actif || !Options.Instance.Combat.Heritage.CacherCoupFinal))
        {
            Labels[(attacker.Id, LabelKind.Combo)] = (
                Strings.Combo.Finisher.ToString(packet.ComboStep),
                Gold,
                14,
                now
            );
        }

        // Plain combo steps end here; only criticals and finishers get the stronger visuals and
        // camera work.
        if (!packet.IsFinisher && !packet.Critical)
        {
            return;
        }

        if (packet.Critical == true)
        {
            LastCritical[packet.TargetId] = now;
            // La table survit d'un combat l'autre : sans borne, elle garde les noms de toute la session.
            if (LastCritical.Count > 256)
            {
                LastCritical.Clear();
                LastCritical[packet.TargetId] = now;
            }
        }
        var heritageParle = Heritage.Actif && target != null && Heritage.Effets.PrendLeCoup(attacker, target, true);
        if (target != null)
        {
            if (!heritageParle)
            {
                target.HitFlashUntil = now + FlashMs;
            }
            // The recent Normal sparks on the target are removed even when Heritage handles the
            // hit, so a small spark does not linger under or beside a bigger effect.
            Sparks.RemoveAll(spark => spark.EntityId == target.Id && spark.Kind == SparkKind.Normal && now - spark.At < BreakShownMs);
            if (!heritageParle)
            {
                AddSpark(target.Id, packet.AttackerId, packet.IsFinisher ? SparkKind.Finisher : SparkKind.Critical, now);
                Burst(target, attacker, packet.IsFinisher ? 16 : 10, packet.IsFinisher ? Gold : Orange, now);
            }
            if (packet.IsFinisher == true && (!Heritage.Actif || !Heritage.Son.CoupFinalConfirme(attacker, target)))
            {
                Core.Sounds.CombatAudio.Play("strongcoup.wav", target, 0.05f);
            }
            if (packet.Critical && (!heritageParle || !Heritage.Effets.TaitLeCritique(attacker)))
            {
                Core.Sounds.CombatAudio.Play("crithit.wav", target, 0.06f);
            }
        }

        // Camera shake and zoom apply only when the local player is the attacker or the target.
        if (!Involves(packet.AttackerId, packet.TargetId))
        {
            return;
        }

        // Shake strength: 6 for a critical finisher, 4.5 for a finisher, 3 for a critical alone.
        var strength = packet.IsFinisher && packet.Critical ? 6f : packet.IsFinisher ? 4.5f : 3f;
        var (recoilX, recoilY) = attacker != null && target != null ? Between(attacker, target) : (0f, 0f);
        var distance = MathF.Sqrt(recoilX * recoilX + recoilY * recoilY);
        if (distance > 0.5f)
        {
            recoilX /= distance;
            recoilY /= distance;
        }
        else
        {
            recoilX = recoilY = 0;
        }

        // The direction is computed above, but Heritage-handled hits get no camera response here.
        if (heritageParle)
        {
            return;
        }

        StartShake(strength, packet.IsFinisher ? 200 : 150, recoilX, recoilY);
        PunchZoom(packet.IsFinisher ? 0.05f : 0.03f, packet.IsFinisher ? 240 : 160);
    }

    /// <summary>
    /// Applies a guard update from the server. The gauge stays visible for 1.5 s after every
    /// update, and the event adds hit, perfect or break reactions.
    /// </summary>
    public static void OnGuard(GuardPacket packet)
    {
        if (!Globals.Entities.TryGetValue(packet.EntityId, out Entity? entity) || entity == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // When the local player's guard is released, re-raising it is locked for at least 300 ms;
        // a longer existing lock is kept.
        if (entity == Globals.Me && entity.IsBlocking && !packet.IsBlocking && packet.Event == GuardEvent.Released)
        {
            entity.GuardLockedUntil = Math.Max(entity.GuardLockedUntil, now + 300);
        }
        entity.IsBlocking = packet.IsBlocking;
        entity.GuardPercent = packet.GuardPercent;
        entity.GuardShownUntil = now + 1500;
        switch (packet.Event)
        {
            case GuardEvent.Hit:
                entity.GuardHitAt = now;
                if (entity == Globals.Me)
                {
                    StartShake(1.5f, StanceBlendMs);
                }
                break;
            case GuardEvent.Perfect:
                entity.GuardHitAt = now;
                entity.GuardFlashUntil = now + PerfectFlashMs;
                Labels[(entity.Id, LabelKind.Guard)] = (Strings.Guard.Perfect, Cyan, 12, now);
                // A perfect guard stuns the parried attacker for DurationMs, only extending any
                // stun it already has.
                if (Globals.Entities.TryGetValue(packet.AttackerId, out Entity? parried) && parried != null)
                {
                    parried.GuardStunnedUntil = Math.Max(parried.GuardStunnedUntil, now + packet.DurationMs);
                }
                if (Involves(packet.EntityId, packet.AttackerId))
                {
                    StartShake(2.5f, RecoilMs);
                    HitStop(60);
                }
                break;
            // A guard break forces blocking off, overwrites the stun with DurationMs and locks the
            // guard for GuardBreakCooldown.
            case GuardEvent.Broken:
                entity.IsBlocking = false;
                entity.GuardHitAt = now;
                entity.GuardBreakUntil = now + BreakShownMs;
                entity.GuardStunnedUntil = now + packet.DurationMs;
                entity.GuardLockedUntil = now + Options.Instance.Combat.GuardBreakCooldown;
                Labels[(entity.Id, LabelKind.Guard)] = (Strings.Guard.Break, Red, 12, now);
                if (Involves(packet.EntityId, packet.AttackerId))
                {
                    StartShake(5f, 220);
                    HitStop(StanceBlendMs);
                }
                break;
        }
    }

    /// <summary>
    /// False when no local player exists.
    /// </summary>
    private static bool Involves(Guid first, Guid second) =>
        Globals.Me != null && (first == Globals.Me.Id || second == Globals.Me.Id);

    /// <summary>
    /// Only extends an active stop; a shorter request while a longer one runs changes nothing.
    /// </summary>
    public static void HitStop(long durationMs)
    {
        var now = Timing.Global.Milliseconds;
        OublierCeQuiVientDUneAutreHorloge(now);
        _hitStopUntil = Math.Max(_hitStopUntil, now + durationMs);
    }

    /// <summary>
    /// Plays a hit reaction with no packet and no attacker id, so Shudder falls back to the local
    /// player or the nearest attacking entity.
    /// </summary>
    public static void CoupDeScene(Entity target)
    {
        var now = Timing.Global.Milliseconds;
        Shudder(target, now);
        target.HitWhiteUntil = now + WhiteFlashMs;
        Blood.Gicler(target, true);
        HitStop(60);
        StartShake(2.6f, 220);
    }

    /// Un mot flottant sur l'entité.
    public static void Callout(Guid entityId, string text, Color color, int size)
    {
        if (MotsMuets)
        {
            return;
        }
        // Under Heritage, ordinary words shrink to 74% of the size, while "!" and "!!" keep
        // theirs.
        if (Heritage.Actif)
        {
            size = TailleDuMot(text, size);
        }
        // Stored in the Guard slot, replacing any guard word on the entity and restarting the 700
        // ms lifetime.
        Labels[(entityId, LabelKind.Guard)] = (text, color, size, Timing.Global.Milliseconds);
    }

    /// <summary>
    /// A new shake replaces the running one only if it is at least as strong as the running shake's
    /// current, decayed strength. Example: a 5 px shake over 200 ms is worth 2.5 after 100 ms, so a
    /// 3 px request replaces it and a 2 px request is dropped.
    /// </summary>
    public static void StartShake(float strength, long durationMs, float dirX = 0f, float dirY = 0f)
    {
        var now = Timing.Global.Milliseconds;
        OublierCeQuiVientDUneAutreHorloge(now);
        if (now < _shakeUntil
            && strength < _shakeStrength * (1f - (now - _shakeStartedAt) / (float)Math.Max(1, _shakeUntil - _shakeStartedAt)))
        {
            return;
        }
        _shakeStrength = strength;
        _shakeStartedAt = now;
        _shakeUntil = now + durationMs;
        _shakeDirX = dirX;
        _shakeDirY = dirY;
    }

    public enum Poids
    {
        Coup,
        Critique,
        Final,
        Recu,
    }

    /// <summary>
    /// Minimum hit-stop in ms, shake amplitude in px and shake duration in ms for each weight.
    /// Impact raises these from the damage share but never lowers them.
    /// </summary>
    private static (long Pauses, float Amplitude, long Duree) Plancher(Poids poids) => poids switch
    {
        Poids.Critique => (70, 2.5f, 150),
        Poids.Final => (90, 3.0f, 190),
        Poids.Recu => (65, 3.0f, 160),
        _ => (45, 1.6f, 110),
    };

    /// <summary>
    /// Range of the damage-driven hit-stop (15 + 45 × part, at most 120 ms) and the amplitude
    /// reached at part 1.
    /// </summary>
    private const int ArretMin = 15;
    private const int ArretMax = 120;
    private const float SecousseMax = 3f;

    /// <summary>
    /// part is the damage share clamped to 0..1, and secousseMin raises the amplitude floor.
    /// Example: Coup with part 0.5 gives a 45 ms stop (max(45, 37)), a 2.1 px amplitude (max(1.6,
    /// 2.1)) and a 120 ms shake (max(110, 120)).
    /// </summary>
    public static void Impact(Poids poids, float dirX, float dirY, float part = 0f, float secousseMin = 0f)
    {
        var (pauses, amplitude, duree) = Plancher(poids);
        part = Math.Clamp(part, 0f, 1f);
        // Le plancher du coup l'emporte : un final qui passe sa pause à un coup ordinaire casse le rythme
        pauses = Math.Min(ArretMax, Math.Max(pauses, (long)(ArretMin + 45f * part)));
        amplitude = Math.Max(Math.Max(amplitude, secousseMin), 1.2f + (SecousseMax - 1.2f) * part);
        duree = Math.Max(duree, StanceBlendMs + (long)(60f * part));
        var now = Timing.Global.Milliseconds;
        OublierCeQuiVientDUneAutreHorloge(now);
        // A stop is accepted after 150 ms since the last accepted one, or sooner only when it is
        // longer than that one. The shake below is started either way.
        if (now - _dernierArretA >= EcartArretsMs || pauses > _dernierArretMs)
        {
            HitStop(pauses);
            _dernierArretA = now;
            _dernierArretMs = pauses;
        }
        StartShake(amplitude, duree, dirX, dirY);
    }

    /// <summary>
    /// Returns the draw rectangle for an entity after guard and hit motion. Heritage may move it
    /// first and KiBlast adds a launch offset. The guard squash, guard recoil, hit jitter and
    /// attack lunge are then applied around the bottom-centre point.
    /// </summary>
    public static FloatRect AdjustGuardPose(Entity entity, FloatRect rect, bool hasGuardSheet)
    {
        if (Heritage.Actif)
        {
            rect = Heritage.Corps.Pose(entity, rect);
        }
        var now = Timing.Global.Milliseconds;

        var targetBlend = entity.IsBlocking && !hasGuardSheet ? 1f : 0f;
        // The first call, with GuardBlendAt at 0, takes a full step toward the target. Later calls
        // step in proportion to the frame time: 45 ms moves half of the remaining way.
        var elapsed = entity.GuardBlendAt == 0 ? StanceBlendMs : now - entity.GuardBlendAt;
        entity.GuardBlendAt = now;
        entity.GuardBlend += (targetBlend - entity.GuardBlend) * Math.Clamp(elapsed / (float)StanceBlendMs, 0f, 1f);

        var recoilElapsed = now - entity.GuardHitAt;
        var recoiling = entity.GuardHitAt > 0 && recoilElapsed < RecoilMs;
        var hitElapsed = now - entity.HitShakeAt;
        var shaking = entity.HitShakeAt > 0 && hitElapsed < HitShakeMs;

        var launchRecoil = 0f;
        if (entity.IsAttacking && !entity.IsBlocking)
        {
            var attackMs = Math.Max(1, entity.CalculateAttackTime());
            // AttackTimer is the attack's end time, so progress runs 0 to 1 over the attack. The
            // lunge sin(π·min(1, 2p)) peaks at 4 px when p = 0.25 and stays at 0 from p = 0.5 on.
            var strikeProgress = 1f - Math.Clamp((entity.AttackTimer - now) / (float)attackMs, 0f, 1f);
            launchRecoil = 4f * MathF.Sin(MathF.PI * MathF.Min(1f, strikeProgress * 2f));
        }
        // The launch offset is applied before the early return so it still shows when no other
        // motion is active.
        var (launchX, launchY) = Projectiles.KiBlast.LaunchRecoil(entity);
        if (launchX != 0 || launchY != 0)
        {
            rect = new FloatRect(
                MathF.Round(rect.X + launchX),
                MathF.Round(rect.Y + launchY),
                rect.Width,
                rect.Height
            );
        }

        rect = Heritage.Actif ? Heritage.Garde.Tituber(entity, rect, now) : rect;
        // A blend below 0.01 snaps to 0, so it does not keep decaying toward zero on every frame.
        if (entity.GuardBlend < 0.01f && !recoiling && !shaking && launchRecoil < 0.01f)
        {
            entity.GuardBlend = 0;
            return rect;
        }

        // At full blend the sprite is 4% wider and 7% shorter. X and Y are shifted so the bottom
        // centre stays fixed and the feet do not move.
        var widen = 1f + 0.04f * entity.GuardBlend;
        var shorten = 1f - 0.07f * entity.GuardBlend;
        var newWidth = rect.Width * widen;
        var newHeight = rect.Height * shorten;
        var newX = rect.X - (newWidth - rect.Width) / 2f;
        var newY = rect.Y + (rect.Height - newHeight);

        if (recoiling)
        {
            // A guard hit pushes the sprite up to 2.5 px opposite the facing direction, shrinking
            // linearly to 0 over RecoilMs.
            var recoilDistance = 2.5f * (1f - recoilElapsed / (float)RecoilMs);
            var (bx, by) = Backward(entity.DirectionFacing);
            newX += bx * recoilDistance;
            newY += by * recoilDistance;
        }

        if (shaking)
        {
            // The jitter is a sine of up to 1.6 px (0.6 px while dashing) that decays over 200 ms.
            // The recoil push of up to 5.5 px peaks at progress 0.3125 and is back to 0 by 0.625;
            // its vertical part is scaled by 0.6, and dashing entities get no push.
            var shakeProgress = hitElapsed / (float)HitShakeMs;
            var dashing = entity.Dashing != null || entity.DashQueue.Count > 0;
            var jitter = MathF.Sin(hitElapsed * 0.35f) * (dashing ? 0.6f : 1.6f) * (1f - shakeProgress);
            newX += jitter;
            var recoiled = dashing
                ? 0f
                : 5.5f * MathF.Sin(MathF.PI * MathF.Min(1f, shakeProgress * 1.6f));
            newX += entity.HitRecoilX * recoiled;
            newY += entity.HitRecoilY * recoiled * 0.6f;
        }

        // Subtracting the backward vector moves the sprite toward the facing direction during the
        // lunge.
        if (launchRecoil > 0f)
        {
            var (bx, by) = Backward(entity.DirectionFacing);
            newX -= bx * launchRecoil;
            newY -= by * launchRecoil;
        }

        return new FloatRect(MathF.Round(newX), MathF.Round(newY), MathF.Round(newWidth), MathF.Round(newHeight));
    }

    /// <summary>
    /// For the cardinal directions this is the unit vector opposite the facing in screen
    /// coordinates; for example Up, which is negative Y, maps to (0, 1).
    /// </summary>
    private static (float X, float Y) Backward(Direction facing) => facing switch
    {
        Direction.Up => (0, 1),
        Direction.Down => (0, -1),
        Direction.Left => (1, 0),
        Direction.Right => (-1, 0),
        Direction.UpLeft => (0.7f, 0.7f),
        Direction.UpRight => (-0.7f, 0.7f),
        Direction.DownRight => (0.7f, -0.7f),
        Direction.DownLeft => (-0.7f, -0.7f),
        _ => (0, 0),
    };

    /// <summary>
    /// Draws the guard shield texture over a non-player entity while it blocks, flashes after a
    /// perfect guard, or breaks. The method is meant to be called once with front = true and once
    /// with front = false; an entity facing upward gets the shield only in the behind pass, any
    /// other facing only in the front pass.
    /// </summary>
    public static void DrawShield(Entity entity, FloatRect bounds, bool front)
    {
        if (entity is Player)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        var break_ = now < entity.GuardBreakUntil;
        var perfect = now < entity.GuardFlashUntil;
        if (!entity.IsBlocking && !break_ && !perfect)
        {
            return;
        }

        var back = entity.DirectionFacing is Direction.Up or Direction.UpLeft or Direction.UpRight;
        if (back == front)
        {
            return;
        }

        var shield = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Misc, "guard_shield.png");
        if (shield == null)
        {
            return;
        }

        var sinceHit = now - entity.GuardHitAt;
        var rippling = entity.GuardHitAt > 0 && sinceHit < RippleMs;
        float scale;
        Color color;
        if (break_)
        {
            // A break grows the shield from 1 to 1.4 times its size while its alpha fades from 235
            // to 0 over BreakShownMs.
            var progress = 1f - (entity.GuardBreakUntil - now) / (float)BreakShownMs;
            scale = 1f + 0.4f * progress;
            color = new Color((int)(235 * (1f - progress)), 255, 90, 70);
        }
        else if (perfect)
        {
            // A perfect guard flashes opaque white and shrinks from 1.2 back to 1 over
            // PerfectFlashMs.
            var progress = 1f - (entity.GuardFlashUntil - now) / (float)PerfectFlashMs;
            scale = 1.2f - 0.2f * progress;
            color = new Color(255, 255, 255, 255);
        }
        else
        {
            // A steady guard breathes ±2% with a sine of period about 942 ms, plus a pulse of up
            // to 8% and extra alpha right after a hit. The tint goes from blue above 50% guard to
            // amber above 25% to red below.
            var pulse = rippling ? 1f - sinceHit / (float)RippleMs : 0f;
            scale = 1f + 0.08f * pulse + 0.02f * MathF.Sin(now / 150f);
            var alpha = (int)Math.Min(255f, 175 + 80 * pulse);
            var ratio = entity.GuardPercent / 100f;
            color = ratio > 0.5f
                ? new Color(alpha, 190, 230, 255)
                : ratio > 0.25f
                    ? new Color(alpha, 255, 200, 120)
                    : new Color(alpha, 255, 120, 100);
        }

        var shieldWidth = bounds.Width * 0.62f;
        var shieldHeight = bounds.Height * 0.6f;
        var anchorX = bounds.X + bounds.Width / 2f;
        var anchorY = bounds.Y + bounds.Height * 0.6f;
        var width = shieldWidth;
        // Seen from the side, the shield is narrowed to 38% and shifted 22% of the width toward
        // the facing side; diagonals use 70% and 13%. Facing down lowers it by 4% of the height.
        switch (entity.DirectionFacing)
        {
            case Direction.Left:
                width = shieldWidth * 0.38f;
                anchorX -= bounds.Width * 0.22f;
                break;
            case Direction.Right:
                width = shieldWidth * 0.38f;
                anchorX += bounds.Width * 0.22f;
                break;
            case Direction.UpLeft:
            case Direction.DownRight:
                width = shieldWidth * 0.7f;
                anchorX -= bounds.Width * 0.13f;
                break;
            case Direction.UpRight:
            case Direction.DownLeft:
                width = shieldWidth * 0.7f;
                anchorX += bounds.Width * 0.13f;
                break;
            default:
                width = shieldWidth;
                anchorY += entity.DirectionFacing == Direction.Down ? bounds.Height * 0.04f : 0;
                break;
        }

        width *= scale;
        var height = shieldHeight * scale;
        Core.Graphics.DrawGameTexture(
            shield,
            new FloatRect(0, 0, shield.Width, shield.Height),
            new FloatRect(anchorX - width / 2, anchorY - height / 2, width, height),
            color
        );

        // The ripple only follows a hit on a guard that did not break.
        if (!rippling || break_)
        {
            return;
        }

        var ripple = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Misc, "guard_ripple.png");
        if (ripple == null)
        {
            return;
        }

        // The ripple grows from 0.5 to 1.4 times the larger shield side while its alpha falls from
        // 220 to 0, keeping the shield's tint.
        var onde = sinceHit / (float)RippleMs;
        var size = Math.Max(width, height) * (0.5f + 0.9f * onde);
        Core.Graphics.DrawGameTexture(
            ripple,
            new FloatRect(0, 0, ripple.Width, ripple.Height),
            new FloatRect(anchorX - size / 2, anchorY - size / 2, size, size),
            new Color((int)(220 * (1f - onde)), color.R, color.G, color.B)
        );
    }

    /// <summary>
    /// Drawn in this order: gauge, impacts, labels, the Heritage overlay, and deferred warnings
    /// last. Labels must run before the warnings, because they fill the queue that
    /// DessinerLesAvertissements empties.
    /// </summary>
    public static void Draw()
    {
        DrawGuardGauge();
        DrawImpacts();
        DrawLabels();
        if (Heritage.Actif)
        {
            Heritage.Effets.DessinerParDessus();
        }
        if (Heritage.Actif)
        {
            DessinerLesAvertissements();
        }
    }

    /// <summary>
    /// Trails are drawn before particles, so particles land on top of the trail dots.
    /// </summary>
    public static void DrawUnderCanopy()
    {
        DrawTrails();
        DrawParticles();
        if (Heritage.Actif)
        {
            Heritage.Effets.DessinerSousLesCimes();
        }
    }

    /// <summary>
    /// Draws the local player's guard bar centred 2 px under the feet. It is hidden when not
    /// blocking, full and past GuardShownUntil, or when either texture is missing.
    /// </summary>
    private static void DrawGuardGauge()
    {
        var me = Globals.Me;
        if (me == null || !Options.Instance.Combat.EnableGuard)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        if (!me.IsBlocking && me.GuardPercent >= 100 && now >= me.GuardShownUntil)
        {
            return;
        }

        var background = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Misc, "castbackground.png");
        var bar = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Misc, "castbar.png");
        if (background == null || bar == null)
        {
            return;
        }

        var bounds = me.WorldPos;
        var left = bounds.X + bounds.Width / 2f - background.Width / 2f;
        var top = bounds.Y + bounds.Height + 2;
        var ratio = Math.Clamp(me.GuardPercent / 100f, 0f, 1f);
        var stunned = now < me.GuardStunnedUntil;
        // While stunned the bar blinks between two reds every 120 ms; otherwise the colour goes
        // from blue above 50% to amber above 25% to red.
        var color =
            stunned ? (now / 120 % 2 == 0 ? Red : new Color(255, 120, 40, 40))
            : ratio > 0.5f ? new Color(255, 200, 232, 255)
            : ratio > 0.25f ? new Color(255, 255, 190, 90)
            : Red;

        Core.Graphics.DrawGameTexture(
            background,
            new FloatRect(0, 0, background.Width, background.Height),
            new FloatRect(left, top, background.Width, background.Height)
        );
        // The bar's source rectangle is cropped to the fill width, so the texture is cut rather
        // than squeezed; fills under 1 px are skipped.
        var width = bar.Width * ratio;
        if (width >= 1f)
        {
            Core.Graphics.DrawGameTexture(
                bar,
                new FloatRect(0, 0, width, bar.Height),
                new FloatRect(
                    left + (background.Width - bar.Width) / 2f,
                    top + (background.Height - bar.Height) / 2f,
                    width,
                    bar.Height
                ),
                color
            );
        }
    }

    /// <summary>
    /// Returns the spark anchor on the target's body and whether it lies behind the sprite. Without
    /// a distinct attacker more than 0.5 px away, the default point 58% down the centre is used and
    /// it is never behind.
    /// </summary>
    private static (float X, float Y, bool Behind) ContactPoint(Entity target, Guid attackerId)
    {
        var bounds = target.WorldPos;
        var contactX = bounds.X + bounds.Width / 2f;
        var contactY = bounds.Y + bounds.Height * ContactHeight;
        if (attackerId == Guid.Empty || !Globals.Entities.TryGetValue(attackerId, out Entity? attacker) || attacker == null || attacker == target)
        {
            return (contactX, contactY, false);
        }

        var (dx, dy) = Between(attacker, target);
        var distance = MathF.Sqrt(dx * dx + dy * dy);
        if (distance <= 0.5f)
        {
            return (contactX, contactY, false);
        }

        var dirX = dx / distance;
        var dirY = dy / distance;
        // The anchor moves toward the attacker by the elliptical contact radii, then SparkLift
        // shifts it back by 3 px times the direction's Y.
        contactX -= dirX * bounds.Width * ContactRadiusX;
        contactY -= dirY * bounds.Height * ContactRadiusY;
        contactY += dirY * SparkLift;
        return (contactX, contactY, dirY < -BehindThreshold);
    }

    /// <summary>
    /// Heritage effects are drawn before the behind sparks here and after the front sparks in
    /// DrawSparksInFront, so they bracket the sparks in depth.
    /// </summary>
    public static void DrawSparksBehind(Entity entity)
    {
        if (Heritage.Actif)
        {
            Heritage.Effets.DessinerDansLeTri(entity, derriere: true);
        }
        DrawSparksOn(entity, behind: true);
    }

    public static void DrawSparksInFront(Entity entity)
    {
        DrawSparksOn(entity, behind: false);
        if (Heritage.Actif)
        {
            Heritage.Effets.DessinerDansLeTri(entity, derriere: false);
        }
    }

    /// <summary>
    /// Called from the depth-sorted entity pass. Every live spark on the entity is recorded in
    /// DrawnSparks before the side test, so the on-top pass in DrawImpacts does not draw it again
    /// even when this pass draws it on the other side.
    /// </summary>
    private static void DrawSparksOn(Entity entity, bool behind)
    {
        if (Sparks.Count == 0)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        Framework.Graphics.IGameTexture? spark = null;
        foreach (var sample in Sparks)
        {
            if (sample.EntityId != entity.Id || sample.Kind == SparkKind.Death)
            {
                continue;
            }

            var age = now - sample.At;
            if (age >= SparkMs)
            {
                continue;
            }

            DrawnSparks.Add(entity.Id);
            // The texture is fetched at most once per call and only when a live spark exists.
            spark ??= Globals.ContentManager.GetTexture(Framework.Content.TextureType.Misc, "hit_spark.png");
            if (spark == null)
            {
                continue;
            }

            var (contactX, contactY, dansLeDos) = ContactPoint(entity, sample.AttackerId);
            if (dansLeDos != behind)
            {
                continue;
            }

            DrawSpark(spark, sample.Kind, sample.Scale, contactX + sample.ContactX, contactY + sample.ContactY, age);
        }
    }

    /// <summary>
    /// The texture is read as a horizontal strip of square frames, with the frame count equal to
    /// round(width / height). Example: a 256×64 strip has 4 frames, and a spark aged 90 ms shows
    /// frame 90 × 4 / 180 = 2.
    /// </summary>
    private static void DrawSpark(
        Framework.Graphics.IGameTexture texture,
        SparkKind kind,
        float size,
        float x,
        float y,
        long age
    )
    {
        var frames = Math.Max(1, (int)MathF.Round(texture.Width / (float)Math.Max(1, texture.Height)));
        var frameWidth = texture.Width / (float)frames;
        var frame = Math.Clamp((int)(age * frames / SparkMs), 0, frames - 1);
        var color = kind switch
        {
            SparkKind.Critical => new Color(255, 255, 150, 60),
            SparkKind.Finisher => new Color(255, 255, 215, 110),
            _ => new Color(255, 255, 248, 215),
        };
        // The height is 80% of the width, so a 40 px spark is drawn 40 × 32.
        var height = size * SparkSquash;
        Core.Graphics.DrawGameTexture(
            texture,
            new FloatRect(frame * frameWidth, 0, frameWidth, texture.Height),
            new FloatRect(x - size / 2f, y - height / 2f, size, height),
            color
        );
    }

    /// <summary>
    /// Runs after the entity pass. It walks Sparks backwards so entries can be removed in place,
    /// drops expired sparks and sparks of entities that are gone, draws the sparks the sorted pass
    /// did not handle, and draws the finisher and death shockwaves.
    /// </summary>
    private static void DrawImpacts()
    {
        if (Sparks.Count == 0)
        {
            DrawnSparks.Clear();
            return;
        }

        var now = Timing.Global.Milliseconds;
        var spark = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Misc, "hit_spark.png");
        var shockwave = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Misc, "hit_shockwave.png");
        for (var i = Sparks.Count - 1; i >= 0; i--)
        {
            var sample = Sparks[i];
            var age = now - sample.At;
            // Finishers and deaths live ShockwaveMs (320) so their ring outlasts the 180 ms spark.
            var lifetime = sample.Kind is SparkKind.Finisher or SparkKind.Death ? ShockwaveMs : SparkMs;
            if (age >= lifetime || !Globals.Entities.TryGetValue(sample.EntityId, out Entity? entity) || entity == null)
            {
                Sparks.RemoveAt(i);
                continue;
            }

            if (spark != null && age < SparkMs && sample.Kind != SparkKind.Death && !DrawnSparks.Contains(sample.EntityId))
            {
                var (contactX, contactY, _) = ContactPoint(entity, sample.AttackerId);
                DrawSpark(spark, sample.Kind, sample.Scale, contactX + sample.ContactX, contactY + sample.ContactY, age);
            }

            if ((sample.Kind is SparkKind.Finisher or SparkKind.Death) && shockwave != null)
            {
                var bounds = entity.WorldPos;
                var originX = bounds.X + bounds.Width / 2f + sample.ContactX;
                var originY = bounds.Y + bounds.Height * 0.55f + sample.ContactY;
                // Example: at progress 0.5 the ring is 20 + 72 × 0.75 = 74 px with alpha 115,
                // reaching 92 px and 0 alpha at the end.
                var progress = age / (float)ShockwaveMs;
                // Le rond gonfle d'abord, rapidement, puis son élan meurt
                var size = 20 + 72 * (1f - (1f - progress) * (1f - progress));
                var alpha = (int)(230 * (1f - progress));
                var tint = sample.Kind == SparkKind.Death
                    ? new Color(alpha, 150, 225, 255)
                    : new Color(alpha, 255, 215, 110);
                Core.Graphics.DrawGameTexture(
                    shockwave,
                    new FloatRect(0, 0, shockwave.Width, shockwave.Height),
                    new FloatRect(originX - size / 2, originY - size / 2, size, size),
                    tint
                );
            }
        }

        // Cleared after every DrawImpacts call, so each frame's sorted pass starts from an empty
        // set.
        DrawnSparks.Clear();
    }

    /// <summary>
    /// The first pass finds each entity's newest non-experience label; the second pass iterates a
    /// copy so labels can be removed while iterating. Surviving labels pop from 1.4× to 1× over 120
    /// ms, rise with the square root of progress, and fade over their last 40%.
    /// </summary>
    private static void DrawLabels()
    {
        if (Labels.Count == 0 || Core.Graphics.Renderer == null)
        {
            return;
        }

        _font ??= Globals.ContentManager.GetFont("rajdhanibold");
        var now = Timing.Global.Milliseconds;
        // Experience labels are left out of the newest-time map, so they coexist with combo and
        // guard words.
        NewestWords.Clear();
        foreach (var ((entityId, kind), label) in Labels)
        {
            if (kind == LabelKind.Experience)
            {
                continue;
            }

            if (!NewestWords.TryGetValue(entityId, out var newest) || label.At > newest)
            {
                NewestWords[entityId] = label.At;
            }
        }

        foreach (var ((entityId, kind), label) in Labels.ToArray())
        {
            var age = now - label.At;
            // Seul le mot le plus récent d'une entité reste affiché.
            var doublé = kind != LabelKind.Experience && NewestWords.TryGetValue(entityId, out var plusRécent) && plusRécent > label.At;
            if (age > LabelShownMs || doublé || !Globals.Entities.TryGetValue(entityId, out Entity? entity) || entity == null)
            {
                Labels.Remove((entityId, kind));
                continue;
            }

            // Under Heritage, a non-experience label that Departager finds superseded by the
            // server's own critical word is dropped.
            if (Heritage.Actif && kind != LabelKind.Experience && ChasseParLeMotDuServeur(entity, label.Text, label.At))
            {
                Labels.Remove((entityId, kind));
                continue;
            }

            var progress = age / (float)LabelShownMs;
            var scale = age < 120 ? 1.4f - 0.4f * (age / 120f) : 1f;
            var alpha = (int)(255 * (progress < 0.6f ? 1f : 1f - (progress - 0.6f) / 0.4f));
            var color = new Color(alpha, label.Color.R, label.Color.G, label.Color.B);
            var outline = new Color(alpha, 20, 10, 0);

            var bounds = entity.WorldPos;
            var size = Core.Graphics.Renderer.MeasureText(label.Text, _font, label.Size, scale);
            float x;
            float y;
            // Combo labels sit at three quarters of the width and a quarter of the height and rise
            // 12 px. Experience labels start 6 px above the head and rise 26 px. Guard words start
            // 5% down the sprite and rise 14 px.
            if (kind == LabelKind.Combo)
            {
                x = bounds.X + bounds.Width * 0.75f;
                y = bounds.Y + bounds.Height * 0.25f - 12f * MathF.Sqrt(progress) - size.Y / 2f;
            }
            else if (kind == LabelKind.Experience)
            {
                x = bounds.X + bounds.Width / 2f - size.X / 2f;
                y = bounds.Y - 6f - 26f * MathF.Sqrt(progress) - size.Y;
            }
            else
            {
                x = bounds.X + bounds.Width / 2f - size.X / 2f;
                y = bounds.Y + bounds.Height * 0.05f - 14f * MathF.Sqrt(progress) - size.Y;
            }

            // Under Heritage, guard words take PlaceDuMot's position, which is stacked above
            // damage numbers and slid away from the local player.
            if (Heritage.Actif && kind == LabelKind.Guard)
            {
                var place = PlaceDuMot(entity, label.Text, label.At, x, y, size.X, size.Y, now);
                x = place.X;
                y = place.Y;
            }
            // A promoted warning is queued and drawn last by Draw instead of here.
            if (Heritage.Actif && kind == LabelKind.Guard
                && DifferLAvertissement(entityId, label.Text, label.At, label.Size, x, y, scale, size.X, size.Y, color, outline))
            {
                continue;
            }

            TexteMonde.Lisse(() => Core.Graphics.Renderer.DrawString(
                label.Text, _font, label.Size, x, y, scale, color,
                true, null, outline));
        }
    }

    /// <summary>
    /// Particles follow a ballistic path: the position adds velocity × t plus 170 × t² px downward.
    /// Size shrinks to 60% and alpha fades with the square of progress, so a particle is 75% opaque
    /// at half its life.
    /// </summary>
    private static void DrawParticles()
    {
        var pixel = Core.Graphics.Renderer?.WhitePixel;
        if (Particles.Count == 0 || pixel == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        for (var i = Particles.Count - 1; i >= 0; i--)
        {
            var (x, y, vx, vy, at, life, color, restSize) = Particles[i];
            var lifetime = now - at;
            if (lifetime >= life)
            {
                Particles.RemoveAt(i);
                continue;
            }

            var seconds = lifetime / 1000f;
            var px = x + vx * seconds;
            var py = y + vy * seconds + 170f * seconds * seconds;
            var progress = lifetime / (float)life;
            var size = MathF.Max(1, MathF.Round(restSize * (1f - 0.4f * progress)));
            Core.Graphics.DrawGameTexture(
                pixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(MathF.Round(px - size / 2), MathF.Round(py - size / 2), size, size),
                new Color((int)(color.A * (1f - progress * progress)), color.R, color.G, color.B)
            );
        }
    }

    /// <summary>
    /// Each trail is drawn as 9 additive dots from 35% to 100% of the way toward the target. Dots
    /// grow and brighten toward the target, and the whole trail fades over TrailMs.
    /// </summary>
    private static void DrawTrails()
    {
        var pixel = Core.Graphics.Renderer?.WhitePixel;
        if (Trails.Count == 0 || pixel == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        for (var i = Trails.Count - 1; i >= 0; i--)
        {
            var (x1, y1, x2, y2, at, color) = Trails[i];
            var lifetime = now - at;
            if (lifetime >= TrailMs)
            {
                Trails.RemoveAt(i);
                continue;
            }

            var fade = 1f - lifetime / (float)TrailMs;
            const int DOTS = 9;
            for (var c = 0; c < DOTS; c++)
            {
                // With 9 dots, t steps by 0.08125: 0.35, 0.43125, ... 1.0.
                var t = 0.35f + 0.65f * c / (DOTS - 1);
                var x = x1 + (x2 - x1) * t;
                var y = y1 + (y2 - y1) * t;
                var size = MathF.Max(1, MathF.Round(1.5f + 2.5f * t * fade));
                Core.Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    new FloatRect(MathF.Round(x - size / 2), MathF.Round(y - size / 2), size, size),
                    new Color((int)(color.A * fade * t), color.R, color.G, color.B),
                    null,
                    Framework.Graphics.GameBlendModes.Add
                );
            }
        }
    }

    /// <summary>
    /// Starts the death effect for non-player entities that are not already dying: 22 particles,
    /// every third one white and the rest gold or cyan depending on KiBlast.OnKiKill. A zero-size
    /// Death spark drives the cyan shockwave in DrawImpacts.
    /// </summary>
    public static void OnDeath(Entity entity)
    {
        if (entity is Player || entity.IsDying)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // DyingAt is the time base read by WhiteFlash and DeathAlpha.
        entity.DyingAt = now;
        var bounds = entity.WorldPos;
        var originX = bounds.X + bounds.Width / 2f;
        var originY = bounds.Y + bounds.Height * 0.55f;

        var goldKilled = Projectiles.KiBlast.OnKiKill(entity, now);
        for (var i = 0; i < 22; i++)
        {
            var angle = (float)(Noise.NextDouble() * Math.PI * 2);
            var speed = 60f + (float)Noise.NextDouble() * 90f;
            var tint = i % 3 == 0 ? new Color(255, 255, 255, 255) : (goldKilled ? Gold : Cyan);
            AddParticle(
                originX,
                originY,
                MathF.Cos(angle) * speed,
                MathF.Sin(angle) * speed - 50,
                now,
                380 + Noise.Next(200),
                tint,
                2f + (float)Noise.NextDouble() * 2f
            );
        }

        Sparks.Add((entity.Id, Guid.Empty, SparkKind.Death, now, 0f, 0f, 0f));
    }

    /// <summary>
    /// The window reaches 300 ms on either side, so a damage number shown slightly before the
    /// critical packet still matches.
    /// </summary>
    public static bool WasCritical(Guid entityId, long at)
    {
        return LastCritical.TryGetValue(entityId, out var time) && Math.Abs(time - at) < 300;
    }

    /// <summary>
    /// Returns the alpha of the white overlay, from 0 to 255. Dying players defer to Mort.Blanc;
    /// other dying entities fade from 230 to 0 over 110 ms; a hit fades from 170 to 0 over
    /// WhiteFlashMs.
    /// </summary>
    public static int WhiteFlash(Entity entity)
    {
        var now = Timing.Global.Milliseconds;
        if (entity.IsDying && entity is Player)
        {
            return Mort.Blanc(entity);
        }
        if (entity.IsDying)
        {
            var elapsed = now - entity.DyingAt;
            return elapsed >= DeathFlashMs ? 0 : (int)(230 * (1f - elapsed / (float)DeathFlashMs));
        }
        if (Heritage.Actif && now < entity.HitWhiteUntil)
        {
            // PreditParLHeritage can set HitWhiteUntil further ahead than WhiteFlashMs, so the
            // value is capped. Example: 140 ms left gives 340, which becomes 255.
            return Math.Min(255, (int)(170 * (entity.HitWhiteUntil - now) / (float)WhiteFlashMs));
        }
        return now >= entity.HitWhiteUntil ? 0 : (int)(170 * (entity.HitWhiteUntil - now) / (float)WhiteFlashMs);
    }

    /// <summary>
    /// Alpha stays unchanged through the death flash, then falls linearly to 0 at DeathDuration.
    /// Example: a 450 ms death at 280 ms elapsed gives (280 - 110) / (450 - 110) = 0.5, so half
    /// alpha.
    /// </summary>
    public static int DeathAlpha(Entity entity, int alpha)
    {
        var elapsed = Timing.Global.Milliseconds - entity.DyingAt;
        if (elapsed <= DeathFlashMs)
        {
            return alpha;
        }

        var progress = Math.Clamp(
            (elapsed - DeathFlashMs) / (float)(DeathDuration(entity) - DeathFlashMs),
            0f,
            1f
        );
        return (int)(alpha * (1f - progress));
    }

    public static long DeathDuration(Entity entity) =>
        entity.DeathDurationMs > DeathFlashMs ? entity.DeathDurationMs : DeathMs;

    /// <summary>
    /// Shows the gain as a gold experience label over the local player; zero or negative gains are
    /// ignored.
    /// </summary>
    public static void OnExperience(long gained)
    {
        if (gained <= 0 || Globals.Me == null)
        {
            return;
        }

        var text = Strings.Banners.ExperienceGained.ToString(MarketWindow.FormatAmount(gained));
        Labels[(Globals.Me.Id, LabelKind.Experience)] = (
            text,
            Gold,
            12,
            Timing.Global.Milliseconds);
    }

    /// Taille d'un avertissement selon le réglage du joueur : celle d'avant si le réglage est nul ou négatif,
    /// sinon le réglage plafonné.
    internal static int TailleDeLAvertissement(int reglage, int dAvant)
    {
        if (reglage <= 0)
        {
            return dAvant;
        }
        // A setting of 40 gives 32, and 20 gives 20.
        return Math.Min(reglage, 32);
    }

    /// <summary>
    /// Enlarges the current warning on the entity to the player's setting and marks it in
    /// AvertissementsDevant so DifferLAvertissement defers it. It fails for a non-positive setting,
    /// for a word that is not "!" or "!!", or for a warning placed before depuis.
    /// </summary>
    internal static bool GrandirLAvertissement(Guid entiteId, long depuis, int reglage)
    {
        var cle = (entiteId, LabelKind.Guard);
        if (reglage <= 0 || !Labels.TryGetValue(cle, out var mot)
            || !EstUnAvertissement(mot.Text) || mot.At < depuis)
        {
            return false;
        }

        Labels[cle] = (mot.Text, mot.Color, TailleDeLAvertissement(reglage, mot.Size), mot.At);
        if (AvertissementsDevant.Count >= AvertissementsDevantMax)
        {
            AvertissementsDevant.Clear();
        }
        AvertissementsDevant[entiteId] = mot.At;
        return true;
    }

    /// <summary>
    /// The exact time match ties the promotion to one specific warning, not to the entity.
    /// </summary>
    internal static bool EstDevant(Guid entiteId, string texte, long neA) =>
        EstUnAvertissement(texte) && AvertissementsDevant.TryGetValue(entiteId, out var devant) && devant == neA;

    /// <summary>
    /// Checks the word MotDe currently reports as readable, so a hidden or expired warning does not
    /// count.
    /// </summary>
    internal static bool AvertissementDevant(Guid entiteId, long maintenant)
    {
        return AvertissementsDevant.Count > 0 && MotDe(entiteId, maintenant, out var mot) && EstDevant(entiteId, mot.Texte, mot.Depuis);
    }

    /// L'encre d'un mot : du haut au bas de ses glyphes.
    internal static FloatRect EncreDeLAvertissement(float x, float y, float largeur, float haut, float bas) =>
        new(x, y + haut, Math.Max(0f, largeur), Math.Max(0f, bas - haut));

    /// Met de côté un avertissement pour le tracer plus tard ; faux si le mot n'en est pas un.
    internal static bool DifferLAvertissement(Guid entiteId, string texte, long neA, int taille,
        float x, float y, float echelle, float largeur, float hauteur, Color couleur, Color cerne)
    {
        // Only a promoted warning is deferred; any other label is drawn by DrawLabels straight
        // away.
        if (!EstDevant(entiteId, texte, neA))
        {
            return false;
        }
        if (AvertissementsDifferes.Count >= AvertissementsDifferesMax)
        {
            AvertissementsDifferes.Clear();
        }
        // Without a renderer the ink is taken to span the whole measured height.
        var (haut, bas) = Core.Graphics.Renderer is not { } renderer
            ? (0f, hauteur)
            : renderer.MeasureTextInk(texte, PoliceDesMots, taille, echelle);
        AvertissementsDifferes.Add((texte, taille, x, y, echelle, couleur, cerne, EncreDeLAvertissement(x, y, largeur, haut, bas)));
        return true;
    }

    /// L'encre de chaque avertissement différé, l'ordre gardé.
    internal static int EncresDesAvertissements(Span<FloatRect> place)
    {
        // Copies no more than the span can hold, in queue order, and returns how many it wrote.
        var n = Math.Min(place.Length, AvertissementsDifferes.Count);
        for (var i = 0; i < n; i++)
        {
            place[i] = AvertissementsDifferes[i].Encre;
        }
        return n;
    }

    /// Les avertissements différés sont tracés en monde, puis oubliés.
    internal static void DessinerLesAvertissements()
    {
        // Each entry is drawn with the same font, outline and smoothing as DrawLabels, then the
        // queue is emptied so it is rebuilt every frame.
        foreach (var signe in AvertissementsDifferes)
        {
            TexteMonde.Lisse(() => Core.Graphics.Renderer?.DrawString(signe.Texte, _font, signe.Taille,
                signe.X, signe.Y, signe.Echelle, signe.Couleur, true, null, signe.Cerne));
        }
        AvertissementsDifferes.Clear();
    }

    internal static void OublierLesAvertissements()
    {
        // Clears both the promotion marks and the deferred queue.
        AvertissementsDevant.Clear();
        AvertissementsDifferes.Clear();
    }

    /// Le poids d'un coup de l'arbre.
    internal static Poids PoidsDuCoup(CoupHeritage coup) => coup switch
    {
        CoupHeritage.Avant => Poids.Critique,
        CoupHeritage.Retourne => Poids.Final,
        _ => Poids.Coup,
    };


    /// Le retour immédiat d'un coup de l'arbre.
    internal static bool OnLocalStrikeHeritage(Entity target, CoupHeritage coup, int pas)
    {
        // Same exclusions as OnLocalStrike; false tells the caller that no feedback was played.
        if (target is Resource || target.IsBlocking || target is Player ally && Globals.Me?.IsAllyOf(ally) == true)
        {
            return false;
        }

        var now = Timing.Global.Milliseconds;
        // The caller's step is clamped to 1..ComboHits instead of being derived from the combo
        // window.
        _localComboStep = Math.Clamp(pas, 1, Math.Max(1, Options.Instance.Combat.ComboHits));
        _lastLocalStrikeAt = now;
        _lastLocalStrikeTarget = target.Id;
        // The prediction stored here is later consumed by PreditParLHeritage when the server hit
        // arrives.
        Heritage.ImpactsPredits.Entrer(target.Id, coup, now);

        // With Allure active, the stop and shake come from HeritageRegles.Table for this strike. A
        // fauche has no direction, so its shake is random; the generic spark and flash below are
        // skipped.
        if (Options.Instance.Combat.Heritage.Allure.Actif
            && Globals.Me is { } soi)
        {
            Heritage.Son.Impact(target, coup);
            Heritage.Coups.Jouer(soi, target, coup, pas, now);
            var table = HeritageRegles.Table(coup);
            var (dx, dy) = HeritageRegles.EstUneFauche(coup) ? (0f, 0f) : Heritage.Coups.Sens(soi, target);
            ImpactHeritage(table.ArretMs, table.SecousseDixiemes / 10f, table.SecousseMs, dx, dy, now);
            return true;
        }

        // Without Allure, the feedback matches OnLocalStrike except for the sound, an added white
        // flash, and the weight, which comes from PoidsDuCoup.
        AddSpark(target.Id, Globals.Me?.Id ?? Guid.Empty, SparkKind.Normal, now, StepScale(_localComboStep));
        Heritage.Son.Impact(target, coup);
        target.HitWhiteUntil = now + WhiteFlashMs;

        var (recoilX, recoilY) = Globals.Me == null ? (0f, 0f) : Between(Globals.Me, target);
        var distance = MathF.Sqrt(recoilX * recoilX + recoilY * recoilY);
        Impact(
            PoidsDuCoup(coup),
            distance > 0.5f ? recoilX / distance : 0f,
            distance > 0.5f ? recoilY / distance : 0f
        );
        return true;
    }

    /// L'arrêt, la secousse et leur horloge de garde, partagés avec les coups de l'arbre.
    internal static void ImpactHeritage(int arretMs, float secoussePx, int secousseMs, float dx, float dy)
        => ImpactHeritage(arretMs, secoussePx, secousseMs, dx, dy, Timing.Global.Milliseconds);

    internal static bool ImpactHeritage(int arretMs, float secoussePx, int secousseMs, float dx, float dy, long maintenant)
    {
        // Same throttle as Impact, and a non-positive duration never stops. Example: a 60 ms stop
        // at 100 ms after a 90 ms stop is rejected; an equal-length one then is rejected too.
        var arret = arretMs > 0 && (maintenant - _dernierArretA >= EcartArretsMs || arretMs > _dernierArretMs);
        if (arret)
        {
            _hitStopUntil = Math.Max(_hitStopUntil, maintenant + arretMs);
            _dernierArretA = maintenant;
            _dernierArretMs = arretMs;
        }
        // The shake only starts when both the amplitude and the duration are positive; otherwise
        // only the stop applies.
        if (secoussePx > 0f && secousseMs > 0)
        {
            StartShake(secoussePx, secousseMs, dx, dy);
        }
        return arret;
    }

    /// Vrai pour les deux motifs d'avertissement, « ! » et « !! ».
    internal static bool EstUnAvertissement(string texte) => texte is "!" or "!!";

    /// Retire l'avertissement posé depuis l'instant donné. Vrai seulement quand c'était bien l'un
    /// des deux motifs.
    internal static bool RetirerLAvertissement(Guid entiteId, long depuis)
    {
        var cle = (entiteId, LabelKind.Guard);
        // Remove is the last operand, so nothing is removed unless the label is a warning placed
        // at or after depuis.
        return Labels.TryGetValue(cle, out var mot) && EstUnAvertissement(mot.Text) && mot.At >= depuis
            && Labels.Remove(cle);
    }

    /// Le mot posé sur une entité, peu importe qui l'a posé. `null` quand rien n'est lu.
    internal static string? MotDe(Guid entiteId)
    {
        // Reads the Guard slot with no age check; the overload with a time adds one.
        return Labels.TryGetValue((entiteId, LabelKind.Guard), out var mot) ? mot.Text : null;
    }

    /// Le combat change de main : les mots de la vie d'avant ne pèsent plus sur celle d'après.
    internal static void OublierLesMots()
    {
        // PlacesDesMots is cleared together with Labels, since a placement without its word has
        // nothing to follow.
        Labels.Clear();
        PlacesDesMots.Clear();
    }



    /// Les mots ordinaires sont réduits ; les avertissements gardent leur taille.
    internal static int TailleDuMot(string texte, int taille)
    {
        if (!EstUnAvertissement(texte))
        {
            // 12 gives 9 and 1 gives 1, because the result is never below 1.
            return Math.Max(1, (int)MathF.Round(taille * PartDesMots));
        }
        return taille;
    }

    /// <summary>
    /// A new placement starts when the entity's word changes, detected by its creation time.
    /// Ordinary words are lifted above the damage numbers of the same hit. When the word covers the
    /// local player's body, it slides toward the side of that player chosen for this word, and the
    /// slide is eased by Glisse.
    /// </summary>
    internal static (float X, float Y) PlaceDuMot(Entity entite, string texte, long neA,
        float x, float y, float largeur, float hauteur, long maintenant)
    {
        if (!PlacesDesMots.TryGetValue(entite.Id, out var place) || place.NeA != neA)
        {
            OublierLesPlacesFinies(maintenant);
            place = new PlaceDUnMot { NeA = neA };
            if (!EstUnAvertissement(texte) && Heritage.Chiffres.HautDesChiffres(entite.Id, texte, neA, maintenant, out var releve))
            {
                place.Releve = Heritage.Chiffres.AuDessusDuChiffre(y + hauteur, releve);
            }
        }
        y += place.Releve;

        var decale = 0f;
        if (Globals.Me is { } moi && moi.Id != entite.Id)
        {
            var bassinJoueur = moi.BodyWorldPos;
            var centreX = x + largeur / 2f;
            if (bassinJoueur.Width > 0f && bassinJoueur.Height > 0f
                && Heritage.Chiffres.Couvre(centreX, largeur / 2f, y, y + hauteur, bassinJoueur, Echanges.Hauteur(moi), moi.RayonDuCorps))
            {
                var joueurX = bassinJoueur.X + bassinJoueur.Width / 2f;
                // The side is chosen once per word and then kept, so the word does not flip sides
                // while the player moves.
                if (place.Cote == 0)
                {
                    var bassinEntite = entite.BodyWorldPos;
                    place.Cote = (sbyte)Heritage.Chiffres.CoteDeLAuteur(bassinEntite.X + bassinEntite.Width / 2f, joueurX);
                }
                decale = Heritage.Chiffres.ACoteDeLAuteur(joueurX, moi.RayonDuCorps, largeur / 2f, place.Cote) - centreX;
            }
        }
        // Without an overlap, decale is 0, so the word glides back to its natural spot.
        place.DecaleX = Heritage.Chiffres.Glisse(place.DecaleX, decale, Heritage.Chiffres.Pas(place.Vu, maintenant));
        place.Vu = maintenant;
        PlacesDesMots[entite.Id] = place;
        return (x + place.DecaleX, y);
    }

    /// Le relèvement d'un empilage encore ouvert : les chiffres de ce coup-là se posent au-dessus du mot.
    internal static float ReleveDuMot(Guid entiteId, long neA)
    {
        // Returns 0 once the entity's word has changed, so a finished stack does not lift the next
        // hit's numbers.
        return PlacesDesMots.TryGetValue(entiteId, out var place) && place.NeA == neA ? place.Releve : 0f;
    }

    /// <summary>
    /// Prunes only when the table holds at least 32 entries, removing placements older than 700 ms
    /// or dated in the future.
    /// </summary>
    private static void OublierLesPlacesFinies(long maintenant)
    {
        if (PlacesDesMots.Count < PlacesDesMotsMax)
        {
            return;
        }
        foreach (var (id, place) in PlacesDesMots)
        {
            if (maintenant - place.NeA > LabelShownMs || maintenant < place.NeA)
            {
                PlacesDesMots.Remove(id);
            }
        }
    }

    /// <summary>
    /// False when the entity's map has no action messages.
    /// </summary>
    internal static bool ChasseParLeMotDuServeur(Entity entite, string mot, long neA)
    {
        return entite.MapInstance is Maps.MapInstance { ActionMessages.Count: > 0 } carte
            && Departager(carte.ActionMessages, entite.Id, EstUnAvertissement(mot), neA);
    }

    /// <summary>
    /// Scans the map's messages backwards. Server critical words on this entity are removed when
    /// the label is a warning or is not older than them. A newer server word is kept and the method
    /// returns true so the caller drops its own label. Example: with the label at 1000, a server
    /// word at 1050 gives true; at 950 it is removed.
    /// </summary>
    internal static bool Departager(List<Framework.Maps.IActionMessage> textes, Guid entiteId, bool avertissement, long neA)
    {
        var retire = false;
        for (var i = textes.Count - 1; i >= 0; i--)
        {
            if (textes[i] is not Maps.ActionMessage { EntityId: var eid, Text: var texte } mot
                || eid != entiteId || !Heritage.Chiffres.EstLeMotDuCritique(texte))
            {
                continue;
            }
            if (avertissement || mot.CreatedAt <= neA)
            {
                textes.RemoveAt(i);
                continue;
            }
            retire = true;
        }
        return retire;
    }

    /// <summary>
    /// End time of the current hit-stop.
    /// </summary>
    internal static long ArretJusqua => _hitStopUntil;

    /// <summary>
    /// Restores the start values, including the -150 gap, so the next stop is always accepted.
    /// </summary>
    internal static void OublierLesArrets()
    {
        _hitStopUntil = 0;
        _dernierArretA = -EcartArretsMs;
        _dernierArretMs = 0;
    }

    /// <summary>
    /// Applies only when the hit has no attacker or comes from the local player, and a stored
    /// Heritage prediction is consumed. The white flash is timed from the strike itself, not from
    /// when the packet arrived.
    /// </summary>
    private static bool PreditParLHeritage(Entity target, long now, Guid attackerId)
    {
        if (attackerId != Guid.Empty && attackerId != Globals.Me?.Id || !Heritage.ImpactsPredits.Sortir(target.Id, now, out var spawned))
        {
            return false;
        }

        var allure = Options.Instance.Combat.Heritage.Allure;
        target.HitWhiteUntil = spawned + (allure.Actif ? Heritage.Coups.Blanc(allure) : WhiteFlashMs);
        return true;
    }

    /// <summary>
    /// A Guard word is readable from age 0 to 700 ms, unless a newer combo label on the same entity
    /// covers it.
    /// </summary>
    internal static bool MotDe(Guid entiteId, long maintenant, out MotLu mot)
    {
        mot = default;
        if (!Labels.TryGetValue((entiteId, LabelKind.Guard), out var signe) || string.IsNullOrEmpty(signe.Text))
        {
            return false;
        }
        var age = maintenant - signe.At;
        if (age < 0 || age > LabelShownMs)
        {
            return false;
        }
        if (Labels.TryGetValue((entiteId, LabelKind.Combo), out var autre) && autre.At > signe.At)
        {
            return false;
        }
        mot = new MotLu(signe.Text, signe.Size, signe.At);
        return true;
    }

    /// Le pied du mot à son âge : la montée de DrawLabels, à l'identique.
    internal static float BasDuMot(FloatRect cadre, long age)
    {
        // Example: at age 175 ms the progress is 0.25, its square root is 0.5, so the baseline
        // sits 7 px above its start.
        return cadre.Y + cadre.Height * 0.05f - 14f * MathF.Sqrt(Math.Clamp(age / (float)LabelShownMs, 0f, 1f));
    }

    /// Le retrait de la pose de naissance : de 1,4 à la naissance jusqu'à 1 après 120 ms.
    internal static float EchelleDuMot(long age)
    {
        // Negative ages are clamped to 0; age 60 gives 1.2.
        return age >= 120 ? 1f : 1.4f - 0.4f * (Math.Max(0L, age) / 120f);
    }

    /// <summary>
    /// Uses the font DrawLabels cached; before that, the font is fetched on each call without being
    /// cached.
    /// </summary>
    internal static IFont? PoliceDesMots => _font ?? Globals.ContentManager?.GetFont("rajdhanibold");

    /// <summary>
    /// The readable Guard word returned by MotDe: text, size and creation time.
    /// </summary>
    internal readonly record struct MotLu(string Texte, int Taille, long Depuis);

    /// <summary>
    /// Value type, so PlaceDuMot reads a copy, changes it and writes it back to PlacesDesMots.
    /// </summary>
    private struct PlaceDUnMot
    {
        /// <summary>
        /// Creation time of the word this placement belongs to; a different time in PlaceDuMot
        /// starts a fresh placement.
        /// </summary>
        public long NeA;

        /// Altitude des mots suivants sous le sommet du personnage : les mots d'un même coup s'empilent dans l'ordre
        /// où ils se posent.
        public float Releve;

        /// De quel côté du joueur s'est rangé ce mot.
        public sbyte Cote;

        /// Le décalage latéral courant : le mot glisse vers sa cible plutôt que de s'y téléporter le temps d'une image.
        public float DecaleX;

        /// <summary>
        /// Time of the last placement update, which Heritage.Chiffres.Pas uses to size the next
        /// slide step.
        /// </summary>
        public long Vu;
    }
}
