/*
 * Declares the data holders nested in the static partial class Meteo. Most are classes of public
 * mutable fields with no logic of their own, so other members of Meteo read and write them
 * directly. Boucle is the exception: it wraps a looped sound and keeps its volume between 0 and
 * 100. VitreEclairee is an immutable record struct, and ReperesConnus exposes lists whose
 * references cannot be replaced.
 */
using System;
using System.Collections.Generic;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Maps;

public static partial class Meteo
{
    private sealed partial class Personnage
    {
        /// <summary>
        /// Image and BougeA start at negative values rather than 0, so a fresh instance never holds
        /// the zero defaults in these two fields.
        /// </summary>
        public long Image = -10;
        /// <summary>
        /// The array always has exactly 8 slots. Until they are filled, each slot is a default
        /// tuple with a null texture, empty rects and depth 0, so readers must tolerate unset
        /// entries.
        /// </summary>
        public readonly (IGameTexture Texture, FloatRect Source, FloatRect Dessin, byte Profondeur)[] Couches = new (IGameTexture, FloatRect, FloatRect, byte)[8];
        public float DirX = 1f;
        public long BougeA = -100_000;
    }

    private sealed class RayonEau
    {
        public long Vu;

        public long Tir;

        public long Arret;

        public long ProchainsEmbruns;

        public long ProchaineGerbe;

        public long ProchaineVapeur;

        public long ProchaineVague;

        public bool Retombe;

        public bool Dessus;

        public float X0;

        public float Y0;

        public float Cos;

        public float Sin;

        public float Demi;

        public float Force;

        public float Ferme;

        public float Premier;

        public float Dernier;

        public float K;

        public int Niveau;

        /// <summary>
        /// OuvertDe starts at the largest float and OuvertA at the smallest, so the pair begins
        /// inverted with OuvertDe above OuvertA.
        /// </summary>
        public float OuvertDe = float.MaxValue;

        public float OuvertA = float.MinValue;
    }

    private sealed class TraceEau
    {
        public float X0;

        public float Y0;

        public float Cos;

        public float Sin;

        public float De;

        public float A;

        public float Vie;

        public float Force;

        public float K;

        public long Debut;

        public bool Ecume;
    }

    private sealed class VapeurEau
    {
        public float X;

        public float Y;

        public float Derive;

        public float Vie;

        public long Debut;
    }

    internal sealed class DonneesGrotte
    {
        /// <summary>
        /// Every array in this class starts empty rather than null, so a freshly built instance can
        /// be iterated without null checks.
        /// </summary>
        public (short @case, short eau, short novo_eau)[] Parois = [];

        public (short @case, short case_source)[][] Colonies = [];

        public (short @case, short source)[] Gouttes = [];

        public (short coeur, short eau, byte bords, byte vagues)[] Bassins = [];

        public int[] Cailloux = [];

        public EntreeGrotte[] Entrees = [];
    }

    internal sealed class EntreeGrotte
    {
        public short X;

        public short Y;

        public sbyte Dx;

        public sbyte Dy;

        public short X0;

        public short Y0;

        public short L;

        public short H;

        public byte[] Poids = [];

        /// <summary>
        /// VoileCle starts at -1 while Voile and RgbaVoile start null, so a new entry has no key,
        /// texture or pixel buffer yet.
        /// </summary>
        public int VoileCle = -1;

        public IGameTexture? Voile;

        public byte[]? RgbaVoile;
    }

    private sealed class Tourbillon
    {
        public float X;
        public float Y;
        public float Age;
        public float Vie;
    }

    private sealed class Eclair
    {
        public double T0;
        public float X;
        public float Y;
        public bool Loin;
        public bool Eau;
        public bool Eclabousse;
        /// <summary>
        /// Both lists start empty, so Tronc and Branches can be appended to immediately.
        /// </summary>
        public List<(float X, float Y)> Tronc = [];
        public List<List<(float X, float Y)>> Branches = [];
    }

    /// <summary>
    /// Passes the file name, true and 0 to the base Sound constructor, then goes through the Volume
    /// property below.
    /// </summary>
    private sealed class Boucle : Intersect.Client.Core.Sounds.Sound
    {
        public Boucle(string fichier) : base(fichier, true, 0)
        {
            // This assignment has no effect if mSound is still null after the base constructor
            // runs.
            Volume = 0;
        }

        /// <summary>Le volume du son, 0 a 100.</summary>
        public int Volume
        {
            // Reports 0 when there is no underlying sound.
            get => mSound?.Volume ?? 0;
            set
            {
                if (mSound is not null)
                {
                    // Out-of-range values are clamped, so 150 becomes 100 and -5 becomes 0. When
                    // mSound is null the set is ignored and nothing is stored.
                    mSound.Volume = Math.Clamp(value, 0, 100);
                }
            }
        }
    }

    internal sealed class DonneesVille
    {
        public bool Urbaine;

        public int TrottoirL;

        public int TrottoirH;

        public byte[]? RgbaVitres;

        public byte[]? RgbaEnseignes;

        public IGameTexture? TexVitres;

        public IGameTexture? TexEnseignes;

        /// <summary>
        /// Like DonneesGrotte, all arrays start empty. The texture and RGBA fields start null until
        /// assigned.
        /// </summary>
        public (short porche, short route, bool desert)[] Routes = [];

        public VitreEclairee[] Vitres = [];

        public (short X, short Y, short Width, short Height, byte R, byte G, byte B)[] Enseignes = [];

        public (short X, short Y)[] Tuyaux = [];

        public (short X, short Y)[] Pigeons = [];

        public bool[] Trottoir = [];

        public (short X, short Y)[] Poules = [];
    }

    /// <summary>
    /// As a readonly record struct, it compares by value across all seven members and cannot be
    /// changed after construction.
    /// </summary>
    internal readonly record struct VitreEclairee(short X0, short Y0, short L, short H, float Seuil, float Extinction, bool Haut);

    internal sealed class ReperesConnus
    {
        /// <summary>
        /// Each list is readonly, so the field cannot point to a different list, but its contents
        /// can still be added to or cleared.
        /// </summary>
        public readonly List<(short X, short Y)> Cheminees = [];

        public readonly List<(short teteX, short teteY, short trouX, short trouY, short poseX, short poseY, short
            env, short soir)> Fenetres = [];

        public readonly List<(short X, short Y, short L, short H)> PasDesFenetres = [];
    }
}
