using Intersect.Framework.Core.GameObjects.Maps;

namespace Intersect.Framework.Core.Entities;

/// <summary>
/// A body moving freely over the tile grid: a disc that walls and blocking lines stop, and that
/// slides along them.
/// </summary>
public static class CorpsLibre
{
    /// <summary>True when the tile at this place stops bodies.</summary>
    public delegate bool EstBloquee(int caseX, int caseY);

    /// <summary>The blocking lines of the tile at this place; null or empty for none.</summary>
    public delegate LigneDeBlocage[]? LignesDeLaCase(int caseX, int caseY);

    /// <summary>The longest step tried at once, in pixels, so that no wall or line is stepped over.</summary>
    private const float PasMax = 4f;

    /// <summary>
    /// Moves the disc of radius <paramref name="rayon"/> at (x, y) by (dx, dy) and returns where it
    /// stops. Each step that would touch a wall or a line is tried along x alone, then along y
    /// alone, so the body slides along what stops it. <paramref name="tolerance"/> is how deep the
    /// disc may sink into a wall; <paramref name="occupe"/>, when given, says whether another body
    /// holds a place.
    /// </summary>
    public static (float X, float Y) Deplacer(
        float x,
        float y,
        float dx,
        float dy,
        int largeurCase,
        int hauteurCase,
        EstBloquee murs,
        float rayon,
        float tolerance,
        Func<float, float, bool>? occupe,
        LignesDeLaCase? lignes
    )
    {
        var longueur = MathF.Sqrt(dx * dx + dy * dy);
        if (longueur <= 0f || !float.IsFinite(longueur) || largeurCase <= 0 || hauteurCase <= 0)
        {
            return (x, y);
        }

        var corps = Math.Max(0f, rayon - Math.Max(0f, tolerance));
        var pas = (int)MathF.Ceiling(longueur / PasMax);
        var sx = dx / pas;
        var sy = dy / pas;
        for (var i = 0; i < pas; i++)
        {
            if (Libre(x, y, x + sx, y + sy))
            {
                x += sx;
                y += sy;
            }
            else if (sx != 0f && Libre(x, y, x + sx, y))
            {
                x += sx;
            }
            else if (sy != 0f && Libre(x, y, x, y + sy))
            {
                y += sy;
            }
            else
            {
                break;
            }
        }

        return (x, y);

        bool Libre(float deX, float deY, float versX, float versY)
        {
            var minX = (int)MathF.Floor((versX - corps) / largeurCase);
            var maxX = (int)MathF.Floor((versX + corps) / largeurCase);
            var minY = (int)MathF.Floor((versY - corps) / hauteurCase);
            var maxY = (int)MathF.Floor((versY + corps) / hauteurCase);
            for (var cx = minX; cx <= maxX; cx++)
            {
                for (var cy = minY; cy <= maxY; cy++)
                {
                    if (murs != null && murs(cx, cy) && Touche(versX, versY, corps, cx * largeurCase, cy * hauteurCase, largeurCase, hauteurCase))
                    {
                        return false;
                    }

                    foreach (var ligne in lignes?.Invoke(cx, cy) ?? [])
                    {
                        if (ligne != null && (ligne.Coupe(deX, deY, versX, versY) || corps > 0f && ligne.DistanceCarree(versX, versY) < corps * corps))
                        {
                            return false;
                        }
                    }
                }
            }

            return occupe?.Invoke(versX, versY) != true;
        }
    }

    /// <summary>True when the disc overlaps the rectangle; a disc of radius 0 is a point.</summary>
    private static bool Touche(float x, float y, float rayon, float gauche, float haut, float largeur, float hauteur)
    {
        var prochesX = Math.Clamp(x, gauche, gauche + largeur);
        var prochesY = Math.Clamp(y, haut, haut + hauteur);
        var ecartX = x - prochesX;
        var ecartY = y - prochesY;
        return rayon <= 0f
            ? x >= gauche && x < gauche + largeur && y >= haut && y < haut + hauteur
            : ecartX * ecartX + ecartY * ecartY < rayon * rayon;
    }
}
