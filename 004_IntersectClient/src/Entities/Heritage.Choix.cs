using System;
using Intersect.Enums;
using Intersect.Framework.Core.Entities;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    /// <summary>
    /// Lecture des entrées de l'Héritage : les touches tapées, le coup qu'elles demandent,
    /// l'avance d'un coup déjà montré et sa fin recalée sur la durée annoncée par le serveur.
    /// </summary>
    internal static class Choix
    {
        /// <summary>Les quatre touches de direction lues.</summary>
        internal static readonly Direction[] Touches =
        {
            Direction.Up, Direction.Down, Direction.Left, Direction.Right,
        };

        /// <summary>
        /// Parmi les touches tapées (ou tenues, si <paramref name="lectureTenue"/>), celle qui
        /// décide du coup, et le coup qu'elle donne au <paramref name="niveau"/> du joueur.
        /// </summary>
        internal static (CoupHeritage coup, Direction touche, long pressa, SensDeDirection sens) Demande(
            long[] pressA, bool[] tenues, long appuiDeE, long depart, long dernierFrontUtilise,
            bool lectureTenue, float ecartX, float ecartY, int niveau
        )
        {
            // The scan starts with no key and long.MinValue so that the first key that counts
            // always wins.
            var touche = Direction.None;
            var pressa = long.MinValue;
            var sens = SensDeDirection.Aucun;
            for (var i = 0; i < Touches.Length; i++)
            {
                // A key is read if it was tapped in its window, or, when lectureTenue is set, if
                // it is simply held.
                if (!Tapee(pressA[i], tenues[i], appuiDeE, depart, dernierFrontUtilise) &&
                    (!lectureTenue || !tenues[i]))
                {
                    continue;
                }

                var s = HeritageRegles.Sens(Touches[i], ecartX, ecartY);
                // Une touche qui vise un flanc l'emporte sur une touche qui n'en vise pas, et
                // ne lui cède jamais la place.
                var flancDecide = s is not SensDeDirection.Algorithme and not SensDeDirection.Aucun;
                var flancTenu = sens is not SensDeDirection.Algorithme and not SensDeDirection.Aucun;
                // Once a flank key is kept, a key without a flank is skipped, whatever its press
                // time.
                if (flancTenu && !flancDecide)
                {
                    continue;
                }

                // A flank key replaces a non-flank key even if it was pressed earlier; otherwise
                // the latest press wins.
                var gagneParDirection = flancDecide && !flancTenu;
                if (touche == Direction.None || gagneParDirection || pressA[i] > pressa)
                {
                    touche = Touches[i];
                    pressa = pressA[i];
                    sens = s;
                }
            }

            CoupHeritage coup = sens switch
            {
                SensDeDirection.Parade => CoupHeritage.Parade,
                SensDeDirection.Contre => CoupHeritage.Contre,
                SensDeDirection.Algorithme => HeritageRegles.FaucheDuCote(touche, ecartX, ecartY),
                _ => CoupHeritage.Aucun,
            };
            // A move above the player's level is dropped to Aucun, but the key, press time and
            // sens are still returned.
            if (coup != CoupHeritage.Aucun && niveau < HeritageRegles.Table(coup).NiveauRequis)
            {
                coup = CoupHeritage.Aucun;
            }

            return (coup, touche, pressa, sens);
        }

        /// <summary>
        /// Direction des touches tapées ce tick-ci, somme de leurs vecteurs normalisée.
        /// <paramref name="tenues"/> fait lire une touche tenue selon sa propre fenêtre.
        /// </summary>
        /// <returns>Le vecteur unitaire, ou (0, 0) si aucune touche ne compte.</returns>
        internal static (float x, float y) DirectionTapee(
            long[] pressA,
            long appuiDeE,
            long depart,
            long dernierFrontUtilise,
            bool[] tenues = null
        )
        {
            var x = 0f;
            var y = 0f;
            for (var i = 0; i < Touches.Length; i++)
            {
                // Without tenues every key is read with the wider tapped window.
                if (!Tapee(pressA[i], tenues != null && tenues[i], appuiDeE, depart, dernierFrontUtilise))
                {
                    continue;
                }

                var v = CorpsACorps.Vecteur(Touches[i]);
                x += v.Item1;
                y += v.Item2;
            }

            // Opposite keys cancel out: Up with Down gives length 0 and returns (0, 0) rather than
            // dividing by zero.
            var length = MathF.Sqrt(x * x + y * y);
            return length > 0f ? (x / length, y / length) : (0f, 0f);
        }

        /// <summary>
        /// Un front d'appui compte s'il est neuf, assez proche de l'appui de E et pas postérieur
        /// au départ ; une touche tenue a une fenêtre plus étroite.
        /// </summary>
        private static bool Tapee(long front, bool tenue, long appuiDeE, long depart, long dernierFrontUtilise)
        {
            // long.MinValue marks a key or E press that never happened; a front at or before
            // dernierFrontUtilise has already been used once.
            if (front == long.MinValue || appuiDeE == long.MinValue || front <= dernierFrontUtilise)
            {
                return false;
            }

            var h = Options.Instance.Combat.Heritage;
            // A held key must fall between E minus DirectionEnMemeTempsMs and E itself. A tapped
            // key may come DirectionTapeeMs before E and up to DirectionEnMemeTempsMs after it.
            // Both windows are capped at depart.
            return tenue
                ? front >= appuiDeE - h.DirectionEnMemeTempsMs && front <= Math.Min(appuiDeE, depart)
                : front >= appuiDeE - h.DirectionTapeeMs && front <= Math.Min(appuiDeE + h.DirectionEnMemeTempsMs, depart);
        }

        /// <summary>
        /// La touche pressée le plus récemment, au plus tard au <paramref name="depart"/>.
        /// </summary>
        internal static (Direction touche, long pressa) DerniereTouche(long[] pressA, long depart)
        {
            var touche = Direction.None;
            var pressa = long.MinValue;
            for (var i = 0; i < Touches.Length; i++)
            {
                // Ties keep the earlier key in Touches order, because only a strictly later press
                // replaces the current one.
                if (pressA[i] != long.MinValue && pressA[i] <= depart && pressA[i] > pressa)
                {
                    touche = Touches[i];
                    pressa = pressA[i];
                }
            }

            return (touche, pressa);
        }

        /// <summary>
        /// Avance d'un coup déjà montré : le temps écoulé depuis sa pose (ou depuis la fin du coup
        /// précédent), borné à une seconde, réduit par <see cref="HeritageRegles.AvanceBornee"/>
        /// et arrondi au multiple de 4 inférieur. Nulle pour un coup à direction ou une pose non
        /// montrée.
        /// </summary>
        internal static int Avance(CoupHeritage coup, CoupHeritage demande, bool poseMontree, long poseDepuis, long finDuCoupPrecedent, long maintenant)
        {
            if (HeritageRegles.EstADirection(demande) || !poseMontree)
            {
                return 0;
            }

            // Time is counted from the later of the pose and the previous move's end, and clamped
            // to 0..1000 ms so that clock skew cannot go negative.
            var temps = Math.Clamp(maintenant - Math.Max(poseDepuis, finDuCoupPrecedent), 0L, 1000L);
            // Integer division rounds down to a multiple of 4, for example 307 gives 304.
            return HeritageRegles.AvanceBornee(coup, (int)temps) / 4 * 4;
        }

        /// <summary>
        /// Vrai si l'écho reçu désigne le coup en cours.
        /// </summary>
        internal static bool EchoDeCeGeste(CoupHeritage coupEnCours, byte coupDeLEcho) =>
            coupEnCours != CoupHeritage.Aucun && coupDeLEcho == (byte)coupEnCours;

        /// <summary>
        /// Fin du coup recalée sur la durée annoncée par le serveur, prolongée de la marge du
        /// client (<see cref="Intersect.Config.HeritageOptions.MargeClientMs"/>), et cette
        /// nouvelle durée locale.
        /// </summary>
        internal static (long fin, int dureeLocale) FinRecalee(long fin, int dureeLocale, int dureeDuServeur)
        {
            // The new duration is at least 1 ms, even when the server duration plus the margin is
            // zero or negative.
            var duree = Math.Max(1, dureeDuServeur + Options.Instance.Combat.Heritage.MargeClientMs);
            // Only the end moves, shifted by the difference: with fin 5000, dureeLocale 300 and a
            // new duree of 350, fin becomes 5050.
            return (fin + duree - dureeLocale, duree);
        }

        /// <summary>
        /// Le coup que les conditions actuelles feraient sortir pour le joueur local.
        /// </summary>
        internal static CoupHeritage DemandeProbable(Player moi) => moi.DemandeHeritageProbable();
    }
}
