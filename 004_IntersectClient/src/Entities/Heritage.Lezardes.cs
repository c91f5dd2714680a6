/*
 * Paints a procedural crack texture into a square buffer of 4 bytes per pixel and returns it as a
 * Toile with its centre. Rays start on a small ellipse around the centre. Each ray is a jagged
 * polyline whose bends alternate side, and some rays get a short side branch. All lines are
 * stroked in a Levre pass, then all again in a Sombre pass. The same nombre, rayon and graine
 * always give the same image, since every random choice comes from an Alea seeded with graine.
 */
using System;
using System.Collections.Generic;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    internal static partial class Lezardes
    {
        internal const int PoseesMax = 8;
        internal const int VieMs = 60_000;

        internal const uint Graine = 5;
        internal const double DepartPx = 12.0;
        internal const double DepartHaut = 1.5;
        internal const int MargePx = 15;
        internal const int LongueurMinPx = 4;
        internal const int LongueurMaxPx = 192;
        internal const int NombreMax = 24;

        private static int _nombre;
        private static long _fabriquees;

        /// <summary>
        /// Rounds halves upward: 2.5 gives 3 and -2.5 gives -2.
        /// </summary>
        private static int Arrondi(double valeur) => (int)Math.Floor(valeur + 0.5);

        /// <summary>
        /// The integer parts of x and y are mixed into the seed. For x 10.7 and y 3.2: 39595 + 130
        /// + 3 = 39728. The result wraps when cast to uint.
        /// </summary>
        internal static uint GraineDe(float x, float y) => (uint)(Graine * 7919 + (int)x * 13L + (int)y);

        internal static Heritage.Sol.Toile Peindre(int nombre, int rayon, uint graine)
        {
            // The margin adds 15 px on each side. For rayon 40, dim is 110 and the centre is 55.
            var dim = 2 * rayon + 2 * MargePx;
            var p = new byte[dim * dim * 4];
            var cx = dim / 2.0;
            var cy = dim / 2.0;

            var alea = new Heritage.Sol.Alea(graine);

            var polylignes = new List<(double X, double Y)[]>(nombre * 2);

            for (var i = 0; i < nombre; i++)
            {
                var theta = i / (double)nombre * Math.PI * 2.0;
                var x = cx + Math.Cos(theta) * DepartPx;
                // The start point sits on an ellipse 12 px across horizontally and 18 px
                // vertically.
                var y = cy + Math.Sin(theta) * DepartPx * DepartHaut;

                var deviation = alea.Suivant();
                var longueurTotale = rayon * (0.5 + deviation * 0.5);
                var segments = LongueurMinPx + (int)(alea.Suivant() * 2);

                var points = new (double X, double Y)[segments + 1];
                points[0] = (x, y);

                for (var j = 0; j < segments; j++)
                {
                    var saccade = (alea.Suivant() - 0.5) * 0.3;
                    // The sign flips with each segment index, which makes the ray zigzag around
                    // theta.
                    var tourmente = (j % 2 == 0 ? -1 : 1) * (0.3 + alea.Suivant() * 0.5);
                    var angle = theta + saccade + tourmente;
                    var longueur = longueurTotale / segments * (0.7 + alea.Suivant() * 0.6);

                    x += Math.Cos(angle) * longueur;
                    y += Math.Sin(angle) * longueur;
                    points[j + 1] = (x, y);

                    // A branch can only come off the end of the second segment. It is added to
                    // polylignes before its ray, so it is drawn first.
                    if (j == 1 && alea.Suivant() < 0.55)
                    {
                        var signe = alea.Suivant() < 0.5 ? 1 : -1;
                        var angleBranche = theta + signe * (0.8 + alea.Suivant() * 0.4);
                        polylignes.Add([(x, y), (x + Math.Cos(angleBranche) * longueurTotale * 0.3, y + Math.Sin(angleBranche) * longueurTotale * 0.3)]);
                    }
                }

                polylignes.Add(points);
            }

            // Every Levre stroke is drawn before any Sombre stroke, so Sombre ends up on top
            // everywhere, including where lines cross.
            foreach (var polyligne in polylignes)
            {
                Tracer(p, dim, polyligne, Levre, 1, 2, 1);
            }

            foreach (var polyligne in polylignes)
            {
                Tracer(p, dim, polyligne, Sombre, 2, 0, 0);
            }

            return new Heritage.Sol.Toile(p, dim, dim, cx, cy);
        }
    }
}
