using System.Collections.Generic;

namespace Intersect.Framework.Core.GameObjects.Casse;

/// <summary>Une carte du mode Casse, en lecture seule.</summary>
public sealed class CasseCarte
{
    public System.Guid Id { get; init; }

    public string Nom { get; init; } = string.Empty;

    public string Signature { get; init; } = string.Empty;

    public Intersect.Config.CasseCarteGenre Genre { get; init; }

    public CasseObjet[] Objets { get; init; } = System.Array.Empty<CasseObjet>();

    public Dictionary<(int X, int Y), int[]> ParCase { get; init; } = new();

    /// <summary>Le premier objet posé sur une case, -1 s'il n'y en a pas.</summary>
    public int ObjetA(int x, int y)
    {
        // An absent cell and an empty list both give -1.
        if (!ParCase.TryGetValue((x, y), out var objets) || objets.Length == 0)
        {
            return -1;
        }

        // The first object in the list is the one read first from the file.
        return objets[0];
    }

    /// <summary>L'objet qu'un point du monde frappe, le plus haut s'il y en a plusieurs —
    /// selon la silhouette de chaque objet.</summary>
    public int ObjetAuPixel(float px, float py, int tuile)
    {
        // Negative coordinates are rejected up front, because the int cast truncates toward zero
        // and would put -0.5 into cell 0.
        if (px < 0f || py < 0f || !ParCase.TryGetValue(((int)(px / tuile), (int)(py / tuile)), out var objets))
        {
            return -1;
        }

        var choisi = -1;
        var haut = int.MinValue;

        foreach (var indice in objets)
        {
            var objet = Objets[indice];

            // The object whose bottom edge (Y + Hauteur) is lowest on screen wins. On equal
            // bottoms, the first one listed stays, because the comparison is strict.
            if (objet.Y + objet.Hauteur > haut && objet.Opaque(px, py, tuile))
            {
                haut = objet.Y + objet.Hauteur;
                choisi = indice;
            }
        }

        return choisi;
    }

    /// <summary>La partie d'un objet la plus proche du point.</summary>
    public int PartiePres(int objet, float x, float y)
    {
        // An invalid index returns 0, and so does an object with no parts. Callers cannot tell
        // these apart from part 0.
        if (objet < 0 || objet >= Objets.Length)
        {
            return 0;
        }

        var parties = Objets[objet].Parties;
        var meilleure = 0;
        var plusProche = float.MaxValue;

        for (var indice = 0; indice < parties.Length; indice++)
        {
            var deltaX = parties[indice].X - x;
            var deltaY = parties[indice].Y - y;
            var distance = (deltaX * deltaX) + (deltaY * deltaY);

            // Squared distances are compared, and the first part wins a tie.
            if (distance < plusProche)
            {
                plusProche = distance;
                meilleure = indice;
            }
        }

        return meilleure;
    }
}
