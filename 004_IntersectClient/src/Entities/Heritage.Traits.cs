/*
 * Declares enums for strike pose, fallback and effect layer, plus Traits helpers: fixed colours, a
 * one-pixel source rectangle, an eight-slot Jeu array, and Morceau, which paints one straight
 * segment by stretching a pixel texture over a rectangle through Effets.Peindre.
 */
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    internal enum PoseDuCoup : byte
    {
        PlancheDeFrappe,
        PlancheDuMontant,
        VolDeFrappe,
    }

    internal enum RepliDuCoup : byte
    {
        Aucun,
        SansImage,
        SansTenue,
    }

    internal enum CoucheDEffet : byte
    {
        Sol,
        DerriereUnCorps,
        DevantUnCorps,
        SousLesCimes,
        ParDessus,
    }

    internal static partial class Traits
    {
        private static readonly Color Blanc = new(255, 255, 255, 255);

        private static readonly Color Jaune = new(255, 248, 248, 72);

        private static readonly Color Ombre = new(255, 74, 28, 6);

        /// <summary>
        /// Source rectangle taking only the texture's top-left pixel, stretched over each
        /// destination rectangle.
        /// </summary>
        private static readonly FloatRect UnPixel = new(0, 0, 1, 1);

        private static readonly Jeu[] Jeux = new Jeu[8];

        private struct Jeu
        {
            public Guid Corps;

            public sbyte AxeX;

            public sbyte AxeY;

            public long Depart;

            public int DureeMs;

            public int Nombre;

            public float Large;

            public float DepartX;

            public float DepartY;

            public bool DepartConnu;
        }

        private static void Morceau(
            IGameTexture pixel,
            bool horizontal,
            int axe,
            int x,
            int y,
            int de,
            int a,
            int decalage,
            int epaisseur,
            Color ton
        )
        {
            // An empty or reversed range (a <= de) paints nothing, so callers may pass zero-length
            // spans.
            if (a <= de)
            {
                return;
            }

            // With a positive axis the offsets de..a-1 are mirrored behind the origin: de=2, a=5
            // gives debut=-4 and length 3, covering x-4 to x-2.
            var debut = axe > 0 ? -(a - 1) : de;
            var coordonnees = horizontal
                ? new FloatRect(x + debut, y + decalage, a - de, epaisseur)
                : new FloatRect(x + decalage, y + debut, epaisseur, a - de);

            // Decalage shifts across the segment and epaisseur sets its thickness.
            Effets.Peindre(pixel, UnPixel, coordonnees, ton);
        }
    }
}
