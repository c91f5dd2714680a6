/*
 * Holds the data shapes for floating combat numbers and the brief body reactions drawn for
 * Heritage states. The Corps side keeps two per-entity timelines keyed by entity id, squashes and
 * leans. SurEtat, Pencher and Ecraser fill them when a state arrives, and Pose and Penche read
 * them each frame to reshape or offset the sprite. Entries expire lazily: a read past the end
 * removes its own entry. When a table already holds 64 entries and a new id arrives, finished
 * entries are pruned, or the whole table is dropped if none have finished. Oublier empties
 * everything at once.
 */
using System;
using System.Collections.Generic;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    internal static partial class Chiffres
    {
        /// <summary>
        /// Mesure verticale d'un chiffre affiché.
        /// </summary>
        internal readonly partial record struct Mesure
        {
            /// <summary>
            /// Positive only when Bas is greater than Haut.
            /// </summary>
            public float Hauteur => Bas - Haut;
        }

        /// <summary>
        /// Un texte prêt à être dessiné.
        /// </summary>
        internal readonly record struct Ecrit(
            string Texte,
            int Taille,
            FloatRect Encre,
            float Echelle,
            Color Couleur,
            Color Cerne
        );

        private struct Attendu
        {
            public Guid Attaquant;
            public Guid Cible;
            public int Points;
            public Color Couleur;
            public long Jusqua;
        }

        internal struct Chiffre
        {
            public Guid Cible;
            public Genre Genre;
            public string Texte;
            public int Points;
            public float X;
            public float MilieuY;
            public float TeteY;
            public float MonteePx;
            public Guid Auteur;
            public float EcartX;
            public float EcartMilieu;
            public float EcartTete;
            public float EcartPied;
            public float HauteurMin;
            public float DecaleX;
            public sbyte CoteDuDecale;
            public long Vu;
            public sbyte Cote;
            public long Voisin;
            public long Depart;
            public int VieMs;
            public bool DesAutres;
            public bool DeMoi;
            public Color Couleur;
            public long Somme;
            public Mesure Mesure;
            public float MesurePour;
        }

        internal enum Genre : byte
        {
            /// <summary>
            /// Stored as a byte, and the explicit values fix each kind's numeric code.
            /// </summary>
            Coup = 0,
            Critique = 1,
            Decor = 2,
        }
    }

    /// <summary>
    /// Réactions du corps aux états de l'Héritage : penché quand il est repoussé, écrasé,
    /// titubant avec poussière et secousse de l'écran.
    /// </summary>
    internal static class Corps
    {
        internal const int PenchePlafondPx = 16;
        internal const float PencheSensMin = 0.5f;
        internal const int PencheRetourMs = 120;
        internal const int PenchesMax = 64;
        internal const int TitubeBouffees = 8;
        internal const float TitubeBouffeePasPx = 5f;
        internal const float TitubeOnde = 3f;
        internal const float TitubeSecoussePx = 3f;
        internal const int TitubeSecousseMs = 170;
        internal const int EcrasesMax = 64;
        internal const int EcrasePlafondPourcent = 50;

        /// <summary>
        /// Squash start and end times per entity id, read and pruned by Pose and FaireDeLaPlace.
        /// </summary>
        private static readonly Dictionary<Guid, (long depart, long fin)> Ecrases = new();
        /// <summary>
        /// Scratch list shared by both pruning passes, so ids are never removed from a dictionary
        /// while it is being enumerated. It is cleared before and after each use.
        /// </summary>
        private static readonly List<Guid> Finis = new();
        /// <summary>
        /// Lean per entity id. Pencher always stores sens as -1 or +1, and fin marks when the full
        /// lean stops and the fade back begins.
        /// </summary>
        private static readonly Dictionary<Guid, (float sens, long fin)> Repousses = new();

        internal static int Nombre => Ecrases.Count;

        /// <summary>
        /// Skips the lookup and the clock read when nothing is squashed.
        /// </summary>
        internal static FloatRect Pose(Entity entite, FloatRect rect) =>
            Ecrases.Count != 0 ? Pose(entite.Id, rect, Timing.Global.Milliseconds) : rect;

        /// <summary>
        /// Le rectangle écrasé : abaissé et élargi d'une part qui décroît jusqu'à la fin de
        /// l'écrasement.
        /// </summary>
        internal static FloatRect Pose(Guid id, FloatRect rect, long maintenant)
        {
            if (!Ecrases.TryGetValue(id, out var ecrase))
            {
                return rect;
            }

            // An expired entry, or one whose start lies after now, is removed on read so stale
            // squashes do not pile up.
            if (maintenant >= ecrase.fin || maintenant < ecrase.depart)
            {
                Ecrases.Remove(id);
                return rect;
            }

            // Example: depart 0, fin 400, now 100 gives Part 0.75. With EcrasePourcent 40 (capped
            // at 50), part is 0.3. A 32x64 rect then loses round(19.2)=19 in height and gains
            // round(4.8)=5 on each side.
            var part = Part(maintenant, ecrase.depart, ecrase.fin) *
                       Math.Clamp(Options.Instance.Combat.Heritage.Allure.EcrasePourcent, 0, EcrasePlafondPourcent) / 100f;
            var baisse = MathF.Round(rect.Height * part);
            var elargi = MathF.Round(rect.Width * part / 2f);
            // Y moves down by baisse while Height shrinks by the same amount, so the bottom edge
            // stays where it was. Width grows equally on both sides.
            return new FloatRect(rect.X - elargi, rect.Y + baisse, rect.Width + 2f * elargi, rect.Height - baisse);
        }

        /// <summary>Part restante de l'intervalle, entre 0 et 1.</summary>
        internal static float Part(long maintenant, long depart, long fin) =>
            fin > depart ? Math.Clamp((float)(fin - maintenant) / (fin - depart), 0f, 1f) : 0f;

        internal static int Penches => Repousses.Count;

        internal static float Penche(Entity entite) =>
            Repousses.Count != 0 ? Penche(entite, Timing.Global.Milliseconds) : 0f;

        /// <summary>
        /// Players never lean; only other entities read the table.
        /// </summary>
        internal static float Penche(Entity entite, long maintenant) =>
            entite is Player ? 0f : Penche(entite.Id, maintenant);

        /// <summary>
        /// Le penché d'une entité repoussée : plein jusqu'à la fin, puis revenant à zéro en
        /// <see cref="PencheRetourMs"/>.
        /// </summary>
        internal static float Penche(Guid id, long maintenant)
        {
            if (!Repousses.TryGetValue(id, out var repousse))
            {
                return 0f;
            }

            var ecoule = maintenant - repousse.fin;
            // The entry is removed once the fade back is over, even when the Allure option is off.
            if (ecoule >= PencheRetourMs)
            {
                Repousses.Remove(id);
                return 0f;
            }

            var allure = Options.Instance.Combat.Heritage.Allure;
            if (!allure.Actif)
            {
                return 0f;
            }

            var penche = repousse.sens * Math.Clamp(allure.PencheRepoussePx, 0, PenchePlafondPx);
            // Before fin the lean is full. Example: sens -1 and PencheRepoussePx 10 (capped at 16)
            // give -10; 60 ms after fin that becomes -10 * (1 - 60/120) = -5.
            return ecoule > 0 ? penche * (1f - ecoule / (float)PencheRetourMs) : penche;
        }

        /// <summary>
        /// Sens horizontal du penché, nul si la poussée est trop verticale.
        /// </summary>
        internal static float SensDuPenche(float deX, float deY, float versX, float versY)
        {
            var dx = versX - deX;
            var dy = versY - deY;
            var longueur = MathF.Sqrt(dx * dx + dy * dy);
            // The push counts only within 60 degrees of horizontal. Example: dx 3, dy 4 gives
            // length 5, and 3 >= 2.5 yields 1. dx 2, dy 4 gives 2 < 2.24 and yields 0.
            return MathF.Abs(dx) >= PencheSensMin * longueur ? MathF.Sign(dx) : 0f;
        }

        internal static void Pencher(Guid id, float sens, int dureeMs, long maintenant)
        {
            // A zero or NaN direction, or a non-positive duration, clears any lean instead of
            // storing one.
            if (sens == 0f || float.IsNaN(sens) || dureeMs <= 0)
            {
                Redresser(id);
                return;
            }

            // Only a new id can trigger pruning; refreshing an existing id overwrites its entry in
            // place.
            if (Repousses.Count >= PenchesMax && !Repousses.ContainsKey(id))
            {
                FaireDeLaPlaceAuxPenches(maintenant);
            }

            // Any nonzero sens is reduced to its sign, so the lean size comes only from the
            // options.
            Repousses[id] = (sens < 0f ? -1f : 1f, maintenant + dureeMs);
        }

        internal static void Redresser(Guid id)
        {
            if (Repousses.Count > 0)
            {
                Repousses.Remove(id);
            }
        }

        private static void FaireDeLaPlaceAuxPenches(long maintenant)
        {
            Finis.Clear();
            foreach (var (id, repousse) in Repousses)
            {
                if (maintenant - repousse.fin >= PencheRetourMs)
                {
                    Finis.Add(id);
                }
            }

            // When nothing has finished fading, every lean is dropped so the table stays bounded.
            if (Finis.Count == 0)
            {
                Repousses.Clear();
                return;
            }

            foreach (var id in Finis)
            {
                Repousses.Remove(id);
            }

            Finis.Clear();
        }

        /// <summary>
        /// Applique au corps l'état reçu pour une entité.
        /// </summary>
        internal static void SurEtat(Entity entite, EtatHeritage etat, int dureeMs, Guid par, long maintenant)
        {
            if (etat == EtatHeritage.Aucun)
            {
                Redresser(entite.Id);
                return;
            }

            switch (etat)
            {
                case EtatHeritage.Repousse:
                    // Players pass sens 0, which makes Pencher straighten them rather than lean
                    // them.
                    Pencher(entite.Id, entite is Player ? 0f : SensDepuis(par, entite), dureeMs, maintenant);
                    return;

                case EtatHeritage.Titube:
                    if (dureeMs > 0)
                    {
                        Tituber(entite, par);
                    }

                    return;

                // Only non-players with a positive duration are forwarded to Telegraphe. Any state
                // not listed falls through and does nothing.
                case EtatHeritage.Plante:
                    if (dureeMs > 0 && entite is not Player)
                    {
                        Telegraphe.SurPlante(entite.Id);
                    }

                    return;
            }
        }

        private static float SensDepuis(Guid par, Entity entite)
        {
            // An unknown pusher gives sens 0, which ends in a straighten.
            if (!Globals.Entities.TryGetValue(par, out var auteur) || auteur == null)
            {
                return 0f;
            }

            var de = auteur.Origin;
            var vers = entite.Origin;
            return SensDuPenche(de.X, de.Y, vers.X, vers.Y);
        }

        private static void Tituber(Entity entite, Guid par)
        {
            if (!Options.Instance.Combat.Heritage.Allure.Actif)
            {
                return;
            }

            Echanges.Poussiere(entite, 0, TitubeOnde);
            var rect = entite.WorldPos;
            if (rect.Width > 0f && rect.Height > 0f)
            {
                var centreX = rect.X + rect.Width / 2f;
                // Puffs start no closer to the centre than half the sprite width, or the body
                // radius if that is larger.
                var bord = MathF.Max(entite.RayonDuCorps, rect.Width / 2f);
                for (var rang = 0; rang < TitubeBouffees; rang++)
                {
                    // Example with bord 10: ranks 0 to 7 give -10, 10, -15, 15, -20, 20, -25, 25,
                    // because rang / 2 is integer division.
                    var ecart = EcartDeLaBouffee(rang, bord);
                    // Puffs left of centre get Direction.Right, and those right of it get
                    // Direction.Left.
                    SprintDust.AddPuff(centreX + ecart, rect.Y + rect.Height, ecart < 0f ? Direction.Right : Direction.Left);
                }
            }

            // The screen shakes only when the local player caused the stagger. With no local
            // player the comparison is false.
            if (par == Globals.Me?.Id)
            {
                CombatFeedback.StartShake(TitubeSecoussePx, TitubeSecousseMs, 0f, 0f);
            }
        }

        /// <summary>
        /// Écart horizontal d'une bouffée : alternativement à gauche et à droite, de plus en plus
        /// loin du bord.
        /// </summary>
        internal static float EcartDeLaBouffee(int rang, float bord) =>
            (rang % 2 == 0 ? -1f : 1f) * (MathF.Max(0f, bord) + rang / 2 * TitubeBouffeePasPx);

        internal static void Ecraser(Entity entite, int ms) =>
            Ecraser(entite.Id, ms, Timing.Global.Milliseconds);

        internal static void Ecraser(Guid id, int ms, long maintenant)
        {
            // A non-positive duration leaves any current squash untouched, whereas Pencher clears
            // in that case.
            if (ms <= 0)
            {
                return;
            }

            if (Ecrases.Count >= EcrasesMax && !Ecrases.ContainsKey(id))
            {
                FaireDeLaPlace(maintenant);
            }

            // Squashing an id again restarts it from now instead of extending the old one.
            Ecrases[id] = (maintenant, maintenant + ms);
        }

        private static void FaireDeLaPlace(long maintenant)
        {
            Finis.Clear();
            foreach (var (id, ecrase) in Ecrases)
            {
                if (maintenant >= ecrase.fin || maintenant < ecrase.depart)
                {
                    Finis.Add(id);
                }
            }

            if (Finis.Count == 0)
            {
                // As with leans, a full table with nothing expired is emptied entirely.
                Ecrases.Clear();
                return;
            }

            foreach (var id in Finis)
            {
                Ecrases.Remove(id);
            }

            Finis.Clear();
        }

        internal static void Oublier()
        {
            // Drops every squash and lean at once, so no entity keeps a reshaped or offset sprite
            // afterwards.
            Ecrases.Clear();
            Repousses.Clear();
            Finis.Clear();
        }
    }
}
