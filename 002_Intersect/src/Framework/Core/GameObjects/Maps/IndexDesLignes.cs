using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Enums;

namespace Intersect.Framework.Core.GameObjects.Maps;

/// <summary>
/// Index par case des obstacles traçables d'une carte, avec les cases coupées
/// et les passages fermés de chaque case.
/// </summary>
public sealed class IndexDesLignes
{
    private readonly LigneDeBlocage[,][] _parCase;

    private LigneDeBlocage[,][] _sansVide;

    private LigneDeBlocage[,][] _vide;

    private readonly bool[,] _coupees;

    // Passages fermés de chaque case, un bit par direction.
    private readonly byte[,] _passages;

    public object? Source { get; private init; }

    private IndexDesLignes(
        LigneDeBlocage[,][] parCase,
        bool[,] coupees,
        byte[,] passages,
        LigneDeBlocage[] pourLesTirs
    )
    {
        _parCase = parCase;
        _coupees = coupees;
        _passages = passages;
        PourLesTirs = pourLesTirs;
    }

    /// <summary>
    /// Only the empty index has a null grid; Construire gives one whenever at least one line is
    /// kept.
    /// </summary>
    public bool Aucune => _parCase == null;

    /// <summary>
    /// Les lignes qui arrêtent les tirs.
    /// </summary>
    public LigneDeBlocage[] PourLesTirs { get; }

    public LigneDeBlocage[] DeLaCase(int x, int y)
    {
        return _parCase != null && x >= 0 && y >= 0 && x < _parCase.GetLength(0) && y < _parCase.GetLength(1)
            ? _parCase[x, y]
            : null;
    }

    public bool AVide => _vide != null;

    /// <summary>
    /// Les lignes de <see cref="DeLaCase"/> non destructives.
    /// </summary>
    public LigneDeBlocage[] DeLaCaseSansVide(int x, int y)
    {
        if (_vide == null)
        {
            return DeLaCase(x, y);
        }

        // When voids exist, a cell holding only voids returns null here, not an empty array.
        return x >= 0 && y >= 0 && x < _sansVide.GetLength(0) && y < _sansVide.GetLength(1)
            ? _sansVide[x, y]
            : null;
    }

    /// <summary>
    /// Les vides marqués destructifs : un saut au-dessus chute en traversant.
    /// </summary>
    public LigneDeBlocage[] VideDeLaCase(int x, int y) =>
        _vide != null && x >= 0 && y >= 0 && x < _vide.GetLength(0) && y < _vide.GetLength(1)
            ? _vide[x, y]
            : null;

    public bool Coupee(int x, int y) =>
        _coupees != null && x >= 0 && y >= 0 && x < _coupees.GetLength(0) && y < _coupees.GetLength(1) && _coupees[x, y];

    /// <summary>
    /// Bit i matches Direction value i, as built from Pas; values outside 0..7 are never closed.
    /// </summary>
    public bool Ferme(int x, int y, Direction direction) =>
        _passages != null && (int)direction >= 0 && (int)direction <= 7 &&
        x >= 0 && y >= 0 && x < _passages.GetLength(0) && y < _passages.GetLength(1) &&
        (_passages[x, y] & (1 << (int)direction)) != 0;

    /// <summary>
    /// Tous les passages de la case, sur 8 bits comme <see cref="Ferme"/>. Zéro hors grille.
    /// </summary>
    public byte Passages(int x, int y) =>
        _passages != null && x >= 0 && y >= 0 && x < _passages.GetLength(0) && y < _passages.GetLength(1)
            ? _passages[x, y]
            : (byte)0;

    /// <summary>
    /// Le passage de l'autre côté de la même paroi.
    /// </summary>
    public static Direction EnFace(Direction direction) => direction switch
    {
        Direction.Up => Direction.Down,
        Direction.Down => Direction.Up,
        Direction.Left => Direction.Right,
        Direction.Right => Direction.Left,
        Direction.UpLeft => Direction.DownRight,
        Direction.UpRight => Direction.DownLeft,
        Direction.DownRight => Direction.UpLeft,
        Direction.DownLeft => Direction.UpRight,
        _ => Direction.None,
    };

    /// <summary>
    /// Direction du pas d'une case à sa voisine, <see cref="Direction.None"/> hors d'un voisinage
    /// direct.
    /// </summary>
    public static Direction DuPas(int dx, int dy) => (dx, dy) switch
    {
        (0, -1) => Direction.Up,
        (0, 1) => Direction.Down,
        (-1, 0) => Direction.Left,
        (1, 0) => Direction.Right,
        (-1, -1) => Direction.UpLeft,
        (1, -1) => Direction.UpRight,
        (1, 1) => Direction.DownRight,
        (-1, 1) => Direction.DownLeft,
        _ => Direction.None,
    };

    /// <summary>
    /// Si le pas de <paramref name="depart"/> vers <paramref name="arrivee"/> est coupé : passage
    /// fermé au départ ou en face à l'arrivée, ou case d'arrivée coupée.
    /// </summary>
    public static bool BarreLePas(IndexDesLignes depart, int x, int y, IndexDesLignes arrivee, int versX, int versY, Direction direction)
    {
        // With no lines on either map nothing can block, so both lookups are skipped.
        if ((int)direction < 0 || (int)direction > 7 || (depart.Aucune && arrivee.Aucune))
        {
            return false;
        }

        // A wall is checked from both sides because each cell only records segments crossing its
        // own probes.
        return depart.Ferme(x, y, direction) ||
               arrivee.Coupee(versX, versY) ||
               arrivee.Ferme(versX, versY, EnFace(direction));
    }

    /// <summary>
    /// Index sans aucune ligne.
    /// </summary>
    public static readonly IndexDesLignes Vide = new(null, null, null, Array.Empty<LigneDeBlocage>());

    /// <summary>
    /// Construit l'index des lignes d'une carte.
    /// </summary>
    /// <param name="lignes">Les obstacles de la carte ; null ou vide : aucune ligne.</param>
    /// <param name="colonnes">Largeur de la grille en cases.</param>
    /// <param name="rangees">Hauteur de la grille en cases.</param>
    /// <param name="largeurCase">Largeur d'une case.</param>
    /// <param name="hauteurCase">Hauteur d'une case.</param>
    public static IndexDesLignes Construire(
        IReadOnlyList<LigneDeBlocage> lignes,
        int colonnes,
        int rangees,
        int largeurCase,
        int hauteurCase
    )
    {
        // Lines shorter than 1 unit are dropped, so they never block moves or shots.
        var utiles = (lignes ?? []).Where(l => l != null && l.Longueur >= 1f).ToArray();
        if (utiles.Length == 0 || colonnes <= 0 || rangees <= 0)
        {
            // Source still keeps the input, so callers can tell which list an empty index came
            // from.
            return new IndexDesLignes(null, null, null, Array.Empty<LigneDeBlocage>()) { Source = lignes };
        }

        var parCase = new List<LigneDeBlocage>[colonnes, rangees];
        foreach (var ligne in utiles)
        {
            // Cases de la boîte englobante de la ligne, élargie d'un demi-point.
            var x0 = Math.Clamp((int)MathF.Floor((MathF.Min(ligne.X0, ligne.X1) - 0.5f) / largeurCase), 0, colonnes - 1);
            var x1 = Math.Clamp((int)MathF.Floor((MathF.Max(ligne.X0, ligne.X1) + 0.5f) / largeurCase), 0, colonnes - 1);
            var y0 = Math.Clamp((int)MathF.Floor((MathF.Min(ligne.Y0, ligne.Y1) - 0.5f) / hauteurCase), 0, rangees - 1);
            var y1 = Math.Clamp((int)MathF.Floor((MathF.Max(ligne.Y0, ligne.Y1) + 0.5f) / hauteurCase), 0, rangees - 1);
            for (var x = x0; x <= x1; x++)
            {
                for (var y = y0; y <= y1; y++)
                {
                    // La ligne touche la case si l'une de ses extrémités y est ou si elle coupe un bord.
                    var apx = x * largeurCase - 0.5f;
                    var apy = y * hauteurCase - 0.5f;
                    var bpx = apx + largeurCase + 1f;
                    var bpy = apy + hauteurCase + 1f;
                    var touchee = (ligne.X0 >= apx && ligne.X0 <= bpx && ligne.Y0 >= apy && ligne.Y0 <= bpy) ||
                        (ligne.X1 >= apx && ligne.X1 <= bpx && ligne.Y1 >= apy && ligne.Y1 <= bpy) ||
                        ligne.Coupe(apx, apy, bpx, apy) || ligne.Coupe(bpx, apy, bpx, bpy) ||
                        ligne.Coupe(bpx, bpy, apx, bpy) || ligne.Coupe(apx, bpy, apx, apy);
                    if (touchee)
                    {
                        (parCase[x, y] ??= []).Add(ligne);
                    }
                }
            }
        }

        var resultat = new LigneDeBlocage[colonnes, rangees][];
        var coupees = new bool[colonnes, rangees];
        var passages = new byte[colonnes, rangees];
        // Rayon autour du point de référence de la case, décalé vers le bas, sous lequel la case est coupée.
        const float flanc = 6f;
        for (var x = 0; x < colonnes; x++)
        {
            for (var y = 0; y < rangees; y++)
            {
                resultat[x, y] = parCase[x, y]?.ToArray();
                // The reference point sits 6 below the cell centre; for 32x32 cell (0,0) it is
                // (16, 22).
                var cx = x * largeurCase + largeurCase / 2f;
                var cy = y * hauteurCase + hauteurCase / 2f + flanc;
                foreach (var ligne in utiles)
                {
                    // Cut when a line passes within 6 of that point, compared squared to skip a
                    // square root.
                    if (!coupees[x, y] && ligne.DistanceCarree(cx, cy) < flanc * flanc)
                    {
                        coupees[x, y] = true;
                    }

                    for (var i = 0; i < Pas.Length; i++)
                    {
                        if ((passages[x, y] & (1 << i)) == 0 &&
                            ligne.Coupe(cx, cy, cx + Pas[i].dx * largeurCase, cy + Pas[i].dy * hauteurCase))
                        {
                            passages[x, y] |= (byte)(1 << i);
                        }
                    }
                }
            }
        }

        var index = new IndexDesLignes(resultat, coupees, passages, utiles.Where(l => l.ArreteLesTirs).ToArray())
        {
            Source = lignes,
        };

        // Les vides ne sont séparés que s'il en existe.
        if (utiles.Any(l => l.Chute))
        {
            index._sansVide = new LigneDeBlocage[colonnes, rangees][];
            index._vide = new LigneDeBlocage[colonnes, rangees][];
            for (var x = 0; x < colonnes; x++)
            {
                for (var y = 0; y < rangees; y++)
                {
                    var cases = resultat[x, y];
                    if (cases == null)
                    {
                        continue;
                    }

                    var vide = cases.Where(l => l.Chute).ToArray();
                    index._vide[x, y] = vide.Length == 0 ? null : vide;
                    // Cells with no void reuse the same array instead of copying it.
                    index._sansVide[x, y] = vide.Length == 0
                        ? cases
                        : vide.Length == cases.Length
                            ? null
                            : cases.Where(l => !l.Chute).ToArray();
                }
            }
        }

        return index;
    }

    // Pas vers les huit cases voisines, dans l'ordre de Direction.
    private static readonly (int dx, int dy)[] Pas =
    [
        (0, -1), (0, 1), (-1, 0), (1, 0), (-1, -1), (1, -1), (1, 1), (-1, 1),
    ];
}
