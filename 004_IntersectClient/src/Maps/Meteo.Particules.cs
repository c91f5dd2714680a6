/*
 * Declares, inside the static partial Meteo class, the plain data types that its other parts work
 * with. These are mutable structs holding an X and Y position plus per-instance values such as
 * Age, Vie, Force or Vitesse, and byte-backed enums with explicit numeric values. No type here has
 * methods of its own, so every rule about how these fields change lives in the code that uses
 * them.
 */
namespace Intersect.Client.Maps;

/// <summary>
///     Les effets de meteo et de lumiere.
/// </summary>
public static partial class Meteo
{
    /// <summary>
    /// Because an Anneau is a struct, it is copied on assignment. A changed field therefore only
    /// sticks if the copy is written back to where it is stored, and the same holds for every
    /// struct here.
    /// </summary>
    private struct Anneau
    {
        public float X, Y;

        public float Age;

        public float Vie;

        public float RMax;

        public float Force;
    }

    /// <summary>
    /// The enum is stored as a byte and each member has an explicit value, so the numeric codes
    /// stay the same even if members are reordered.
    /// </summary>
    private enum Ciel : byte
    {
        Beau = 0,

        Nuageux = 1,

        Venteux = 2,

        Pluie = 3,

        Orage = 4,

        Brouillard = 5,
    }

    /// <summary>
    /// Unlike Ciel and Sol, this enum is internal, as are GenreZone and Etalonnage. Code elsewhere
    /// in the assembly can use them, not only Meteo.
    /// </summary>
    internal enum Climat : byte
    {
        Dehors = 0,

        Desert = 1,

        Interieur = 2,
    }

    private struct Eclab
    {
        public float X, Y;

        public float Age;

        public float Force;

        /// <summary>
        /// Miroir is signed, so unlike the byte fields it can hold negative values.
        /// </summary>
        public sbyte Miroir;
    }

    internal struct Etalonnage
    {
        public float R, G, B;

        public float VoileR, VoileG, VoileB, VoileA;

        public float Desaturation;

        public float Lampes;

        public float Jour;

        public float Soleil;

        public float NuitClaire;

        public float Coucher;

        public float Eclairage;
    }

    /// <summary>
    /// Une feuille qui tombe.
    /// </summary>
    private struct Feuille
    {
        public float X, Y;

        public float Phase;

        public float Vx;

        public byte Couleur;
    }

    private struct Flocon
    {
        public float X, Y;

        public float YFin;

        public float Vitesse;

        public float Phase;

        /// <summary>
        ///     L'etage auquel il tombe.
        /// </summary>
        public byte Couche;
    }

    internal enum GenreZone : byte
    {
        Tempere = 0,

        Ile = 1,

        Desert = 2,

        Foret = 3,

        Montagne = 4,

        Interieur = 5,
    }

    private struct GerbeEau
    {
        public float X, Y;

        public float Age;

        public float Taille;
    }

    private struct Goutte
    {
        public float X, Y;

        public float YFin;

        public float Vitesse;

        public byte Couche;
    }

    private struct GoutteEau
    {
        public float X, Y;

        public float H;

        public float Vx, Vy;

        public float Vh;

        public float Age;

        public bool Claire;
    }

    private struct Grain
    {
        public float X, Y;

        public float V;

        public float A;

        public float Phase;

        public byte Longueur;
    }

    private struct Luciole
    {
        public float Cx, Cy;

        public float Ax, Ay;

        public float Ph;

        public float V;

        public float Clig;
    }

    private struct Mouton
    {
        public float X, Y;

        public float Age;

        public float Vie;

        public byte Longueur;
    }

    private struct OndeEau
    {
        public float X, Y;

        public float Age;

        public float Vie;

        public float Rayon;

        public float Force;
    }

    private struct Pose
    {
        public float X, Y;

        public float Age;
    }

    private enum Sol : byte
    {
        Hors = 0,

        Terre = 1,

        Eau = 2,

        Flaque = 3,
    }
}
