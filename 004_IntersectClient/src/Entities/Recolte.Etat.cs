/*
 * Declares the private nested data types of the partial Recolte class: one mutable holder with
 * many public timing, list and drawing fields (Etat), one mutable positioned object (Eclat), and
 * immutable records that each pair a map id or resource id with a start time and values.
 */
using Color = Intersect.Color;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;

namespace Intersect.Client.Entities;

public static partial class Recolte
{
    private readonly record struct Orientation(int AvantX, int AvantY, float Cote);

    /// <summary>
    /// Etat's fields are public and mutable. Most long timestamps start at long.MinValue / 4, and a
    /// few start at -1 as a separate initial marker.
    /// </summary>
    private sealed class Etat
    {
        /// <summary>
        /// long.MinValue / 4 is -2^61. Subtracting it from any value below 2^63 - 2^61 stays inside
        /// the long range, whereas subtracting long.MinValue itself would overflow.
        /// </summary>
        public long Geste = long.MinValue / 4;
        public long Predit = long.MinValue / 4;
        public long Son = long.MinValue / 4;

        public long Precis = long.MinValue / 4;

        public long Secousse = long.MinValue / 4;
        public double Frisson = double.MinValue / 4;
        public int SensFrisson = 1;
        public float ForceFrisson = 1f;
        public long Fin = -1;
        public long Repousse = -1;

        public bool FissuresReconstruites;

        /// <summary>
        /// Failles, Ruisseaux and Impacts are readonly references. Their contents can change, but
        /// the lists themselves can never be replaced.
        /// </summary>
        public readonly List<Faille> Failles = [];
        public long Affaisse = long.MinValue / 4;
        public int Gestes;
        public long EclairGeneral = long.MinValue / 4;
        public long CederDepuis = -1;
        public readonly List<Ruissellement> Ruisseaux = [];

        public long Brise = -1;
        public long DerniereProgression;
        public long ProchainRuisseau;
        public long ProchaineFumee;

        public float Barre;
        public IGameTexture Texture;
        public FloatRect Source;
        public FloatRect Destination;
        public bool Abaissee;
        public bool[] Usure;
        public Recolte.FrappeDeRoche Frappe;
        public List<MorceauDeRoche> Morceaux;
        public Banc Banc;
        public Saut Saut;
        public long ProchainSaut;

        public Prise Prise;
        public readonly List<(int, int)> Impacts = [];
    }

    private readonly record struct Attente(Guid RessourceId, long Valeur, long Recu);

    private sealed class Eclat
    {
        public Genre Genre;
        public FormeBois Forme;
        public Guid MapId;
        public float X;
        public float Y;
        public float Vx;
        public float Vy;
        public float Sol;
        /// <summary>
        /// Couleur and Taille start at White and 1, not at the type defaults.
        /// </summary>
        public Color Couleur = Color.White;
        public int Taille = 1;
        public float Angle;
        public float Tour;
        public int Rebonds;
        public long Ne;
        public long Repos = -1;
    }

    private readonly record struct Onde(
        Guid MapId,
        float X,
        float Y,
        long Ne,
        long Duree,
        bool Poussiere,
        float Ampleur);

    private readonly record struct Gerbe(
        Guid MapId,
        float X,
        float Y,
        long Ne,
        int Graine,
        float Ampleur,
        float[] Style = null);

    private readonly record struct Elan(long Ne, float Dx, float Dy, float Distance);

    /// <summary>
    /// RondDEau is a sealed record class, so it is a reference type; the other records here are
    /// value-type record structs.
    /// </summary>
    private sealed record RondDEau(
        Guid MapId,
        float X,
        float Y,
        long Ne,
        float Rayon,
        long Duree,
        Color Couleur,
        float Alpha,
        int Graine,
        bool Epais);
}
