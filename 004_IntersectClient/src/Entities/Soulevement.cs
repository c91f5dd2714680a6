using Intersect.Client.General;
using Intersect.Config;
using Intersect.Framework.Core.Timing;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    /// <summary>Le soulèvement et la retombée d'un corps sous les coups.</summary>
    internal static class Soulevement
    {
        /// <summary>
        /// Read from the options on every access, so a change applies to the next frame.
        /// </summary>
        internal static int MonteeMs => Options.Instance.Combat.Heritage.Allure.SouleveMonteeMs;
        internal static int RetombeeMs => Options.Instance.Combat.Heritage.Allure.SouleveRetombeeMs;

        /// <summary>
        /// L'élévation d'un corps <paramref name="age"/> millisecondes après le début de son geste,
        /// positive en l'air : une montée jusqu'à son sommet, puis la retombée jusqu'à terre. Sans
        /// durée de montée, le geste part de son sommet. La courbe ne se pose jamais sous le sol.
        /// </summary>
        internal static float Hauteur(long age, long duree, int px) => Hauteur(age, duree, px, MonteeMs, RetombeeMs);

        internal static float Hauteur(long age, long duree, int px, int monteeMs, int retombeeMs)
        {
            // Outside the open span (0, duree) the body is on the ground; a zero duration or
            // height draws nothing.
            if (px <= 0 || duree <= 0 || age <= 0 || age >= duree)
            {
                return 0;
            }

            var montee = monteeMs > 0 ? Math.Min(1f, age / (float)monteeMs) : 1f;
            // Ease-out rise. Example: 50 ms into a 100 ms rise gives 1 - 0.5² = 0.75 of the peak.
            var sommet = 1f - ((1f - montee) * (1f - montee));

            // The fall takes the last retombeeMs of the gesture. If that is longer than the
            // gesture, the fall starts at once.
            var debutDeRetombee = duree - retombeeMs;
            var chute = retombeeMs > 0 && age > debutDeRetombee
                ? (age - debutDeRetombee) / (float)retombeeMs
                : 0f;

            // Example: px 40, mid-fall 0.5, past the rise, gives 40 × (1 - 0.25) = 30 px.
            return px * sommet * (1f - chute * chute);
        }

        /// <summary>
        /// Le geste démarre : le corps s'élève pour <paramref name="dureeMs"/>. Un geste sans durée
        /// ou sans hauteur efface celui qui était en cours.
        /// </summary>
        internal static void Commencer(Entity entite, int dureeMs, int px)
        {
            // Pruning happens only on new starts, and only drops gestures that have already ended.
            var maintenant = Global.Milliseconds;

            /// <remarks>
            /// Au-delà de trente-deux corps, les gestes finis sont oubliés.
            /// </remarks>
            if (EnLAir.Count > 32)
            {
                foreach (var id in EnLAir.Where(paire => maintenant >= paire.Value.atteint).Select(paire => paire.Key).ToArray())
                {
                    EnLAir.Remove(id);
                }
            }

            if (dureeMs <= 0 || px <= 0)
            {
                EnLAir.Remove(entite.Id);
                return;
            }

            // A new gesture replaces any one in progress on the same body, restarting from the
            // ground.
            EnLAir[entite.Id] = (maintenant, maintenant + dureeMs, px);
        }

        internal static float Hauteur(Entity entite)
        {
            if (EnLAir.Count == 0 || !EnLAir.TryGetValue(entite.Id, out var geste))
            {
                return 0;
            }

            var maintenant = Global.Milliseconds;

            /// <remarks>
            /// Un corps pris dans une glissade de ce genre retombe sans attendre la fin de son geste.
            /// </remarks>
            if (entite.Dashing is { Nature: NatureDeGlissade.FrapperPourSoulever } consommee)
            {
                // Bringing the end forward shortens the total duration too, so the curve is
                // recomputed on the shorter span.
                var maximum = maintenant + RetombeeMs;
                if (geste.atteint > maximum)
                {
                    geste.atteint = maximum;
                    EnLAir[entite.Id] = geste;
                }
            }

            // Ended gestures are removed when read, so a body that is never drawn keeps its entry
            // until the next prune.
            if (maintenant >= geste.atteint)
            {
                EnLAir.Remove(entite.Id);
                return 0;
            }

            return Hauteur(maintenant - geste.commence, geste.atteint - geste.commence, geste.pixels);
        }

        /// <remarks>Un départ en salle : personne ne retombe plus nulle part.</remarks>
        internal static void Oublier() => EnLAir.Clear();
        /// <summary>
        /// Keyed by entity id: start, end, and peak height in pixels.
        /// </summary>
        private static readonly Dictionary<Guid, (long commence, long atteint, int pixels)> EnLAir = new();
    }
}
