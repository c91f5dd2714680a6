using Intersect.Client.General;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{

    /// <summary>
    /// Fait passer le joueur devant la cible qu'il vient de frapper, dans le tri des corps.
    /// </summary>
    internal static class Devant
    {
        /// <summary>
        /// L'écart ajouté aux pieds de la cible.
        /// </summary>
        internal const float Ecart = 0.5f;
        /// <summary>
        /// Combien de temps après le coup le passage devant tient.
        /// </summary>
        internal const int ApresLeCoupMs = 60;

        /// <summary>
        /// L'écart de rangées au plus pour passer devant.
        /// </summary>
        internal const int RangeesAuPlus = 2;
        /// <summary>
        /// The entity whose rank was last raised. Pieds moves only that entity's feet, and only
        /// while _cible is set.
        /// </summary>
        private static Entity _qui;
        private static Entity _cible;

        /// <summary>
        /// La cible que son coup vient de frapper.
        /// </summary>
        internal static Entity Cible => _cible;

        /// <summary>
        /// Les pieds du corps, au moins ceux de la cible plus l'écart.
        /// </summary>
        internal static float Pieds(float siens, float ceuxDeLaCible)
            => MathF.Max(siens, ceuxDeLaCible + Ecart);

        /// <summary>
        /// La rangée du corps, relevée de l'écart avec la cible.
        /// </summary>
        /// <param name="rangeesPlusBas">L'écart de rangée avec la cible.</param>
        internal static int Rangee(int sienne, int rangeesPlusBas)
            => sienne + Math.Max(0, rangeesPlusBas);

        /// <summary>
        /// Si ce coup fait passer son auteur devant la cible.
        /// </summary>
        /// <param name="reglage">Le réglage du passage devant est actif.</param>
        /// <param name="coupRecent">Un coup vient de frapper la cible.</param>
        /// <param name="cibleLourde">La cible est trop lourde pour passer devant.</param>
        /// <param name="enVol">L'un des deux corps quitte le sol.</param>
        /// <param name="rangeesPlusBas">L'écart de rangée avec la cible, s'il est connu.</param>
        internal static bool Passe(
            bool reglage,
            bool coupRecent,
            bool cibleLourde,
            bool enVol,
            int? rangeesPlusBas)
            => reglage &&
                coupRecent &&
                !cibleLourde &&
                !enVol &&
                rangeesPlusBas is <= RangeesAuPlus;

        /// <summary>
        /// La rangée de tri du joueur, relevée devant la cible de son coup quand il
        /// passe devant.
        /// </summary>
        internal static int Ranger(Entity entite, int rangee, long maintenant)
        {
            // Only the local player can move in front of a target. Every other entity keeps its
            // rank.
            if (entite != Globals.Me)
            {
                return rangee;
            }

            _qui = entite;
            // Cleared on every call, so a target from an earlier frame does not keep the player in
            // front.
            _cible = null;
            var a = entite.CoupHeritageRecent(
                maintenant,
                ApresLeCoupMs,
                out var ciblee
            );
            // Passing is abandoned if there is no recent hit, the target is unknown, missing, the
            // player itself, or disposed.
            if (!a ||
                !Globals.Entities.TryGetValue(ciblee, out var b) ||
                b is null ||
                b == entite ||
                b.IsDisposed)
            {
                return rangee;
            }

            // May be null. In that case Passe fails and the rank is unchanged.
            var c = entite.RangeesPlusBasPourLeTri(b, rangee);
            // The setting, a recent hit, a target that is not heavy, neither body in flight, and a
            // row gap of at most RangeesAuPlus are all required.
            if (!Passe(
                    Options.Instance.Combat.Heritage.DevantSaCible,
                    a,
                    Echanges.EstLourd(b),
                    Flight.IsAirborne(entite) || Flight.IsAirborne(b),
                    c
                ) is true ||
                c is not { } d)
            {
                return rangee;
            }

            // The target is kept only when passing succeeds, so Pieds(Entity) changes feet only in
            // that case.
            _cible = b;
            // A rank of 5 with a gap of 2 becomes 7. A negative gap leaves the rank unchanged.
            return Rangee(rangee, d);
        }

        /// <summary>
        /// Les pieds du corps pour le tri, devant la cible s'il y passe.
        /// </summary>
        internal static float Pieds(Entity entite)
        {
            // Feet are moved only for the remembered player while a target is set. With the
            // target's feet at 100, they are at least 100.5.
            return (entite != _qui || _cible is not { } cible)
                ? entite.Origin.Y
                : Pieds(entite.Origin.Y, cible.Origin.Y);
        }

        /// <summary>
        /// Oublie le corps et sa cible.
        /// </summary>
        internal static void Oublier()
        {
            // Clearing both fields makes Pieds return every entity's own feet until Ranger runs
            // again.
            _qui = null;
            _cible = null;
        }
    }
}
