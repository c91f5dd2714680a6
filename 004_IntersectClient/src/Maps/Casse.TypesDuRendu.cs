/*
 * Declares the data types shared by the Casse map rendering code: decor entries, a per-map render
 * cache, a sheet of read RGBA pixels, a zone record, and SillonVu, a furrow that is either a
 * straight segment or an arc. SillonVu can report the distance from a point to itself and the
 * nearest point on itself. Both Liberer methods dispose their textures and then set them to null,
 * so a second call leaves those textures alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Config;

namespace Intersect.Client.Maps;

public static partial class Casse
{
    internal sealed class Decor
    {
        public required string Image;
        public required string Couche;
        public FloatRect Source;
        public float X;
        public float Y;
        public bool Debout;
        public float PiedY;
        public int Partie = -1;
        public bool AuSol;
    }

    private readonly record struct DecorRange(
        MapInstance Carte,
        int Objet,
        Intersect.Framework.Core.GameObjects.Casse.CasseObjet O,
        Decor Decor,
        float Sol,
        int Rangee,
        int Ordre);

    private sealed class Rendu
    {
        public bool Faite;

        public int Version = -1;

        public int Signature;

        public int PasDuFeu = -1;

        public long Image = -1;

        public long Vue;

        public readonly Dictionary<string, IGameTexture> Couches = [];

        public readonly Dictionary<string, byte[]> Pixels = [];

        public readonly List<Decor> Decors = [];

        public IGameTexture? Fentes;

        public string? CoucheHaute;

        public int[]? Hauts;

        /// <summary>
        /// Disposes each layer texture before clearing the dictionary, because clearing alone would
        /// drop the references without releasing the textures.
        /// </summary>
        public void Liberer()
        {
            foreach (var couche in Couches.Values)
            {
                couche.Dispose();
            }

            Couches.Clear();

            Pixels.Clear();

            Decors.Clear();

            Fentes?.Dispose();

            Fentes = null;

            CoucheHaute = null;

            Hauts = null;
        }
    }

    private sealed class PlancheLue
    {
        /// <summary>
        /// Rgba and ParLaCarte are volatile, so other threads see a write to them without a lock;
        /// L, H and Vue are ordinary fields.
        /// </summary>
        public volatile byte[]? Rgba;
        
        public int L;
        
        public int H;

        public volatile bool ParLaCarte;

        public long Vue;
    }
    
    internal readonly record struct Zone(float Cx, float Cy, CasseEtat Etat, float T, int Graine);

    internal sealed class SillonVu
    {
        public float X0;

        public float Y0;

        public float X1;

        public float Y1;

        public float K;

        public (float X, float Y, float A) Arc;

        public float Demi = 40;

        public long Debut;

        public long Fin;
        
        public CasseTrace Genre;

        public int RevelerMs;

        public byte Courbe;

        public IGameTexture? Froid;

        public IGameTexture? Chaud;

        public int Gauche;

        public List<(int Objet, int Partie)> Porteurs = [];

        public int Haut;

        public byte[]? Masque;

        public int MasqueL;
        
        public int MasqueH;

        /// <summary>
        /// A nonzero K marks an arc, and ArcDuRayon computes its distance; otherwise the furrow is
        /// the segment from (X0, Y0) to (X1, Y1).
        /// </summary>
        public float Distance(float x, float y)
        {
            if (K != 0)
            {
                return ArcDuRayon.Distance(X0, Y0, Arc.X, Arc.Y, K, Arc.A, x, y);
            }

            var vx = X1 - X0;

            var vy = Y1 - Y0;

            var dx = x - X0;

            var dy = y - Y0;

            // t projects the point onto the segment and is clamped to 0..1, so a point past either
            // end is measured to that endpoint. The divisor is at least 1, so a zero-length
            // segment cannot divide by zero. Example: segment (0,0)-(10,0) and point (15,3) give t
            // = 150/100 = 1.5, clamped to 1, so the distance is sqrt(5² + 3²) ≈ 5.83.
            var t = Math.Clamp((vx * dx + vy * dy) / MathF.Max(1f, vx * vx + vy * vy), 0f, 1f);

            var ex = x - (X0 + vx * t);

            var ey = y - (Y0 + vy * t);

            return MathF.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Le point du sillon le plus proche du point donné.
        /// </summary>
        public (float X, float Y) Proche(float x, float y)
        {
            if (K != 0)
            {
                // The arc parameter s is clamped to 0..Arc.A, so the returned point stays on the
                // drawn arc and not on its extension.
                var s = ArcDuRayon.Projeter(X0, Y0, Arc.X, Arc.Y, K, x, y).Item1;

                var (p, q, _, _) = ArcDuRayon.Point(X0, Y0, Arc.X, Arc.Y, K, Math.Clamp(s, 0f, Arc.A));

                return (p, q);
            }

            var vx = X1 - X0;

            var vy = Y1 - Y0;

            var dx = x - X0;

            var dy = y - Y0;

            // Uses the same clamped projection as Distance but returns the foot point instead of
            // its distance.
            var t = Math.Clamp((vx * dx + vy * dy) / MathF.Max(1f, vx * vx + vy * vy), 0f, 1f);

            return (X0 + vx * t, Y0 + vy * t);
        }

        public IGameTexture? FroidDessus;

        public IGameTexture? ChaudDessus;

        public short[]? Dresses;

        public byte[]? OctetsChauds;

        public int PartisDessus = -1;

        public int VersionDessus = int.MinValue;

        public long DessusA;

        /// <summary>
        /// Releases the four textures and drops the mask and byte buffers. Geometry, Porteurs and
        /// the other fields keep their values.
        /// </summary>
        public void Liberer()
        {
            Froid?.Dispose();

            Chaud?.Dispose();

            FroidDessus?.Dispose();

            ChaudDessus?.Dispose();

            Froid = null;
            
            Chaud = null;

            FroidDessus = null;

            ChaudDessus = null;

            Masque = null;

            Dresses = null;

            OctetsChauds = null;
        }

        public SillonVu? Suivant;

        public bool Vide;
    }
    
    private enum GenreDeGerbe
    {
        Feuilles,
        Poudre,
        Eclats,
    }

    private enum Humeur
    {
        Feu,
        Braise,
        Fume,
    }

    private enum Flamme
    {
        S,
        M,
        L,
        XL,
        G,
    }
}
