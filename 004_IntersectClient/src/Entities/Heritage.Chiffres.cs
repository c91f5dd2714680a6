/*
 * Turns server action messages into floating combat numbers stored in Places, whose first _nombre
 * entries are exposed through Liste. Prendre filters by the Allure settings and remembers a
 * critical-word message per target, so the next damage number on that target becomes a Critique.
 * It sizes and colours each number from the attacker's coup kind and any pending number queued
 * with Attendre, then passes it through Naitre and Poser. For the local player's ray pins,
 * PoserLaSomme shows one running total instead, and CoupsEcrits lets only one number per attacker,
 * target and coup end count for that coup.
 */
using System;
using System.Globalization;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    internal static partial class Chiffres
    {
        internal const int MotRetenuMs = 300;

        internal const float DecalagePx = 10f;

        internal const float EcartACotePx = 8f;

        internal const float EcartAuDessusDuMotPx = 2f;

        internal const float ACoteDeLAuteurPx = 4f;

        internal const float GlissePxParMs = 0.15f;

        /// <summary>
        /// When CoupsEcrits reaches this size it is emptied wholesale rather than trimmed.
        /// </summary>
        internal const int CoupsEcritsMax = 64;

        internal const int MotsMesuresMax = 32;

        internal const float AuDessusPx = 12f;

        internal const float DecorAuDessusPx = 16f;

        internal const float DecorEnArrierePx = 4f;

        internal const float MargePx = 2f;

        internal const float NaissanceEchelle = 1.35f;

        internal const int RetourMs = 110;

        internal const float MonteePx = 14f;

        internal const float DecorMonteePx = 18f;

        internal const float PartDuFondu = 1f / 3f;

        internal const int OpaciteDesAutres = 60;

        internal const int ChiffresMax = 48;

        internal const int MotsMax = 64;

        internal const int AttendusMax = 16;

        /// <summary>
        /// Ray total at which PointsDuRayon reaches its full size.
        /// </summary>
        internal const int SommePleine = 600;

        internal static Action<Ecrit> Temoin;

        internal static Func<string, int, Mesure> Metre;

        internal static Func<string, int, (float, float)> MetreDesMots;

        private static int _nombre;

        private static int _encresVues;

        private static int _attendus;

        internal static int Nombre => _nombre;

        /// <summary>
        /// Span over the live entries of Places as they stand at the time of the call.
        /// </summary>
        internal static ReadOnlySpan<Chiffre> Liste => Places.AsSpan(0, _nombre);

        internal static int Mots => MotsRetenus.Count;

        internal static int EnAttente => _attendus;

        internal static bool Prendre(ActionMsgPacket paquet) => Prendre(paquet, Timing.Global.Milliseconds);

        /// <summary>
        /// Returns false when the packet yields nothing here: effects or numbers switched off, a
        /// message that is neither damage nor the critical word, an unknown target, or damage with
        /// no attacker id.
        /// </summary>
        internal static bool Prendre(ActionMsgPacket paquet, long maintenant)
        {
            var reglages = Options.Instance.Combat.Heritage;
            var allure = reglages.Allure;
            if (!allure.Actif || !allure.Chiffres)
            {
                return false;
            }

            var degat = EstUnDegat(paquet.Message);
            if (!degat && !EstLeMotDuCritique(paquet.Message))
            {
                return false;
            }

            if (!Combattant(paquet.EntityId, out var cible))
            {
                return false;
            }

            // The critical word draws nothing by itself; it is remembered for this target and
            // taken by PrendreLeMot on a later damage message.
            if (!degat)
            {
                RetenirLeMot(cible.Id, maintenant);
                return true;
            }

            if (paquet.AttackerId == Guid.Empty)
            {
                return false;
            }

            var me = Globals.Me;
            var mien = me != null && paquet.AttackerId == me.Id;
            var moi = me != null && cible.Id == me.Id;
            var ux = 0f;
            var uy = 0f;
            var coup = default(CoupHeritage);
            var auteurDuCoup = Guid.Empty;
            var positif = false;
            // Direction and coup kind need a known attacker that is not the target; otherwise
            // ux/uy stay 0 and auteurDuCoup stays empty.
            if (Globals.Entities.TryGetValue(paquet.AttackerId, out var auteur)
                && auteur != null
                && !ReferenceEquals(auteur, cible))
            {
                (ux, uy) = Coups.Sens(auteur, cible);
                coup = Coups.CoupDe(auteur, maintenant);
                auteurDuCoup = auteur.Id;
                // EstLeChiffreDuCoup runs, and writes into CoupsEcrits, for any attacker with a
                // known coup and before the mien and prediction checks, so the coup's number is
                // claimed even when positif ends up false.
                positif = coup != default(CoupHeritage)
                    && EstLeChiffreDuCoup(auteur, cible.Id)
                    && mien
                    && ImpactsPredits.EnAttente(cible.Id, maintenant) > 0;
            }

            var critique = PrendreLeMot(cible.Id, maintenant);

            var points = Points(coup, critique, allure);
            Color couleur = null;
            // A matching pending number from Attendre overrides size and colour; on a critical the
            // larger size wins and the colour stays null.
            if (PrendreLAttendu(paquet.AttackerId, cible.Id, maintenant, out var attenduPoints, out var attenduCouleur, positif))
            {
                points = critique ? Math.Max(points, attenduPoints) : attenduPoints;
                couleur = critique ? null : attenduCouleur;
            }

            // Damage to the local player is always red, whatever the pending colour was.
            if (moi)
            {
                couleur = Rouge;
            }

            if (mien)
            {
                var techniquesVu = reglages.TechniquesVu;
                // With the single-number ray option on and the target pinned by the local player,
                // a plain positive amount goes into the running total instead of a separate
                // number.
                if (techniquesVu != null
                    && techniquesVu.Actif
                    && techniquesVu.RayonUnSeulChiffre
                    && Rayon.CloueParMoi(cible.Id)
                    && Valeur(paquet.Message, out var touche))
                {
                    PoserLaSomme(cible, touche, ux, uy, reglages, maintenant);
                    return true;
                }
            }

            // A zero lifetime still reports the packet as handled, after the critical word and the
            // pending number have been taken.
            if (allure.ChiffreVieMs <= 0)
            {
                return true;
            }

            var (ecartX, ecartMilieu) = Ecarts(ux, uy, DecalagePx, AuDessusPx);
            // The local player's own damage text keeps the trimmed message, while other text goes
            // through Texte. DesAutres marks numbers not from the local player, not on them and
            // not on their current target. HauteurMin lifts Soulevee hits by SoulevePx.
            var chiffre = new Chiffre
            {
                Cible = cible.Id,
                Auteur = auteurDuCoup,
                Genre = critique ? Genre.Critique : Genre.Coup,
                Texte = moi ? paquet.Message.Trim() : Texte(paquet.Message),
                Points = points,
                EcartX = ecartX,
                EcartMilieu = ecartMilieu,
                HauteurMin = coup == CoupHeritage.Soulevee ? reglages.SoulevePx : 0f,
                MonteePx = MonteePx,
                Depart = maintenant,
                VieMs = allure.ChiffreVieMs,
                DesAutres = !mien && !moi && (me == null || cible.Id != me.TargetId),
                DeMoi = mien,
                Couleur = couleur,
            };
            Naitre(ref chiffre, cible.BodyWorldPos, Echanges.Hauteur(cible));
            Poser(chiffre);
            return true;
        }

        /// <summary>
        /// Claims a damage number as the one for the attacker's last coup, only when that coup
        /// targeted this entity and its end time differs from the one written for the pair.
        /// Example: a coup ending at 5000 on T; the first number finds nothing, returns true and
        /// writes 5000, while a second number sees 5000 and returns false.
        /// </summary>
        private static bool EstLeChiffreDuCoup(Entity auteur, Guid cibleId)
        {
            var finDuCoup = auteur.FinDuDernierCoupHeritage;
            var cle = (auteur.Id, cibleId);
            var finEcrite = CoupsEcrits.TryGetValue(cle, out var fin) ? (long?)fin : null;
            if (!AttendSonChiffre(auteur.CibleDuDernierCoupHeritage, cibleId, finDuCoup, finEcrite))
            {
                return false;
            }

            if (CoupsEcrits.Count >= CoupsEcritsMax)
            {
                CoupsEcrits.Clear();
            }

            CoupsEcrits[cle] = finDuCoup;
            return true;
        }

        internal static bool AttendSonChiffre(
            Guid cibleDuCoup,
            Guid cible,
            long finDuCoup,
            long? finEcrite
        )
        {
            if (cible == Guid.Empty || cibleDuCoup != cible)
            {
                return false;
            }

            // A null finEcrite never equals a long, so the first coup on a pair always passes.
            return finEcrite != finDuCoup;
        }

        /// <summary>
        /// Scales size linearly from coupPt, at least 1, up to rayonPt, never below that, as the
        /// total goes from 0 to SommePleine. Example: coupPt 10, rayonPt 22 and somme 300 give
        /// force 0.5 and 10 + 6 = 16; 600 or more gives 22.
        /// </summary>
        internal static int PointsDuRayon(long somme, int coupPt, int rayonPt)
        {
            var mini = Math.Max(
                1,
                coupPt
            );
            var maxi = Math.Max(mini, rayonPt);
            var force = Math.Clamp(
                somme / (float)SommePleine,
                0f,
                1f
            );
            return mini + (int)MathF.Round((maxi - mini) * force);
        }

        /// <summary>
        /// NumberStyles.None allows digits only, with no sign, spaces or separators, in the
        /// invariant culture; zero also fails, so only a strictly positive plain integer passes.
        /// </summary>
        internal static bool Valeur(string degat, out int valeur)
        {
            return int.TryParse(
                    Texte(degat),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out valeur
                )
                && valeur > 0;
        }

        private static void PoserLaSomme(
            Entity cible,
            int touche,
            float ux,
            float uy,
            HeritageOptions reglages,
            long maintenant
        )
        {
            var techniquesVu = reglages.TechniquesVu;
            if (techniquesVu.ChiffreRayonVieMs <= 0)
            {
                return;
            }

            var somme = (long)touche;
            // Default placement sits on the side away from the hit direction.
            var (cote, milieu) = Ecarts(-ux, -uy, 4f, DecorAuDessusPx);
            float tete;
            float pied;
            tete = 0f;
            pied = 0f;
            var arriere = DecorMonteePx;
            // Only the first entry on this target that carries a Somme is examined. If it is still
            // alive, its total is added and the new number starts where the old one currently is,
            // taking its offsets minus the rise so far and the remaining rise. If it has expired,
            // a fresh total starts. Example: an old Somme of 120 at age 200 plus a new hit of 45
            // gives the text 165.
            for (var index = 0; index < _nombre; index++)
            {
                ref var chiffre = ref Places[index];
                if (chiffre.Cible != cible.Id || chiffre.Somme <= 0)
                {
                    continue;
                }

                var age = maintenant - chiffre.Depart;
                if (age < 0L || age >= chiffre.VieMs)
                {
                    break;
                }

                var eleve = Montee(
                    age,
                    chiffre.VieMs,
                    chiffre.MonteePx
                );
                somme += chiffre.Somme;
                cote = chiffre.EcartX;
                milieu = chiffre.EcartMilieu - eleve;
                tete = chiffre.EcartTete - eleve;
                pied = chiffre.EcartPied;
                arriere = chiffre.MonteePx - eleve;
                break;
            }

            var rayon = new Chiffre
            {
                Cible = cible.Id,
                Auteur = Globals.Me?.Id ?? Guid.Empty,
                Genre = Genre.Coup,
                Texte = somme.ToString(CultureInfo.InvariantCulture),
                Points = PointsDuRayon(
                    somme,
                    reglages.Allure.ChiffreCoupPt,
                    techniquesVu.ChiffreRayonPt
                ),
                EcartX = cote,
                EcartMilieu = milieu,
                EcartTete = tete,
                EcartPied = pied,
                MonteePx = arriere,
                Depart = maintenant,
                VieMs = techniquesVu.ChiffreRayonVieMs,
                DesAutres = false,
                DeMoi = true,
                Couleur = Or,
                Somme = somme,
            };
            Naitre(ref rayon, cible.BodyWorldPos, Echanges.Hauteur(cible));
            Poser(rayon);
        }

        /// <summary>
        /// Same as the full overload, stamped with the current global clock.
        /// </summary>
        internal static void Attendre(Guid attaquantId, Guid cibleId, int points, Color couleur, int ms) =>
            Attendre(attaquantId, cibleId, points, couleur, ms, Timing.Global.Milliseconds);
    }
}
