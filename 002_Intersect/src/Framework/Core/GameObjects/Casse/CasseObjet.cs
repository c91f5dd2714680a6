namespace Intersect.Framework.Core.GameObjects.Casse;

/// <summary>Un objet du mode Casse : sa silhouette, ses parties,
/// les cases de la carte sur lesquelles il se pose.</summary>
public sealed class CasseObjet
{
    /// <summary>Taille d'une maille de la silhouette, en pixels.</summary>
    public const int Maille = 8;

    public Intersect.Config.CasseGenre Genre { get; init; }

    public int X { get; init; }

    public int Y { get; init; }

    public int Largeur { get; init; }

    public int Hauteur { get; init; }

    public (string Couche, int X, int Y)[] Cases { get; init; } = System.Array.Empty<(string, int, int)>();

    public (int X, int Y)[] Parties { get; init; } = System.Array.Empty<(int, int)>();

    /// <summary>(indice de la case, identifiant du monstre, X, Y).</summary>
    public (int Case, System.Guid Monstre, int X, int Y)[] Liens { get; init; } = System.Array.Empty<(int, System.Guid, int, int)>();

    /// <summary>1 bit par maille du contour, les lignes par le haut — vide s'il n'y en a pas.</summary>
    public byte[] Silhouette { get; init; } = System.Array.Empty<byte>();

    /// <summary>Le point tombe-t-il dans la silhouette de l'objet ; faux sans silhouette.</summary>
    public bool Opaque(float px, float py, int tuile)
    {
        if (Silhouette.Length == 0)
        {
            return false;
        }

        // This gives the number of cells per row and per column. For example, Largeur 2 with
        // 32-pixel tiles gives 2 × 32 / 8 = 8 cells per row.
        var mailles = Largeur * tuile / Maille;
        var mailleH = Hauteur * tuile / Maille;
        // Floor rather than a cast, so points just left of or above the object give -1 and are
        // rejected.
        var colonne = (int)System.MathF.Floor((px - (X * tuile)) / Maille);
        var ligne = (int)System.MathF.Floor((py - (Y * tuile)) / Maille);

        if (colonne < 0 || ligne < 0 || colonne >= mailles || ligne >= mailleH)
        {
            return false;
        }

        // Cells are numbered row by row. Bit i is stored in byte i / 8, starting from the least
        // significant bit.
        var index = (ligne * mailles) + colonne;

        // A silhouette shorter than the grid reads as empty past its end instead of throwing.
        return (index >> 3) < Silhouette.Length && (Silhouette[index >> 3] & (1 << (index & 7))) != 0;
    }

    public bool Rocher { get; init; }

    /// <summary>La partie tombe-t-elle hors de la carte.</summary>
    public bool Dehors(int partie, int largeurCarte, int hauteurCarte)
    {
        // An invalid part index reports as inside the map.
        if (partie < 0 || partie >= Parties.Length)
        {
            return false;
        }

        // The bounds are in the same units as Parties. The right and bottom edges are exclusive.
        return Parties[partie].X < 0 || Parties[partie].Y < 0 || Parties[partie].X >= largeurCarte || Parties[partie].Y >= hauteurCarte;
    }
}
