using System;
using System.Collections.Generic;
using System.Numerics;
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Entities.Events;
using Intersect.Client.Entities.Projectiles;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.MonoGame.Graphics;
using Intersect.Configuration;
using Intersect.Framework.Core;

namespace Intersect.Client.Maps;

/// <summary>
/// Ouvre le feuillage autour d'un personnage.
///
/// <para>Sous les couches hautes, le joueur, sa cible et ceux qui combattent pres de lui font une trouee
/// dans le feuillage. Chaque trouee est un masque trame, qui s'ouvre et se referme en fondu.</para>
/// </summary>
public static class Feuillage
{
    /// <summary>
    /// Rayon d'une trouee, en pixels.
    /// </summary>
    private const int Rayon = 80;

    /// <summary>
    /// Part du rayon ou la trouee est pleine, avant le fondu du bord.
    /// </summary>
    private const float Plein = 0.45F;

    /// <summary>
    /// Opacite laissee au feuillage au centre d'une trouee.
    /// </summary>
    private const float Opacite = 0.4F;

    /// <summary>
    /// Distance au joueur en deca de laquelle un combattant ouvre le feuillage.
    /// </summary>
    private const float PorteeDuCombat = 192;

    /// <summary>
    /// Duree, en millisecondes, pendant laquelle un coup garde la trouee ouverte.
    /// </summary>
    private const long SouvenirDuCombat = 3000;

    /// <summary>
    /// Vitesse d'ouverture et de fermeture d'une trouee, par seconde.
    /// </summary>
    private const float VitesseDuFondu = 4F;

    /// <summary>
    /// Cote de la texture d'un masque, en pixels : <see cref="Rayon"/> de chaque cote, avec une marge.
    /// </summary>
    private const int Cote = Rayon * 2 + 4;

    /// <summary>
    /// Nombre maximal de trouees dessinees sur une image.
    /// </summary>
    private const int TroueesMax = 4;

    /// <summary>
    /// Matrice de Bayer 4x4, qui trame le bord des trouees.
    /// </summary>
    private static readonly float[] Bayer = [
        0, 8, 2, 10,
        12, 4, 14, 6,
        3, 11, 1, 9,
        15, 7, 13, 5,
    ];

    /// <summary>
    /// Le moment de l'image precedente, en millisecondes.
    /// </summary>
    private static long _derniereImage;

    /// <summary>
    /// L'ouverture en cours de chaque entite, par identifiant.
    /// </summary>
    private static readonly Dictionary<Guid, float> Ouvertures = new();

    /// <summary>
    /// Le moment du dernier coup de chaque entite proche du joueur, par identifiant.
    /// </summary>
    private static readonly Dictionary<Guid, long> DerniersCoups = new();

    /// <summary>
    /// Les trouees de l'image en cours : centre et ouverture.
    /// </summary>
    private static readonly List<(float X, float Y, float Retire)> Trouees = [];

    /// <summary>
    /// Les masques, un par trouee, reutilises d'une image a l'autre.
    /// </summary>
    private static readonly List<Masque> Masques = [];

    /// <summary>
    /// La carte du joueur et ses voisines.
    /// </summary>
    private static readonly List<MapInstance> CartesProches = [];

    /// <summary>
    /// Les entites que <see cref="Oublier"/> retire.
    /// </summary>
    private static readonly List<Guid> AOublier = [];

    /// <summary>
    /// La texture d'une trouee, et ce qui l'a produite.
    /// </summary>
    private sealed class Masque
    {
        /// <summary>
        /// La texture, creee au premier usage.
        /// </summary>
        public IGameTexture? Texture;

        /// <summary>
        /// Ordonnee du coin haut gauche.
        /// </summary>
        public int Y;

        /// <summary>
        /// Les pixels RGBA de la texture.
        /// </summary>
        public readonly byte[] Pixels = new byte[Cote * Cote * 4];

        /// <summary>
        /// Abscisse du coin haut gauche.
        /// </summary>
        public int X = int.MinValue;

        /// <summary>
        /// L'opacite retiree au centre.
        /// </summary>
        public float Retire = -1F;
    }

    /// <summary>
    /// Calcule les trouees de l'image et commence le dessin du feuillage.
    /// </summary>
    /// <returns>Vrai si des trouees sont a dessiner.</returns>
    public static bool Commencer()
    {
        var maintenant = Timing.Global.MillisecondsUtc;
        // Seconds since the last image, clamped to 0.1 s so a long pause does not jump a fade; the
        // first image uses 0 and moves nothing.
        var ecoule = _derniereImage == 0 ? 0F : Math.Clamp((maintenant - _derniereImage) / 1000F, 0, 0.1F);
        _derniereImage = maintenant;

        Trouees.Clear();

        var moi = Globals.Me;
        if (moi is null || Core.Graphics.Renderer is not MonoRenderer rendu)
        {
            // With no player or renderer every opening is dropped, so they all restart closed.
            Ouvertures.Clear();

            return false;
        }

        ReperesCartesProches(moi);
        var centre = moi.Center;

        foreach (var entite in Globals.Entities.Values)
        {
            if (entite is null or Resource or Projectile or Event)
            {
                continue;
            }

            var position = entite.Center;

            // Ouverture visee : 1 sous les cimes, sinon 0.
            float visee = 0;

            if (!entite.IsHidden && !Flight.IsAirborne(entite))
            {
                // Starts true only for the player; another entity opens the foliage if it is the
                // target, or attacked or cast within the last 3000 ms, and stands within 192 px.
                var moinMeme = entite == moi;

                if (!moinMeme && Vector2.Distance(new Vector2(position.X, position.Y), new Vector2(centre.X, centre.Y)) <= PorteeDuCombat)
                {
                    if (entite.IsAttacking || entite.IsCasting)
                    {
                        DerniersCoups[entite.Id] = maintenant;
                    }

                    moinMeme = entite.Id == moi.TargetId ||
                               (DerniersCoups.TryGetValue(entite.Id, out var dernier) &&
                                maintenant - dernier < SouvenirDuCombat);
                }

                if (moinMeme && SousLesCimes(position.X, position.Y))
                {
                    visee = 1;
                }
            }

            Ouvertures.TryGetValue(entite.Id, out var ouverture);
            // Moves toward the target by at most ecoule × 4: at 60 images per second about 0.067
            // per image, so a full fade takes about 0.25 s.
            ouverture += Math.Sign(visee - ouverture) * Math.Min(Math.Abs(visee - ouverture), ecoule * VitesseDuFondu);

            // A fully closed opening is removed, so the dictionary keeps only visible openings.
            if (ouverture <= 0)
            {
                Ouvertures.Remove(entite.Id);

                continue;
            }

            Ouvertures[entite.Id] = ouverture;
            Trouees.Add((position.X, position.Y, ouverture));
        }

        Oublier(maintenant);

        if (Trouees.Count == 0)
        {
            return false;
        }

        // Les plus ouvertes d'abord.
        if (Trouees.Count > TroueesMax)
        {
            // Sorted by opening, descending, so only the four most open holes are drawn.
            Trouees.Sort((a, b) => b.Retire.CompareTo(a.Retire));
            Trouees.RemoveRange(TroueesMax, Trouees.Count - TroueesMax);
        }

        return rendu.CommencerCimes();
    }

    /// <summary>
    /// Dessine les masques des trouees et termine le dessin du feuillage.
    /// </summary>
    /// <param name="ouverte">Ce que <see cref="Commencer"/> a rendu.</param>
    public static void Finir(bool ouverte)
    {
        if (!ouverte || Core.Graphics.Renderer is not MonoRenderer rendu)
        {
            return;
        }

        for (int index = 0; index < Trouees.Count; index++)
        {
            // A mask whose texture could not be refreshed is skipped for this image; the others
            // are still drawn.
            if (PreparerMasque(rendu, index, Trouees[index]) is { Texture: { } texture } masque)
            {
                Core.Graphics.DrawGameTexture(texture, masque.X, masque.Y, null, GameBlendModes.Cutout);
            }
        }

        // Called whenever Commencer returned true, even if no mask was drawn.
        rendu.FinirCimes();
    }

    /// <summary>
    /// Prepare le masque d'une trouee. Celui de l'image precedente sert tel quel s'il n'a pas change.
    /// </summary>
    /// <param name="index">Le rang de la trouee.</param>
    /// <param name="trouee">La trouee : centre et ouverture.</param>
    /// <returns>Le masque, ou <c>null</c> si sa texture n'a pu etre remplacee.</returns>
    private static Masque? PreparerMasque(MonoRenderer rendu, int index, (float X, float Y, float Retire) trouee)
    {
        while (Masques.Count <= index)
        {
            Masques.Add(new Masque());
        }

        var masque = Masques[index];
        var (ox, oy, retire0) = trouee;
        var cx = (int)MathF.Round(ox);
        var cy = (int)MathF.Round(oy);
        // At full opening 0.6 of the coverage is removed: (1 − 0.4) leaves 40% opacity at the
        // centre.
        var retire = retire0 * (1 - Opacite);
        var x = cx - Cote / 2;
        var y = cy - Cote / 2;

        // Reused when the corner and removed amount match within 0.004, so a still hole costs no
        // pixel rebuild.
        if (masque.Texture is not null && masque.X == x && masque.Y == y && MathF.Abs(masque.Retire - retire) < 0.004F)
        {
            return masque;
        }

        var pixels = masque.Pixels;

        for (int py = 0; py < Cote; py++)
        {
            var dy = y + py + 0.5F - oy;
            // Row of the 4×4 matrix from world coordinates, kept non-negative with ((v % 4) + 4) %
            // 4 so the dither stays fixed to the world as the hole moves.
            var ligne = ((y + py) % 4 + 4) % 4 * 4;

            for (int px = 0; px < Cote; px++)
            {
                var dx = x + px + 0.5F - ox;
                var tx = MathF.Sqrt(dx * dx + dy * dy) / Rayon;
                // Full strength up to 0.45 of the radius (36 px), then linear down to 0 at 80 px.
                var douceur = tx <= Plein ? 1F : tx >= 1 ? 0F : 1 - (tx - Plein) / (1 - Plein);
                // Smoothstep on the edge ramp: 0.5 becomes 0.5 × 0.5 × 2 = 0.5, but the ends
                // flatten.
                douceur *= douceur * (3 - 2 * douceur);

                // Threshold in (0, 1): (0 + 0.5) / 16 = 0.03 up to (15 + 0.5) / 16 = 0.97.
                var seuil = (Bayer[ligne + ((x + px) % 4 + 4) % 4] + 0.5F) / 16;

                var o = (py * Cote + px) * 4;
                var reste = seuil < douceur * retire;
                pixels[o] = pixels[o + 1] = pixels[o + 2] = 255;
                // Alpha is all or nothing; the fraction removed appears through the share of
                // dithered pixels kept.
                pixels[o + 3] = reste ? (byte)255 : (byte)0;
            }
        }

        if (masque.Texture is null)
        {
            masque.Texture = rendu.CreerTexturePixels($"feuillage/trouee/{index}", Cote, Cote, pixels);
        }
        else if (!MonoRenderer.RemplacerPixels(masque.Texture, pixels))
        {
            return null;
        }

        // Stored only after the texture update succeeds, so a failure forces a rebuild next image.
        masque.X = x;
        masque.Y = y;
        masque.Retire = retire;

        return masque;
    }

    /// <summary>
    /// Remplit <see cref="CartesProches"/> autour de la carte du joueur.
    /// </summary>
    private static void ReperesCartesProches(Entity moi)
    {
        CartesProches.Clear();
        if (!MapInstance.TryGet(moi.MapId, out var carte))
        {
            return;
        }

        for (var x = carte.GridX - 1; x <= carte.GridX + 1; x++)
        {
            for (var y = carte.GridY - 1; y <= carte.GridY + 1; y++)
            {
                // Cells outside the grid are skipped, so a map on the edge has fewer neighbours.
                if (x < 0 || y < 0 || x >= Globals.MapGridWidth || y >= Globals.MapGridHeight)
                {
                    continue;
                }

                if (Globals.MapGrid?[x, y] is { } id && id != Guid.Empty && MapInstance.TryGet(id, out var voisine))
                {
                    CartesProches.Add(voisine);
                }
            }
        }
    }

    /// <summary>
    /// Vrai si au moins deux des trois points autour de la position sont sous une couche haute.
    /// </summary>
    private static bool SousLesCimes(float x, float y)
    {
        const float decalageInf = 14;
        const float decaleSup = 12;

        // Two of three points, 14 px above to 12 px below, must be under a top layer, so a single
        // edge tile does not open the foliage.
        return (CimeEn(x, y - decalageInf) ? 1 : 0)
             + (CimeEn(x, y) ? 1 : 0)
             + (CimeEn(x, y + decaleSup) ? 1 : 0) >= 2;
    }

    /// <summary>
    /// Vrai si une couche haute de la carte proche qui contient ce point y a une tuile.
    /// </summary>
    private static bool CimeEn(float x, float y)
    {
        var carte = Options.Instance.Map;
        var largeur = carte.MapWidth * carte.TileWidth;
        var hauteur = carte.MapHeight * carte.TileHeight;

        foreach (var voisine in CartesProches)
        {
            if (x < voisine.X || y < voisine.Y || x >= voisine.X + largeur || y >= voisine.Y + hauteur)
            {
                continue;
            }

            var tx = (int)((x - voisine.X) / carte.TileWidth);
            var ty = (int)((y - voisine.Y) / carte.TileHeight);

            foreach (var nomDeCouche in carte.Layers.UpperLayers)
            {
                // Indices are bounded by the layer size; a map without that layer counts as no
                // tile.
                if (voisine.Layers?.TryGetValue(nomDeCouche, out var couche) == true
                    && tx < couche.GetLength(0)
                    && ty < couche.GetLength(1)
                    && couche[tx, ty].TilesetId != Guid.Empty)
                {
                    return true;
                }
            }

            // Only the first map containing the point is tested; maps do not overlap.
            return false;
        }

        return false;
    }

    /// <summary>
    /// Oublie les entites disparues et les coups trop anciens.
    /// </summary>
    /// <remarks>
    /// <see cref="Ouvertures"/> et <see cref="DerniersCoups"/> ne gardent que les entites encore presentes.
    /// </remarks>
    private static void Oublier(long maintenant)
    {
        // Gathered first and removed after, since a dictionary cannot be changed while it is
        // enumerated.
        AOublier.Clear();

        foreach (var (entiteId, dernier) in DerniersCoups)
        {
            if (maintenant - dernier >= SouvenirDuCombat || !Globals.Entities.ContainsKey(entiteId))
            {
                AOublier.Add(entiteId);
            }
        }

        foreach (var entiteId in Ouvertures.Keys)
        {
            if (!Globals.Entities.ContainsKey(entiteId))
            {
                AOublier.Add(entiteId);
            }
        }

        foreach (var entiteId in AOublier)
        {
            DerniersCoups.Remove(entiteId);
            Ouvertures.Remove(entiteId);
        }
    }
}
