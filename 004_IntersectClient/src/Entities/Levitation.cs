using Intersect.Client.Entities.Events;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Core;
using Intersect.Client.General;
using Intersect.Framework.Core.Timing;

namespace Intersect.Client.Entities;

/// <summary>
/// Events en levitation : tant qu'un event n'est pas traversable et possede une animation
/// Floating, il flotte en va-et-vient (cycle de 3,2 s) ; quand un dialogue s'ouvre avec lui,
/// il se pose. Couper() detache les 5 px du bas du corps (l'ombre) pour les dessiner a part.
/// </summary>
internal static class Levitation
{
    internal const int Ombre = 5;

    internal const float Amplitude = 3f;

    internal const int PeriodeMs = 3200;

    // Duree de l'eveil au debut d'un dialogue.
    internal const int EveilMs = 400;

    // Duree pendant laquelle l'event reste pose apres la fin du dialogue.
    internal const int ResteDeboutMs = 1200;

    internal enum Pose
    {
        Ordinaire,
        Levite,
        Eveil,
    }

    private sealed class Etat
    {
        public long Debut;
        public long Derniere;
        // Depart du cycle du va-et-vient, fixe a l'entree en vol.
        public long FlotteDepuis;
        // Hauteur du va-et-vient a l'instant ou le dialogue commence : la descente part de la.
        public float HauteurAuDebut;
        public Pose Pose = Pose.Levite;
    }

    private static readonly Dictionary<Guid, Etat> Etats = new();

    /// <summary>
    /// Decision pure de pose :
    /// - levite : aucun dialogue en cours ni recent ;
    /// - eveil : les EveilMs premiers du dialogue, ou juste apres la pause debout,
    ///   si l'event a l'animation d'eveil ;
    /// - ordinaire : pendant le dialogue et ResteDeboutMs apres.
    /// debut et derniere sont remis a 0 au retour en vol.
    /// </summary>
    internal static Pose Decider(
        bool enDiscussion,
        ref long debut,
        ref long derniere,
        long maintenant,
        bool aUnEveil)
    {
        if (enDiscussion)
        {
            // The dialogue start is set only once; later frames of the same dialogue keep the
            // original moment.
            if (debut == 0)
            {
                debut = maintenant;
            }

            derniere = maintenant;
        }

        if (debut == 0)
        {
            return Pose.Levite;
        }

        var attente = maintenant - derniere;
        // Stays landed while the dialogue is open and for ResteDeboutMs after its last frame.
        if (enDiscussion || attente < ResteDeboutMs)
        {
            return aUnEveil && (maintenant - debut < EveilMs) ? Pose.Eveil : Pose.Ordinaire;
        }

        // With an awakening animation, a further 400 ms of Eveil plays before taking flight again.
        if (aUnEveil && attente < ResteDeboutMs + 400)
        {
            return Pose.Eveil;
        }

        // Zeroing both marks that the next dialogue starts a fresh timeline.
        debut = 0;
        derniere = 0;
        return Pose.Levite;
    }

    /// <summary>Phase 0..1 du va-et-vient depuis l'entree en vol.</summary>
    internal static float Phase(long maintenant, long flotteDepuis) =>
        ((maintenant - flotteDepuis) % PeriodeMs) / (float)PeriodeMs;

    /// <summary>Hauteur du va-et-vient : 0 en debut de cycle, Amplitude a mi-cycle.</summary>
    internal static float HauteurDuVaEtVient(float phase) =>
        Amplitude * (1f - MathF.Cos(phase * MathF.PI * 2f)) / 2f;

    /// <summary>
    /// Decoupe les 5 px du bas de la source (l'ombre) quand l'event flotte, et donne la
    /// hauteur du corps au-dessus de l'ombre : Ombre + la hauteur du va-et-vient, arrondie
    /// au pixel ecran selon le zoom.
    /// </summary>
    public static bool Couper(
        Entity entite,
        ref Intersect.Client.Framework.GenericClasses.FloatRect source,
        out Intersect.Client.Framework.GenericClasses.FloatRect ombre,
        out float hauteur)
    {
        ombre = default;
        hauteur = 0f;
        var levite = entite.SpriteAnimation is
            Intersect.Client.Framework.Entities.SpriteAnimations.Floating or
            Intersect.Client.Framework.Entities.SpriteAnimations.VaEtVient;
        if (!levite
            || !Etats.TryGetValue(entite.Id, out var etat)
            || source.Height <= Ombre)
        {
            return false; // pas (ou plus) un event qui flotte : on rend la source telle quelle
        }

        ombre = new Intersect.Client.Framework.GenericClasses.FloatRect(
            source.X, source.Y + source.Height - Ombre, source.Width, Ombre);
        source = new Intersect.Client.Framework.GenericClasses.FloatRect(
            source.X, source.Y, source.Width, source.Height - Ombre);
        var maintenant = Global.Milliseconds;
        float brut;
        if (etat.Pose == Pose.Levite)
        {
            brut = HauteurDuVaEtVient(Phase(maintenant, etat.FlotteDepuis));
        }
        else if (etat.Debut != 0 && maintenant - etat.Debut < EveilMs)
        {
            // Debut du dialogue : la hauteur redescend de celle ou il etait,
            // en douceur sur EveilMs.
            var t = 1f - (maintenant - etat.Debut) / (float)EveilMs;
            // Squared easing: halfway through the awakening, the body is at a quarter of its
            // starting height.
            brut = etat.HauteurAuDebut * t * t;
        }
        else
        {
            brut = 0f;
        }

        var zoom = MathF.Max(1f, Intersect.Client.Core.Graphics.ZoomDeLaVue);
        // Snapping to screen pixels: at zoom 2 a height of 1.3 gives Round(2.6) / 2 = 1.5.
        hauteur = Ombre + MathF.Round(brut * zoom) / zoom;
        return true;
    }

    /// <summary>
    /// Dessine la bande d'ombre de la planche au bas du rectangle du corps.
    /// </summary>
    public static void DessinerLOmbre(
        Intersect.Client.Framework.Graphics.IGameTexture planche,
        Intersect.Client.Framework.GenericClasses.FloatRect ombre,
        Intersect.Client.Framework.GenericClasses.FloatRect corps,
        Color couleur)
    {
        Intersect.Client.Core.Graphics.DrawGameTexture(
            planche,
            ombre,
            new Intersect.Client.Framework.GenericClasses.FloatRect(
                corps.X, corps.Y + corps.Height - ombre.Height, ombre.Width, ombre.Height),
            couleur);
    }

    /// <summary>
    /// Tient la pose de l'event chaque frame : Floating en vol (cadre selon la phase),
    /// l'animation d'eveil (VaEtVient) pendant l'eveil, Idle a la place de Stunned sinon.
    /// Un event traversable est libere.
    /// </summary>
    public static void Tenir(Intersect.Client.Entities.Events.Event evenement, long maintenant)
    {
        if (evenement.Passable)
        {
            Etats.Remove(evenement.Id);
            return;
        }

        // Events without a Floating texture get no state and never levitate.
        if (!evenement.AnimatedTextures.TryGetValue(
                Intersect.Client.Framework.Entities.SpriteAnimations.Floating, out var planche) ||
            planche == null)
        {
            return;
        }

        if (!Etats.TryGetValue(evenement.Id, out var etat))
        {
            Etats[evenement.Id] = etat = new Etat();
        }

        var enDiscussion = false;
        foreach (var dialogue in Globals.EventDialogs)
        {
            if (dialogue.EventId == evenement.Id)
            {
                enDiscussion = true;
                break;
            }
        }

        // Captured before Decider, because Decider sets Debut; this is how the first dialogue
        // frame is detected.
        var avantDeboutEt = etat.Debut != 0;
        var pose = Decider(
            enDiscussion,
            ref etat.Debut,
            ref etat.Derniere,
            maintenant,
            evenement.AnimatedTextures.ContainsKey(
                Intersect.Client.Framework.Entities.SpriteAnimations.VaEtVient));
        if (!avantDeboutEt && etat.Debut != 0)
        {
            // Debut du dialogue : on retient la hauteur du va-et-vient d'ou part la descente.
            etat.HauteurAuDebut = HauteurDuVaEtVient(Phase(maintenant, etat.FlotteDepuis));
        }
        // Restarting the cycle puts the height at 0 on take-off, so the body rises from the ground
        // rather than jumping.
        if (pose == Pose.Levite && etat.Pose != Pose.Levite)
        {
            // Retour en vol : le cycle repart de zero.
            etat.FlotteDepuis = maintenant;
        }

        etat.Pose = pose;
        switch (pose)
        {
            case Pose.Levite:
                evenement.SpriteAnimation =
                    Intersect.Client.Framework.Entities.SpriteAnimations.Floating;
                var phase = Phase(maintenant, etat.FlotteDepuis);
                // Premier cadre dans la montee, second dans la descente.
                evenement.SpriteFrame = phase < 0.5f || evenement.SpriteFrames < 2 ? 0 : 1;
                break;

            case Pose.Eveil:
                evenement.SpriteAnimation =
                    Intersect.Client.Framework.Entities.SpriteAnimations.VaEtVient;
                evenement.SpriteFrame = 0;
                break;

            default:
                // Stunned is swapped for Idle only when an Idle texture exists.
                if (evenement.SpriteAnimation == Intersect.Client.Framework.Entities.SpriteAnimations.Stunned &&
                    evenement.AnimatedTextures.ContainsKey(
                        Intersect.Client.Framework.Entities.SpriteAnimations.Idle))
                {
                    evenement.SpriteAnimation =
                        Intersect.Client.Framework.Entities.SpriteAnimations.Idle;
                }

                break;
        }
    }
}
