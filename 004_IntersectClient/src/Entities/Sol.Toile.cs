/*
 * Holds seeded pseudo-random draws, an RGBA image with its size and origin, the kinds of marks,
 * and the state kept for each mark. Traits builds a new Alea from the same seed on every paint, so
 * its filaments come out identical from one frame to the next.
 */
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    internal static partial class Sol
    {
        /// <summary>Un tirage pseudo-aléatoire reproductible, tiré de sa graine.</summary>
        internal partial struct Alea
        {
            public double Suivant()
            {
                // Each call moves the state forward by one multiply-and-add step, so the whole
                // sequence depends only on the seed.
                _etat = _etat * 1664525u + 1013904223u;
                // Dividing by 2^32 turns the state into a fraction, so a state of 2147483648 gives
                // 0.5.
                return _etat / 4294967296d;
            }
        }

        /// <summary>Une image en octets RGBA, avec sa taille et son origine.</summary>
        internal readonly record struct Toile(byte[] Rgba, int Largeur, int Hauteur, double OrigineX, double OrigineY);

        internal enum Genre : byte
        {
            Sillon = 0,
            SillonFin = 1,
            Talons = 2,
            Arc = 3,
            Fissures = 4,
        }

        private struct Marque
        {
            public Genre Genre;
            public float X;
            public float Y;
            public float Dx;
            public float Dy;
            public Color[] Tons;
            public long Nee;
            public int PousseMs;
            public int VieMs;
            public IGameTexture Texture;
            public bool ALaMarque;
            public int Gauche;
            public int Haut;
        }
    }
}
