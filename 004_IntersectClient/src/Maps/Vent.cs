using Intersect.Framework.Core;

namespace Intersect.Client.Maps;

/// <summary>
/// Le vent dans les arbres : l'horloge du balancement, le lissage des poids du feuillage, un bruit
/// lisse pour les reflets, et les secousses qu'un coup donne aux cimes proches.
/// </summary>
internal static class Vent
{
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

    /// <summary>
    /// Un coup secoue les cimes autour de (x, y). Vrai quand un arbre mu par le vent prend la secousse (c'est
    /// alors lui qui balance, et l'appelant ne fait pas tomber ses feuilles à part). Les cartes ne dessinent
    /// pas de cimes mues par le vent : aucune ne la prend.
    /// </summary>
    internal static bool Secouer(float x, float y, float force, float poussee) => false;
}
