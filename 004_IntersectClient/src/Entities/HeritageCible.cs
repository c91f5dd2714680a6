using System;
using Intersect.Client.General;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;

namespace Intersect.Client.Entities;

// Pendant un affrontement, le ciblage tient la cible de la série en cours et la récolte
// d'une ressource ne se déclenche plus de force. Sans l'Héritage actif, rien n'est retenu.
internal static partial class Heritage
{
    /// <summary>
    /// All of this returns nothing while HeritageRegles.Actif is false, except ViseParUnCoupArme,
    /// ChasseDePres and the helpers, which do not check it.
    /// </summary>
    internal static class Cible
    {
        /// <summary>
        /// Portée à laquelle un combattant agressif fait compter le joueur comme en combat,
        /// sans qu'il ait encore frappé : cinq cases.
        /// </summary>
        internal const float ChassePx = 5f * 32f;

        /// <summary>
        /// Portée à laquelle la cible de référence reste tenue : trois cases.
        /// </summary>
        internal const float ReferencePx = 3f * 32f;

        /// <summary>
        /// The half-angle is 1.2217306 rad (70°), so the arc spans 140°.
        /// </summary>
        private static readonly float CosinusDuDemiArc = MathF.Cos(1.2217306f);

        /// <summary>
        /// Le joueur est en combat : série en cours, visé par une arme, combattant agressif
        /// proche ou frappé récemment par un attaquant encore en vie.
        /// </summary>
        internal static bool EnCombat(Player moi)
        {
            // The checks are ordered from cheapest to dearest; the entity scan in ChasseDePres
            // runs only when no series is running and no weapon is aimed.
            return HeritageRegles.Actif
                   && (
                       SerieEnCours(moi)
                       || ViseParUnCoupArme(moi)
                       || ChasseDePres(moi)
                       || VientDEtreFrappe()
                   );
        }

        /// <summary>
        /// L'ennemi de la série en cours est encore en vie.
        /// </summary>
        internal static bool SerieEnCours(Player moi) =>
            HeritageRegles.Actif && EnVie(moi.EnnemiDeLaSerieHeritage);

        /// <summary>
        /// Une arme vise déjà le joueur.
        /// </summary>
        internal static bool ViseParUnCoupArme(Player moi) => Telegraphe.ArmeContre(moi.Id);

        /// <summary>
        /// Un PNJ agressif, visible et vivant, se trouve à moins de <see cref="ChassePx"/>.
        /// </summary>
        internal static bool ChasseDePres(Player moi)
        {
            // With no world position the player cannot be chased, so this returns false.
            if (!moi.PositionMonde(out var x, out var y))
            {
                return false;
            }

            foreach (var entite in Globals.Entities.Values)
            {
                // Only aggressive global entities count; critters and entities that are dying or
                // hidden are skipped.
                if (entite == null || ReferenceEquals(entite, moi) ||
                    entite.Type != EntityType.GlobalEntity || entite is Critter ||
                    entite.Aggression != NpcAggression.Aggressive || entite.IsDying || entite.IsHidden)
                {
                    continue;
                }

                if (entite.PositionMonde(out var ex, out var ey) && AMoinsDe(ex - x, ey - y, ChassePx))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Quelqu'un a frappé le joueur il y a peu et reste en vie.
        /// </summary>
        internal static bool VientDEtreFrappe() =>
            CoupRecuCompte(
                Timing.Global.Milliseconds, Heritage.DernierCoupRecuA,
                Options.Instance.Combat.Heritage.EnCombatMs, EnVie(Heritage.DernierAttaquantId)
            );

        /// <summary>
        /// Le coup reçu compte encore : l'attaquant est en vie et le coup date de moins de
        /// <paramref name="enCombatMs"/>.
        /// </summary>
        internal static bool CoupRecuCompte(long maintenant, long recuA, int enCombatMs, bool attaquantEnVie) =>
            attaquantEnVie && maintenant >= recuA && maintenant - recuA < enCombatMs;

        /// <summary>Entité connue du joueur local, qui n'est pas en train de mourir ou masquée.</summary>
        internal static bool EnVie(Guid entiteId) =>
            entiteId != Guid.Empty &&
            Globals.Entities.TryGetValue(entiteId, out var entite) &&
            entite is { IsDying: false, IsHidden: false };

        /// <summary>
        /// Squared distances avoid a square root. A distance exactly equal to the limit does not
        /// count.
        /// </summary>
        internal static bool AMoinsDe(float ecartX, float ecartY, float distance) =>
            ecartX * ecartX + ecartY * ecartY < distance * distance;

        /// <summary>
        /// En combat, les ressources sont ignorées, sauf si une récolte est déjà en cours.
        /// </summary>
        internal static bool IgnoreLesRessources(Player moi) => EnCombat(moi) && !moi.RecolteDejaEnCours;

        /// <summary>
        /// La cible de référence, tant qu'elle est l'ennemi de la série en cours ; sinon vide.
        /// </summary>
        internal static Guid ReferenceDe(Player moi) =>
            HeritageRegles.Actif &&
            ReferenceId != Guid.Empty &&
            moi.EnnemiDeLaSerieHeritage == ReferenceId
                ? ReferenceId
                : Guid.Empty;

        /// <summary>
        /// The reference stays held strictly inside three tiles, which is 96 px.
        /// </summary>
        internal static bool ReferenceAPortee(float ecartX, float ecartY) => AMoinsDe(ecartX, ecartY, ReferencePx);

        /// <summary>
        /// La meilleure prise l'emporte si elle est devant ou s'il n'y a pas de référence ;
        /// sinon la référence est gardée.
        /// </summary>
        internal static T Reference<T>(T meilleure, bool meilleureDevant, T reference) where T : class =>
            meilleureDevant || reference == null ? meilleure : reference;

        /// <summary>
        /// L'écart tombe dans l'arc de 140° centré sur le regard (ou est trop court pour en
        /// juger).
        /// </summary>
        internal static bool DansLArc(float ecartX, float ecartY, Direction regard)
        {
            var (x, y) = CorpsACorps.Vecteur(regard);
            var longueur = MathF.Sqrt(ecartX * ecartX + ecartY * ecartY);
            // A zero-length gap, or a facing with no vector such as Direction.None, counts as
            // inside the arc.
            if (longueur < 1e-3f || (x == 0f && y == 0f))
            {
                return true;
            }

            // The normalized dot product is compared with cos 70°, about 0.342.
            return (ecartX * x + ecartY * y) / longueur >= CosinusDuDemiArc;
        }

        /// <summary>
        /// Garde le regard si l'écart est dans son arc, sinon se tourne vers l'écart.
        /// </summary>
        internal static Direction RegardVers(float ecartX, float ecartY, Direction regard)
        {
            if (DansLArc(ecartX, ecartY, regard))
            {
                return regard;
            }

            var corps = CorpsACorps.DirectionVers(ecartX, ecartY);
            // If no body direction comes from the gap, the current facing is kept.
            return corps == Direction.None ? regard : corps;
        }

        /// <summary>
        /// Désigner une autre cible que la référence lâche celle-ci.
        /// </summary>
        internal static void CibleDesignee(Player joueur, Guid cibleId)
        {
            // Only the local player's designation can drop the reference.
            if (!HeritageRegles.Actif || !ReferenceEquals(joueur, Globals.Me))
            {
                return;
            }

            // Clearing the target (Guid.Empty) or choosing the reference again keeps it.
            if (cibleId != Guid.Empty && cibleId != ReferenceId)
            {
                ReferenceId = Guid.Empty;
            }
        }

        /// <summary>
        /// Allonge de ciblage vers un candidat : celle du contre s'il serait demandé vers lui,
        /// ou la recolle de la référence, la plus grande des deux.
        /// </summary>
        internal static float AllongePour(Player moi, Entity candidat, float ecartX, float ecartY)
        {
            if (!HeritageRegles.Actif)
            {
                return 0f;
            }

            // The counter's reach applies only when a counter would actually be requested toward
            // this candidate.
            var allonge = moi.DemandeHeritageContre(ecartX, ecartY).coup == CoupHeritage.Contre
                ? HeritageRegles.Table(CoupHeritage.Contre).AllongePx
                : 0f;

            return MathF.Max(allonge, RecollePour(moi, candidat));
        }

        /// <summary>
        /// Recolle vers la cible de référence de la série en cours, tant que le joueur ne tient
        /// pas de direction pour l'élan.
        /// </summary>
        internal static float RecollePour(Player moi, Entity candidat)
        {
            var m = Options.Instance.Combat.Heritage.Etats.RecollePx;
            // Regrip applies only to the current series' reference, and only while no direction is
            // held for momentum.
            if (m <= 0 || !SerieEnCours(moi) || candidat.Id != ReferenceDe(moi) || moi.DirectionTenuePourLElan())
            {
                return 0;
            }

            return m;
        }
    }
}
