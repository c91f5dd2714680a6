/*
 * Turns combat exchange packets, dashes and local charge input into client-side visuals:
 * per-entity timing state, ground effects, screen feedback and draw offsets. OnEchange and OnDash
 * write into a per-entity Etat record keyed by entity id, created on demand by EtatDe. They also
 * write into short-lived global lists of craters, waves, kiai rings, cracks and counter windows.
 * Observer must run for each entity every frame to turn an ended flight into a ground stun, finish
 * drops and discard records that have gone idle. Hauteur, Pose and EstSonne read the same records
 * to offset and animate the sprite. DrawGround, DrawUnderCanopy and DrawFront paint with the
 * renderer's white pixel in additive blend and prune expired entries by age. The local heavy
 * strike runs CommencerLaCharge, then LacherLaChargeLocale, then SuivreLaCharge each frame until
 * the armament window expires.
 */
using Intersect.Client.Core.Sounds;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

/// <summary>
/// All state is static and keyed by entity id, so every caller shares one set of records and lists;
/// no member takes a lock.
/// </summary>
public static class Echanges
{
    /// In world pixels.
    public const float SeuilLourd = 14f;

    // --- Timeline of coup final (ms) -------------------------------------------------
    private const long TitubeMs = 600L;
    /// <summary>
    /// After the local player's final coup, PoursuitePossible returns true for this many ms.
    /// </summary>
    private const long ContournementMs = 700L;

    // --- Arc of the bump -------------------------------------------------------------
    private const float ArcDuVol = 14f;
    /// <summary>
    /// Fraction of a projection dash at which the body touches the ground: Hauteur draws the arc
    /// before it and returns 0 after it, and Observer starts the sliding dust once progress reaches
    /// it.
    /// </summary>
    private const float AtterrissageTemps = 0.45f;
    /// <summary>
    /// Peak tilt in degrees that Pose gives a non-player at the start of a flight; it decays
    /// quadratically.
    /// </summary>
    private const float PencheDuVol = 6f;
    private const float ArcDuBond = 6f;
    /// <summary>
    /// Length of the drop that OnEcrase starts: Hauteur eases the height to zero over it, and
    /// Observer lays the crater once it has elapsed.
    /// </summary>
    private const long ChuteMs = 110L;
    /// <summary>
    /// A crater stays fully opaque for 2500 ms, then fades over 1500 ms, and DrawGround removes it
    /// once it is older than 4000 ms.
    /// </summary>
    private const long CratereTenuMs = 2500L;
    private const long CratereFonduMs = 1500L;
    /// <summary>
    /// Lifetime of every ground wave in Ondes, whatever its force.
    /// </summary>
    private const long OndeMs = 480L;

    /// <summary>
    /// Colors take alpha first, as the fading colors below show by putting the computed alpha in
    /// the first argument.
    /// </summary>
    private static readonly Color Argent = new(255, 214, 220, 232);
    private static readonly Color OrVif = new(255, 255, 211, 92);
    private static readonly Color RougeVif = new(255, 255, 140, 120);
    private static readonly Color Cyan = new(255, 150, 225, 255);
    /// <summary>
    /// One record per entity that has any exchange state. EtatDe creates records and Observer
    /// removes them once AuRepos holds; the map is cleared whenever it grows past 128 entries.
    /// </summary>
    private static readonly Dictionary<Guid, Etat> Etats = new();
    /// <summary>
    /// Dodge dash per entity. Cache reads it and removes the entry once the entity's current dash
    /// is no longer that instance.
    /// </summary>
    private static readonly Dictionary<Guid, Intersect.Client.Entities.Dash> Poursuites = new();
    /// <summary>
    /// Entity id mapped to the EndsAt time of a projection dash whose author is the local player.
    /// PoursuitePossible, ProjeteeRecemment and the dodge branch of OnDash read it; OnEcrase
    /// removes the landed target.
    /// </summary>
    private static readonly Dictionary<Guid, long> MesProjections = new();
    /// <summary>
    /// Crater positions at the feet and their start times, capped at 16 by Observer.
    /// </summary>
    private static readonly List<(float X, float Y, long A)> Crateres = new();
    /// <summary>
    /// A wave's start time can be in the future (OnCoupFinal adds one 90 ms ahead); DrawGround
    /// skips it until that time arrives.
    /// </summary>
    private static readonly List<(float X, float Y, long A, float Force)> Ondes = new();
    /// <summary>
    /// Kiai and explosion rings, capped at 12 by OnKiai; Feu selects the explosion lifetime and
    /// colors.
    /// </summary>
    private static readonly List<(float X, float Y, long A, float Rayon, bool Feu)> Kiais = new();
    /// <summary>
    /// Tx and Ty are the per-step direction of the crack, with the vertical part already scaled by
    /// 0.6; capped at 8 by OnOndeDeChoc.
    /// </summary>
    private static readonly List<(float X, float Y, float Tx, float Ty, long A)> Fissures = new();
    /// <summary>
    /// Counter window per entity, drawn and pruned by DessinerLesTechniquesAuSol.
    /// </summary>
    private static readonly Dictionary<Guid, (long Debut, long Fin)> Ripostes = new();
    /// <summary>
    /// Author of the last dash that made the local player dodge; PrendreLaCibleDuRenvoi reads it
    /// once and then empties it.
    /// </summary>
    private static Guid _renvoiId;
    /// <summary>
    /// Clock time until which _renvoiId may still be returned.
    /// </summary>
    private static long _renvoiJusqua;
    /// <summary>
    /// Clock time until which the local player may follow up after a final coup; a local dodge
    /// resets it to 0.
    /// </summary>
    private static long _contournementJusqua;
    /// <summary>
    /// The local player's rush dash, watched by SuivreLaRuee until the player is no longer dashing
    /// it.
    /// </summary>
    private static Intersect.Client.Entities.Dash? _rueeGlissade;
    /// <summary>
    /// Target of the rush, taken from the rush dash's AuteurId.
    /// </summary>
    private static Guid _rueeCibleId;
    /// <summary>
    /// Lifetimes of a plain kiai ring, of an explosion ring and of a crack.
    /// </summary>
    private const long KiaiMs = 420L;
    private const long ExplosionMs = 640L;
    private const long FissureMs = 900L;

    /// <summary>
    /// Routes one exchange packet to its effect. Clash may consume it first; Clash events go to
    /// Choc; every other event needs a known entity and then updates its record or triggers a
    /// callout, shake or ground effect.
    /// </summary>
    public static void OnEchange(EchangePacket packet)
    {
        // When Clash.OnEchange returns true the packet is fully handled and no other branch runs.
        if (Clash.OnEchange(packet))
        {
            return;
        }

        if (packet.Event == EchangeEvent.Clash)
        {
            if (Heritage.Actif)
            {
                Heritage.SurChoc(packet);
            }

            // Choc handles every Clash event after Heritage has seen it, so Heritage cannot stop
            // it.
            Choc.OnChoc(packet);
            return;
        }

        // Events for an id that is not in Globals.Entities are dropped rather than queued.
        if (!Globals.Entities.TryGetValue(packet.EntityId, out var entity) || entity == null)
        {
            return;
        }

        // One timestamp is used for every time field this packet sets, so begin and end pairs stay
        // consistent.
        var maintenant = Timing.Global.Milliseconds;
        var moi = ReferenceEquals(entity, Globals.Me);

        // Callouts are muted only for the duration of this switch; the finally block resets the
        // flag even if a handler throws, so later callouts are not silenced.
        CombatFeedback.MotsMuets = Heritage.Actif && Heritage.Mots.Muet(packet.Event, entity);
        try
        {
            switch (packet.Event)
            {
                case EchangeEvent.Protection:
                    var etat = EtatDe(entity);
                    // The ring starts DureeMs after now and lasts Valeur ms, with negative values
                    // clamped to 0. Example: DureeMs 200 and Valeur 1000 at clock 5000 give a ring
                    // shown from 5200 to 6200.
                    etat.ProtectionDebut = maintenant + Math.Max(0, packet.DureeMs);
                    etat.ProtectionFin = etat.ProtectionDebut + Math.Max(0, packet.Valeur);
                    if (packet.Index == 1)
                    {
                        // La durée sert de temps d'étourdissement, sans charge en cours.
                        etat.SonneDebut = maintenant;
                        // Max keeps a longer stun that is already running instead of shortening
                        // it.
                        etat.SonneJusqua = Math.Max(etat.SonneJusqua, maintenant + packet.DureeMs);
                        // Clearing both fields stops the flame and the combat pose at once, since
                        // PoseDeCombat and the flame drawing test exactly these two.
                        etat.ChargeDebut = 0;
                        etat.ArmementJusqua = 0;
                    }
                    else
                    {
                        // La durée donne la fin de l'étourdissement décidée par le serveur.
                        etat.SonneServeurJusqua = maintenant + Math.Max(0, packet.DureeMs);
                    }

                    break;

                case EchangeEvent.Strength:
                    // Only the local player sees this callout.
                    if (moi)
                    {
                        CombatFeedback.Callout(entity.Id, Strings.Echanges.Moitie, Argent, 11);
                    }

                    break;

                case EchangeEvent.Inert:
                    // Stamping ResisteA makes the protection ring draw white for the next 350 ms
                    // in AnneauDeProtection.
                    EtatDe(entity).ResisteA = maintenant;
                    CombatFeedback.Callout(entity.Id, Strings.Echanges.Immunise, Argent, 12);
                    break;

                case EchangeEvent.Bonus:
                    CombatFeedback.Callout(entity.Id, Strings.Echanges.Surpris, RougeVif, 13);
                    if (moi)
                    {
                        // Only the local player's screen shakes when it is the one surprised.
                        CombatFeedback.StartShake(3f, 160L);
                    }

                    break;

                case EchangeEvent.Recovery:
                    // La cible se relève : l'étourdissement est coupé et le message s'affiche.
                    var etatRe = EtatDe(entity);
                    // With Recuperee set, EstProjetee turns false, and Observer skips the ground
                    // stun when the flight ends.
                    etatRe.Recuperee = true;
                    var maintenantRE = Timing.Global.Milliseconds;
                    // Min can only shorten the stun and the guard stun, never extend them, so a
                    // stun that has already expired is left alone.
                    etatRe.SonneJusqua = Math.Min(etatRe.SonneJusqua, maintenantRE);
                    entity.GuardStunnedUntil = Math.Min(entity.GuardStunnedUntil, maintenantRE);
                    Afterimages.Vanish(entity, 0, 0);
                    CombatFeedback.Callout(entity.Id, Strings.Echanges.Recuperation, moi ? Cyan : RougeVif, 13);
                    break;

                case EchangeEvent.Deflection:
                    CombatFeedback.Callout(entity.Id, Strings.Echanges.Renvoye, OrVif, 13);
                    // Hit stop and shake apply when the local player is either the deflected
                    // entity or the other party named by AutreId.
                    if (moi || packet.AutreId == Globals.Me?.Id)
                    {
                        CombatFeedback.HitStop(70L);
                        CombatFeedback.StartShake(2.5f, 140L);
                    }

                    break;

                case EchangeEvent.Pommeau:
                    // A 130 ms hit flash on the entity.
                    entity.HitFlashUntil = maintenant + 130L;
                    CombatFeedback.Callout(entity.Id, Strings.Echanges.Quille, OrVif, 12);
                    if (moi || packet.AutreId == Globals.Me?.Id)
                    {
                        CombatFeedback.StartShake(2f, 120L);
                    }

                    break;

                case EchangeEvent.Kiai:
                    // When Heritage.Kiai.Jouer returns true, it replaces both the default ring and
                    // the callout.
                    if (Heritage.Actif && Heritage.Kiai.Jouer(entity, packet))
                    {
                        break;
                    }

                    // Valeur is the ring radius in pixels; OnKiai raises it to at least 24.
                    OnKiai(entity, packet.Valeur, false);
                    CombatFeedback.Callout(entity.Id, Strings.Echanges.Kiai, Cyan, 13);
                    break;

                case EchangeEvent.Knockdown:
                    // A knockdown reuses the kiai drawing in its fire variant, with DureeMs as the
                    // radius.
                    OnKiai(entity, packet.DureeMs, true);
                    CombatFeedback.Callout(entity.Id, Strings.Echanges.Explosion, OrVif, 14);
                    break;

                case EchangeEvent.Taunt:
                    // The wave direction travels in Valeur and is cast straight to Direction.
                    if (!Heritage.Actif || !Heritage.Onde.Jouer(entity, packet))
                    {
                        OnOndeDeChoc(entity, (Direction)packet.Valeur);
                    }

                    break;

                case EchangeEvent.Cutdown:
                    entity.HitFlashUntil = maintenant + 130L;
                    CombatFeedback.Callout(entity.Id, Strings.Echanges.Renverse, OrVif, 12);
                    break;

                case EchangeEvent.Counter:
                    // DureeMs is the length of the counter window; OnRiposte raises it to at least
                    // 100 ms.
                    OnRiposte(entity, packet.DureeMs);
                    break;

                case EchangeEvent.Skewer:
                    // The local player sees its own riposte in gold and an opponent's in red.
                    CombatFeedback.Callout(entity.Id, Strings.Echanges.Riposte, moi ? OrVif : RougeVif, 13);
                    if (moi || packet.AutreId == Globals.Me?.Id)
                    {
                        CombatFeedback.HitStop(60L);
                        CombatFeedback.StartShake(2.5f, 140L);
                    }

                    break;

                case EchangeEvent.Resisted:
                    EtatDe(entity).ResisteA = maintenant;
                    CombatFeedback.Callout(entity.Id, Strings.Echanges.Resiste, Argent, 11);
                    break;

                case EchangeEvent.Charging:
                    // Only remote entities take this echo; the local player starts its charge
                    // itself through CommencerLaCharge.
                    if (!moi)
                    {
                        var eC = EtatDe(entity);
                        // A nonzero ChargeDebut is what every charge query tests; clearing
                        // ArmementJusqua returns the entity from armed to charging.
                        eC.ChargeDebut = maintenant;
                        eC.ArmementJusqua = 0;
                        entity.ChoisirLaPlancheDuPas(1);
                    }

                    break;

                case EchangeEvent.ChargedStrike:
                    if (!moi)
                    {
                        var eH = EtatDe(entity);
                        eH.ChargeDebut = 0;
                        // Valeur is a percentage: 75 gives level 0.75, and 150 is clamped to 1.
                        eH.ChargeNiveau = Math.Clamp(packet.Valeur / 100f, 0f, 1f);
                        // At least 1 ms, so ArmementJusqua is never left at 0, which would mean no
                        // armament.
                        eH.ArmementJusqua = maintenant + Math.Max(1, packet.DureeMs);
                        eH.ArmementCibleId = packet.AutreId;
                        // ComboHits is raised to at least 1 before the byte cast.
                        entity.ChoisirLaPlancheDuPas((byte)Math.Max(1, Options.Instance.Combat.ComboHits));
                    }

                    break;

                case EchangeEvent.ChargeReset:
                    // TryGetValue rather than EtatDe, so a reset for an entity with no record does
                    // not create one.
                    if (Etats.TryGetValue(entity.Id, out var eR))
                    {
                        eR.ChargeDebut = 0;
                        eR.ArmementJusqua = 0;
                    }

                    break;

                case EchangeEvent.Markof:
                    CombatFeedback.Callout(entity.Id, Strings.Echanges.ACoupSur, OrVif, 13);
                    break;

                case EchangeEvent.PhantomOpens:
                    // Refusal handling applies only to the local player and only when Heritage is
                    // active.
                    if (Heritage.Actif && moi)
                    {
                        Heritage.OnRefus(packet);
                    }

                    break;

                case EchangeEvent.Lift:
                    // This event and the next two have no effect here unless Heritage is active.
                    if (Heritage.Actif)
                    {
                        Heritage.Soulever(entity, packet.DureeMs, packet.Valeur);
                    }

                    break;

                case EchangeEvent.Memory:
                    if (Heritage.Actif)
                    {
                        Heritage.EtatsVus.Recevoir(entity, packet);
                    }

                    break;

                case EchangeEvent.DecorHit:
                    if (Heritage.Actif)
                    {
                        Heritage.Decor.SurArret(entity, packet);
                    }

                    break;
            }
        }
        finally
        {
            // Always runs, so MotsMuets never stays true after this packet.
            CombatFeedback.MotsMuets = false;
        }
    }

    /// True while the local player has its fist cocked.
    public static bool ChargeLocale(Entity entity) =>
        ReferenceEquals(entity, Globals.Me) && Etats.Count > 0 &&
        Etats.TryGetValue(entity.Id, out var e) && e.ChargeDebut > 0L;

    /// Duration of the charge in progress, in ms (0 if none).
    public static long ChargeDepuis(Entity entity)
    {
        // Returns 0 when there is no record or no charge running, so callers can test the result
        // against 0.
        if (!Etats.TryGetValue(entity.Id, out var e) || e.ChargeDebut <= 0L)
        {
            return 0L;
        }

        // Elapsed time on the shared clock since the charge started.
        return Timing.Global.Milliseconds - e.ChargeDebut;
    }

    /// True while a charge has been released and the strike is telegraphing.
    public static bool ArmementEnCours(Entity entity) =>
        Etats.Count > 0 && Etats.TryGetValue(entity.Id, out var e) && e.ArmementJusqua > 0L;

    /// Starts the charge locally, without waiting for the server's echo.
    public static void CommencerLaCharge(Player player)
    {
        // EtatDe creates the record if needed, so the flame shows on the first frame without
        // waiting for the server.
        var e = EtatDe(player);
        e.ChargeDebut = Timing.Global.Milliseconds;
        // Clears any armament left over from an earlier strike, so SuivreLaCharge cannot fire it.
        e.ArmementJusqua = 0L;
    }

    /// Abandons the charge in progress and tells the server.
    public static void AbandonnerLaCharge(Player player)
    {
        // With no charge running there is nothing to cancel and no packet is sent.
        if (!Etats.TryGetValue(player.Id, out var e) || e.ChargeDebut == 0L)
        {
            return;
        }

        e.ChargeDebut = 0L;
        if (ReferenceEquals(player, Globals.Me))
        {
            // The cancel packet is sent only for the local player, with an empty target id.
            Networking.PacketSender.SendAttack(Guid.Empty, false, Intersect.Network.Packets.Client.GesteDeCoup.CancelChargedStrike);
        }
    }

    /// Releases the local charge: arms the strike and turns the player toward the target.
    public static void LacherLaChargeLocale(Player player, Entity? cible)
    {
        // Converts the charge into an armed strike. The level is the held time as a fraction of
        // CoupChargePleineMs: with 1000 ms, holding 400 ms gives 0.4 and holding 1500 ms gives 1.
        // Releasing with no charge running arms at level 0.
        var combat = Options.Instance.Combat;
        var maintenant = Timing.Global.Milliseconds;
        var e = EtatDe(player);
        e.ChargeNiveau = e.ChargeDebut > 0 ? Math.Clamp((maintenant - e.ChargeDebut) / (float)Math.Max(1, combat.CoupChargePleineMs), 0f, 1f) : 0f;
        // ChargeDebut goes to 0 before ArmementJusqua is set, so the record moves from charging to
        // armed without a frame that shows neither.
        e.ChargeDebut = 0L;
        // At least 1 ms, so the record always reads as armed until SuivreLaCharge fires it.
        e.ArmementJusqua = maintenant + Math.Max(1, combat.CoupChargeArmementMs);
        e.ArmementCibleId = cible?.Id ?? Guid.Empty;
        // Facing changes only when both boxes are laid out; a zero width means no position is
        // known yet.
        if (cible != null && player.WorldPos.Width > 0f && cible.WorldPos.Width > 0f)
        {
            // Orientation de frappe : vers la cible.
            var dx = cible.WorldPos.X + cible.WorldPos.Width / 2f - (player.WorldPos.X + player.WorldPos.Width / 2f);
            // Horizontal distance is measured between centers and vertical distance between feet;
            // the larger axis picks one of four facings, and a tie goes horizontal. Example: dx
            // -20 and dy 10 face Left.
            var dy = cible.WorldPos.Y + cible.WorldPos.Height - (player.WorldPos.Y + player.WorldPos.Height);
            player.DirectionFacing = Math.Abs(dx) >= Math.Abs(dy) ? dx < 0f ? Direction.Left : Direction.Right : dy < 0f ? Direction.Up : Direction.Down;
        }
    }

    /// Fires the armed strike once its telegraph has run out.
    public static void SuivreLaCharge(Player player)
    {
        // Runs only for the local player, and only once the armament time has passed.
        if (!ReferenceEquals(player, Globals.Me) || Etats.Count == 0 ||
            !Etats.TryGetValue(player.Id, out var e) || e.ArmementJusqua == 0L ||
            Timing.Global.Milliseconds < e.ArmementJusqua)
        {
            return;
        }

        // Cleared first, so the strike fires exactly once per release.
        e.ArmementJusqua = 0L;
        var durae = player.CalculateAttackTime();
        // The attack timer starts from the moment of firing, not of release.
        player.AttackTimer = Timing.Global.Milliseconds + durae;
        CombatAudio.Swing(player);
        // Shake strength goes from 2 at level 0 to 4 at full charge.
        CombatFeedback.StartShake(2f + 2f * e.ChargeNiveau, 150L);
        // Audio and shake happen even when the target has gone; only the strike feedback needs a
        // live target.
        if (Globals.Entities.TryGetValue(e.ArmementCibleId, out var cible) && cible != null && !cible.IsDying)
        {
            CombatFeedback.OnLocalStrike(cible, durae);
        }
    }

    /// Is this entity building up a heavy strike?
    public static bool PoseDeCombat(Entity entity) =>
        Etats.Count > 0 && Etats.TryGetValue(entity.Id, out var e) && (e.ChargeDebut > 0L || e.ArmementJusqua > 0L);

    /// <summary>
    /// Returns 0 while the entity is charging or armed, and null when images is 0 or less or when
    /// it has neither.
    /// </summary>
    public static int? ImageDeCombat(Entity entity, int images)
    {
        if (images <= 0)
        {
            return null;
        }

        if (Etats.Count == 0 || !Etats.TryGetValue(entity.Id, out var e))
        {
            return null;
        }

        if (e.ChargeDebut <= 0L && e.ArmementJusqua <= 0L)
        {
            return null;
        }

        return 0;
    }

    /// <summary>
    /// With charges true, draws the flame for every charging or armed record; with false, draws the
    /// ring for every record inside its protection window. Entities that are missing, dying,
    /// disposed or not laid out are skipped.
    /// </summary>
    private static void DessinerChargesOuProtections(Intersect.Client.Framework.Graphics.IGameTexture pixel, bool charges)
    {
        var maintenant = Timing.Global.Milliseconds;
        foreach (var (id, etat) in Etats)
        {
            var actif = charges
                ? etat.ChargeDebut > 0L || etat.ArmementJusqua > 0L
                : maintenant >= etat.ProtectionDebut && maintenant < etat.ProtectionFin;
            // A protection with a future ProtectionDebut stays hidden until that time arrives.
            if (!actif || !Globals.Entities.TryGetValue(id, out var entity) || entity == null || entity.IsDying || entity.IsDisposed)
            {
                continue;
            }

            var cadre = entity.WorldPos;
            if (cadre.Width <= 0 || cadre.Height <= 0)
            {
                continue;
            }

            if (charges)
            {
                Flamme(pixel, entity, cadre, etat, maintenant);
            }
            else
            {
                AnneauDeProtection(pixel, entity, cadre, etat, maintenant);
            }
        }
    }

    /// <summary>The charge in progress on an entity, as a light source.</summary>
    public static (float Rayon, float Force, Color Couleur)? LueurDe(Entity entity)
    {
        // A light only exists while charging or armed; otherwise null.
        if (Etats.Count == 0 || !Etats.TryGetValue(entity.Id, out var etat) || (etat.ChargeDebut <= 0L && etat.ArmementJusqua <= 0L))
        {
            return null;
        }

        // Live level while charging, the stored level once armed. The radius runs from 24 to 42
        // and the strength from 0.5 to 0.95: level 0.5 gives 33 and 0.725.
        var niveau = etat.ChargeDebut > 0L ? Math.Clamp((Timing.Global.Milliseconds - etat.ChargeDebut) / (float)Math.Max(1, Options.Instance.Combat.CoupChargePleineMs), 0f, 1f) : etat.ChargeNiveau;
        return (24f + 18f * niveau, 0.5f + 0.45f * niveau, new Color(255, 255, 150, 60));
    }

    /// <summary>
    /// Draws embers and a hot core at the hand and, while still charging, a gauge ring at the feet.
    /// </summary>
    private static void Flamme(Intersect.Client.Framework.Graphics.IGameTexture pixel, Entity entity, Intersect.Client.Framework.GenericClasses.FloatRect cadre, Etat etat, long maintenant)
    {
        var combat = Options.Instance.Combat;
        // Charge en cours : niveau calculé localement ; sinon le niveau reçu du serveur.
        var niveau = etat.ChargeDebut > 0L ? Math.Clamp((maintenant - etat.ChargeDebut) / (float)Math.Max(1, combat.CoupChargePleineMs), 0f, 1f) : etat.ChargeNiveau;
        var hauteur = Hauteur(entity);

        // Les braises montent de la main avant.
        var fuyant = entity.DirectionFacing is Direction.Left or Direction.UpLeft or Direction.DownLeft;
        var avant = fuyant ? -1 : entity.DirectionFacing is Direction.Right or Direction.UpRight or Direction.DownRight ? 1 : 0;
        var main_x = cadre.X + cadre.Width / 2f + (avant != 0 ? -avant * 11f : 7f);
        // 13 px above the feet, lifted by Hauteur, so the flame follows the body during a jump or
        // flight.
        var main_y = cadre.Y + cadre.Height - 13f - hauteur;

        // The seed changes every 55 ms, so the embers hold their shape within each step instead of
        // changing every frame; mixing in the id hash keeps two entities from matching.
        var cran = maintenant / 55L;
        var rng = new Random(unchecked(((int)cran) * 7919 ^ entity.Id.GetHashCode()));
        // From 4 to 9 embers. Example: level 0.6 rounds 3 and gives 7.
        var nb_braises = 4 + (int)MathF.Round(niveau * 5f);
        for (var braise = 0; braise < nb_braises; braise++)
        {
            // Each ember points within about 1.1 radians of straight up.
            var angle = -MathF.PI / 2 + ((float)rng.NextDouble() - 0.5f) * 2.2f;
            var longueur = 4f + niveau * 8f + (float)rng.NextDouble() * 5f;
            // Even embers are orange and odd embers pale.
            var couleur = braise % 2 == 0 ? new Color(235, 255, 122, 26) : new Color(240, 255, 210, 138);
            Langue(pixel, main_x, main_y, angle, longueur, 1.4f + niveau, couleur);
        }

        // Le cœur du poing : le point le plus chaud.
        Disque(pixel, main_x, main_y, 2f + niveau * 2.5f, new Color(245, 255, 210, 138));
        // A small white disc over the larger one forms the hottest point.
        Disque(pixel, main_x, main_y, 1f + niveau * 1.2f, new Color(255, 255, 255, 255));

        // The gauge shows only while the fist is held, not during armament.
        if (etat.ChargeDebut > 0L)
        {
            // La jauge : un arc qui se remplit sous les pieds et clignote en blanc à pleine charge.
            var pieds_x = cadre.X + cadre.Width / 2f;
            var pieds_y = cadre.Y + cadre.Height - 1f;
            // At full level the lit segments flash white, alternating every 120 ms.
            var plein = niveau >= 1f && (maintenant / 120L) % 2L == 0L;
            // 48 dots on a 13 by 4.5 ellipse, starting directly below the feet point (screen y
            // grows downward) and going around.
            for (var segment = 0; segment < 48; segment++)
            {
                var angle = (float)Math.PI / 2 + ((float)segment / 48f) * MathF.PI * 2;
                // Segment k is lit when (k+1)/48 is at most the level, with 0.001 of slack so a
                // full level lights all 48. Example: level 0.5 lights segments 0 to 23.
                var rempli = (segment + 1) / 48f <= niveau + 0.001f;
                var couleur = !rempli ? new Color(128, 20, 12, 4) : plein ? new Color(255, 255, 255, 255) : new Color(255, 255, 210, 138);
                Intersect.Client.Core.Graphics.DrawGameTexture(
                    pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1),
                    new Intersect.Client.Framework.GenericClasses.FloatRect(MathF.Round(pieds_x + MathF.Cos(angle) * 13f), MathF.Round(pieds_y + MathF.Sin(angle) * 4.5f), 1, 1),
                    couleur, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
            }
        }
    }

    /// <summary>
    /// An 18-dot ring of radius 5 above the head that empties as the protection runs out, with a 3
    /// by 3 cross at its center.
    /// </summary>
    private static void AnneauDeProtection(Intersect.Client.Framework.Graphics.IGameTexture pixel, Entity entity, Intersect.Client.Framework.GenericClasses.FloatRect cadre, Etat etat, long maintenant)
    {
        // Fraction of the window left, clamped to 0..1; the divisor is at least 1, so a
        // zero-length window does not divide by zero.
        var restant = Math.Clamp((etat.ProtectionFin - maintenant) / (float)Math.Max(1L, etat.ProtectionFin - etat.ProtectionDebut), 0f, 1f);
        var cx = MathF.Round(cadre.X + cadre.Width / 2f);
        // 6 px above the top of the box, lifted by Hauteur.
        var cy = MathF.Round(cadre.Y - 6f - Hauteur(entity));
        // For 350 ms after a resist, the ring and cross are pure white instead of pale.
        var rempart = maintenant - etat.ResisteA < 350L;
        var chaud = rempart ? new Color(255, 255, 255, 255) : new Color(240, 238, 240, 244);
        var froid = new Color(150, 20, 24, 38);
        for (var segment = 0; segment < 18; segment++)
        {
            // Segments start at the top; those whose fraction is below the remaining time are lit
            // and the rest are dim.
            var angle = -MathF.PI / 2 + segment / 18f * MathF.PI * 2;
            var x = MathF.Round(cx + MathF.Cos(angle) * 5f);
            var y = MathF.Round(cy + MathF.Sin(angle) * 5f);
            Intersect.Client.Core.Graphics.DrawGameTexture(
                pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1),
                new Intersect.Client.Framework.GenericClasses.FloatRect(x, y, 1, 1), segment / 18f < restant ? chaud : froid,
                null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
        }

        // La croix, au centre de l'anneau.
        Intersect.Client.Core.Graphics.DrawGameTexture(
            pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1),
            new Intersect.Client.Framework.GenericClasses.FloatRect(cx, cy - 1, 1, 3), chaud,
            null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
        // The horizontal bar; together with the vertical one it makes the cross.
        Intersect.Client.Core.Graphics.DrawGameTexture(
            pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1),
            new Intersect.Client.Framework.GenericClasses.FloatRect(cx - 1, cy, 3, 1), chaud,
            null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
    }

    /// Une langue de flamme : large au pied, effilée au bout.
    private static void Langue(Intersect.Client.Framework.Graphics.IGameTexture pixel, float x, float y, float angle, float longueur, float pied, Color couleur)
    {
        // Draws one row per step along the direction, so the row count is the ceiling of the
        // length, at least 1.
        var dx = MathF.Cos(angle);
        var dy = MathF.Sin(angle);
        var pas = Math.Max(1, (int)MathF.Ceiling(longueur));
        for (var i = 0; i <= pas; i++)
        {
            var t = i / (float)pas;
            // Width is twice pied at the base and shrinks to 1 at the tip: pied 1.4 gives 3 px at
            // t 0 and 1 px at t 1.
            var largeur = MathF.Max(1f, MathF.Round(pied * (1f - t) * 2f));
            Intersect.Client.Core.Graphics.DrawGameTexture(
                pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1),
                new Intersect.Client.Framework.GenericClasses.FloatRect(MathF.Round(x + dx * longueur * t - largeur / 2f), MathF.Round(y + dy * longueur * t), largeur, 1),
                couleur, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
        }
    }

    /// <summary>
    /// Fills a disc one horizontal span per row, each row 2*floor(sqrt(r²−dy²))+1 pixels wide.
    /// </summary>
    private static void Disque(Intersect.Client.Framework.Graphics.IGameTexture pixel, float x, float y, float rayon, Color couleur)
    {
        var r = (int)MathF.Ceiling(rayon);
        for (var dy = -r; dy <= r; dy++)
        {
            // Example: radius 2 gives a 1 px row at dy ±2 and 3 px rows at dy ±1; dy 0 gives
            // floor(2)=2, so a 5 px row.
            var demi = rayon * rayon - dy * dy;
            if (demi < 0f)
            {
                continue;
            }

            var largeur = MathF.Floor(MathF.Sqrt(demi));
            Intersect.Client.Core.Graphics.DrawGameTexture(
                pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1),
                new Intersect.Client.Framework.GenericClasses.FloatRect(MathF.Round(x - largeur), MathF.Round(y + dy), largeur * 2 + 1, 1),
                couleur, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
        }
    }

    // ---------------------------------------------------------------- Poussee, ruee

    public static bool EstLourd(Entity entity) => entity.RayonDuCorps > SeuilLourd;

    /// <summary>
    /// Returns the entity's record, creating it on first use. When adding one pushes the map past
    /// 128 entries, the whole map is cleared and only the new record is kept, so every other
    /// entity's flight, stun, charge and protection display starts over.
    /// </summary>
    private static Etat EtatDe(Entity entity)
    {
        if (!Etats.TryGetValue(entity.Id, out var etat))
        {
            etat = new Etat();
            Etats[entity.Id] = etat;
            if (Etats.Count > 128)
            {
                Etats.Clear();
                Etats[entity.Id] = etat;
            }
        }

        return etat;
    }

    /// The rush: once the local player's rush dash ends, the strike lands on its target.
    public static void SuivreLaRuee(Player player)
    {
        // Does nothing until the player's current dash is no longer the stored rush dash, that is,
        // until the rush has ended.
        if (_rueeGlissade == null || ReferenceEquals(player.Dashing, _rueeGlissade))
        {
            return;
        }

        // Cleared before any other check, so a rush produces at most one strike.
        _rueeGlissade = null;
        // With Heritage active the rush ends without a strike here.
        if (Heritage.Actif)
        {
            return;
        }

        if (!Globals.Entities.TryGetValue(_rueeCibleId, out var cible) || cible == null || cible.IsDying)
        {
            return;
        }

        CombatAudio.Swing(player);
        // The strike lands only if the target is still present and not dying.
        CombatFeedback.OnLocalStrike(cible, player.CalculateAttackTime());
    }

    /// <summary>
    /// Reacts to the start of a dash by its Nature. Heritage sees every dash first, and the switch
    /// then sets up flight, fall, bounce, roll, rush or dodge effects.
    /// </summary>
    public static void OnDash(Entity entity, Dash dash)
    {
        if (Heritage.Actif)
        {
            Heritage.Mouvement.SurGlissade(entity, dash);
            Heritage.Decor.SurGlissade(entity, dash);
        }

        switch (dash.Nature)
        {
            case NatureDeGlissade.Projection:
                // Only the horizontal parts of the offsets are used to find the direction of
                // flight.
                var (depart, _) = dash.StartOffset;
                var (arrivee, _) = dash.EndOffset;
                var e = EtatDe(entity);
                e.Vol = dash;
                // Sens is 1 for a flight to the right or straight, -1 to the left. Example: start
                // -10 and end 30 give 1.
                e.Sens = arrivee - depart >= 0 ? 1 : -1;
                // A new flight clears any slide, recovery, drop, stun or stagger left from an
                // earlier tumble.
                e.Glisse = false;
                e.Recuperee = false;
                e.ChuteDebut = 0;
                e.SonneJusqua = 0;
                e.TitubeDebut = 0;
                // Only projections authored by the local player are recorded, stamped with the
                // time the dash ends.
                if (Globals.Me != null && dash.AuteurId == Globals.Me.Id)
                {
                    MesProjections[entity.Id] = dash.EndsAt;
                }

                break;

            case NatureDeGlissade.PitBoss:
                // Starts the fall into the void and throws 6 puffs and a wave of force 0.9.
                ChuteDansLeVide.Commencer(entity, dash);
                Poussiere(entity, 6, 0.9f);
                break;

            case NatureDeGlissade.Bounce:
                // Hauteur reads Bond to draw a small hop while this dash runs.
                EtatDe(entity).Bond = dash;
                Poussiere(entity, 3, 0.5f);
                break;

            case NatureDeGlissade.Roll:
                DashAnime.Depart(entity, dash);
                break;

            case NatureDeGlissade.Rush:
                // Rushes are tracked only for the local player; SuivreLaRuee fires the strike when
                // the rush ends.
                if (ReferenceEquals(entity, Globals.Me))
                {
                    _rueeGlissade = dash;
                    _rueeCibleId = dash.AuteurId;
                }

                break;

            case NatureDeGlissade.Dodge:
                var (fx, fy) = dash.StartOffset;
                var (tx, ty) = dash.EndOffset;
                // The afterimage is given the dash's full displacement vector.
                Afterimages.Vanish(entity, tx - fx, ty - fy);
                Poursuites[entity.Id] = dash;
                // The dodge sound plays at the entity's map tile.
                Intersect.Client.Core.Audio.AddMapSound("Esquive.wav", entity.X, entity.Y, entity.MapId, false, 0, 12, entity);
                if (ReferenceEquals(entity, Globals.Me))
                {
                    // Le renvoi : l'auteur de la glissade reste ciblable un court moment.
                    _renvoiId = dash.AuteurId;
                    // For 800 ms the dash's author can be taken as a return target; if the local
                    // player's own projection is carrying that author, the window instead ends 250
                    // ms after that projection's landing time, whether that is earlier or later.
                    _renvoiJusqua = Timing.Global.Milliseconds + 800L;
                    // A dodge cancels any follow-up window from a final coup.
                    _contournementJusqua = 0L;
                    if (MesProjections.TryGetValue(dash.AuteurId, out var vol_fin))
                    {
                        _renvoiJusqua = vol_fin + 250L;
                    }
                }

                break;
        }
    }

    /// Release of the heavy coup: the target staggers, the ground shakes.
    public static void OnCoupFinal(Entity attaquant, Entity cible)
    {
        // Only heavy targets that are neither dying nor blocking react.
        if (!EstLourd(cible) || cible.IsDying || cible.IsBlocking)
        {
            return;
        }

        // When Heritage takes the hit, the local attacker still gets the follow-up window.
        if (Heritage.Actif && Heritage.Effets.PrendLeCoup(attaquant, cible, true))
        {
            _contournementJusqua = attaquant != null && ReferenceEquals(attaquant, Globals.Me)
                ? Timing.Global.Milliseconds + ContournementMs : _contournementJusqua;
            return;
        }

        var maintenant = Timing.Global.Milliseconds;
        var etat = EtatDe(cible);
        // A 600 ms stagger stun that starts now; Pose sways the body from the same instant.
        etat.TitubeDebut = maintenant;
        etat.SonneDebut = maintenant;
        etat.SonneJusqua = maintenant + TitubeMs;
        // Sens is -1 when the attacker stands to the right of the target, otherwise 1, and a null
        // attacker gives 1.
        etat.Sens = attaquant != null && attaquant.WorldPos.X > cible.WorldPos.X ? -1 : 1;

        var cadre = cible.WorldPos;
        if (cadre.Width > 0 && cadre.Height > 0)
        {
            var x = cadre.X + cadre.Width / 2f;
            var y = cadre.Y + cadre.Height;
            // Two waves at the feet, the second 90 ms later and weaker.
            Ondes.Add((x, y, maintenant, 3f));
            Ondes.Add((x, y, maintenant + 90L, 2f));
            for (var i = 0; i < 8; i++)
            {
                // 8 puffs spaced 6 px apart around the feet, from -21 to +21 px, facing left and
                // right in turn.
                SprintDust.AddPuff(x + (i - 3.5f) * 6f, y, i % 2 == 0 ? Direction.Left : Direction.Right);
            }
        }

        if (Globals.Me is {} moi && (ReferenceEquals(attaquant, moi) || ReferenceEquals(cible, moi)))
        {
            // The shake applies only when the local player dealt or took the coup.
            CombatFeedback.StartShake(4f, 260L);
        }

        if (Globals.Me != null && ReferenceEquals(attaquant, Globals.Me))
        {
            _contournementJusqua = maintenant + ContournementMs;
        }
    }

    /// <summary>La cible la plus récemment projetée par le joueur local, encore en vue.</summary>
    internal static Entity? ProjeteeRecemment(long maintenant, int apresMs)
    {
        // Picks, among the local player's projections, the live target whose landing time is
        // latest and not more than apresMs behind now. Example: apresMs 300, landings at 1000 and
        // 1200, now 1400: the first is skipped (1300 < 1400) and the second is returned.
        Entity? cible = null;
        var plus_recent = long.MinValue;
        foreach (var (id, lance) in MesProjections)
        {
            // Entries with a landing time no later than the best so far are skipped before the
            // entity lookup.
            if (maintenant > lance + Math.Max(0, apresMs) || lance <= plus_recent)
            {
                continue;
            }

            if (Globals.Entities.TryGetValue(id, out var entite) && entite != null && !entite.IsDying)
            {
                cible = entite;
                plus_recent = lance;
            }
        }

        // Past 32 entries, projections that landed more than 5 s ago are removed; the list is
        // copied with ToArray first so the dictionary is not changed while it is read.
        if (MesProjections.Count > 32)
        {
            foreach (var perime in MesProjections.Where(paire => maintenant > paire.Value + 5000L).Select(paire => paire.Key).ToArray())
            {
                MesProjections.Remove(perime);
            }
        }

        return cible;
    }

    /// <summary>True if this entity is being sent flying at this very moment.</summary>
    public static bool EstProjetee(Entity entity) =>
        Etats.Count > 0 && Etats.TryGetValue(entity.Id, out var e) && e.Vol != null && ReferenceEquals(entity.Dashing, e.Vol) && !e.Recuperee;

    /// <summary>
    /// True while the entity's dodge dash is still running; the entry is dropped once it ends.
    /// </summary>
    public static bool Cache(Entity entity)
    {
        // Once the dodge dash is no longer the entity's current dash, the entry is removed and
        // false is returned.
        if (Poursuites.Count == 0 || !Poursuites.TryGetValue(entity.Id, out var poursuite))
        {
            return false;
        }

        if (ReferenceEquals(entity.Dashing, poursuite))
        {
            return true;
        }

        Poursuites.Remove(entity.Id);
        return false;
    }

    /// <summary>
    /// True if the local player may follow up: high enough level, and either a recent final
    /// coup or a projection of its own that has not landed yet.
    /// </summary>
    public static bool PoursuitePossible()
    {
        var moi = Globals.Me;
        // Below PoursuiteNiveau the player never follows up, and the projections are left
        // untouched.
        if (moi == null || moi.Level < Options.Instance.Combat.PoursuiteNiveau)
        {
            return false;
        }

        var maintenant = Timing.Global.Milliseconds;
        // Inside the window that OnCoupFinal opened.
        if (maintenant <= _contournementJusqua)
        {
            return true;
        }

        foreach (var lancee in MesProjections.Values)
        {
            // Any projection that still has more than 90 ms to go before landing allows a
            // follow-up.
            if (maintenant < lancee - 90L)
            {
                return true;
            }
        }

        // When nothing qualifies, every recorded projection is dropped, so ProjeteeRecemment and
        // the dodge window lookup find none afterwards.
        MesProjections.Clear();

        return false;
    }

    /// Takes, once, the target of the last dodge if it is still within its window.
    public static Entity? PrendreLaCibleDuRenvoi()
    {
        // Empty means there is nothing to take.
        if (_renvoiId == Guid.Empty)
        {
            return null;
        }

        var id = _renvoiId;
        // The id is cleared before the time check, so an expired or missing target is also
        // consumed.
        _renvoiId = Guid.Empty;
        if (Timing.Global.Milliseconds > _renvoiJusqua ||
            !Globals.Entities.TryGetValue(id, out var cible) || cible == null || cible.IsDying)
        {
            return null;
        }

        return cible;
    }

    // ---------------------------------------------------------------- Timeline of the tumble

    /// Notices the moment a flight ends and installs the titubation there.
    public static void Observer(Entity entity)
    {
        // Per-frame upkeep for one entity: slide dust during flight, the switch to a stun on
        // landing, the crater at the end of a drop, cleanup of bounces and armament, and finally
        // removal of the record once it is at rest.
        if (Etats.Count == 0 || !Etats.TryGetValue(entity.Id, out var etat))
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;

        // Knockdown in progress: past the landing point, the entity slides along the ground.
        if (etat.Vol != null && ReferenceEquals(entity.Dashing, etat.Vol))
        {
            // Progress through the flight, 0 at the start and 1 at the end; the divisor is at
            // least 1 ms.
            var avancement = (maintenant - etat.Vol.StartedAt) / (float)Math.Max(1L, etat.Vol.EndsAt - etat.Vol.StartedAt);
            // The first frame past 0.45 of the flight starts the slide with a burst of 4 puffs;
            // after that, one puff every 45 ms.
            if (avancement >= AtterrissageTemps && !etat.Glisse)
            {
                etat.Glisse = true;
                etat.ProchainePoussiere = maintenant + 45L;
                Poussiere(entity, 4, 1.5f);
            }
            else if (etat.Glisse && maintenant >= etat.ProchainePoussiere)
            {
                var cadre = entity.WorldPos;
                if (cadre.Width > 0 && cadre.Height > 0)
                {
                    etat.ProchainePoussiere = maintenant + 45L;
                    // Puffs face away from the direction of travel.
                    SprintDust.AddPuff(cadre.X + cadre.Width / 2f, cadre.Y + cadre.Height, etat.Sens > 0 ? Direction.Left : Direction.Right);
                }
            }
        }

        // The flight is over: either the entity recovered, or it lies stunned on the ground.
        if (etat.Vol != null && !ReferenceEquals(entity.Dashing, etat.Vol))
        {
            // The flight counts as over as soon as the entity's current dash is a different
            // instance or none.
            etat.Vol = null;
            if (etat.Recuperee)
            {
                // A recovered entity lands without any stun, and any server stun end is discarded.
                etat.Recuperee = false;
                etat.SonneJusqua = 0L;
                etat.SonneServeurJusqua = 0L;
                Poussiere(entity, 3, 0.5f);
            }
            else
            {
                etat.SonneDebut = maintenant;
                // The server's stun end is used if given, but never earlier than now; otherwise
                // ProjectionAuSolMs from now. Example: now 2800 with a server value of 3000 gives
                // 3000, while 2500 gives 2800 and the stun is already over.
                etat.SonneJusqua = etat.SonneServeurJusqua > 0
                    ? Math.Max(maintenant, etat.SonneServeurJusqua)
                    : maintenant + Math.Max(0, Options.Instance.Combat.ProjectionAuSolMs);
                // The server value applies to one landing only.
                etat.SonneServeurJusqua = 0L;
                Poussiere(entity, 5, 0.0f);
            }
        }

        // 110 ms after the drop: impact, crater, dust.
        if (etat.ChuteDebut > 0L && maintenant - etat.ChuteDebut >= ChuteMs)
        {
            etat.ChuteDebut = 0L;
            etat.SonneDebut = maintenant;
            // This stun is ProjectionAuSolMs plus 400 ms, longer than a plain landing.
            etat.SonneJusqua = maintenant + Math.Max(0, Options.Instance.Combat.ProjectionAuSolMs) + 400L;
            var cadre = entity.WorldPos;
            if (cadre.Width > 0 && cadre.Height > 0)
            {
                Crateres.Add((cadre.X + cadre.Width / 2f, cadre.Y + cadre.Height, maintenant));
                // Only the 16 most recent craters are kept; the oldest goes first.
                if (Crateres.Count > 16)
                {
                    Crateres.RemoveAt(0);
                }
            }

            Poussiere(entity, 8, 4f);
        }

        // The Bond is over once its dash has ended.
        if (etat.Bond != null && !ReferenceEquals(entity.Dashing, etat.Bond))
        {
            etat.Bond = null;
        }

        // A charge abandoned server-side leaves nothing behind, otherwise the fist
        // would stay cocked forever.
        if (!ReferenceEquals(entity, Globals.Me) && etat.ArmementJusqua > 0L && maintenant >= etat.ArmementJusqua)
        {
            etat.ArmementJusqua = 0L;
        }

        // Resting records are removed, so Etats.Count == 0 lets most queries exit at once.
        if (etat.AuRepos(maintenant))
        {
            Etats.Remove(entity.Id);
        }
    }

    /// Burst of dust at the feet, plus a ground wave.
    internal static void Poussiere(Entity entity, int bouffees, float onde)
    {
        // Puffs are centered on the feet and 5 px apart: 4 puffs sit at -7.5, -2.5, 2.5 and 7.5. A
        // force of 0 or less still adds a wave of force 1.
        var cadre = entity.WorldPos;
        if (cadre.Width <= 0 || cadre.Height <= 0)
        {
            return;
        }

        var x = cadre.X + cadre.Width / 2f;
        var y = cadre.Y + cadre.Height;
        for (var i = 0; i < bouffees; i++)
        {
            SprintDust.AddPuff(x + (i - (bouffees - 1) / 2f) * 5f, y, i % 2 == 0 ? Direction.Left : Direction.Right);
        }

        Ondes.Add((x, y, Timing.Global.Milliseconds, onde > 0 ? onde : 1f));
    }

    /// True while this entity is flying, falling or stunned.
    public static bool EstSonne(Entity entity)
    {
        // No record means not stunned.
        if (Etats.Count == 0 || !Etats.TryGetValue(entity.Id, out var etat))
        {
            return false;
        }

        // Flying or dropping counts as stunned whatever SonneJusqua says; otherwise only the stun
        // end time decides.
        if ((etat.Vol == null || !ReferenceEquals(entity.Dashing, etat.Vol)) && etat.ChuteDebut <= 0)
        {
            return Timing.Global.Milliseconds < etat.SonneJusqua;
        }

        return true;
    }

    /// Height to subtract from the drawing position for this frame (0 = nothing happening).
    public static float Hauteur(Entity entity)
    {
        // Sinking into the void takes priority over every other height; Heritage heights come
        // next, then drop, flight and hop.
        var enfoncement = ChuteDansLeVide.Enfoncement(entity);
        if (enfoncement > 0f)
        {
            // Returned as a negative height, so the sprite is drawn lower instead of higher.
            return -enfoncement;
        }

        if (Heritage.Actif)
        {
            var profondeur_heritee = Heritage.HauteurDe(entity);
            if (profondeur_heritee > 0f)
            {
                return profondeur_heritee;
            }
        }

        // When Heritage puts the entity on the ground, any flight or hop recorded here is ignored.
        if (Heritage.Actif && Heritage.Mouvement.AuSol(entity))
        {
            return 0f;
        }

        if (Etats.Count == 0 || !Etats.TryGetValue(entity.Id, out var etat))
        {
            return 0f;
        }

        var maintenant = Timing.Global.Milliseconds;
        if (etat.ChuteDebut > 0L)
        {
            // The drop eases out from ChuteDepuis to 0: starting at 30 px, halfway (55 ms) gives
            // 30·(1−0.25)=22.5 px.
            var depuis = Math.Clamp((maintenant - etat.ChuteDebut) / (float)ChuteMs, 0f, 1f);
            return etat.ChuteDepuis * (1f - depuis * depuis);
        }

        if (etat.Vol != null && ReferenceEquals(entity.Dashing, etat.Vol))
        {
            var avancement = Math.Clamp((maintenant - etat.Vol.StartedAt) / (float)Math.Max(1L, etat.Vol.EndsAt - etat.Vol.StartedAt), 0f, 1f);
            if (avancement >= AtterrissageTemps)
            {
                // From the landing point on the body stays on the ground, as Observer's slide dust
                // assumes.
                return 0f;
            }

            // Une parabole de 56 px de haut, jusqu'au point d'atterrissage.
            var t = avancement / AtterrissageTemps;
            // Peaks at t 0.5, that is at 0.225 of the flight, with a height of 56·0.25 = 14 px.
            return 56f * t * (1f - t);
        }

        if (etat.Bond != null && ReferenceEquals(entity.Dashing, etat.Bond))
        {
            var avancement = Math.Clamp((maintenant - etat.Bond.StartedAt) / (float)Math.Max(1L, etat.Bond.EndsAt - etat.Bond.StartedAt), 0f, 1f);
            // A hop whose peak is 6 px, reached halfway through the dash.
            return 24f * avancement * (1f - avancement);
        }

        return 0f;
    }

    /// Pose offsets of the current frame: (angle in degrees, squash ±).
    public static (float Angle, float Ecrasement) Pose(Entity entity)
    {
        // Returns zeros when there is no record.
        if (Etats.Count == 0 || !Etats.TryGetValue(entity.Id, out var etat))
        {
            return (0f, 0f);
        }

        var maintenant = Timing.Global.Milliseconds;
        var angle = 0f;

        // Players don't tilt; only the squash applies to them.
        if (entity is not Player)
        {
            if (etat.Vol != null && ReferenceEquals(entity.Dashing, etat.Vol))
            {
                // Duration plus 150 ms is used as the divisor, so the tilt has not fully returned
                // when the flight ends. Example: a 300 ms flight ends at progress 0.67 with about
                // 0.67° left.
                var progression = Math.Clamp((maintenant - etat.Vol.StartedAt) / (float)Math.Max(1L, etat.Vol.EndsAt - etat.Vol.StartedAt + 150L), 0f, 1f);
                angle = etat.Sens * PencheDuVol * (1f - progression) * (1f - progression);
            }
            else if (etat.TitubeDebut > 0L && maintenant - etat.TitubeDebut < 720L)
            {
                var depuis = maintenant - etat.TitubeDebut;
                // Stagger sway: up to 5° toward Sens decaying over 260 ms, then up to 3° the other
                // way over 240 ms, then 2° back toward Sens fading to 0 at 720 ms.
                angle = depuis < 260L ? etat.Sens * 5f * (1f - depuis / 260f)
                    : depuis < 500L ? -etat.Sens * 3f * (1f - (depuis - 260L) / 240f)
                    : etat.Sens * 2f * (1f - (depuis - 500L) / 220f);
            }
        }

        var ecrasement = 0f;
        // While stunned, standing and alive, the squash flips between +1 and -1 every 40 ms
        // counted from SonneDebut.
        if (maintenant < etat.SonneJusqua && entity.Dashing == null && !entity.IsDying)
        {
            ecrasement = (maintenant - etat.SonneDebut) / 40L % 2L == 0 ? 1f : -1f;
        }

        return (angle, ecrasement);
    }

    /// Server confirms the ground hit.
    public static void OnEcrase(CombatImpactPacket packet)
    {
        if (!Globals.Entities.TryGetValue(packet.TargetId, out var entity) || entity == null)
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;
        var etat = EtatDe(entity);
        etat.ChuteDepuis = Hauteur(entity) + 8f;
        etat.ChuteDebut = maintenant;
        // Clearing Vol means Observer's landing branch never runs for this flight; the stun is set
        // by the drop branch instead.
        etat.Vol = null;
        // A grounded target no longer counts as a pending projection for follow-ups.
        MesProjections.Remove(entity.Id);
        CombatAudio.Play("crithit.wav", entity, 0.08f);
        // Hit stop, shake and zoom apply only when the local player is the attacker or the target.
        if (Globals.Me is {} moi && (packet.AttackerId == moi.Id || packet.TargetId == moi.Id))
        {
            CombatFeedback.HitStop(90L);
            CombatFeedback.StartShake(5f, 280L);
            CombatFeedback.PunchZoom(0.05f, 280L);
        }
    }

    // ---------------------------------------------------------------- Drawing (ground + front)

    /// The shout: an expanding ring on the ground, fire or light, with dust and shake.
    private static void OnKiai(Entity entity, float rayon, bool feu)
    {
        // Without a laid-out box there is no feet point, and nothing is added or played.
        float x, y;
        if (!Pieds(entity, out x, out y))
        {
            return;
        }

        // Radius of at least 24 px; only the 12 most recent rings are kept.
        Kiais.Add((x, y, Timing.Global.Milliseconds, Math.Max(24f, rayon), feu));
        if (Kiais.Count > 12)
        {
            Kiais.RemoveAt(0);
        }

        // The explosion throws 12 puffs and a wave of force 4; a plain kiai throws 6 and a wave of
        // force 2.
        Poussiere(entity, feu ? 12 : 6, feu ? 4f : 2f);
        Intersect.Client.Core.Sounds.CombatAudio.Play("strongcoup.wav", entity, 0.05f);
        // Feedback reaches the shouter, or a local player whose WorldPos X and Y lie within 160 px
        // of the shouter's feet, compared as squared distances.
        if (Globals.Me != null && (ReferenceEquals(entity, Globals.Me) || (Globals.Me.WorldPos.X - x) * (Globals.Me.WorldPos.X - x) + (Globals.Me.WorldPos.Y - y) * (Globals.Me.WorldPos.Y - y) < 160f * 160f))
        {
            // Tremblement, zoom et arrêt sur image pour qui est à portée.
            CombatFeedback.StartShake(feu ? 6f : 4f, feu ? 300 : 220);
            CombatFeedback.PunchZoom(feu ? 0.06f : 0.04f, 260L);
            CombatFeedback.HitStop(feu ? 120 : 60);
        }
    }

    /// The shock wave: a crack along the ground in the given direction, a wave and dust.
    private static void OnOndeDeChoc(Entity entity, Direction direction)
    {
        float x, y;
        if (!Pieds(entity, out x, out y))
        {
            return;
        }

        float nx;
        float ny;
        (nx, ny) = direction switch
        {
            Direction.Left or Direction.UpLeft or Direction.DownLeft => (-1f, 0f),
            Direction.Right or Direction.UpRight or Direction.DownRight => (1f, 0f),
            Direction.Up => (0f, -1f),
            _ => (0f, 1f),
        };
        // The crack is drawn only when Casse is inactive; the wave and dust happen either way.
        if (!Options.Instance.Casse.Active)
        {
            // The crack starts 10 px ahead horizontally and 6 px vertically, and its vertical step
            // is scaled by 0.6 to match the flattened ground.
            Fissures.Add((x + nx * 10f, y + ny * 6f, nx, ny * 0.6f, Timing.Global.Milliseconds));
            if (Fissures.Count > 8)
            {
                Fissures.RemoveAt(0);
            }
        }

        // The wave sits 10 px ahead along x only.
        Ondes.Add((x + nx * 10f, y, Timing.Global.Milliseconds, 3f));
        Poussiere(entity, 10, 0f);
        Intersect.Client.Core.Sounds.CombatAudio.Play("strongcoup.wav", entity, 0.05f);
        if (ReferenceEquals(entity, Globals.Me))
        {
            CombatFeedback.StartShake(4f, 200L);
            CombatFeedback.PunchZoom(0.03f, 200L);
        }
    }

    /// <summary>
    /// Opens or replaces the entity's counter window of at least 100 ms and marks it with a small
    /// wave.
    /// </summary>
    private static void OnRiposte(Entity entity, int dureeMs)
    {
        var maintenant = Timing.Global.Milliseconds;
        Ripostes[entity.Id] = (maintenant, maintenant + Math.Max(100, dureeMs));
        // Past 32 windows, expired ones are removed; ToArray avoids changing the dictionary while
        // it is read.
        if (Ripostes.Count > 32)
        {
            foreach (var expire in Ripostes.Where(r => maintenant > r.Value.Fin).Select(r => r.Key).ToArray())
            {
                Ripostes.Remove(expire);
            }
        }

        if (Pieds(entity, out var x, out var y))
        {
            Ondes.Add((x, y, maintenant, 1f));
        }
    }

    /// <summary>
    /// Draws the local player's dash recharge as a 72-dot ring 8 px below PositionMonde. It is not
    /// drawn when there is no recharge, when RechargeDuDash is 0 or less, or when there is no
    /// position.
    /// </summary>
    private static void DessinerLaRechargeDuDash(Intersect.Client.Framework.Graphics.IGameTexture pixel)
    {
        var moi = Globals.Me;
        if (moi == null || moi.RechargeDuDash <= 0f || !moi.PositionMonde(out var x, out var y))
        {
            return;
        }

        y += 8f;
        // The lit part grows as the recharge drops. Example: RechargeDuDash 0.25 gives level 0.75,
        // which lights segments 0 to 54 from the top.
        var niveau = 1f - moi.RechargeDuDash;
        var fond = new Color(150, 20, 24, 36);
        var sens = new Color(235, 255, 154, 58);

        // L'arc de recharge, sous les pieds du joueur.
        for (var segment = 0; segment < 72; segment++)
        {
            var fraction = segment / 72f;
            var angle = -(float)Math.PI / 2 + fraction * (float)Math.PI * 2;
            var px = MathF.Round(x + MathF.Cos(angle) * 12f);
            var py = MathF.Round(y + MathF.Sin(angle) * 5f);
            Intersect.Client.Core.Graphics.DrawGameTexture(
                pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1),
                new Intersect.Client.Framework.GenericClasses.FloatRect(px, py, 1, 1),
                fraction <= niveau ? sens : fond, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
        }
    }

    /// <summary>
    /// Paints the dash recharge, kiai rings, cracks and counter rings, pruning each list by age
    /// before drawing it.
    /// </summary>
    private static void DessinerLesTechniquesAuSol(Intersect.Client.Framework.Graphics.IGameTexture pixel)
    {
        DessinerLaRechargeDuDash(pixel);

        var maintenant = Timing.Global.Milliseconds;

        // The kiai rings, layer by layer.
        Kiais.RemoveAll(k => maintenant - k.A > (k.Feu ? ExplosionMs : KiaiMs));
        foreach (var (cx, cy, a, rayon, feu) in Kiais)
        {
            var duree = feu ? ExplosionMs : KiaiMs;
            var fraction = (maintenant - a) / (float)duree;
            var couches = feu ? 4 : 3;
            for (var couche = 0; couche < couches; couche++)
            {
                // Layers run 1.4 times faster than the ring's age and start 0.18 apart. Example:
                // at fraction 0.5, layer 2 is at 0.7−0.36=0.34.
                var local = Math.Clamp(fraction * 1.4f - couche * 0.18f, 0f, 1f);
                if (local <= 0f)
                {
                    continue;
                }

                // Radius grows from 8 to 8 plus rayon; the ring is half as tall as it is wide and
                // fades as it grows.
                var r = 8f + local * rayon;
                var aplatissement = r * 0.5f;
                var alpha = (int)(230f * (1f - local));
                // L'explosion est feu ; le kiai ordinaire est lumière.
                var couleur = feu
                    ? couche == 0 ? new Color(alpha, 255, 255, 255) : couche % 2 == 1 ? new Color(alpha, 255, 210, 138) : new Color(alpha, 255, 122, 26)
                    : couche == 0 ? new Color(alpha, 255, 255, 255) : new Color(alpha, 207, 244, 255);
                // Bigger rings get more dots so they stay solid.
                var nb = 48 + (int)r;
                for (var i = 0; i < nb; i++)
                {
                    var angle = (float)i / nb * (float)Math.PI * 2;
                    Intersect.Client.Core.Graphics.DrawGameTexture(
                        pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1),
                        new Intersect.Client.Framework.GenericClasses.FloatRect(MathF.Round(cx + MathF.Cos(angle) * r), MathF.Round(cy + MathF.Sin(angle) * aplatissement), 1, 1),
                        couleur, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
                }
            }
        }

        // The crack: a zigzag line advancing along the ground, then fading out.
        Fissures.RemoveAll(f => maintenant - f.A > FissureMs);
        foreach (var (cx, cy, tx, ty, a) in Fissures)
        {
            var age = maintenant - a;
            // The crack grows to 72 steps over its first 200 ms and draws every other step, so up
            // to 36 points.
            var points = (int)MathF.Round(72f * Math.Clamp(age / 200f, 0f, 1f));
            // Fully opaque until 500 ms, then fading to 0 at 900 ms, which matches FissureMs.
            var fondu = age < 500L ? 1f : 1f - (age - 500L) / 400f;
            var sombre = new Color((int)(230 * fondu), 36, 22, 10);
            var creux = new Color((int)(230 * fondu), 201, 177, 132);
            var sable = new Color((int)(230 * fondu), 255, 210, 138);
            for (var pas = 0; pas < points; pas += 2)
            {
                // The offset flips sign every 4 steps and doubles on multiples of 8: step 0 gives
                // -2, step 4 gives +1 and step 8 gives -2.
                var zigzag = ((pas >> 2) % 2 == 1 ? 1 : -1) * (1 + (pas % 8 == 0 ? 1 : 0));
                // The zigzag is offset at right angles to the crack's direction.
                var x = cx + tx * pas + (-ty) * zigzag;
                var y = cy + ty * pas + tx * zigzag * 0.6f;
                Intersect.Client.Core.Graphics.DrawGameTexture(pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1), new Intersect.Client.Framework.GenericClasses.FloatRect(MathF.Round(x), MathF.Round(y), 2, 1), sombre, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
                // Each point gets a 2 px dark mark and, one pixel above, a light grain that is
                // brighter on every sixth step.
                Intersect.Client.Core.Graphics.DrawGameTexture(pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1), new Intersect.Client.Framework.GenericClasses.FloatRect(MathF.Round(x), MathF.Round(y) - 1, 1, 1), pas % 6 == 0 ? sable : creux, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
            }
        }

        // The counter ring at the feet, emptying over its window and pulsing.
        if (Ripostes.Count == 0)
        {
            return;
        }

        // Iterates over a copy because expired, missing or dying entities are removed inside the
        // loop.
        foreach (var (id, fenetre) in Ripostes.ToArray())
        {
            if (maintenant >= fenetre.Fin || !Globals.Entities.TryGetValue(id, out var entity) || entity == null || entity.IsDying)
            {
                Ripostes.Remove(id);
                continue;
            }

            if (!Pieds(entity, out var x, out var y))
            {
                continue;
            }

            var total = fenetre.Fin - fenetre.Debut;
            var restant = (fenetre.Fin - maintenant) / (float)Math.Max(1L, total);
            // Alpha pulses between 0.5 and 1 of full on a sine of the clock.
            var ton = 0.75f + 0.25f * MathF.Sin(maintenant / 40f);
            for (var segment = 0; segment < 24; segment++)
            {
                var angle = -MathF.PI / 2 + segment / 24f * MathF.PI * 2;
                // The gold arc empties from the top as the window runs out; the rest is drawn dim.
                var couleur = segment / 24f < restant ? new Color((int)(255 * ton), 255, 211, 92) : new Color(120, 20, 24, 38);
                Intersect.Client.Core.Graphics.DrawGameTexture(
                    pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1),
                    new Intersect.Client.Framework.GenericClasses.FloatRect(MathF.Round(x + MathF.Cos(angle) * 12f), MathF.Round(y - 1f + MathF.Sin(angle) * 4f), 1, 1),
                    couleur, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
            }
        }
    }

    /// <summary>Drawn behind the characters, once per frame from GameRenderer.</summary>
    public static void DrawGround()
    {
        // Drawing order behind characters: Heritage ground effects, then the dash recharge and
        // techniques, then craters, then waves.
        if (Heritage.Actif)
        {
            Heritage.Effets.DessinerAuSol();
        }

        // Without the renderer's white pixel nothing of ours is drawn; Heritage has already drawn
        // by then.
        var pixel = Intersect.Client.Core.Graphics.Renderer?.WhitePixel;
        if (pixel == null)
        {
            return;
        }

        DessinerLesTechniquesAuSol(pixel);

        // Skips pruning and drawing when there are no craters and no waves.
        if (Crateres.Count == 0 && Ondes.Count == 0)
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;
        Crateres.RemoveAll(cratere => maintenant - cratere.A > CratereTenuMs + CratereFonduMs);
        foreach (var (x, y, a) in Crateres)
        {
            var age = maintenant - a;
            var fondu = age <= CratereTenuMs ? 1f : 1f - (age - CratereTenuMs) / (float)CratereFonduMs;
            if (fondu <= 0f)
            {
                continue;
            }

            var sombre = new Color((int)(120f * fondu), 36, 22, 10);
            var sable = new Color((int)(130f * fondu), 201, 177, 132);

            // L'empreinte au sol : une ellipse sombre de 31 x 13 px.
            for (var ecart = -6; ecart <= 6; ecart++)
            {
                // Rows -6 to 6 of an ellipse with a half width of 15, giving 31 px across the
                // middle row and 13 rows in all.
                var demi = MathF.Floor(15f * MathF.Sqrt(1f - ecart * ecart / 36f));
                Intersect.Client.Core.Graphics.DrawGameTexture(
                    pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1),
                    new Intersect.Client.Framework.GenericClasses.FloatRect(MathF.Round(x - demi), MathF.Round(y + ecart), demi * 2 + 1, 1),
                    sombre, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
            }

            // Les miettes autour : le sable clair, au bord de l'empreinte.
            for (var i = 0; i < 18; i++)
            {
                var angle = i / 18f * MathF.PI * 2;
                Intersect.Client.Core.Graphics.DrawGameTexture(
                    pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1),
                    new Intersect.Client.Framework.GenericClasses.FloatRect(MathF.Round(x + MathF.Cos(angle) * 16f), MathF.Round(y + MathF.Sin(angle) * 7f), 1, 1),
                    sable, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
            }
        }

        // Les ondes d'impact, qui s'élargissent et s'estompent.
        Ondes.RemoveAll(onde => maintenant - onde.A > OndeMs);
        foreach (var (x, y, a, force) in Ondes)
        {
            var fraction = (maintenant - a) / (float)OndeMs;
            // Waves scheduled for later are not drawn yet.
            if (fraction < 0f)
            {
                continue;
            }

            // Radius runs from 6 to 20 + 8·force: a force 3 wave grows to 44 px wide, and its
            // height is 0.36 of that.
            var rayon = 6f + fraction * (14f + force * 8f);
            var aplatissement = rayon * 0.36f;
            var couleur = new Color((int)(215f * (1f - fraction)), 255, 240, 184);
            // Stronger waves get more dots: 40 plus 8 per unit of force.
            var points = 40 + (int)(force * 8f);
            for (var i = 0; i < points; i++)
            {
                var angle = i / (float)points * MathF.PI * 2;
                Intersect.Client.Core.Graphics.DrawGameTexture(
                    pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1),
                    new Intersect.Client.Framework.GenericClasses.FloatRect(MathF.Round(x + MathF.Cos(angle) * rayon), MathF.Round(y + MathF.Sin(angle) * aplatissement), 1, 1),
                    couleur, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
            }
        }
    }

    /// <summary>Drawn in front of the characters.</summary>
    public static void DrawFront()
    {
        // Draws Choc, Clash and KiBeam effects, then the protection rings, in front of the
        // characters.
        var pixel = Intersect.Client.Core.Graphics.Renderer?.WhitePixel;
        if (pixel == null)
        {
            return;
        }

        Choc.Draw(pixel);
        Clash.Draw(pixel);
        KiBeam.Draw(pixel);

        // Les anneaux de protection.
        if (Etats.Count > 0)
        {
            // Only the protection rings are drawn in front; the charge flames are drawn under the
            // canopy.
            DessinerChargesOuProtections(pixel, false);
        }
    }

    /// <summary>La flamme des charges et les éclairs des étourdis, sous le feuillage.</summary>
    public static void DrawUnderCanopy()
    {
        // Draws the charge flames, then stun sparks on every entity that is stunned and standing.
        var pixel = Intersect.Client.Core.Graphics.Renderer?.WhitePixel;
        if (pixel == null || Etats.Count == 0)
        {
            return;
        }

        DessinerChargesOuProtections(pixel, true);

        // Les éclairs d'un étourdi, sur le corps, qui s'estompent à la fin.
        var maintenant = Timing.Global.Milliseconds;
        foreach (var (id, etat) in Etats)
        {
            // No sparks while the entity is dashing, since it is still flying or dropping.
            if (maintenant >= etat.SonneJusqua || !Globals.Entities.TryGetValue(id, out var entity) || entity == null || entity.IsDying || entity.IsDisposed || entity.Dashing != null)
            {
                continue;
            }

            var cadre = entity.WorldPos;
            if (cadre.Width <= 0 || cadre.Height <= 0)
            {
                continue;
            }

            // The seed changes every 70 ms, so the spark positions hold briefly before jumping.
            var rng = new Random(unchecked((int)(maintenant / 70)) * 397 ^ id.GetHashCode());
            // Alpha stays full until 187.5 ms of stun remain, then fades linearly to 0 at the end.
            var fin = Math.Clamp((etat.SonneJusqua - maintenant) / 300f, 0f, 1f);
            var alpha = (int)(245f * MathF.Min(1f, fin * 1.6f));
            for (var i = 0; i < 4; i++)
            {
                // Spark anchors are kept 8 px in from each side of the box.
                var ancre = MathF.Round(cadre.X + 8f + (float)rng.NextDouble() * MathF.Max(1f, cadre.Width - 16f));
                var ligne = MathF.Round(cadre.Y + cadre.Height * 0.22f + (float)rng.NextDouble() * cadre.Height * AtterrissageTemps);
                Zigzag(pixel, (int)ancre, (int)ligne, rng.Next(2) == 0 ? 1 : -1, alpha);
            }
        }
    }

    /// <summary>
    /// Draws a three-segment gold bolt through four fixed points, mirrored by cote, with pale dots
    /// at the two inner corners.
    /// </summary>
    private static void Zigzag(Intersect.Client.Framework.Graphics.IGameTexture pixel, int x, int y, int cote, int alpha)
    {
        var or = new Color(alpha, 255, 196, 50);
        var clair = new Color(alpha, 255, 251, 224);
        ReadOnlySpan<(int Dx, int Dy)> tracé = [(0, 0), (2 * cote, 3), (0, 4), (3 * cote, 8)];

        for (var segment = 0; segment < tracé.Length - 1; segment++)
        {
            var (ax, ay) = tracé[segment];
            var (bx, by) = tracé[segment + 1];
            // Each segment is stepped along its longer axis using integer division, so every step
            // lands on a whole pixel.
            var longueur = Math.Max(Math.Abs(bx - ax), Math.Abs(by - ay));
            for (var i = 0; i <= longueur; i++)
            {
                var px = x + ax + (bx - ax) * i / Math.Max(1, longueur);
                var py = y + ay + (by - ay) * i / Math.Max(1, longueur);
                Intersect.Client.Core.Graphics.DrawGameTexture(pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1), new Intersect.Client.Framework.GenericClasses.FloatRect(px, py, 1, 1), or, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
            }
        }

        Intersect.Client.Core.Graphics.DrawGameTexture(pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1), new Intersect.Client.Framework.GenericClasses.FloatRect(x + tracé[1].Dx, y + tracé[1].Dy, 1, 1), clair, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
        Intersect.Client.Core.Graphics.DrawGameTexture(pixel, new Intersect.Client.Framework.GenericClasses.FloatRect(0, 0, 1, 1), new Intersect.Client.Framework.GenericClasses.FloatRect(x + tracé[2].Dx, y + tracé[2].Dy, 1, 1), clair, null, Intersect.Client.Framework.Graphics.GameBlendModes.Add, null, 0, false);
    }

    /// <summary>
    /// Gives the bottom-center of the box. x and y are always assigned, but the result is false
    /// when the box has no size, and callers then skip drawing.
    /// </summary>
    private static bool Pieds(Entity entity, out float x, out float y)
    {
        var cadre = entity.WorldPos;
        x = cadre.X + cadre.Width / 2f;
        y = cadre.Y + cadre.Height;
        return cadre.Width > 0 && cadre.Height > 0;
    }

    /// <summary>
    /// Per-entity timing record. A time field of 0 and a null dash both mean inactive, and AuRepos
    /// relies on that.
    /// </summary>
    private sealed class Etat
    {
        /// <summary>
        /// The projection dash; the flight is active only while entity.Dashing is this same
        /// instance.
        /// </summary>
        public Dash? Vol;
        public long ChuteDebut;
        /// <summary>
        /// Height in pixels at which the current drop starts, set by OnEcrase.
        /// </summary>
        public float ChuteDepuis;
        /// <summary>
        /// Start of the stagger sway in Pose.
        /// </summary>
        public long TitubeDebut;
        /// <summary>
        /// Start of the stun, used as the phase of the squash toggle.
        /// </summary>
        public long SonneDebut;
        public long SonneJusqua;
        public Dash? Bond;
        public long ChargeDebut;
        public long ArmementJusqua;
        public Guid ArmementCibleId;
        /// <summary>
        /// Strike level from 0 to 1, used once the charge has been released.
        /// </summary>
        public float ChargeNiveau;
        public long ProtectionDebut;
        public long ProtectionFin;
        public long ResisteA;
        /// <summary>
        /// Set by a Recovery event during flight, so the landing gives no stun.
        /// </summary>
        public bool Recuperee;
        /// <summary>
        /// True once the flight has passed the landing point and slide dust has begun.
        /// </summary>
        public bool Glisse;
        public long ProchainePoussiere;
        /// <summary>
        /// Stun end sent by the server, applied at the next landing and then reset.
        /// </summary>
        public long SonneServeurJusqua;
        /// <summary>
        /// Horizontal sense, 1 or -1, for tilt, sway and dust direction.
        /// </summary>
        public int Sens = 1;

        /// <summary>
        /// At rest when no flight, hop, drop, charge or armament remains, more than 800 ms have
        /// passed since the stun ended, and the protection window is over.
        /// </summary>
        public bool AuRepos(long maintenant) =>
            Vol == null && Bond == null && ChuteDebut == 0L && ChargeDebut == 0L && ArmementJusqua == 0L &&
            maintenant > SonneJusqua + 800L && maintenant > ProtectionFin;
    }
}
