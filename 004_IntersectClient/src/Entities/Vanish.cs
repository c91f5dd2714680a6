using System;
using System.Collections.Generic;

using Intersect.Client.Core;
using Intersect.Client.Core.Controls;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

public static class Vanish
{
    // Flicker period while an evasion window is open.
    private const long FlickerMs = 40;

    private static readonly Dictionary<Guid, long> Windows = [];
    private static readonly Color Cyan = new(255, 150, 225, 255);

    // When the next vanish is allowed, taken from the server's cooldown once it replies.
    private static long _readyAt;

    // Key state on the previous frame, so that only the press is acted on.
    private static bool _heldLastFrame;

    // Short local lock after a request, dropped as soon as the server replies.
    private static long _figeJusqua;

    // When the "vanish at level" notice was last shown.
    private static long _esquiveAuNiveauDitA;

    // When a new charge was last unlocked by levelling.
    public static long NouvelleChargeA { get; private set; } = long.MinValue / 2;

    // When the last request was refused.
    public static long RefuseeA { get; private set; } = long.MinValue / 2;

    private static int _maximumConnu = -1;
    private static int _jetons = -1;
    private static Guid _moiConnu;

    // When the next token arrives, on our clock.
    private static long _jetonProchainA;

    /// <summary>Detects the key going from up to down — not holding it.</summary>
    public static void UpdateInput(Player player)
    {
        if (player != Globals.Me || !Options.Instance.Combat.EnableVanish)
        {
            return;
        }

        var held = Controls.IsGameControlPressed(Control.Vanish);
        // Holding the key fires once; it must be released and pressed again to retry.
        var pressed = held && !_heldLastFrame;
        _heldLastFrame = held;

        if (!pressed)
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;

        // Projected, or stunned while the gauge is in use: an empty request is sent and nothing
        // else is done locally.
        if (Echanges.EstProjetee(player) ||
            Options.Instance.Combat.EsquiveJetons > 0 && (Echanges.EstSonne(player) || maintenant < player.GuardStunnedUntil))
        {
            PacketSender.SendVanishRequest(0, 0);

            return;
        }

        // Same table the server consults: below the level that grants the first token, the
        // player is told so instead of sending a request.
        var combat = Options.Instance.Combat;

        if (combat.EsquiveJetons > 0 && combat.JetonsDEsquivePourNiveau(player.Level) <= 0)
        {
            // The notice is shown at most once every 2000 ms, however often the key is pressed.
            if (maintenant - _esquiveAuNiveauDitA > 2000)
            {
                _esquiveAuNiveauDitA = maintenant;

                CombatFeedback.Callout(
                    player.Id,
                    Strings.Vanish.EsquiveAuNiveau.ToString(combat.NiveauDeLEsquive),
                    Cyan,
                    12
                );
            }

            return;
        }

        // Without the gauge, a dash that can still be followed up may be sent again before the
        // cooldown is over.
        var relanceable = combat.EsquiveJetons <= 0 && Echanges.PoursuitePossible();

        // Checks run before any local state changes, so a refused press leaves the cooldown and
        // lock untouched.
        if ((maintenant < _readyAt && !relanceable) ||
            player.IsBusy ||
            player.IsDying ||
            player.IsBlocking ||
            player.IsCharging ||
            // Beaming blocks the vanish, unless the active heritage lets it cancel the charge.
            (player.IsBeaming &&
             !(Heritage.Actif && Heritage.Rayon.XAnnuleLaCharge(player))) ||
            player.IsCasting ||
            player.IsTransforming ||
            maintenant < player.GuardStunnedUntil)
        {
            return;
        }

        // Taken before the charge is dropped and the request sent.
        player.PoserSaPositionAvantDeSeFiger();

        // The charge is dropped locally right away rather than on the server's reply.
        Echanges.AbandonnerLaCharge(player);

        // A follow-up dash keeps the current cooldown and lock instead of restarting them.
        if (!relanceable)
        {
            // With the gauge, the tokens pace the vanish instead of the cooldown.
            _readyAt = maintenant + (combat.EsquiveJetons > 0 ? 0 : Math.Max(0, Options.Instance.Combat.VanishCooldown));

            // Local lock for the length of the window plus a margin, in case no reply comes.
            _figeJusqua = maintenant + Math.Max(0, Options.Instance.Combat.VanishWindow) + 150;
        }

        var (dx, dir) = player.DirectionTenuePourLeBond();

        PacketSender.SendVanishRequest(dx, dir);
    }

    /// <summary>
    /// Whether <paramref name="entity"/> is the local player and still held by the local lock.
    /// </summary>
    public static bool EstFige(Entity entity) => entity == Globals.Me && Timing.Global.Milliseconds < _figeJusqua;

    /// <summary>The server's reply to a vanish.</summary>
    public static void OnPacket(VanishPacket packet)
    {
        var maintenant = Timing.Global.Milliseconds;

        // An evasion reply carries no cooldown for the one who dodged, so the ready time is left
        // alone.
        if (packet.EntityId == Globals.Me?.Id && packet.Event != VanishEvent.Evaded)
        {
            _readyAt = maintenant + packet.CooldownMs;
        }

        // The dodge landed or the request did not go through: the keyboard is released.
        if (packet.EntityId == Globals.Me?.Id &&
            packet.Event is VanishEvent.Evaded or VanishEvent.Denied or VanishEvent.Blocked)
        {
            _figeJusqua = 0;
        }

        if (packet.EntityId == Globals.Me?.Id && packet.Event == VanishEvent.Denied)
        {
            RefuseeA = maintenant;
        }

        // The tokens, when the server sends them.
        if (packet.EntityId == Globals.Me?.Id && packet.Jetons != 255)
        {
            _jetons = packet.Jetons;
            // A next-token delay of 0 or less means no token is pending.
            _jetonProchainA = packet.JetonProchainMs > 0 ? maintenant + packet.JetonProchainMs : 0;
        }

        // Replies for entities not known locally still update the local player's state above, but
        // nothing is drawn for them.
        if (!Globals.Entities.TryGetValue(packet.EntityId, out var entity) || entity == null)
        {
            return;
        }

        switch (packet.Event)
        {
            case VanishEvent.Cast:
                // A new cast replaces any window already open on the entity.
                Windows[entity.Id] = maintenant + packet.WindowMs;

                break;

            case VanishEvent.Denied:
                Windows.Remove(entity.Id);

                break;

            case VanishEvent.Evaded:
                Windows.Remove(entity.Id);
                Evade(entity, packet);

                break;
        }
    }

    /// <summary>
    /// The state of the local player's vanish gauge: current tokens, the maximum for their level and
    /// the progress towards the next token. Returns false when the gauge is not in use.
    ///
    /// The maximum follows the level at every call, so it stays right even before the server replies.
    /// </summary>
    public static bool Jetons(long maintenant, out int jetons, out int maximum, out float recharge)
    {
        var me = Globals.Me;
        maximum = Options.Instance.Combat.JetonsDEsquivePourNiveau(me?.Level ?? 1);
        recharge = 0f;

        jetons = maximum;

        if (Options.Instance.Combat.EsquiveJetons <= 0)
        {
            return false;
        }

        // A new character doesn't inherit the previous one's count.
        if (me != null && me.Id != _moiConnu)
        {
            _moiConnu = me.Id;
            _maximumConnu = -1;
            _jetons = -1;
            _jetonProchainA = 0;
        }

        // The maximum grew with the level: the extra tokens are added and the player is told.
        if (_maximumConnu >= 0 && maximum > _maximumConnu)
        {
            // With no server count yet, the gauge is already shown full, so nothing is added.
            if (_jetons >= 0)
            {
                _jetons += maximum - _maximumConnu;
            }

            NouvelleChargeA = maintenant;

            if (me != null)
            {
                // Going from none to one unlocks the vanish rather than adding a charge.
                var texte = _maximumConnu == 0
                    ? Strings.Vanish.EsquiveDebloquee.ToString()
                    : Strings.Vanish.NouvelleCharge.ToString(maximum);

                CombatFeedback.Callout(me.Id, texte, Cyan, 13);
            }
        }

        _maximumConnu = maximum;

        if (maximum <= 0)
        {
            return false;
        }

        // Nothing heard from the server yet: the gauge is shown full.
        if (_jetons < 0)
        {
            return true;
        }

        // Tokens that have come due since the server's last count.
        var seconde = Math.Max(100, Options.Instance.Combat.EsquiveJetonRechargeMs);
        // The server's count is capped at the current maximum, so a stale higher count never shows
        // above the gauge.
        jetons = Math.Min(_jetons, maximum);
        var prochaine = _jetonProchainA;

        // Each due token moves the next arrival one recharge period later; once the gauge is full
        // the next arrival is cleared to 0. With a period of 1000, one token short of the maximum
        // and the next arrival 2500 ms ago, one token is added and the loop stops.
        while (jetons < maximum && prochaine != 0 && maintenant >= prochaine)
        {
            jetons++;
            prochaine = jetons < maximum ? prochaine + seconde : 0;
        }

        // Progress towards the next token.
        if (jetons < maximum && prochaine != 0)
        {
            // Fraction of the current period already elapsed. With a period of 1000 and the next
            // token due in 250, this gives 0.75.
            recharge = Math.Clamp(1f - (float)(prochaine - maintenant) / seconde, 0f, 1f);
        }

        return true;
    }

    /// <summary>Flicker alpha while a window is open on the entity, or the regular alpha.</summary>
    public static byte Flicker(Entity entity, byte alpha)
    {
        // No window open: the common case, no lookup and no clock read.
        if (Windows.Count == 0 || !Windows.TryGetValue(entity.Id, out var fin))
        {
            return alpha;
        }

        var maintenant = Timing.Global.Milliseconds;

        if (maintenant >= fin)
        {
            // An expired window is removed on the next draw, so the dictionary does not keep
            // entries for entities that stopped drawing.
            Windows.Remove(entity.Id);

            return alpha;
        }

        // The alpha is halved on every other 40 ms slice, so the entity blinks at a steady rate
        // without any stored phase.
        return maintenant / FlickerMs % 2 == 0 ? (byte)(alpha * 0.5f) : alpha;
    }

    private static void Evade(Entity entity, VanishPacket packet)
    {
        // An afterimage left on the square the entity leaves, offset towards where it lands.
        Afterimages.Vanish(entity, (packet.ToX - packet.FromX) * Options.Instance.Map.TileWidth, (packet.ToY - packet.FromY) * Options.Instance.Map.TileHeight);

        // Played where the entity stands before it is moved, within a short range.
        Audio.AddMapSound("Esquive.wav", entity.X, entity.Y, entity.MapId, false, 0, 12, entity);

        // The pending dash state is cleared before the position is set, so a queued dash can't
        // move the entity after the jump.
        entity.DashQueue.Clear();
        entity.Dashing = null;
        entity.PendingDashMove = null;
        entity.DashTimer = 0;
        entity.IsMoving = false;
        // Offsets are reset so the entity is drawn on the new square at once, with no
        // interpolation from the old one.
        entity.OffsetX = 0;
        entity.OffsetY = 0;
        entity.X = packet.ToX;
        entity.Y = packet.ToY;
        entity.DirectionFacing = (Direction)packet.Direction;

        if (Heritage.Actif)
        {
            entity.RecalculerLOrigine();
        }

        // Any predicted strike is cancelled.
        CombatFeedback.CancelPredictedStrike(entity.Id);

        CombatFeedback.Callout(entity.Id, Strings.Vanish.Evaded, Cyan, 12);

        // Extra feedback for the one who dodged and for the attacker who missed.
        if (Globals.Me is { } me && (ReferenceEquals(entity, me) || packet.AttackerId == me.Id))
        {
            CombatFeedback.HitStop(45);
            CombatFeedback.PunchZoom(0.03f, 180);
        }
    }
}
