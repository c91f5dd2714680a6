/*
 * Plays two kinds of on-screen duel from server packets. One is a timed-strike clash between two
 * fighters, with a ring that shrinks to a target and a round score. The other is a struggle
 * between two beams whose meeting point slides with a server-sent share. OnEchange turns each
 * packet into changes on the shared static lists (duels, flashes, sparks, strokes, words, waves,
 * deflections). LireLaTouche turns the local player's key into strikes that are graded and sent
 * back to the server. Draw runs each frame: it prunes expired entries, eases moving values and
 * paints everything with a one-pixel texture in additive blend.
 */
using System.Numerics;
using Intersect.Client.General;
using Intersect.Client.Core.Controls;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Input;
using Intersect.Client.Localization;
using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;
using Color = Intersect.Color;
using static Intersect.Client.Localization.Strings;

namespace Intersect.Client.Entities;

/// <summary>
/// Le clash Ki : le jeu de rythme pendant un combat de corps à corps.
/// </summary>
public static class Clash
{
    /// <summary>
    /// Font for the floating words, loaded the first time Ecrire needs it and then reused.
    /// </summary>
    private static IFont? _police;

    /// <summary>
    /// Reads the clash switch from the options. It is false when Options.Instance, Combat or Clash
    /// is null.
    /// </summary>
    private static bool Actif => Options.Instance?.Combat?.Clash?.Actif == true;

    /// <summary>
    /// Routes one exchange packet by its event kind. It returns false only for kinds this class
    /// does not handle, so the caller can pass those packets on.
    /// </summary>
    public static bool OnEchange(EchangePacket packet)
    {
        switch (packet.Event)
        {
            case EchangeEvent.DebutDuClash:
                OuvrirLeClash(packet);
                return true;

            case EchangeEvent.NouveauCercle:
                NouveauCercle(packet);
                return true;

            case EchangeEvent.CoupDecisif:
                CoupDecisif(packet);
                return true;

            case EchangeEvent.FinDuClash:
                FinDuClash(packet);
                return true;

            case EchangeEvent.DebutDuContact:
                OuvrirLeContact(packet);
                return true;

            case EchangeEvent.Poussee:
                Poussee(packet);
                return true;

            case EchangeEvent.FinDuContact:
                FinDuContact(packet);
                return true;

            case EchangeEvent.Deviation:
                Devier(packet);
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Finds the active duel (Fin == 0) whose A and B match in this exact order. Handlers that may
    /// get the pair swapped call it a second time with the arguments reversed.
    /// </summary>
    private static Duel? DuelEntre(Guid a, Guid b) => Duels.Find(duel => duel.Fin == 0 && duel.A == a && duel.B == b);

    /// <summary>
    /// Finds the active duel that has this entity on either side. It returns the first match in
    /// list order.
    /// </summary>
    private static Duel? DuelDe(Guid id) => Duels.Find(duel => duel.Fin == 0 && (duel.A == id || duel.B == id));

    /// <summary>
    /// True only when a local player exists and has this id. With no local player it is false for
    /// any id.
    /// </summary>
    private static bool EstMoi(Guid id) => Globals.Me is { } moi && moi.Id == id;

    /// <summary>
    /// Aiming point on an entity: its horizontal middle, 55% of the way down its world rectangle,
    /// then raised by Echanges.Hauteur for that entity.
    /// </summary>
    private static (float X, float Y) Centre(Entity entite)
    {
        var rect = entite.WorldPos;
        return (rect.X + rect.Width / 2, rect.Y + rect.Height * 0.55f - Echanges.Hauteur(entite));
    }

    /// <summary>
    /// Screen Y two pixels above the bottom edge of the entity's world rectangle. It is used as the
    /// ground line for the fighters' shadows.
    /// </summary>
    private static float Pieds(Entity entite) => entite.WorldPos.Y + entite.WorldPos.Height - 2f;

    /// <summary>
    /// Starts a clash between the two packet entities. It does nothing unless both are known
    /// locally.
    /// </summary>
    private static void OuvrirLeClash(EchangePacket packet)
    {
        Globals.Entities.TryGetValue(packet.EntityId, out var a);
        Globals.Entities.TryGetValue(packet.AutreId, out var b);
        if (a == null || b == null)
        {
            return;
        }

        // Drops every duel, active or fading, that involves either fighter. The new duel then
        // becomes the only entry for both of them.
        Duels.RemoveAll(duel => duel.A == packet.EntityId || duel.B == packet.EntityId || duel.A == packet.AutreId || duel.B == packet.AutreId);

        var now = Timing.Global.Milliseconds;
        var (ax, ay) = Centre(a);
        var (bx, by) = Centre(b);
        // The duel sits at the midpoint of the two aim points. The circle and score are drawn 34
        // px above it, and Sol averages the two feet lines for the shadows.
        var (x, y) = ((ax + bx) / 2, (ay + by) / 2);
        // ProchainImpact is set to 160 ms ahead, the same delay DessinerLEchange and Cache wait
        // before the exchange shows. Each Ombres entry holds a (current x, target x) pair, and
        // both start at the fighter's own x.
        var duel = new Duel
        {
            A = packet.EntityId,
            B = packet.AutreId,
            Debut = now,
            OuvertureMs = Math.Max(0, packet.DureeMs),
            X = x,
            Y = y - 34f,
            Sol = (Pieds(a) + Pieds(b)) / 2,
            ProchainImpact = now + 160,
            Ombres = new[] { (X: ax, Y: ax), (X: bx, Y: bx) },
        };
        // The opening burst and the shake only play for the local player when they are one of the
        // two fighters.
        Duels.Add(duel);

        Eclats.Add(new Eclat { X = x, Y = y, Debut = now, Force = 1.6f, Teinte = OrVif });
        Jaillir(x, y, 30, now, OrVif, 0.16f);
        Jaillir(x, y, 18, now, Blanc, 0.12f);
        Echanges.Poussiere(a, 4, 2.2f);
        Echanges.Poussiere(b, 4, 2.2f);
        Mot(x, y - 26, Intersect.Client.Localization.Strings.Clash.Debut, OrVif, 22, 650);
        CombatAudio.Play("strongcoup.wav", a, 0.05f);

        if (EstMoi(duel.A) || EstMoi(duel.B))
        {
            CombatFeedback.HitStop(140);
            CombatFeedback.StartShake(4f, 300);
        }
    }

    /// <summary>
    /// Opens a new strike circle in the duel between the two entities, in packet order.
    /// </summary>
    private static void NouveauCercle(EchangePacket packet)
    {
        var duel = DuelEntre(packet.EntityId, packet.AutreId);
        if (duel == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // Closes the previous circle if it is still open. Moving it to Ancien lets it keep fading
        // out while the new one appears.
        if (duel.Cercle is { Fin: 0 } ancien)
        {
            ancien.Fin = now;
        }

        duel.Ancien = duel.Cercle;
        // Apparition is delayed by packet.Valeur ms and Duree is at least 100 ms. Echelle comes
        // from Valeur2 when the local player is A and from Valeur3 otherwise, divided by 1000 and
        // clamped to 0.3–3. For example, 1500 gives a scale of 1.5, which widens both hit windows
        // by half.
        duel.Cercle = new Cercle
        {
            Numero = packet.Index,
            Apparition = now + Math.Max(0, packet.Valeur),
            Duree = Math.Max(100, packet.DureeMs),
            Echelle = Math.Clamp((EstMoi(duel.A) ? packet.Valeur2 : packet.Valeur3) / 1000f, 0.3f, 3f),
        };
    }

    /// <summary>
    /// Shows the server's verdict on one round: score update, flash, text, sound and feedback.
    /// </summary>
    private static void CoupDecisif(EchangePacket packet)
    {
        var duel = DuelEntre(packet.EntityId, packet.AutreId);
        if (duel == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // Both scores arrive packed in one number, A's as tens and B's as units. For example,
        // DureeMs 21 gives ScoreA 2 and ScoreB 1.
        duel.ScoreA = packet.DureeMs / 10;
        duel.ScoreB = packet.DureeMs % 10;
        if (duel.Cercle != null)
        {
            duel.Cercle.Fin = now;
            NoterLAbsence(duel, duel.Cercle, packet.Valeur2, packet.Valeur3);
        }

        var verdict = packet.Valeur;
        var moiA = EstMoi(duel.A);
        var moiB = EstMoi(duel.B);
        // Verdict 0 is tinted Bleu except for B, and verdict 1 is tinted Pourpre except for B. So
        // when the local player is a fighter, their own success shows in Bleu, the colour
        // DessinerLeScore uses for their own pips. Verdict 2 is Blanc, and any other value is
        // KiClair.
        var couleur = verdict switch
        {
            0 => moiB ? Pourpre : Bleu,
            1 => moiA || !moiB ? Pourpre : Bleu,
            2 => Blanc,
            _ => KiClair,
        };

        Eclats.Add(new Eclat { X = duel.X, Y = duel.Y, Debut = now, Force = verdict == 3 ? 0.7f : 1.3f, Teinte = couleur });
        Jaillir(duel.X, duel.Y, verdict == 2 ? 30 : 22, now, couleur, 0.15f);
        Jaillir(duel.X, duel.Y, 10, now, Or, 0.12f);
        NouvelImpact(duel, duel.X, duel.Y, now);

        var envers = moiA || moiB;
        // Verdict 0 shows Touche to A and Encaisse to B, and verdict 1 the reverse. Spectators get
        // no text for these two. Parade and DansLeVide are shown to everyone.
        var texte = verdict switch
        {
            0 => envers ? moiA ? Intersect.Client.Localization.Strings.Clash.Touche : Intersect.Client.Localization.Strings.Clash.Encaisse : null,
            1 => envers ? moiB ? Intersect.Client.Localization.Strings.Clash.Touche : Intersect.Client.Localization.Strings.Clash.Encaisse : null,
            2 => Intersect.Client.Localization.Strings.Clash.Parade,
            3 => Intersect.Client.Localization.Strings.Clash.DansLeVide,
            _ => null,
        };
        if (texte != null)
        {
            // Green light for the local player's own hit: Bleu when they scored, Rouge when they
            // took the hit. Parries use OrVif and empty strikes use KiClair at a smaller size.
            var touche = (verdict == 0 && moiA) || (verdict == 1 && moiB);
            Mot(duel.X, duel.Y + 30, texte, verdict == 3 ? KiClair : verdict == 2 ? OrVif : touche ? Bleu : Rouge, verdict == 3 ? 11 : 14);
        }

        // The sound is placed on fighter A and picked by the verdict. Verdict 3 plays the lighter
        // sound.
        if (Globals.Entities.TryGetValue(duel.A, out var frappant) && frappant != null)
        {
            CombatAudio.Play(verdict == 3 ? "coup.wav" : "strongcoup.wav", frappant, 0.06f);
        }

        if (envers)
        {
            CombatFeedback.HitStop(verdict == 3 ? 30 : 80);
            CombatFeedback.StartShake(verdict == 3 ? 1.5f : 3f, 200);
        }
    }

    /// <summary>
    /// When a circle closes before the local fighter struck, records a miss for them. The Frappe
    /// check stops a circle that was already struck or already marked from being marked again.
    /// </summary>
    private static void NoterLAbsence(Duel duel, Cercle cercle, int noteA, int noteB)
    {
        // Only the local fighter sees their own missed marker. Spectators and circles that were
        // already struck return early.
        if (Globals.Me is not { } moi || cercle.Frappe != null)
        {
            return;
        }

        if (moi.Id != duel.A && moi.Id != duel.B)
        {
            return;
        }

        // Frappe takes the close time and Note 0, so DessinerLeCercle paints this ring red and
        // stops drawing the key hint.
        cercle.Frappe = cercle.Fin;
        cercle.Note = 0;
        var (x, y) = PointDuCercle(duel);
        Mot(x, y - RayonDe(duel) - 12, Intersect.Client.Localization.Strings.Clash.Rate, Rouge, 11, 650);
    }

    /// <summary>
    /// Ends a clash, accepting the pair in either order. The duel stays in the list 400 ms more
    /// with Fin set, so Draw can prune it.
    /// </summary>
    private static void FinDuClash(EchangePacket packet)
    {
        var duel = DuelEntre(packet.EntityId, packet.AutreId) ?? DuelEntre(packet.AutreId, packet.EntityId);
        if (duel == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        duel.Fin = now;
        if (duel.Cercle is { Fin: 0 } cercle)
        {
            cercle.Fin = now;
        }

        var moi = EstMoi(duel.A) || EstMoi(duel.B);
        // The outcome is read from packet.Index. Gagne bursts only when the loser (AutreId) is
        // known locally. Any outcome other than Gagne or Egalite adds no effect.
        switch ((EchangeFin)packet.Index)
        {
            case EchangeFin.Gagne:
                if (Globals.Entities.TryGetValue(packet.AutreId, out var vaincu) && vaincu != null)
                {
                    Eclats.Add(new Eclat { X = duel.X, Y = duel.Y + 20, Debut = now, Force = 2f, Teinte = OrVif });
                    Jaillir(duel.X, duel.Y + 20, 36, now, OrVif, 0.2f);
                    Jaillir(duel.X, duel.Y + 20, 20, now, Blanc, 0.16f);
                    CombatAudio.Play("crithit.wav", vaincu, 0.04f);
                    if (moi)
                    {
                        CombatFeedback.HitStop(150);
                        CombatFeedback.StartShake(5f, 380);
                    }
                }
                break;

            case EchangeFin.Egalite:
                Eclats.Add(new Eclat { X = duel.X, Y = duel.Y + 20, Debut = now, Force = 1.8f, Teinte = Blanc });
                Jaillir(duel.X, duel.Y + 20, 40, now, Blanc, 0.18f);
                Mot(duel.X, duel.Y - 10, Intersect.Client.Localization.Strings.Clash.Egalite, OrVif, 18, 650);
                if (moi)
                {
                    CombatFeedback.HitStop(120);
                    CombatFeedback.StartShake(4f, 300);
                }
                break;
        }
    }

    /// <summary>
    /// Starts a beam struggle. Unlike the clash, it does not require both entities to be known
    /// locally.
    /// </summary>
    private static void OuvrirLeContact(EchangePacket packet)
    {
        // Clears any duel involving either entity, so it cannot stay beside the new struggle.
        Duels.RemoveAll(duel => duel.A == packet.EntityId || duel.B == packet.EntityId || duel.A == packet.AutreId || duel.B == packet.AutreId);

        var now = Timing.Global.Milliseconds;
        // Valeur is a per-mille share of the way from A's beam origin to B's, clamped to 0–1. KVu
        // starts equal to K, so the meeting point does not slide at the start.
        var k = Math.Clamp(packet.Valeur / 1000f, 0f, 1f);
        var duel = new Duel
        {
            Genre = Genre.Rayons,
            A = packet.EntityId,
            B = packet.AutreId,
            Debut = now,
            K = k,
            KVu = k,
        };
        Duels.Add(duel);

        // The opening effects need a contact point. With either entity missing they are skipped,
        // but the duel is still kept.
        if (PointDeContact(duel) is (var x, var y))
        {
            Eclats.Add(new Eclat { X = x, Y = y, Debut = now, Force = 1.8f, Teinte = Blanc });
            Jaillir(x, y, 34, now, KiClair, 0.18f);
            Mot(x, y - 34, Intersect.Client.Localization.Strings.Clash.Contact, OrVif, 16, 650);
        }

        if (EstMoi(duel.A) || EstMoi(duel.B))
        {
            CombatFeedback.HitStop(170);
            CombatFeedback.StartShake(3f, 420);
        }
    }

    /// <summary>
    /// Updates a beam struggle after a push: a new share, the current circle closes, and waves are
    /// launched.
    /// </summary>
    private static void Poussee(EchangePacket packet)
    {
        if (DuelEntre(packet.EntityId, packet.AutreId) is not { } duel)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // Only K, the target share, is set here. DessinerLaLutte eases KVu toward it a little on
        // each frame.
        duel.K = Math.Clamp(packet.Valeur / 1000f, 0f, 1f);
        if (duel.Cercle != null)
        {
            duel.Cercle.Fin = now;
            NoterLAbsence(duel, duel.Cercle, packet.Valeur2, packet.Valeur3);
        }

        // Valeur2 and Valeur3 are A's and B's push strengths. Any value above 0 sends a wave, and
        // 2 or more makes it a strong one.
        if (packet.Valeur2 > 0)
        {
            Vagues.Add(new Vague { Duel = duel.A, DeA = true, Forte = packet.Valeur2 >= 2, Debut = now });
        }

        if (packet.Valeur3 > 0)
        {
            Vagues.Add(new Vague { Duel = duel.A, DeA = false, Forte = packet.Valeur3 >= 2, Debut = now });
        }
    }

    /// <summary>
    /// Ends a beam struggle, accepting the pair in either order.
    /// </summary>
    private static void FinDuContact(EchangePacket packet)
    {
        var duel = DuelEntre(packet.EntityId, packet.AutreId) ?? DuelEntre(packet.AutreId, packet.EntityId);
        if (duel == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // The contact point is read before Fin is set. The tie burst uses it and is skipped when
        // there is none.
        var point = PointDeContact(duel);
        duel.Fin = now;
        if (duel.Cercle is { Fin: 0 } cercle)
        {
            cercle.Fin = now;
        }

        var moi = EstMoi(duel.A) || EstMoi(duel.B);
        switch ((EchangeFin)packet.Index)
        {
            case EchangeFin.Egalite when point is (var x, var y):
                Eclats.Add(new Eclat { X = x, Y = y, Debut = now, Force = 2.4f, Teinte = Blanc });
                Jaillir(x, y, 60, now, KiClair, 0.22f);
                Jaillir(x, y, 30, now, OrVif, 0.18f);
                Mot(x, y - 30, Intersect.Client.Localization.Strings.Clash.Egalite, OrVif, 18, 650);
                break;

            case EchangeFin.Gagne when Globals.Entities.TryGetValue(packet.AutreId, out var vaincu) && vaincu != null:
                var (vx, vy) = Centre(vaincu);
                Eclats.Add(new Eclat { X = vx, Y = vy, Debut = now, Force = 2.4f, Teinte = KiClair });
                Jaillir(vx, vy, 50, now, KiClair, 0.22f);
                Jaillir(vx, vy, 24, now, Blanc, 0.18f);
                Echanges.Poussiere(vaincu, 6, 2.6f);
                break;
        }

        // Every outcome except Rupture gives the local fighter a hit-stop and a shake.
        if (moi && (EchangeFin)packet.Index != EchangeFin.Rupture)
        {
            CombatFeedback.HitStop(160);
            CombatFeedback.StartShake(5f, 500);
        }
    }

    /// <summary>
    /// Shows a beam turned aside by a guard. A newer deflection replaces an older one for the same
    /// shooter and guard.
    /// </summary>
    private static void Devier(EchangePacket packet)
    {
        // Biais is an angle in degrees. DessinerLesDeviations converts it to radians and adds it
        // to the shooter-to-guard direction.
        Deviations.RemoveAll(deviation => deviation.Tireur == packet.EntityId && deviation.Garde == packet.AutreId);
        Deviations.Add(new Deviation
        {
            Tireur = packet.EntityId,
            Garde = packet.AutreId,
            Biais = packet.Valeur,
            Debut = Timing.Global.Milliseconds,
        });

        if (Globals.Entities.TryGetValue(packet.AutreId, out var ligne) && ligne != null)
        {
            CombatFeedback.Callout(ligne.Id, Intersect.Client.Localization.Strings.Clash.Devie, KiClair, 14);
            CombatAudio.Play("ki_impact.wav", ligne, 0.05f);
        }
    }

    /// <summary>
    /// Tient la touche du combat pour le clash. Renvoie <see langword="true"/> tant que le joueur est
    /// dans un clash, pour que la partie habituelle n'attaque pas pendant que l'on y joue.
    /// </summary>
    public static bool LireLaTouche(Player moi, bool appuiNeuf)
    {
        // Returns false whenever the local player has no active duel, so the usual attack handling
        // runs as normal.
        if (Duels.Count == 0 || DuelDe(moi.Id) is not { } duel)
        {
            return false;
        }

        // Only a fresh press strikes. A held key is still consumed, but it fires nothing.
        if (appuiNeuf)
        {
            Frapper(duel, moi);
        }

        return true;
    }

    /// <summary>
    /// Grades the local player's strike against the current circle and sends the offset to the
    /// server.
    /// </summary>
    private static void Frapper(Duel duel, Player moi)
    {
        var cercle = duel.Cercle;
        var now = Timing.Global.Milliseconds;
        // Ignores presses with no circle, a circle already struck or closed, or a circle not yet
        // visible. So each circle takes at most one strike.
        if (cercle == null || cercle.Frappe != null || cercle.Fin != 0 || now < cercle.Apparition)
        {
            return;
        }

        var options = Options.Instance.Combat.Clash;
        // Signed offset from the target time, negative when early. It is cast to int before it is
        // sent.
        var ecart = (int)(now - cercle.Cible);
        var absolu = Math.Abs(ecart);
        cercle.Frappe = now;
        // Too early beyond the good window gives 0. Otherwise, within the perfect window gives 2,
        // within the good window gives 1, and anything later gives 0. For example, with ParfaitMs
        // 40, BienMs 100 and Echelle 1.5, an offset of −130 gives 1 and an offset of −160 gives 0.
        cercle.Note = ecart < -options.BienMs * cercle.Echelle ? (byte)0 :
            absolu <= options.ParfaitMs * cercle.Echelle ? (byte)2 :
            absolu <= options.BienMs * cercle.Echelle ? (byte)1 : (byte)0;
        // The packet is addressed to the opponent, which is whichever side of the duel is not the
        // local player.
        Intersect.Client.Networking.PacketSender.SendFrappeDeClash(duel.A == moi.Id ? duel.B : duel.A, cercle.Numero, ecart);

        var (x, y) = PointDuCercle(duel);
        var (mot, couleur, taille) = cercle.Note switch
        {
            2 => (Intersect.Client.Localization.Strings.Clash.Parfait, OrVif, 13),
            1 => (Intersect.Client.Localization.Strings.Clash.Bien, Blanc, 11),
            _ => (Intersect.Client.Localization.Strings.Clash.Rate, Rouge, 11),
        };
        Mot(x, y - RayonDe(duel) - 12, mot, couleur, taille, 650);
        if (cercle.Note == 2)
        {
            Jaillir(x, y, 10, now, OrVif, 0.12f);
        }
    }

    /// <summary>
    /// <see langword="true"/> si l'entité doit être dessinée sur son point, sans le pas de côté.
    /// </summary>
    public static bool Cache(Entity entite)
    {
        // Quick exit for the common case of no duels.
        if (Duels.Count == 0)
        {
            return false;
        }

        var now = Timing.Global.Milliseconds;
        foreach (var duel in Duels)
        {
            // Only body clashes count, and only after the same 160 ms delay the exchange waits
            // before it draws. Beam duels never return true here.
            if (duel.Genre == Genre.Corps && duel.Fin == 0 && (duel.A == entite.Id || duel.B == entite.Id) && now - duel.Debut >= 160)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// <see langword="true"/> si l'entité tient son tir : un joueur dont le rayon est rompu tient sa
    /// posture, sans quoi son rayon resterait suspendu hors de sa main.
    /// </summary>
    public static bool Retient(Entity entite) => Duels.Count > 0 && ReferenceEquals(entite, Globals.Me) && DuelDe(entite.Id) != null;

    /// <summary>
    /// Le point où deux rayons qui s'affrontent se rejoignent, s'il y en a un.
    /// </summary>
    public static (float X, float Y)? BouleDeChoc(Guid tireur)
    {
        // Returns the meeting point of the first active beam duel that this shooter belongs to, or
        // null when there is none.
        if (Duels.Count == 0)
        {
            return null;
        }

        foreach (var duel in Duels)
        {
            if (duel.Genre == Genre.Rayons && duel.Fin == 0 && (duel.A == tireur || duel.B == tireur))
            {
                return PointDeContact(duel);
            }
        }

        return null;
    }

    /// <summary>
    /// La distance à laquelle les deux lutteurs s'affrontent.
    /// </summary>
    private static float RayonDe(Duel duel) => duel.Genre switch
    {
        Genre.Rayons => 17f,
        _ => 10f,
    };

    /// <summary>
    /// Le diamètre d'où le cercle se referme.
    /// </summary>
    private static float RayonDeDepart(Duel duel) => duel.Genre switch
    {
        Genre.Rayons => 46f,
        _ => 36f,
    };

    /// <summary>
    /// Le point où le cercle de frappe se ferme. Le rayon de contact le suit : c'est le lieu de la
    /// frappe, pas une lueur qui flotte derrière les deux entités.
    /// </summary>
    private static (float X, float Y) PointDuCercle(Duel duel) => duel.Genre switch
    {
        Genre.Rayons => PointDeContact(duel) ?? (duel.X, duel.Y),
        _ => (duel.X, duel.Y),
    };

    /// <summary>
    /// L'endroit où le rayon de l'un rejoint l'autre. Le rayon de chacun part de la paume ouverte qu'il
    /// montre en l'air, là où la magie d'un sort s'épanouit d'habitude.
    /// </summary>
    private static (float X, float Y)? PointDeContact(Duel duel)
    {
        // Needs both entities to be loaded. Without them there is no point, and callers fall back
        // or skip.
        if (!Globals.Entities.TryGetValue(duel.A, out var a) || a == null ||
            !Globals.Entities.TryGetValue(duel.B, out var b) || b == null)
        {
            return null;
        }

        // Each beam starts from KiBeam.OrigineDuTir when it returns a point. Otherwise the
        // entity's Centre is used.
        var (ax, ay) = KiBeam.OrigineDuTir(a) is { } origineA ? (origineA.Item1, origineA.Item2) : Centre(a);
        var (bx, by) = KiBeam.OrigineDuTir(b) is { } origineB ? (origineB.Item1, origineB.Item2) : Centre(b);
        // Moves from A's origin toward B's by the eased share KVu. For example, KVu 0.25 puts the
        // point a quarter of the way from A. The result is also written back into duel.X and
        // duel.Y, so other code reading the duel position follows the beams.
        var point = (X: ax + (bx - ax) * duel.KVu, Y: ay + (by - ay) * duel.KVu);
        duel.X = point.X;
        duel.Y = point.Y;
        return point;
    }

    /// <summary>
    /// Le clash se dessine au-dessus de l'ombre de chacun.
    /// </summary>
    public static void Draw(IGameTexture pixel)
    {
        // Returns early only when every effect list is empty. Vagues is not part of this check,
        // but it is only drawn inside beam duels.
        if (Duels.Count == 0 && Eclats.Count == 0 && Etincelles.Count == 0 && Mots.Count == 0 && Deviations.Count == 0 && Traits.Count == 0)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // Removes ended duels 400 ms after their end, and any duel older than 30 seconds.
        Duels.RemoveAll(duel => (duel.Fin != 0 && now - duel.Fin > 400) || now - duel.Debut > 30000);
        foreach (var duel in Duels)
        {
            if (duel.Fin != 0)
            {
                continue;
            }

            if (duel.Genre == Genre.Corps)
            {
                DessinerLEchange(pixel, duel, now);
            }
            else
            {
                DessinerLaLutte(pixel, duel, now);
            }
        }

        // Ils passent par-dessus les deux lutteurs, pour ne pas se perdre derrière eux.
        DessinerLesDeviations(pixel, now);
        DessinerLesTraits(pixel, now);
        DessinerLesEclats(pixel, now);
        DessinerLesEtincelles(pixel, now);

        // The circle, score and first hint are drawn only for duels the local player fights in,
        // after every other effect so they sit on top.
        var moi = Globals.Me;
        foreach (var duel in Duels)
        {
            if (duel.Fin != 0 || moi == null || (duel.A != moi.Id && duel.B != moi.Id))
            {
                continue;
            }

            // The previous circle is drawn first, so the new one paints over its fading ring.
            var (x, y) = PointDuCercle(duel);
            DessinerLeCercle(pixel, duel, duel.Ancien, x, y, now);
            DessinerLeCercle(pixel, duel, duel.Cercle, x, y, now);
            if (duel.Genre == Genre.Corps)
            {
                DessinerLeScore(pixel, duel, x, y - RayonDeDepart(duel) - 8, moi.Id == duel.A);
            }

            // PremierDit makes the AuBonMoment hint appear once per duel, when the first visible
            // circle shows.
            if (!duel.PremierDit && duel.Cercle is { } cercle && now >= cercle.Apparition)
            {
                duel.PremierDit = true;
                Mot(x, y - RayonDeDepart(duel) - 22, Intersect.Client.Localization.Strings.Clash.AuBonMoment, OrVif, 12, 1300);
            }
        }

        DessinerLesMots(now);
    }

    private static void DessinerLEchange(IGameTexture pixel, Duel duel, long now)
    {
        // Nothing is drawn for the first 160 ms, matching the delay in Cache.
        if (now - duel.Debut < 160)
        {
            return;
        }

        // Les lames se choquent à intervalles irréguliers, jamais au même rythme qu'elles-mêmes.
        if (now >= duel.ProchainImpact)
        {
            // The next impact comes 120 to 229 ms later.
            duel.ProchainImpact = now + 120 + Random.Shared.Next(110);
            // While a live circle is showing, impacts land 38 to 88 px to one side of the centre,
            // away from the ring. Otherwise they scatter over ±75 px.
            var certain = duel.Cercle is { } ligne && ligne.Fin == 0 && now >= ligne.Apparition;
            var x = certain
                ? duel.X + (Random.Shared.Next(2) == 0 ? -1 : 1) * (38 + (float)Random.Shared.NextDouble() * 50)
                : duel.X + ((float)Random.Shared.NextDouble() - 0.5f) * 150;
            // Vertical offset from −36 to +24 px, so impacts lean upward from the duel point.
            var y = duel.Y + ((float)Random.Shared.NextDouble() - 0.6f) * 60;
            Eclats.Add(new Eclat { X = x, Y = y, Debut = now, Force = 0.55f, Teinte = KiClair });
            Jaillir(x, y, 7, now, Random.Shared.Next(2) == 0 ? Or : Blanc, 0.1f);
            NouvelImpact(duel, x, y, now);
            if (!certain && (EstMoi(duel.A) || EstMoi(duel.B)))
            {
                CombatFeedback.StartShake(1.5f, 90);
            }

            if (Globals.Entities.TryGetValue(duel.A, out var lanceur) && lanceur != null && Random.Shared.Next(3) == 0)
            {
                CombatAudio.Play("coup.wav", lanceur, 0.12f);
            }
        }

        // Only two shadows exist, one per fighter.
        for (var i = 0; i < 2; i++)
        {
            var (courante, cible) = duel.Ombres[i];
            // Each shadow closes 35% of the gap to its target on every frame. For example, a gap
            // of 20 px becomes 13 px.
            courante += (cible - courante) * 0.35f;
            duel.Ombres[i] = (courante, cible);
            Ellipse(pixel, courante, duel.Sol, 7, 2.5f, new Color(80, 0, 0, 0));
        }
    }

    /// <summary>
    /// Un coup porté dessine l'éclair qui l'a rejoint, et les lames vont se ranger de part et d'autre
    /// de l'impact, sans se reformer au milieu.
    /// </summary>
    private static void NouvelImpact(Duel duel, float x, float y, long now)
    {
        // Links the previous impact to this one with a fading stroke. The first impact has no
        // earlier point, so it adds no stroke.
        if (duel.DernierImpact is (var dx, var dy))
        {
            Traits.Add((dx, dy, x, y, now));
        }

        duel.DernierImpact = (x, y);
        // Shadow targets are set 12 px on each side of the impact, with the side picked at random.
        var cote = Random.Shared.Next(2) == 0 ? 1f : -1f;
        duel.Ombres[0] = (duel.Ombres[0].X, x - 12 * cote);
        duel.Ombres[1] = (duel.Ombres[1].X, x + 12 * cote);
    }

    /// <summary>
    /// Le Ki contre le Ki : deux rayons que rien ne sépare, autour du point où ils se rejoignent.
    /// </summary>
    private static void DessinerLaLutte(IGameTexture pixel, Duel duel, long now)
    {
        // Eases the shown share 18% toward the target on every frame. For example, with KVu 0.5
        // and K 0.8, the next frame gives 0.554.
        duel.KVu += (duel.K - duel.KVu) * 0.18f;
        if (PointDeContact(duel) is not {} point)
        {
            return;
        }

        Globals.Entities.TryGetValue(duel.A, out var a);
        Globals.Entities.TryGetValue(duel.B, out var b);
        // A wave lives 160 ms: 140 ms of travel, then a short hold at the point where it bursts in
        // sparks on each frame.
        Vagues.RemoveAll(vague => now - vague.Debut > 160);
        foreach (var vague in Vagues)
        {
            if (vague.Duel != duel.A || (vague.DeA ? a : b) is not { } arrivee)
            {
                continue;
            }

            var (sx, sy) = Centre(arrivee);
            // Wave position runs from the sender's Centre to the contact point over 140 ms.
            var progression = Math.Clamp((now - vague.Debut) / 140f, 0f, 1f);
            var x = sx + (point.X - sx) * progression;
            var y = sy + (point.Y - sy) * progression;
            var rayon = vague.Forte ? 8f : 6f;
            Disque(pixel, x, y, rayon + 1, KiExterieur);
            Disque(pixel, x, y, rayon, KiMilieu);
            Disque(pixel, x, y, rayon * 0.6f, KiClair);
            Disque(pixel, x, y, rayon * 0.3f, Blanc);
            if (progression >= 1)
            {
                Jaillir(point.X, point.Y, 6, now, KiClair, 0.1f);
            }
        }

        // Le point où les rayons se joignent : un cercle de Ki qui vibre, avec des éclairs qui s'en
        // écartent et repartent dans le rayon de chacun.
        var pas = (int)(now / 45);
        // pas changes every 45 ms and drives the Hasard seeds, so the spikes and arcs hold their
        // shape for 45 ms and then jump to a new one.
        var pulsation = 10 + MathF.Sin(now / 45f) * 1.5f + pas % 2;
        // Twelve spikes around the core, with random angles and lengths, alternating between two
        // colours.
        for (var i = 0; i < 12; i++)
        {
            var angle = Hasard(i * 11 + pas) * MathF.PI * 2;
            var longueur = pulsation + 4 + Hasard(pas * 5 + i) * 9;
            Ligne(pixel, point.X, point.Y, point.X + MathF.Cos(angle) * longueur, point.Y + MathF.Sin(angle) * longueur, 2f,
                i % 2 == 0 ? KiExterieur : new Color(255, 138, 43, 226));
        }

        // Four nested discs form the glowing core. Each inner disc is drawn on top of the larger
        // one before it.
        Disque(pixel, point.X, point.Y, pulsation + 1, new Color(255, 90, 75, 214));
        Disque(pixel, point.X, point.Y, pulsation * 0.8f, new Color(255, 159, 184, 255));
        Disque(pixel, point.X, point.Y, pulsation * 0.55f, new Color(255, 233, 230, 255));
        Disque(pixel, point.X, point.Y, pulsation * 0.3f, Blanc);

        // Three jagged arcs leave the core, flattened vertically to 80%.
        for (var i = 0; i < 3; i++)
        {
            var angle = Hasard(pas * 3 + i) * MathF.PI * 2;
            var longueur = pulsation + 6 + Hasard(i + pas) * 10;
            Eclair(pixel, point.X, point.Y, point.X + MathF.Cos(angle) * longueur, point.Y + MathF.Sin(angle) * longueur * 0.8f, i % 2 == 0 ? Blanc : KiClair, pas * 13 + i);
        }

        // Roughly one frame in three adds two sparks at the core.
        if (Random.Shared.Next(3) == 0)
        {
            Jaillir(point.X, point.Y, 2, now, Random.Shared.Next(2) == 0 ? KiClair : Blanc, 0.12f);
        }
    }

    /// <summary>
    /// Le rayon tombé sur la garde en repart dévié quelques instants, tant que le tireur le tient.
    /// </summary>
    private static void DessinerLesDeviations(IGameTexture pixel, long now)
    {
        // Il finit quand le tireur, ou la garde, ne sont plus dans le même royaume.
        Deviations.RemoveAll(deviation =>
        {
            // A deflection ends after 3.5 s, or when the shooter is no longer a Player that
            // IsBeaming, or when the guard is gone.
            return now - deviation.Debut > 3500 ||
                !Globals.Entities.TryGetValue(deviation.Tireur, out var tireur) ||
                tireur is not Player { IsBeaming: true } ||
                !Globals.Entities.TryGetValue(deviation.Garde, out var ligne) || ligne == null;
        });

        foreach (var deviation in Deviations)
        {
            // The removal pass above has just confirmed that both ids are present, so these
            // indexers find them.
            var tireur = Globals.Entities[deviation.Tireur];
            var ligne = Globals.Entities[deviation.Garde];
            var (gx, gy) = Centre(tireur);
            var (mx, my) = Centre(ligne);
            // The heading is the shooter-to-guard direction turned by Biais degrees.
            var cap = MathF.Atan2(my - gy, mx - gx) + deviation.Biais * MathF.PI / 180;

            // La pointe s'écarte de la ligne, vite à l'origine, puis elle flotte là où le sort la laisse.
            var progression = Math.Clamp((now - deviation.Debut) / 180f, 0f, 1f);
            // The deflected beam grows from the guard's Centre to 130 px over 180 ms, then holds.
            var longueur = 130 * progression;
            var x = mx + MathF.Cos(cap) * longueur;
            var y = my + MathF.Sin(cap) * longueur;

            // Il pulse : un rayon que l'on vient de dévier n'a pas la même tenue qu'un rayon posé.
            var pulsation = MathF.Sin(now / 40f) * 0.8f;
            // Four strokes get thinner and brighter toward the centre. Only the two outer ones
            // pulse.
            Ligne(pixel, mx, my, x, y, 9f + pulsation, KiExterieur);
            Ligne(pixel, mx, my, x, y, 6f + pulsation, KiMilieu);
            Ligne(pixel, mx, my, x, y, 3f, KiClair);
            Ligne(pixel, mx, my, x, y, 1.5f, Blanc);

            // The tip glow appears once the beam has reached its full length.
            if (progression >= 1)
            {
                var cone = 7f + MathF.Sin(now / 50f) * 2f;
                Disque(pixel, x, y, cone + 2, KiExterieur);
                Disque(pixel, x, y, cone, KiMilieu);
                Disque(pixel, x, y, cone * 0.55f, Blanc);
                if (Random.Shared.Next(2) == 0)
                {
                    Jaillir(x, y, 3, now, KiClair, 0.14f);
                }
            }

            if (Random.Shared.Next(2) == 0)
            {
                Jaillir(mx, my, 2, now, Random.Shared.Next(2) == 0 ? Or : KiClair, 0.12f);
            }
        }
    }

    /// <summary>
    /// Le cercle de frappe : un anneau net qui rétrécit vers une cible, or ou blanc selon le moment,
    /// puis or, blanc ou rouge selon la note une fois touché. L'échelle du cercle règle sa fenêtre et sa cible.
    /// </summary>
    private static void DessinerLeCercle(IGameTexture pixel, Duel duel, Cercle? cercle, float x, float y, long now)
    {
        // Draws nothing for a missing circle or before it appears.
        if (cercle == null || now < cercle.Apparition)
        {
            return;
        }

        // Fades in over 120 ms after Apparition. After Fin it fades out over 220 ms, and it stops
        // drawing once it is nearly invisible.
        var apparition = MathF.Min(1f, (float)(now - cercle.Apparition) / 120f);
        if (cercle.Fin != 0)
        {
            apparition *= MathF.Max(0f, 1f - (float)(now - cercle.Fin) / 220f);
        }

        if (apparition <= 0.01f)
        {
            return;
        }

        // Options.Instance is read here without a null check.
        var options = Options.Instance.Combat.Clash;
        var rayon = RayonDe(duel);
        // Speed of the shrinking ring in pixels per ms. For a body duel with Duree 800, it is (36
        // − 10) / 800 = 0.0325.
        var vitesse = (RayonDeDepart(duel) - rayon) / Math.Max(1, cercle.Duree);
        // Signed time from the target, negative while approaching. After a strike it is frozen at
        // the strike time, so the ring stops there.
        var reste = (cercle.Frappe ?? now) - cercle.Cible;
        var tolere = options.BienMs * cercle.Echelle;
        var parfait = options.ParfaitMs * cercle.Echelle;
        // Brightens the window bands while the ring is inside the good window and has not been
        // struck yet.
        var surLeCoup = cercle.Frappe == null && cercle.Fin == 0 && Math.Abs(reste) <= tolere;

        // La fenêtre touchée en fond, le bord du cercle dedans et le point qui se ferme au-dessus.
        Anneau(pixel, x, y, rayon, Math.Max(1, 2 * tolere * vitesse), Fondu(Blanc, apparition * (surLeCoup ? 0.3f : 0.16f)));
        // Band thicknesses equal the distance the ring travels across each window. For example,
        // with a tolerance of 100 ms at 0.0325 px/ms, the band is 6.5 px wide.
        Anneau(pixel, x, y, rayon, Math.Max(1, 2 * parfait * vitesse), Fondu(OrVif, apparition * (surLeCoup ? 0.95f : 0.5f)));

        // At Apparition, reste = −Duree, which gives the start radius. At the target it gives
        // RayonDe. The ring keeps shrinking until 40 ms past the good window, and its radius never
        // goes below 1.
        var cible = Math.Max(1f, rayon - Math.Min(reste, (long)tolere + 40) * vitesse);
        // After a strike, the colour shows the grade. Before that, the ring is gold inside the
        // perfect window and white outside it.
        var couleur = cercle.Frappe != null ? cercle.Note switch { 2 => OrVif, 1 => Blanc, _ => Rouge } :
            Math.Abs(reste) <= parfait ? OrVif : Blanc;
        Anneau(pixel, x, y, cible, 2.4f, Fondu(Nuit, apparition * 0.8f));
        Anneau(pixel, x, y, cible, 1.3f, Fondu(couleur, apparition));

        // The key hint shows only while the circle can still be struck.
        if (cercle.Frappe == null && cercle.Fin == 0)
        {
            DessinerLaTouche(pixel, x, y + rayon + 9, apparition);
        }
    }

    /// <summary>
    /// La touche à appuyer : une pastille sous le cercle de frappe, avec la touche même du joueur.
    /// </summary>
    private static void DessinerLaTouche(IGameTexture pixel, float x, float y, float alpha)
    {
        // La touche du pad quand c'en est une : en combat on le tient souvent sans le clavier, et un E
        // passerait alors pour une invitation qu'on ne peut pas tenir.
        var touche = Manette.EnUsage ? "B" : Touches.NomDe(Control.AttackInteract) ?? "E";
        // The chip width grows 4 px per character, with a minimum of 9 px.
        var largeur = Math.Max(9f, 5 + touche.Length * 4f);
        Rect(pixel, x - largeur / 2 - 1, y - 5.5f, largeur + 2, 11, Fondu(Nuit, alpha));
        Rect(pixel, x - largeur / 2, y - 4.5f, largeur, 9, Fondu(new Color(255, 242, 242, 242), alpha));
        Ecrire(touche, x, y, 8, Fondu(Nuit, alpha), null);
    }

    /// <summary>
    /// Les coups gagnés, et qui est près de la victoire : un disque par manche, rempli de la couleur du joueur.
    /// </summary>
    private static void DessinerLeScore(IGameTexture pixel, Duel duel, float x, float y, bool moiA)
    {
        // At least one pip pair is drawn, even when CoupsGagnants is 0 or less.
        var manches = Math.Max(1, Options.Instance.Combat.Clash.CoupsGagnants);
        var miens = moiA ? duel.ScoreA : duel.ScoreB;
        var siens = moiA ? duel.ScoreB : duel.ScoreA;
        // The local player's pips run leftward from the centre, and the opponent's run rightward.
        // Won rounds are filled; the others use a dimmer colour.
        for (var i = 0; i < manches; i++)
        {
            Rect(pixel, x - 8 - (i + 1) * 7, y - 2, 5, 4, i < miens ? Bleu : new Color(70, 108, 203, 255));
            Rect(pixel, x + 8 + i * 7, y - 2, 5, 4, i < siens ? Pourpre : new Color(70, 211, 107, 255));
        }
    }

    /// <summary>
    /// Le trait de l'éclair entre deux impacts, qui s'efface depuis son départ.
    /// </summary>
    private static void DessinerLesTraits(IGameTexture pixel, long now)
    {
        // A stroke lasts 130 ms. In each tuple, the second pair holds the end point.
        Traits.RemoveAll(trait => now - trait.Debut > 130);
        foreach (var (ax, ay, bx, by, debut) in Traits)
        {
            var progression = (now - debut) / 130f;
            // One step per pixel along the longer axis. The stroke erases from its start as
            // progression grows, and a second, fainter row is drawn 3 px lower.
            for (float pas = 0, etapes = Math.Max(1, MathF.Max(MathF.Abs(bx - ax), MathF.Abs(by - ay))); pas <= etapes; pas++)
            {
                var position = pas / etapes;
                if (position < progression)
                {
                    continue;
                }

                Rect(pixel, ax + (bx - ax) * position, ay + (by - ay) * position, 1, 1, Fondu(new Color(255, 234, 246, 255), 0.6f * (1 - progression)));
                Rect(pixel, ax + (bx - ax) * position, ay + (by - ay) * position + 3, 1, 1, Fondu(new Color(255, 159, 200, 255), 0.6f * (1 - progression)));
            }
        }
    }

    private static void DessinerLesEclats(IGameTexture pixel, long now)
    {
        // A flash lasts 260 ms. Its ring grows with an ease-out curve: at half its life it has
        // reached 75% of its final size.
        Eclats.RemoveAll(eclat => now - eclat.Debut > 260);
        foreach (var eclat in Eclats)
        {
            var progression = (now - eclat.Debut) / 260f;
            var force = eclat.Force;

            // Un anneau qui grandit et se mange, et quatre rayons en croix qui raccourcissent.
            Anneau(pixel, eclat.X, eclat.Y, 3 + (16 + 14 * force) * (1 - (1 - progression) * (1 - progression)), 1.5f, Fondu(Blanc, 1 - progression));
            // The cross and centre dot show only in the first 45% of the flash, shrinking and
            // fading as they go.
            if (progression < 0.45f)
            {
                var force2 = 1 - progression / 0.45f;
                for (var i = 0; i < 4; i++)
                {
                    var angle = i * MathF.PI / 2 + 0.4f;
                    var longueur = (10 + 6 * force) * force2 + 3;
                    Ligne(pixel, eclat.X, eclat.Y, eclat.X + MathF.Cos(angle) * longueur, eclat.Y + MathF.Sin(angle) * longueur, 1.6f, Fondu(Or, force2));
                }

                Disque(pixel, eclat.X, eclat.Y, (5 + 3 * force) * force2 + 1, Fondu(Blanc, force2));
                Disque(pixel, eclat.X, eclat.Y, (2 + 1.5f * force) * force2 + 0.6f, Fondu(eclat.Teinte, force2));
            }
        }
    }

    private static void DessinerLesEtincelles(IGameTexture pixel, long now)
    {
        // A spark lasts 380 ms.
        Etincelles.RemoveAll(etincelle => now - etincelle.Debut > 380);
        foreach (var (x, y, vx, vy, debut, couleur) in Etincelles)
        {
            var age = now - debut;
            // Straight drift plus a small term in age squared that pulls the spark downward. The
            // alpha falls linearly to zero at 380 ms.
            Rect(pixel, MathF.Round(x + vx * age), MathF.Round(y + vy * age + 0.00012f * age * age), 1, 1, Fondu(couleur, 1 - age / 380f));
        }
    }

    /// <summary>
    /// Queues a floating word. Durations shorter than 200 ms are raised to 200.
    /// </summary>
    private static void Mot(float x, float y, string texte, Color couleur, int taille, long dureeMs = 650)
    {
        Mots.Add((x, y, Timing.Global.Milliseconds, Math.Max(200L, dureeMs), texte, couleur, taille));
        // At most 12 words are kept, and the oldest is dropped first.
        if (Mots.Count > 12)
        {
            Mots.RemoveAt(0);
        }
    }

    /// <summary>
    /// Expired words are removed before drawing.
    /// </summary>
    private static void DessinerLesMots(long now)
    {
        Mots.RemoveAll(mot => now - mot.Debut > mot.DureeMs);
        foreach (var (x, y, debut, dureeMs, texte, couleur, taille) in Mots)
        {
            var age = Math.Max(0L, now - debut);
            var progression = (float)age / dureeMs;
            // Starts at 1.35× size and settles to 1× over 110 ms.
            var echelle = age < 110 ? 1.35f - 0.35f * (age / 110f) : 1f;
            // Fully opaque for the first 65% of the word's life, then fades linearly to zero.
            var alpha = progression < 0.65f ? 1f : 1f - (progression - 0.65f) / 0.35f;
            // The word rises by 8·√progression px, fast at first and then slower, with a dark
            // outline drawn at the same alpha.
            Ecrire(texte, x, y - 8 * MathF.Sqrt(progression), taille, Fondu(couleur, alpha), Fondu(new Color(255, 20, 10, 0), alpha), echelle);
        }
    }

    /// <summary>
    /// Skips drawing when there is no renderer or the font could not be loaded.
    /// </summary>
    private static void Ecrire(string texte, float x, float y, int taille, Color couleur, Color? contour, float echelle = 1f)
    {
        if (Core.Graphics.Renderer is not { } rendu)
        {
            return;
        }

        // ??= tries to load the font again on each call while it is still null.
        _police ??= Globals.ContentManager.GetFont("rajdhanibold");
        if (_police is not { } police)
        {
            return;
        }

        // Text is centred on (x, y) using its measured size.
        var mesure = rendu.MeasureText(texte, police, taille, echelle);
        var gauche = x - mesure.X / 2;
        var haut = y - mesure.Y / 2;
        TexteMonde.Lisse(() => rendu.DrawString(
            texte, police, taille, gauche, haut, echelle, couleur, true, null, contour ?? Color.Transparent
        ));
    }

    /// <summary>
    /// Adds a burst of sparks in random directions, each with 0.4× to 1.4× the base speed.
    /// </summary>
    private static void Jaillir(float x, float y, int nombre, long maintenant, Color couleur, float vitesse)
    {
        for (var i = 0; i < nombre; i++)
        {
            var angle = (float)(Random.Shared.NextDouble() * Math.PI * 2);
            var force = vitesse * (0.4f + (float)Random.Shared.NextDouble());
            Etincelles.Add((x, y, MathF.Cos(angle) * force, MathF.Sin(angle) * force, maintenant, couleur));
        }

        // The sparks list is capped at 600, and the oldest are dropped first.
        if (Etincelles.Count > 600)
        {
            Etincelles.RemoveRange(0, Etincelles.Count - 600);
        }
    }

    /// <summary>
    /// Keeps R, G and B and scales only the alpha, which is the first constructor argument, clamped
    /// to 0–255.
    /// </summary>
    private static Color Fondu(Color couleur, float alpha) => new((int)Math.Clamp(couleur.A * alpha, 0, 255), couleur.R, couleur.G, couleur.B);

    /// <summary>
    /// Every shape in this class ends here: one stretch of the pixel texture in additive blend.
    /// </summary>
    private static void Rect(IGameTexture pixel, float x, float y, float largeur, float hauteur, Color couleur)
    {
        if (couleur.A <= 0)
        {
            return;
        }

        // Fully transparent colours are skipped before drawing.
        Core.Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), new FloatRect(x, y, largeur, hauteur), couleur, null, GameBlendModes.Add);
    }

    /// <summary>
    /// A filled disc built from one-pixel-high horizontal runs.
    /// </summary>
    private static void Disque(IGameTexture pixel, float cx, float cy, float rayon, Color couleur)
    {
        // Tiny radii fall back to a single pixel.
        if (rayon <= 0.5f)
        {
            Rect(pixel, cx, cy, 1, 1, couleur);
            return;
        }

        // For each row dy, the half-width comes from the circle equation. Rows narrower than half
        // a pixel are skipped.
        var ligne = (int)MathF.Ceiling(rayon);
        for (var dy = -ligne; dy <= ligne; dy++)
        {
            var demi = MathF.Sqrt(MathF.Max(0, rayon * rayon - dy * dy));
            if (demi >= 0.5f)
            {
                Rect(pixel, MathF.Round(cx - demi), MathF.Round(cy + dy), MathF.Round(demi * 2), 1, couleur);
            }
        }
    }

    /// <summary>
    /// Same scanline fill as Disque, with the half-width scaled by rx/ry. ry must be greater than
    /// 0.
    /// </summary>
    private static void Ellipse(IGameTexture pixel, float cx, float cy, float rx, float ry, Color couleur)
    {
        var ligne = (int)MathF.Ceiling(ry);
        for (var dy = -ligne; dy <= ligne; dy++)
        {
            var demi = rx * MathF.Sqrt(MathF.Max(0, 1 - (dy * dy) / (ry * ry)));
            if (demi >= 0.5f)
            {
                Rect(pixel, MathF.Round(cx - demi), MathF.Round(cy + dy), MathF.Round(demi * 2), 1, couleur);
            }
        }
    }

    /// <summary>
    /// Stamps squares around the circle instead of drawing a path.
    /// </summary>
    private static void Anneau(IGameTexture pixel, float cx, float cy, float rayon, float epaisseur, Color couleur)
    {
        if (couleur.A <= 0 || rayon <= 0)
        {
            return;
        }

        var taille = MathF.Max(1, epaisseur);
        // At least 16 stamps, or about 2.4 per unit of radius. A radius of 10 gives 24.
        var pas = Math.Max(16, (int)(rayon * 2.4f));
        for (var i = 0; i < pas; i++)
        {
            var angle = i / (float)pas * MathF.PI * 2;
            Rect(pixel, cx + MathF.Cos(angle) * rayon - taille / 2, cy + MathF.Sin(angle) * rayon - taille / 2, taille, taille, couleur);
        }
    }

    /// <summary>
    /// Stamps one square per pixel of length. Squares are at least 1 px wide.
    /// </summary>
    private static void Ligne(IGameTexture pixel, float x1, float y1, float x2, float y2, float epaisseur, Color couleur)
    {
        // Zero-length lines still draw two stamps, because the step count is raised to 1.
        var etapes = (int)MathF.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        etapes = Math.Max(1, etapes);
        var largeur = MathF.Max(1, epaisseur);
        for (var i = 0; i <= etapes; i++)
        {
            var progression = i / (float)etapes;
            Rect(pixel, x1 + (x2 - x1) * progression - largeur / 2, y1 + (y2 - y1) * progression - largeur / 2, largeur, largeur, couleur);
        }
    }

    /// <summary>
    /// A four-segment zigzag whose three inner points are shifted up to ±3 px. The graine seed
    /// keeps the shape fixed for that seed.
    /// </summary>
    private static void Eclair(IGameTexture pixel, float x1, float y1, float x2, float y2, Color couleur, int graine)
    {
        var x = x1;
        var y = y1;
        for (var i = 1; i <= 4; i++)
        {
            var progression = i / 4f;
            var px = x1 + (x2 - x1) * progression + (i < 4 ? (Hasard(graine * 7 + i) - 0.5f) * 6 : 0);
            var py = y1 + (y2 - y1) * progression + (i < 4 ? (Hasard(graine * 13 + i) - 0.5f) * 6 : 0);
            Ligne(pixel, x, y, px, py, 1f, couleur);
            x = px;
            y = py;
        }
    }

    /// <summary>
    /// Repeatable pseudo-random value in [0, 1) for a given integer: the fractional part of a
    /// scaled sine. The same n always gives the same value.
    /// </summary>
    private static float Hasard(int n)
    {
        var valeur = MathF.Sin(n * 12.9898f + 78.233f) * 43758.5453f;
        return valeur - MathF.Floor(valeur);
    }

    /// <summary>
    /// Palette colours are given as (alpha, red, green, blue).
    /// </summary>
    private static readonly Color Blanc = new(255, 255, 255, 255);
    private static readonly Color Or = new(255, 255, 226, 150);
    private static readonly Color OrVif = new(255, 255, 211, 92);
    private static readonly Color Bleu = new(255, 108, 203, 255);
    private static readonly Color Pourpre = new(255, 211, 107, 255);
    private static readonly Color Rouge = new(255, 255, 123, 110);
    private static readonly Color Nuit = new(255, 5, 7, 13);
    private static readonly Color KiExterieur = new(255, 47, 123, 255);
    private static readonly Color KiMilieu = new(255, 108, 203, 255);
    private static readonly Color KiClair = new(255, 207, 244, 255);

    /// <summary>
    /// Corps is the timed-strike clash, and Rayons is the beam struggle.
    /// </summary>
    private enum Genre
    {
        Corps = 0,
        Rayons = 1,
    }

    /// <summary>
    /// Un duel en cours : deux lutteurs au contact pour <see cref="Genre.Corps"/>, ou deux rayons qui
    /// s'affrontent pour <see cref="Genre.Rayons"/>.
    /// </summary>
    private sealed class Duel
    {
        /// <summary>
        /// Defaults to Corps, so only OuvrirLeContact sets Rayons.
        /// </summary>
        public Genre Genre;
        public Guid A;
        public Guid B;
        public long Debut;
        public long OuvertureMs;
        public float X;
        public float Y;
        public float Sol;
        public Cercle? Cercle;
        public Cercle? Ancien;
        public bool PremierDit;
        public int ScoreA;
        public int ScoreB;
        /// <summary>
        /// 0 while the duel is live, and the end time once it has ended.
        /// </summary>
        public long Fin;
        public long ProchainImpact;
        /// <summary>
        /// Each entry is (current x, target x) for a fighter's shadow, despite the field names.
        /// </summary>
        public (float X, float Y)[] Ombres = { (0f, 0f), (0f, 0f) };
        /// <summary>
        /// K is the server's share along the beams, and KVu is the eased value that is drawn.
        /// </summary>
        public float K = 0.5f;
        public float KVu = 0.5f;
        public (float X, float Y)? DernierImpact;
    }

    /// <summary>
    /// One timed strike: the ring appears at Apparition and reaches its target Duree ms later.
    /// </summary>
    private sealed class Cercle
    {
        public int Numero;
        public long Apparition;
        public int Duree;
        /// <summary>
        /// La fenêtre de frappe est centrée sur <see cref="Apparition"/> + <see cref="Duree"/>.
        /// </summary>
        public long Cible => Apparition + Duree;

        /// <summary>
        /// Null until the local player strikes or a miss is recorded.
        /// </summary>
        public long? Frappe;
        /// <summary>
        /// 0 for a miss, 1 for good, 2 for perfect.
        /// </summary>
        public byte Note;
        /// <summary>
        /// Multiplies both hit windows, 0.3–3 as clamped in NouveauCercle.
        /// </summary>
        public float Echelle = 1f;
        public long Fin;
    }

    /// <summary>
    /// A short flash of ring and cross. Force scales its size.
    /// </summary>
    private sealed class Eclat
    {
        public float X;
        public float Y;
        public long Debut;
        public float Force;
        public Color Teinte = Blanc;
    }

    /// <summary>
    /// A push travelling along one beam toward the contact point.
    /// </summary>
    private sealed class Vague
    {
        /// <summary>
        /// Holds the A id of the duel it belongs to. DessinerLaLutte matches it against duel.A.
        /// </summary>
        public Guid Duel;
        public bool DeA;
        public bool Forte;
        public long Debut;
    }

    /// <summary>
    /// A beam deflected from a guard, kept until it times out or either side disappears.
    /// </summary>
    private sealed class Deviation
    {
        public Guid Tireur;
        public Guid Garde;
        /// <summary>
        /// Turn in degrees applied to the shooter-to-guard direction.
        /// </summary>
        public float Biais;
        public long Debut;
    }

    /// <summary>
    /// Shared state for the whole client. Packet handlers add to these lists, and Draw both prunes
    /// and paints them.
    /// </summary>
    private static readonly List<Duel> Duels = new();
    private static readonly List<Eclat> Eclats = new();
    /// <summary>
    /// Each tuple is a start point, an end point and a start time.
    /// </summary>
    private static readonly List<(float X, float Y, float Vx, float Vy, long Debut)> Traits = new();
    /// <summary>
    /// Each tuple is a start point, a velocity in px/ms, a start time and a colour.
    /// </summary>
    private static readonly List<(float X, float Y, float Vx, float Vy, long Debut, Color Couleur)> Etincelles = new();
    /// <summary>
    /// Each tuple is a position, a start time, a lifetime, the text, a colour and a size.
    /// </summary>
    private static readonly List<(float X, float Y, long Debut, long DureeMs, string Texte, Color Couleur, int Taille)> Mots = new();
    private static readonly List<Vague> Vagues = new();
    private static readonly List<Deviation> Deviations = new();
}
