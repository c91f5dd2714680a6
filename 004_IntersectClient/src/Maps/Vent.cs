using Intersect.Framework.Core;

namespace Intersect.Client.Maps;

/// <summary>
/// Le vent dans les arbres : l'horloge du balancement, le lissage des poids du feuillage, un bruit
/// lisse pour les reflets, et les secousses qu'un coup donne aux cimes proches.
/// </summary>
internal static class Vent
{
    /// <summary>Distance (en pixels) à laquelle une secousse atteint le pied d'un arbre.</summary>
    private const float PorteeDUneSecousse = 48f;

    /// <summary>Durée d'une secousse, en secondes.</summary>
    internal const double DureeDUneSecousse = 1.6;

    /// <summary>Les arbres mus par le vent, posés à l'image : le rectangle de chacun dans le monde.</summary>
    private static readonly List<(float X, float Y, float Largeur, float Hauteur)> Arbres = [];

    /// <summary>Les secousses en cours : où, quand, de quelle force et de quelle poussée.</summary>
    private static readonly List<(float X, float Y, double Debut, float Force, float Poussee)> Secousses = [];

    /// <summary>L'horloge du vent, en secondes.</summary>
    internal static double Temps => Timing.Global.Milliseconds / 1000d;

    /// <summary>Rampe douce de 0 à 1 (smoothstep), bornée hors de [0, 1].</summary>
    internal static float Lisse(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>Bruit de valeurs 2D lissé, entre 0 et 1, le même pour les mêmes coordonnées.</summary>
    internal static double Bruit2(double x, double y)
    {
        var x0 = Math.Floor(x);
        var y0 = Math.Floor(y);
        var fx = x - x0;
        var fy = y - y0;
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        var ix = (long)x0;
        var iy = (long)y0;
        var a = Hachage(ix, iy);
        var b = Hachage(ix + 1, iy);
        var c = Hachage(ix, iy + 1);
        var d = Hachage(ix + 1, iy + 1);
        var haut = a + (b - a) * fx;
        var bas = c + (d - c) * fx;
        return haut + (bas - haut) * fy;
    }

    private static double Hachage(long x, long y)
    {
        var h = unchecked((ulong)(x * 374761393L + y * 668265263L));
        h = (h ^ (h >> 13)) * 1274126177UL;
        h ^= h >> 16;
        return (h & 0xFFFFFF) / (double)0x1000000;
    }

    /// <summary>
    /// Un décalage fractionnaire entre deux pixels entiers : le pixel d'en dessous, celui d'au-dessus et la
    /// part du second.
    /// </summary>
    internal static void Glisse(float decalage, out int bas, out int haut, out float part)
    {
        bas = (int)MathF.Floor(decalage);
        haut = bas + 1;
        part = decalage - bas;
    }

    /// <summary>Un arbre mu par le vent est dessiné à cette place pour cette image.</summary>
    internal static void Poser(float x, float y, float largeur, float hauteur)
    {
        Arbres.Add((x, y, largeur, hauteur));
    }

    /// <summary>Une nouvelle image : les arbres se posent de nouveau, les secousses finies s'oublient.</summary>
    internal static void NouvelleImage()
    {
        Arbres.Clear();
        var maintenant = Temps;
        Secousses.RemoveAll(s => maintenant - s.Debut > DureeDUneSecousse);
    }

    /// <summary>
    /// Un coup secoue les cimes autour de (x, y). Vrai quand un arbre mu par le vent la prend : c'est alors
    /// lui qui balance, et l'appelant ne fait pas tomber ses feuilles à part.
    /// </summary>
    internal static bool Secouer(float x, float y, float force, float poussee)
    {
        foreach (var (ax, ay, largeur, hauteur) in Arbres)
        {
            if (x >= ax - PorteeDUneSecousse && x <= ax + largeur + PorteeDUneSecousse &&
                y >= ay - PorteeDUneSecousse && y <= ay + hauteur + PorteeDUneSecousse)
            {
                Secousses.Add((x, y, Temps, force, poussee));
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Le balancement (en pixels) que les secousses en cours donnent à un arbre dont le pied est en (x, y) :
    /// une oscillation amortie, signée par le côté d'où vient le coup.
    /// </summary>
    internal static float Balancement(float x, float y)
    {
        var total = 0f;
        var maintenant = Temps;
        foreach (var (sx, sy, debut, force, poussee) in Secousses)
        {
            var dx = x - sx;
            var dy = y - sy;
            var portee = PorteeDUneSecousse * 3f;
            if (dx * dx + dy * dy > portee * portee)
            {
                continue;
            }

            var age = maintenant - debut;
            var enveloppe = (float)Math.Pow(1d - Math.Clamp(age / DureeDUneSecousse, 0d, 1d), 2d);
            var sens = dx >= 0 ? 1f : -1f;
            total += sens * force * poussee * 3.45f * enveloppe * (float)Math.Sin(age * 9d);
        }

        return total;
    }
}
