/*
 * Declares the data holders for the procedural weather in the partial class Meteo: per-map
 * analysis buffers with their GPU textures, desert, waterfall, fish and water-contact records, and
 * the blendable weather settings. Analyse pairs byte buffers (several named Rgba…) with
 * IGameTexture fields, and its Liberer disposes those textures and drops their references.
 * ChuteVue owns four optional textures, which its own Liberer releases. Reglages is stepped toward
 * a target by Approcher or blended once by Melange, and Temps carries one named Reglages with a
 * localized display name.
 */
using System;
using System.Collections.Generic;

using Intersect.Client.Core.Sounds;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Maps
{

    /// <summary>
    /// Météo PROCÉDURALE — temps, relief, habitation (quartier, maison),
    /// grotte et désert.
    /// </summary>
    public static partial class Meteo
    {
        /// <summary>
        /// Per-map results shared by the weather code; texture fields are declared non-nullable
        /// through null! yet hold null both before they are assigned and after Liberer, so code
        /// reading them has to handle null anyway.
        /// </summary>
        internal sealed class Analyse
        {
            public required MapInstance Carte;

            public int L, H;

            public bool[] EauDeChute = null!;

            public byte[] RgbaHerbeClaire = null!;

            public IGameTexture TexHerbeClaire = null!;

            public byte[] RgbaOmbres = null!;

            public IGameTexture TexOmbres = null!;

            public int OmbresL, OmbresH;

            public byte[] RgbaSolLibre = null!;

            public IGameTexture TexSolLibre = null!;

            public int SignatureCasse;

            public bool OmbresEnCours;

            public long OmbresRefaitesA;

            public bool AEau;

            /// <summary>
            /// These arrays start empty rather than null, so Length and foreach work on them before
            /// any analysis fills them.
            /// </summary>
            public byte[] Eau = [], Dist = [], Seuil = [], Relief = [], FlaqueMap = [];

            public byte[] RgbaEau = null!, RgbaSol = null!, RgbaFlou = null!, RgbaTerre = null!;

            public IGameTexture TexEau = null!;

            public IGameTexture TexSol = null!;

            public IGameTexture TexEauFlou = null!;

            public IGameTexture TexTerre = null!;

            public IGameTexture TexNeige = null!;

            public bool NeigeEnCours;

            public byte[] RgbaNeige = null!;

            public float NeigeNiveauPret;

            public int[] PointsEau = [], PointsSol = [], PointsHerbe = [];

            public byte[] Sable = [];

            public ushort[] Herbe = [];

            public int[] PointsFleurs = [];

            /// <summary>
            /// The short coordinates limit each entry to -32768..32767, and the sbyte fields to
            /// -128..127.
            /// </summary>
            public (short X, short Y, sbyte Pieds, sbyte Dir, float W)[] Rive = [];

            public Flaque[] Flaques = [];

            public byte[] RgbaProfondeur = null!;

            public byte[] RgbaReflet = null!;

            public IGameTexture TexProfondeur = null!;

            public IGameTexture TexReflet = null!;

            public int[] PointsProfonds = [];

            public bool[] LignesReflet = [];

            public (short X, short Y, float Pente, float Altitude, bool Ete)[] Etoiles = [];

            public float NeigeNiveau = -1f;

            public DonneesGrotte? Grotte;

            public DonneesDesert? Desert;

            public (int Index, byte W)[] Plages = [];

            public (short Cx, short Cy, byte W)[] Rochers = [];

            public (short Cx, short Cy, float Vx, float Vy, byte Largeur)[] Traits = [];

            public DonneesVille? Ville;

            /// <summary>Libère les textures GPU de cette analyse.</summary>
            public void Liberer()
            {
                (TexEau as IDisposable)?.Dispose();
                (TexSol as IDisposable)?.Dispose();
                (TexEauFlou as IDisposable)?.Dispose();
                (TexTerre as IDisposable)?.Dispose();
                (TexNeige as IDisposable)?.Dispose();
                (TexProfondeur as IDisposable)?.Dispose();
                (TexReflet as IDisposable)?.Dispose();
                (TexHerbeClaire as IDisposable)?.Dispose();
                (TexOmbres as IDisposable)?.Dispose();
                (TexSolLibre as IDisposable)?.Dispose();
                (Ville?.TexVitres as IDisposable)?.Dispose();
                (Ville?.TexEnseignes as IDisposable)?.Dispose();
                // The two Dispose calls above already tolerate a null Ville through ?., but the
                // assignment needs this explicit check.
                if (Ville is not null)
                {
                    Ville.TexVitres = Ville.TexEnseignes = null;
                }

                // Only texture references and Herbe are reset; every other buffer, and the Ville,
                // Grotte and Desert objects themselves, stay in place.
                TexHerbeClaire = TexOmbres = TexSolLibre = TexEau = TexSol = TexEauFlou = TexTerre = TexNeige = TexProfondeur = TexReflet = null!;
                Herbe = [];
                // With no Grotte the loop runs over an empty collection; otherwise each entry's
                // Voile is disposed and cleared so it is not disposed twice by a later call.
                foreach (var e in Grotte?.Entrees ?? [])
                {
                    (e.Voile as IDisposable)?.Dispose();
                    e.Voile = null;
                }
            }
        }

        private sealed class CarteAuDela
        {
            public MapInstance? Carte;

            public bool Mer, AuDela;

            public ulong Signature;

            public bool Cuite;

            public IGameTexture Serpent, Ombre;
        }

        /// <summary>
        /// The explicit init properties take their starting values from the positional parameters,
        /// and the generated Deconstruct still returns them.
        /// </summary>
        internal readonly record struct Vitre(float X, float Y, float Largeur, float Hauteur, float Force)
        {
            /// <summary>Position du haut-gauche, et taille.</summary>
            public float X { get; init; } = X;

            public float Y { get; init; } = Y;

            public float Largeur { get; init; } = Largeur;

            public float Hauteur { get; init; } = Hauteur;

            public float Force { get; init; } = Force;
        }

        internal sealed class DonneesDesert
        {
            public int Colonnes;

            public int[] Sables = [];

            public int[] Clairs = [];

            public byte[] Luma = [];

            public byte[] Obstacles = [];

            public (short X, short Y)[] Cretes = [];

            public (short Cx, short Cy)[] Carcasses = [];

            public (short Cx, short Cy, short W, short H)[] Cachettes = [];
        }

        private sealed class Poisson
        {
            public float X, Y, Angle, Vitesse, Virage;

            public float Taille, Queue;

            public float DepartX, DepartY, ArriveeX, ArriveeY;

            public float Saut = -1f;
        }

        private sealed class Banc
        {
            public required MapInstance Carte;

            public required Poisson[] Poissons;

            public double ProchainSaut;
        }

        private sealed class ChutesDeCarte
        {
            public required MapInstance Carte;

            public required List<ChuteVue> Chutes;
        }

        private sealed class ChuteVue
        {
            public required Cascades.Chute Chute;

            public required string Couche;

            public required Cascades.Tampon Eau, Riviere, Sol, Air;

            public IGameTexture? TexEau, TexRiviere, TexSol, TexAir;

            public required HashSet<(int Cx, int Cy)> CasesCouvertes;

            public (float X, float Y)[] Lucioles = [];

            /// <summary>
            /// Releases only the four textures; the Tampon fields, CasesCouvertes and Lucioles stay
            /// as they are.
            /// </summary>
            public void Liberer()
            {
                (TexEau as IDisposable)?.Dispose();
                (TexRiviere as IDisposable)?.Dispose();
                (TexSol as IDisposable)?.Dispose();
                (TexAir as IDisposable)?.Dispose();
                TexEau = TexRiviere = TexSol = TexAir = null;
            }
        }

        /// <summary>Bruit d'une chute en boucle.</summary>
        private sealed class BoucleDeChute : Sound
        {
            /// <summary>
            /// Volume is set to 0 as soon as the instance is built, so the looping sound starts
            /// silent until a caller raises it.
            /// </summary>
            public BoucleDeChute() : base("cascade", true, 0)
            {
                Volume = 0;
            }

            /// <summary>
            /// Write-only: the value is clamped to 0..100 and passed straight to mSound (140
            /// becomes 100, -5 becomes 0). While mSound is null the value is dropped, not stored
            /// for later.
            /// </summary>
            public int Volume
            {
                set
                {
                    if (mSound is not null)
                    {
                        mSound.Volume = Math.Clamp(value, 0, 100);
                    }
                }
            }
        }

        private sealed class DepartKi
        {
            public float X, Y;

            public long Vu;

            public long ProchainsEmbruns;
        }

        private sealed class ChargeEau
        {
            public required Entity Entite;

            public long Debut;

            public long Fin = -1;

            public float X, Y;

            public int Graine;

            public bool AuBord;
        }

        internal struct Reglages
        {
            public float Nuages;

            public float Pluie;

            public float Orage;

            public float Brume;

            public float BrumeEau;

            public float Sable;

            public float Vent;

            public float Chaleur;

            public float Rayons;

            public float Neige;

            public float Froid;

            /// <summary>
            /// Each field moves the fraction k of its remaining gap toward cible, e.g. Pluie 0.2
            /// toward 1 with k = 0.25 becomes 0.2 + 0.8 × 0.25 = 0.4. Repeated calls approach the
            /// target without reaching it. k is not clamped, so k = 1 lands exactly on the target
            /// and larger values pass it.
            /// </summary>
            public void Approcher(in Reglages cible, float k)
            {
                Nuages += (cible.Nuages - Nuages) * k;
                Pluie += (cible.Pluie - Pluie) * k;
                // Orage moves faster, by min(1, 1.6k): k = 0.25 gives 0.4, and any k of 0.625 or
                // more lands on the target in one step.
                Orage += (cible.Orage - Orage) * Math.Min(1f, k * 1.6f);
                Brume += (cible.Brume - Brume) * k;
                BrumeEau += (cible.BrumeEau - BrumeEau) * k;
                Sable += (cible.Sable - Sable) * k;
                Vent += (cible.Vent - Vent) * k;
                Chaleur += (cible.Chaleur - Chaleur) * k;
                Rayons += (cible.Rayons - Rayons) * k;
                Neige += (cible.Neige - Neige) * k;
                Froid += (cible.Froid - Froid) * k;
            }

            /// <summary>
            /// Works on a copy of a, since the struct is copied into resultat, so the caller's a is
            /// left unchanged.
            /// </summary>
            public static Reglages Melange(in Reglages a, in Reglages b, float k)
            {
                var resultat = a;
                resultat.Approcher(b, k);
                // Overrides the faster Orage step from Approcher so that every field uses the same
                // k; with k = 0.5 each field lands at the midpoint of a and b.
                resultat.Orage = a.Orage + (b.Orage - a.Orage) * k;
                return resultat;
            }
        }

        /// <summary>
        /// Affiche looks Cle up in the localized weather names and falls back to Nom when the key
        /// is missing.
        /// </summary>
        internal sealed record Temps(string Cle, string Nom, Reglages R)
        {
            /// <summary>Nom dans la langue du joueur, sinon le nom d'origine.</summary>
            public string Affiche => Intersect.Client.Localization.Strings.Weather.Names.TryGetValue(Cle, out var nom) ? nom.ToString() : Nom;
        }

        private sealed record Zone(GenreZone Genre, int Lucioles, bool Feuilles, bool Eclairs, bool Mer);

        private sealed partial class Personnage
        {
            public int NbCouches;

            public bool PresDeLEau;

            public float PiedsX, PiedsY, Immersion;

            public int LignesImmergees;

            public float DirY;

            public long Vu, ProchainesGouttes;
        }

        internal sealed class Flaque
        {
            public int Cx, Cy;

            /// <summary>
            /// sbyte offsets limit each entry to -128..127 on each axis.
            /// </summary>
            public (sbyte Dx, sbyte Dy, float Force)[] Pixels = [];
        }
    }
}
