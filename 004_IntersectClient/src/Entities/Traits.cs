using System.Numerics;
using Intersect.Client.Core;
using Intersect.Client.General;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    /// <summary>L'effort sous forme de filaments : des traits de lumière qui naissent dans le dos et filent.</summary>
    internal static partial class Traits
    {
        /// <summary>
        /// At most eight bodies carry streaks; a ninth drops the oldest.
        /// </summary>
        internal const int CorpsMax = 8;
        internal const int ParCorpsMax = 8;

        /// <summary>Le plus court des filaments.</summary>
        internal const float LongueurMinPx = 24f;

        /// <summary>La longueur tirée en plus.</summary>
        internal const float LongueurEnPlusPx = 32f;

        /// <summary>Le retrait où le filament naît, tiré entre 4 et 14 px.</summary>
        internal const float ReculMinPx = 4f;
        /// <summary>
        /// Added to the 4 px minimum to give the 4 to 14 px range.
        /// </summary>
        internal const float ReculEnPlusPx = 10f;

        /// <summary>Le retrait du corps pour les filaments horizontaux, et la course de plus qu'un filament vertical attend avant de paraître.</summary>
        internal const float DemiCorpsPx = 12f;
        /// <summary>
        /// Extra travel a vertical streak needs before it shows, because it starts higher on the
        /// body.
        /// </summary>
        internal const float DeboutEnPlusPx = 8f;

        /// <summary>La hauteur du torse au-dessus de sa place.</summary>
        internal const float MiCorpsPx = 17f;

        /// <summary>La part du filament où le blanc se tient avant le jaune.</summary>
        internal const float PartBlanche = 0.35f;

        /// <summary>Et celle où prend fin le trait épais.</summary>
        internal const float PartEpaisse = 0.55f;

        /// <summary>L'épaisseur du trait épais.</summary>
        internal const int EpaisPx = 2;

        /// <summary>L'épaisseur du trait fin.</summary>
        internal const int FinPx = 1;

        /// <summary>La graine des tirages, pour que les filaments d'un geste soient les mêmes d'une image à l'autre.</summary>
        internal const uint Graine = 77;

        /// <summary>
        /// Le nombre de corps qui portent des filaments.
        /// </summary>
        private static int _nombre;

        internal static int Nombre => _nombre;

        /// <summary>Un corps qui prend l'effort : ses filaments partent avec lui, bien calés sur l'horloge.</summary>
        internal static bool Lancer(Guid corps, float sensX, float sensY, int dureeMs, int nombre, float large, long maintenant)
        {
            // A NaN or zero direction has no axis to streak along, so it is refused.
            if (corps == Guid.Empty || dureeMs <= 0 || nombre <= 0 ||
                float.IsNaN(sensX) || float.IsNaN(sensY) || float.IsNaN(large) ||
                (sensX == 0 && sensY == 0))
            {
                return false;
            }

            // Relaunching on the same body replaces its streaks and moves it to the newest place.
            for (var index = 0; index < _nombre; index++)
            {
                if (Jeux[index].Corps == corps)
                {
                    Retirer(index);
                    break;
                }
            }

            if (_nombre == CorpsMax)
            {
                Retirer(0);
            }

            // An unknown body gets its start position on its first drawn frame instead.
            var connu = Globals.Entities.TryGetValue(corps, out var cible) && cible is not null;
            var depart = connu ? cible.Origin : default;

            // Diagonals snap to the dominant axis; ties go horizontal.
            var horizontal = Math.Abs(sensX) >= Math.Abs(sensY);

            Jeux[_nombre++] = new Jeu
            {
                Corps = corps,
                AxeX = (sbyte)(horizontal ? Math.Sign(sensX) : 0),
                AxeY = (sbyte)(horizontal ? 0 : Math.Sign(sensY)),
                Depart = maintenant,
                DureeMs = dureeMs,
                Nombre = Math.Min(nombre, ParCorpsMax),
                Large = Math.Abs(large),
                DepartX = depart.X,
                DepartY = depart.Y,
                DepartConnu = connu
            };
            return true;
        }

        /// <summary>
        /// La longueur visible d'un filament : bornée par la course du corps depuis le départ, moins
        /// son recul, et davantage encore pour un filament vertical.
        /// </summary>
        internal static float Borne(float longueur, float parcouru, float recul, bool debout)
        {
            // Example: 30 px travelled, 6 px offset, vertical: at most 30 - 6 - 8 = 16 px visible.
            var restant = parcouru - recul - (debout ? DeboutEnPlusPx : 0f);

            return restant > 0 && longueur > 0 ? Math.Min(longueur, restant) : 0f;
        }

        /// <summary>Le déplacement du corps depuis le départ du filament, le long de son axe.</summary>
        internal static float Parcouru(float departX, float departY, float x, float y, int axeX, int axeY) =>
            (x - departX) * axeX + (y - departY) * axeY;

        /// <summary>Tous les filaments s'effacent.</summary>
        internal static void Oublier()
        {
            Array.Clear(Jeux, 0, _nombre);
            _nombre = 0;
        }

        /// <summary>Retire un corps en gardant l'ordre des autres.</summary>
        private static void Retirer(int index)
        {
            // The caller must pass an index below _nombre.
            Array.Copy(Jeux, index + 1, Jeux, index, _nombre - index - 1);
            Jeux[--_nombre] = default;
        }

        /// <summary>Les filaments des corps présents ; les gestes finis ou sans corps sont retirés.</summary>
        internal static void Dessiner(long maintenant)
        {
            // Compacts in place: finished sets, or sets whose body is gone, are skipped, and
            // survivors slide down in order.
            var conserves = 0;

            for (var index = 0; index < _nombre; index++)
            {
                ref var jeu = ref Jeux[index];

                // A start time in the future counts as age zero.
                var age = Math.Max(0, maintenant - jeu.Depart);
                if (age >= jeu.DureeMs || !Globals.Entities.TryGetValue(jeu.Corps, out var corps))
                {
                    continue;
                }

                if (!jeu.DepartConnu)
                {
                    (jeu.DepartX, jeu.DepartY, jeu.DepartConnu) = (corps.Origin.X, corps.Origin.Y, true);
                }

                Peindre(in jeu, corps, age);

                if (conserves != index)
                {
                    Jeux[conserves] = jeu;
                }

                conserves++;
            }

            Array.Clear(Jeux, conserves, _nombre - conserves);
            _nombre = conserves;
        }

        private static void Peindre(in Jeu jeu, Entity corps, long age)
        {
            var progression = (float)age / jeu.DureeMs;
            // Streaks shrink quadratically toward zero as the gesture ends.
            var melange = 1f - (progression * progression);

            var (torseX, torseY) = Heritage.Effets.PlaceDe(corps);

            torseY -= MiCorpsPx;

            var horizontal = jeu.AxeX != 0;
            var dessin = Core.Graphics.Renderer?.WhitePixel;
            var corpsCourant = corps.Origin;
            var parcouru = Parcouru(jeu.DepartX, jeu.DepartY, corpsCourant.X, corpsCourant.Y, jeu.AxeX, jeu.AxeY);
            // Same seed every frame, so each streak keeps its length and offset across frames.
            var aleatoire = new Sol.Alea(Graine);

            for (var i = 0; i < jeu.Nombre; i++)
            {
                // Streaks fan out evenly across the width, centred. Example: 3 streaks, width 10,
                // gives -5, 0, 5.
                var dansLeSens = jeu.Nombre == 1 ? 0f : ((float)i / (jeu.Nombre - 1) - 0.5f) * jeu.Large;
                var longueur = (LongueurMinPx + ((float)aleatoire.Suivant() * LongueurEnPlusPx)) * melange;
                var recul = ReculMinPx + ((float)aleatoire.Suivant() * ReculEnPlusPx);

                var visible = Borne(longueur, parcouru, recul, debout: !horizontal);
                float x;
                float y;
                if (horizontal)
                {
                    x = torseX - ((DemiCorpsPx + recul) * jeu.AxeX);
                    y = torseY + (dansLeSens * jeu.AxeX);
                }
                else
                {
                    x = torseX - (dansLeSens * jeu.AxeY);
                    // Vertical streaks sit 20 px from the torso plus their offset, not at half the
                    // body width.
                    y = torseY - (jeu.AxeY * (20 + recul));
                }

                var longEntiere = (int)MathF.Ceiling(visible);

                var blanc = Math.Min(longEntiere, (int)MathF.Ceiling(visible * PartBlanche));
                var epais = Math.Min(longEntiere, (int)MathF.Ceiling(visible * PartEpaisse));

                var tete = (int)MathF.Floor(x + 0.5f);
                var basse = (int)MathF.Floor(y + 0.5f);
                var axe = horizontal ? jeu.AxeX : jeu.AxeY;

                // Shadow drawn first so the white and yellow lines lie on top; thick for the first
                // part, thin for the rest.
                Morceau(dessin, horizontal, axe, tete, basse, 0, epais, EpaisPx, 1, Ombre);
                Morceau(dessin, horizontal, axe, tete, basse, epais, longEntiere, 1, 1, Ombre);

                Morceau(dessin, horizontal, axe, tete, basse, 0, blanc, 0, EpaisPx, Blanc);
                Morceau(dessin, horizontal, axe, tete, basse, blanc, epais, 0, EpaisPx, Jaune);
                Morceau(dessin, horizontal, axe, tete, basse, epais, longEntiere, 0, 1, Jaune);
            }
        }
    }
}
