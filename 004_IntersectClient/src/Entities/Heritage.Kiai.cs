/*
 * Plays the Kiai effect for an entity when an EchangePacket arrives. The caster's facing is
 * reduced to an axis, and the matching sprite band is checked before anything is drawn. If it is
 * ready, ground and body bands, a dust burst and a sound are emitted. Screen feedback is added
 * near the local player, and a damage number is scheduled. Each successful play is recorded in a
 * small, time-ordered array of recent cries, which Pousse, Blesse and SurPoussee read to link
 * later dashes and hits to that cry.
 */
using System;

using Intersect.Client.Core.Sounds;
using Intersect.Client.General;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    internal static class Kiai
    {
        internal const float SousLesPiedsPx = 2f;
        internal const int Grains = 7;
        internal const float GrainsDevantPx = 14f;
        internal const float PresDeMoiPx = 160f;
        internal const int ChiffreAttenduMs = 300;

        internal static readonly Heritage.Coups.Jet JetDesGrains =
            new(1.4f, 80f, 220f, 120f, 320, true);

        /// <summary>
        /// Only a purely downward axis (ux 0, uy positive) draws the body band in front of a body;
        /// every other direction uses the Sol layer.
        /// </summary>
        internal static Heritage.CoucheDEffet CoucheDuFront(float ux, float uy) =>
            ux == 0f && uy > 0f ? Heritage.CoucheDEffet.DevantUnCorps : Heritage.CoucheDEffet.Sol;

        /// <summary>
        /// The values are fractions of the dash duration. For a 400 ms dash, after-images are
        /// scheduled at 60 ms and 160 ms.
        /// </summary>
        internal static readonly float[] ImagesDeLaPoussee = [0.15f, 0.40f];
        internal const float ImageForce = 0.5f;
        internal const float ImageEcartPx = 12f;

        internal const int CrisMax = 16;
        internal const int PousseeMs = 450;
        internal const int ImageVieMs = 220;

        // Les cris gardent l'ordre d'arrivée.
        private static readonly (Guid Lanceur, long EnvoyeMs)[] Cris = new (Guid, long)[CrisMax];
        /// <summary>
        /// _cris is the number of valid entries at the front of Cris; slots past it are cleared.
        /// </summary>
        private static int _cris;

        internal static int CrisRetenus => _cris;

        // Renvoie true si le Kiai a été joué.
        internal static bool Jouer(Entity lanceur, EchangePacket paquet) =>
            JouerALHeure(lanceur, paquet, Timing.Global.Milliseconds);

        internal static (float Ux, float Uy) AxeDe(Direction sens)
        {
            var (ux, uy) = CorpsACorps.Vecteur(sens);
            return Coups.Sens(ux, uy);
        }

        /// <summary>
        /// Prefers the direction taken from the packet, then the caster's facing, then Down.
        /// EstUnSens relies on Up..DownRight being a contiguous range of the enum.
        /// </summary>
        internal static Direction SensDuFront(Direction dit, Direction regard) =>
            EstUnSens(dit) ? dit : EstUnSens(regard) ? regard : Direction.Down;

        private static bool EstUnSens(Direction sens) => sens >= Direction.Up && sens <= Direction.DownRight;

        internal static bool JouerALHeure(Entity lanceur, EchangePacket paquet, long maintenant)
        {
            var opts = Options.Instance.Combat.Heritage;
            var vu = opts.TechniquesVu;
            // Returns false with no effect on a null caster or packet, a disabled option, or a
            // DureeMs of zero or less.
            if (lanceur == default || paquet == default || !vu.Actif || !opts.Allure.Actif || paquet.DureeMs <= 0)
            {
                return false;
            }

            var axe = AxeDe(SensDuFront(HeritageRegles.SensDuKiai(paquet.Index), lanceur.DirectionFacing));
            var ux = axe.Ux;
            var uy = axe.Uy;

            // A nonzero horizontal component selects the "kiai" band, otherwise "kiai_v". This
            // check runs before any effect, so nothing is drawn or played if the band is not
            // ready.
            var son = ux != 0f ? "kiai" : "kiai_v";
            if (!Prete(son))
            {
                return false;
            }

            var pied = lanceur.Origin;

            Front(lanceur, pied.X, pied.Y, ux, uy, maintenant);
            CombatAudio.Play("strongcoup.wav", lanceur, 0.05f);

            // Feedback fires when the caster is the local player or is within 160 px of them.
            if (PresDeMoi(lanceur, pied.X, pied.Y))
            {
                CombatFeedback.ImpactHeritage(
                    vu.KiaiArretMs,
                    vu.KiaiSecousseDixiemes / 10f,
                    vu.KiaiSecousseMs,
                    ux, uy,
                    maintenant
                );
            }

            Heritage.Chiffres.Attendre(
                lanceur.Id, default, vu.ChiffreKiaiPt, Heritage.Chiffres.Casse, ChiffreAttenduMs, maintenant
            );
            // Recording comes last and happens only on success, so Pousse and Blesse only see
            // Kiais that were actually played.
            Noter(lanceur.Id, maintenant);

            return true;
        }

        private static bool Prete(string nom) =>
            Heritage.Bandes.Trouver(nom, out var bande) && Heritage.Bandes.Planche(in bande) != null;

        private static void Front(Entity lanceur, float x, float y, float ux, float uy, long maintenant)
        {
            var sol = ux != 0f;
            Heritage.Effets.Bande(
                sol ? "kiai_sol" : "kiai_sol_v", x, y,
                ux, uy,
                couche: default,
                echelle: 1f, corps: Guid.Empty, retardMs: 0, maintenant: maintenant
            );
            Heritage.Effets.Bande(
                sol ? "kiai" : "kiai_v", x, y + SousLesPiedsPx, ux, uy,
                CoucheDuFront(ux, uy),
                echelle: 1f,
                corps: lanceur.Id,
                retardMs: 0,
                maintenant: maintenant
            );

            // Grains start 14 px ahead along the horizontal axis only; y is unchanged. They are
            // thrown at the angle Atan2(uy, ux).
            Heritage.Particules.Lancer(
                x + ux * GrainsDevantPx, y, Grains, MathF.Atan2(uy, ux),
                JetDesGrains.Ouvert, JetDesGrains.VMin, JetDesGrains.VMax, JetDesGrains.Gravite,
                JetDesGrains.VieMs, Heritage.Coups.Poussiere(x, y), JetDesGrains.Tirets,
                float.NaN, 0, null, hasard: Client.General.Globals.Random, maintenant: maintenant
            );
        }

        private static bool PresDeMoi(Entity lanceur, float x, float y)
        {
            var moi = Client.General.Globals.Me;
            if (moi == default)
            {
                return false;
            }

            if (lanceur == moi)
            {
                return true;
            }

            var dx = moi.WorldPos.X - x;
            var dy = moi.WorldPos.Y - y;
            // Comparing squared distances avoids a square root: 160 px becomes 25600.
            return dx * dx + dy * dy < PresDeMoiPx * PresDeMoiPx;
        }

        /// <summary>
        /// True only for an age from 0 up to 449 ms; a timestamp in the future also returns false.
        /// </summary>
        private static bool Court(long depuis, long maintenant) => maintenant >= depuis && maintenant - depuis < PousseeMs;

        private static void Noter(Guid lanceur, long maintenant)
        {
            var ecrit = 0;
            // The compaction keeps only other casters' cries that are still within 450 ms. This
            // drops expired entries and the caster's previous cry, so each caster appears at most
            // once.
            for (var i = 0; i < _cris; i++)
            {
                if (Cris[i].Lanceur != lanceur && Court(Cris[i].EnvoyeMs, maintenant))
                {
                    Cris[ecrit++] = Cris[i];
                }
            }

            // ecrit reaches 16 only if all sixteen slots hold fresh cries from other casters. In
            // that case the oldest, at index 0, is shifted out to make room.
            if (ecrit == CrisMax)
            {
                Array.Copy(Cris, 1, Cris, 0, --ecrit);
            }

            Cris[ecrit++] = (lanceur, maintenant);
            // Trace: three entries, of which one has expired, one is fresh from another caster,
            // and one is this caster's. After compaction ecrit is 1, and appending makes it 2.
            // Slot 2 is cleared and _cris becomes 2.
            if (ecrit < _cris)
            {
                Array.Clear(Cris, ecrit, _cris - ecrit);
            }

            _cris = ecrit;
        }

        internal static bool Pousse(Guid lanceur, long maintenant)
        {
            if (lanceur == Guid.Empty)
            {
                return false;
            }

            for (var i = 0; i < _cris; i++)
            {
                if (Cris[i].Lanceur == lanceur && Court(Cris[i].EnvoyeMs, maintenant))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Works like Pousse, but the age limit is RefusSonEcartMs instead of PousseeMs.
        /// </summary>
        internal static bool Blesse(Guid lanceur, long maintenant)
        {
            if (lanceur == Guid.Empty)
            {
                return false;
            }

            for (var i = 0; i < _cris; i++)
            {
                if (Cris[i].Lanceur == lanceur &&
                    maintenant >= Cris[i].EnvoyeMs &&
                    maintenant - Cris[i].EnvoyeMs < RefusSonEcartMs)
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool SurPoussee(Entity entite, Dash glissade, int dureeMs, long maintenant)
        {
            // After-images are added only if the dash's author played a Kiai less than 450 ms ago.
            if (!Pousse(glissade.AuteurId, maintenant))
            {
                return false;
            }

            foreach (var coef in ImagesDeLaPoussee)
            {
                Heritage.Coups.ImagePlusTard(
                    entite.Id, (int)(dureeMs * coef), ImageVieMs, ImageForce,
                    Heritage.Mouvement.CremeDuLancer, ImageEcartPx, maintenant
                );
            }

            return true;
        }

        internal static void Oublier()
        {
            Array.Clear(Cris, 0, _cris);
            _cris = 0;
        }
    }
}
