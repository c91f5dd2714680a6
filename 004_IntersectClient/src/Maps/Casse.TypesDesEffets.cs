/*
 * Holds the private data types and a seeded number generator for the Casse partial class. Most
 * effect types are readonly record structs, so a changed value is made as a copy with a
 * with-expression. Barre, Bande and Braises are classes with public fields that are filled or
 * updated in place. Mulberry turns an integer seed into a repeatable sequence of doubles.
 */
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Maps;

public static partial class Casse
{
    private readonly partial record struct EclatsDeMur
    {

        public int N { get; init; }

        public double T { get; init; }

        public float Largeur { get; init; }

        public Guid Carte { get; init; }

        public int Objet { get; init; }
    }

    /// <summary>
    /// Because Barre is a class with plain fields, a held instance can be changed directly, unlike
    /// the record structs in this file.
    /// </summary>
    private sealed class Barre
    {
        public double T;

        public int Avant;

        public int Points;

        public int Max;

        public float X;

        public float Haut;

        public float Largeur;
    }

    private readonly record struct FlammeAuMonde(Flamme Taille, float X, float Y, int Phase, double T0, double T1)
    {

        public Flamme Taille { get; init; } = Taille;

        public float X { get; init; } = X;

        public float Y { get; init; } = Y;

        public int Phase { get; init; } = Phase;

        public double T0 { get; init; } = T0;

        public double T1 { get; init; } = T1;
    }

    private readonly record struct Fumee(float X, float Y, int Graine, float Echelle, double P0, double P1, double W1)
    {

        public float X { get; init; } = X;

        public float Y { get; init; } = Y;

        public int Graine { get; init; } = Graine;

        public float Echelle { get; init; } = Echelle;

        public double P0 { get; init; } = P0;

        public double P1 { get; init; } = P1;

        public double W1 { get; init; } = W1;
    }

    private readonly record struct Etincelles(float X, float Y, int Graine, int N, double T0, double T1)
    {

        public float X { get; init; } = X;

        public float Y { get; init; } = Y;

        public int Graine { get; init; } = Graine;

        public int N { get; init; } = N;

        public double T0 { get; init; } = T0;

        public double T1 { get; init; } = T1;
    }

    private readonly record struct Poussiere(float X0, float X1, float Y, float Haut, double T, int Graine)
    {

        public float X0 { get; init; } = X0;

        public float X1 { get; init; } = X1;

        public float Y { get; init; } = Y;

        public float Haut { get; init; } = Haut;

        public double T { get; init; } = T;

        public int Graine { get; init; } = Graine;
    }

    private sealed class Mulberry(int graine)
    {
        /// <summary>
        /// The unchecked cast keeps the seed's bits, so a seed of -1 starts the state at
        /// 4294967295.
        /// </summary>
        private uint _a = unchecked((uint)graine);

        public double Suivant()
        {
            // The state moves forward by a fixed odd constant on each call, so the same seed
            // always gives the same sequence.
            _a += 0x6D2B79F5u;
            uint z = (_a ^ (_a >> 15)) * (1u | _a);
            z = (z + ((z ^ (z >> 7)) * (61u | z))) ^ z;
            // Dividing the 32-bit result by 2^32 gives a value from 0 up to, but never reaching,
            // 1. The largest result, 4294967295, gives about 0.99999999977.
            return (z ^ (z >> 14)) / 4294967296.0;
        }
    }

    private sealed class Bande
    {
        public int L;

        public int H;

        public int Pied;

        /// <summary>
        /// The array has eight slots, and each stays null until it is assigned.
        /// </summary>
        public readonly IGameTexture[] Images = new IGameTexture[8];
    }

    private sealed class Braises
    {
        public IGameTexture Lueur;

        public int L;

        public int H;

        public readonly List<(int, int, int)> Amas = [];
    }

    internal sealed partial record MotifDeForet(
        string Planche,
        int ArbreX, int ArbreY, int ArbreL, int ArbreH,
        (int X, int Y) Pied,
        PieceDeForet[] Pieces
    );
}
