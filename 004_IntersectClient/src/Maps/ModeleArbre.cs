/*
 * Splits a rectangular zone of a tileset texture into eighteen layers (three foliage tiers,
 * shadow, interior, trunk and two sets of six highlight poses), packs them side by side into one
 * RGBA atlas, encodes that atlas as PNG and registers it as an engine texture. ConstruireZone
 * checks the bounds and reads the pixels, then Analyser does the work: it classifies each pixel by
 * alpha, saturation and hue, finds the foot and the foliage bounds, cuts the tiers along two
 * cheapest seams, flood-fills the trunk from the foot and writes each pixel into its layer. A
 * degenerate zone or any exception yields null, which leaves the tree still.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using Intersect.Client.Core;
using static Intersect.Client.Core.Graphics;
using Intersect.Client.Framework.Graphics;
using Intersect.Core;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Maps;

/// <summary>
/// Modèle d'un arbre tiré d'une zone de planche, découpé en calques que le vent anime.
/// </summary>
/// <remarks>
/// L'atlas est encodé en PNG, calques côte à côte, puis passé au moteur comme texture.
/// </remarks>
internal sealed class ModeleArbre
{
    /// <summary>
    /// Layer indices into the atlas. RefletsHaut covers layers 6 to 11 and RefletsMilieu covers 12
    /// to 17, one per highlight pose, so together with 0 to 5 they fill all Calques layers.
    /// </summary>
    public const int EtageHaut = 0;
    public const int EtageMilieu = 1;
    public const int EtageBas = 2;
    public const int Ombre = 3;
    public const int Interieur = 4;
    public const int Tronc = 5;
    public const int RefletsHaut = 6;
    public const int RefletsMilieu = 12;

    /// <summary>
    /// The atlas width is Calques times the zone width. PosesReflets must fit between RefletsHaut
    /// and RefletsMilieu, and again after RefletsMilieu.
    /// </summary>
    private const int Calques = 18;
    private const int PosesReflets = 6;
    public IGameTexture Atlas;
    public int Largeur;
    public int Hauteur;
    public int LargeurTuile;
    public int HauteurTuile;
    public int Pied;
    /// <summary>
    /// One wind weight per pixel row of the zone. It stays empty when Analyser rejects the zone,
    /// and ConstruireZone tests for that.
    /// </summary>
    public float[] Poids = [];

    /// <summary>Points de feuillage des étages haut et milieu, un pixel sur trois.</summary>
    public (int X, int Y)[] Points = [];
    /// <summary>
    /// Indexed [layer, tile column, tile row]. Analyser replaces it with a cases-by-rangs grid, so
    /// Plein tells whether a tile of a layer holds any pixel.
    /// </summary>
    private bool[,,] _plein = new bool[Calques, 1, 1];
    /// <summary>
    /// Raw RGBA bytes where each pixel row holds Calques times Largeur pixels. It is released once
    /// the PNG is built.
    /// </summary>
    private byte[] _atlas = [];
    /// <summary>
    /// Peak, flank and hollow foliage colours, in that order.
    /// </summary>
    public Color[] Tons = [Color.White, Color.White, Color.White];
    public bool Plein(int calque, int caseX, int caseY) => _plein[calque, caseX, caseY];

    /// <summary>Construit l'arbre de la case (<paramref name="bx"/>, <paramref name="by"/>).</summary>
    public static ModeleArbre? Construire(string planche, IGameTexture texture, int bx, int by, int blocLargeur, int blocHauteur)
    {
        var tw = Options.Instance.Map.TileWidth;
        var th = Options.Instance.Map.TileHeight;

        // Converts block coordinates to pixels. With 32x32 tiles and 2x3-tile blocks, bx=1 and
        // by=2 give origin (64,192) and a 64x96 zone.
        return ConstruireZone(planche, texture, bx * blocLargeur * tw, by * blocHauteur * th, blocLargeur * tw, blocHauteur * th);
    }

    /// <summary>
    /// Construit l'arbre de la zone de <paramref name="largeur"/> sur
    /// <paramref name="hauteur"/> pixels dont le sommet est en (<paramref name="ox"/>,
    /// <paramref name="oy"/>).
    /// </summary>
    public static ModeleArbre? ConstruireZone(string nom, IGameTexture texture, int ox, int oy, int largeur, int hauteur)
    {
        try
        {
            var tw = Options.Instance.Map.TileWidth;
            var th = Options.Instance.Map.TileHeight;

            // Rejects a zone smaller than one tile or with a negative origin.
            if (largeur < tw || hauteur < th || ox < 0 || oy < 0)
                return null;

            // Px indexes the pixel array as a row-major image of the texture's size, so a length
            // mismatch would read the wrong pixels.
            if (texture.GetTexture() is null || !PixelsPlanche.Lire(texture, out var source) || source.Length != texture.Width * texture.Height)
                return null;

            // The whole zone must lie inside the texture.
            if (ox + largeur > texture.Width || oy + hauteur > texture.Height)
                return null;

            var m = new ModeleArbre { Largeur = largeur, Hauteur = hauteur, LargeurTuile = tw, HauteurTuile = th };
            // Tile counts are at least 1. A 70-pixel-wide zone with 32-pixel tiles gives 2
            // columns, and Poser folds the leftover 6 pixels into the last tile.
            m.Analyser(source, texture.Width, ox, oy, Math.Max(1, largeur / tw), Math.Max(1, hauteur / th));

            // An empty Poids means the foliage was too thin or absent.
            if (m.Poids.Length == 0)
                return null;

            var png = Png(m._atlas, Calques * largeur, hauteur);
            // L'atlas brut n'est plus utile une fois encodé.
            m._atlas = [];
            // The key embeds the zone's origin and size, so several trees from one sheet get
            // distinct textures. The factory opens a fresh stream over the same bytes on each
            // call.
            m.Atlas = Renderer.CreateTextureFromStreamFactory($"vent/{nom}_{ox}_{oy}_{largeur}x{hauteur}", () => new MemoryStream(png));
            return m;
        }
        catch (Exception e)
        {
            // Ne bouche pas le chargement du plan.
            ApplicationContext.Context.Value?.Logger.LogWarning(e, "Arbre {Nom} ({X},{Y}) laisse immobile", nom, ox, oy);

            return null;
        }
    }

    private void Analyser(Color[] source, int largeurPlanche, int ox, int oy, int cases, int rangs)
    {
        var w = Largeur;
        var h = Hauteur;

        // Genre de chaque pixel : 0 vide, 1 ombre, 2 feuillage, 3 autre couleur.
        var genre = new byte[w * h];
        var lum = new float[w * h];

        // Maps zone coordinates to coordinates on the whole sheet.
        Color Px(int colonne, int rang) => source[(oy + rang) * largeurPlanche + ox + colonne];
        // Counts foliage and other colours as solid but not shadows or empty pixels, and is false
        // outside the zone.
        bool Plein(int colonne, int rang) => colonne >= 0 && rang >= 0 && colonne < w && rang < h && genre[rang * w + colonne] >= 2;

        // Works by dynamic programming over columns: cout[x,i] is the cost of the pixel plus the
        // cheapest of the three neighbouring rows in column x-1, and pas records which neighbour
        // was chosen.
        int[] Couture(int hauteur, int rayon)
        {
            // Couture de coût minimal dans la bande de ± rayon autour de la hauteur : le chemin
            // monte ou descend d'un pixel au plus par colonne et préfère les pixels sombres.
            var etage = 2 * rayon + 1;
            var cout = new float[w, etage];
            var pas = new sbyte[w, etage];
            for (var x = 0; x < w; x++)
            {
                for (var i = 0; i < etage; i++)
                {
                    var y = hauteur - rayon + i;
                    // A solid pixel costs its luminance, while an empty or shadow pixel costs 0.
                    // Each row of distance from the target adds 0.004, and rows outside the image
                    // cost 99, which keeps the seam inside.
                    var p = y < 0 || y >= h ? 99f : (Plein(x, y) ? lum[y * w + x] : 0f) + 0.004f * Math.Abs(y - hauteur);

                    if (x == 0)
                    {
                        cout[x, i] = p;

                        continue;
                    }
                    var m = cout[x - 1, i];
                    sbyte d = 0;
                    if (i > 0 && cout[x - 1, i - 1] < m)
                    {
                        m = cout[x - 1, i - 1];
                        d = -1;
                    }
                    if (i < etage - 1 && cout[x - 1, i + 1] < m)
                    {
                        m = cout[x - 1, i + 1];
                        d = 1;
                    }
                    cout[x, i] = p + m;
                    pas[x, i] = d;
                }
            }
            // Picks the cheapest row in the last column and walks pas backward. pas[0,*] stays 0,
            // so the final step moves nothing.
            int fin = 0;
            for (var i = 1; i < etage; i++)
                if (cout[w - 1, i] < cout[w - 1, fin])
                    fin = i;
            var chemin = new int[w];
            for (var x = w - 1; x >= 0; x--)
            {
                chemin[x] = hauteur - rayon + fin;
                fin += pas[x, fin];
            }

            return chemin;
        }

        // Within a pixel row, layer calque starts at calque*w. With w=64, pixel (5,2) on layer 3
        // lands at byte (2*18*64 + 3*64 + 5)*4 = 10004.
        void Poser(int calque, int colonne, int rang, Color couleur)
        {
            var position = (rang * Calques * w + calque * w + colonne) * 4;
            _atlas[position] = couleur.R;
            _atlas[position + 1] = couleur.G;
            _atlas[position + 2] = couleur.B;
            _atlas[position + 3] = couleur.A;
            _plein[calque, Math.Min(cases - 1, colonne / LargeurTuile), Math.Min(rangs - 1, rang / HauteurTuile)] = true;
        }

        // Pixels de feuillage de chaque rang.
        var feuilles = new int[h];
        Pied = 0;
        var groupes = new List<float>();

        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                // Fully transparent pixels keep genre 0. The rest are converted to HSL to be
                // classified.
                var c = Px(x, y);
                if (c.A == 0)
                    continue;
                // Rgb vers hsl
                double r = c.R / 255.0;
                double v = c.G / 255.0;
                double b = c.B / 255.0;

                double max = Math.Max(r, Math.Max(v, b));
                double min = Math.Min(r, Math.Min(v, b));
                double l = 0.5 * (max + min);

                double delta = max - min;
                double s = delta == 0 ? 0 : l > 0.5 ? delta / (2 - max - min) : delta / (max + min);
                double py = 0;

                if (delta > 0)
                {
                    if (max == r)
                        py = 60 * (((v - b) / delta) % 6);
                    else if (max == v)
                        py = 60 * ((b - r) / delta + 2);
                    else py = 60 * ((r - v) / delta + 4);
                }

                if (py < 0)
                    py += 360;

                // The luminance uses the Rec. 601 weights. Below, a pixel with saturation under
                // 0.14 and alpha under 235 becomes a shadow and counts neither toward Pied nor
                // toward the foliage rows.
                int idx = y * w + x;
                lum[idx] = (float)(0.299 * r + 0.587 * v + 0.114 * b);

                // ─── Classification ───
                // Ombres : peu saturées et alpha partiel

                if (s < 0.14 && c.A < 235)
                {
                    genre[idx] = 1;

                    continue;
                }

                // Vert = feuillage, sinon autre couleur

                bool feuillage = s >= 0.20 && py >= 55 && py <= 175;

                // Foliage is saturation of at least 0.20 with a hue from 55 to 175 degrees, and
                // any other visible pixel is genre 3. Pied becomes the lowest non-shadow row with
                // alpha above 200.
                genre[idx] = (byte)(feuillage ? 2 : 3);

                // Pied = plus bas rang presque opaque

                if (c.A > 200)
                    Pied = Math.Max(Pied, y);

                // Nombre de pixels de feuillage du rang

                if (feuillage)
                    feuilles[y]++;
            }
        }

        // ─── Bornes verticales ───

        // Bas du feuillage, haut du tronc
        int hauteurTronc = Pied;

        // Remonte les rangs trop pauvres en feuillage
        while (hauteurTronc > 0 && feuilles[hauteurTronc] < 10)
            hauteurTronc--;

        // Sommet : premier rang d'au moins trois pixels de feuillage
        int haut = 0;
        // hauteurTronc has climbed from Pied to the first row with at least 10 foliage pixels. The
        // top is the first row with at least 3, and a span under 12 rows leaves Poids empty.
        while (haut < hauteurTronc && feuilles[haut] < 3)
            haut++;

        // Feuillage trop mince

        if (hauteurTronc - haut < 12)
            return;

        // The height at which the wind weight reaches its full ratio. With Pied=90 and
        // hauteurTronc=70 it is min(56, 60) = 56.
        int hauteurMilieu = Math.Min(hauteurTronc - 14, Pied - 30);

        // Poids du vent de chaque rang, mesuré depuis le pied
        Poids = new float[h];

        for (var y = 0; y < h; y++)
        {
            // The ratio is 0 at the foot and 1 at hauteurMilieu, and Math.Max guards against
            // division by zero.
            Poids[y] = Vent.Lisse((float)(Pied - y) / Math.Max(1, Pied - hauteurMilieu));
        }

        // Coutures entre les trois étages
        var hauteurCime = (int)Math.Round(haut + (hauteurTronc - haut) * 0.36);
        // The seams sit at 36% and 68% of the foliage span. With haut=10 and hauteurTronc=70 they
        // fall at rows 32 and 51, and rangees = 19/2 - 1 = 8.
        var hauteurInterieur = (int)Math.Round(haut + (hauteurTronc - haut) * 0.68);
        // Demi-largeur de la bande des coutures
        var rangees = Math.Clamp((hauteurInterieur - hauteurCime) / 2 - 1, 3, 10);
        var couture = Couture(hauteurCime, rangees);

        var coutureInterieur = Couture(hauteurInterieur, rangees);

        for (var i = 0; i < w * h; i++)
        {
            if (genre[i] == 2)
            {
                groupes.Add(lum[i]);
            }
        }

        if (groupes.Count == 0)
        {
            Poids = [];

            return;
        }

        // ─── Tons du feuillage par luminance ───

        groupes.Sort();
        // Takes luminance percentiles at 12%, 50% and 84% of the sorted foliage. With 1000 pixels
        // these are indices 120, 500 and 840.
        float p10 = groupes[(int)(groupes.Count * 0.12)];
        float p50 = groupes[(int)(groupes.Count * 0.50)];
        float p90 = groupes[(int)(groupes.Count * 0.84)];

        long somR = 0, somV = 0, somB = 0, nb = 0;
        // moyen and lumineux are the first pixels, in scan order, within 0.004 of the median and
        // the upper percentile. They can stay null, hence the fallbacks in Tons.
        Color? moyen = null;
        Color? lumineux = null;

        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var idy = y * w + x;

                if (genre[idy] != 2)
                    continue;

                var c = Px(x, y);
                if (lum[idy] <= p10)
                {
                    somR += c.R;
                    somV += c.G;
                    somB += c.B;
                    nb++;
                }

                if (moyen == null &&
                    Math.Abs(lum[idy] - p50) < 0.004f)
                    moyen = c;

                if (lumineux == null &&
                    Math.Abs(lum[idy] - p90) < 0.004f)
                    lumineux = c;
            }
        }

        long cpt = Math.Max(1, nb);

        // Takes the mean colour of the darkest foliage, with alpha passed first as in Opaque. cpt
        // avoids a division by zero.
        var creux = new Color(255, (int)(somR / cpt), (int)(somV / cpt), (int)(somB / cpt));

        Tons =
        [
            // Cime
            Opaque(lumineux ?? moyen ?? creux),
            // Flanc
            Opaque(moyen ?? creux),
            // Creux
            creux
        ];

        // ─── Tronc : remplissage depuis le pied ───

        var over = new bool[w * h];
        // Seeds the fill with the other-colour pixels of the 7 rows ending at Pied, then spreads
        // over the 8 neighbours through genre 3 only. The pixels marked in over form the trunk.
        var queue = new Queue<(int X, int Y)>();

        var nœud = Math.Max(0, Pied - 6);
        for (var y = nœud; y <= Pied; y++)
            for (var x = 0; x < w; x++)
                if (genre[y * w + x] == 3 && !over[y * w + x])
                {
                    over[y * w + x] = true;
                    queue.Enqueue((x, y));
                }

        while (queue.Count > 0)
        {
            (var cx, var cy) = queue.Dequeue();
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    var ex = cx + dx;
                    var ey = cy + dy;
                    if (ex >= 0 && ey >= 0 && ex < w && ey < h && genre[ey * w + ex] == 3 && !over[ey * w + ex])
                    {
                        over[ey * w + ex] = true;
                        queue.Enqueue((ex, ey));
                    }
                }
        }

        _atlas = new byte[Calques * w * h * 4];
        // The atlas and tile grid are allocated only now that the zone has passed every check.
        _plein = new bool[Calques, cases, rangs];
        var points = new List<(int X, int Y)>();

        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            var idx = y * w + x;
            var type = genre[idx];

            if (type == 0)
                continue;

            var c = Px(x, y);
            // Above the first seam is tier 0, above the second is tier 1, and below both is tier
            // 2.
            var etage = y < couture[x] ? 0 : y < coutureInterieur[x] ? 1 : 2;

            if (type == 1)
            {
                // Shadows from 6 rows above hauteurTronc downward go to the Ombre layer, and
                // higher shadows go to their tier.
                Poser(y >= hauteurTronc - 6 ? 3 : etage, x, y, c);

                continue;
            }

            // Trunk pixels go only to the Tronc layer.
            if (over[idx])
            {
                Poser(5, x, y, c);

                continue;
            }

            Poser(etage, x, y, c);

            // ─── Intérieur ───

            bool interieur =
                Plein(x - 2, y) && Plein(x - 1, y) &&
                Plein(x + 1, y) && Plein(x + 2, y) &&
                Plein(x, y - 1) && Plein(x, y + 1);

            // Interior needs two solid pixels on each side and one above and below. The fill is
            // the first trunk pixel within two columns, darkened to 80%, so bark (100,80,50) gives
            // (80,64,40). Without trunk nearby it uses creux.
            if (interieur)
            {
                Color teinte = creux;

                for (var dx = -2; dx <= 2; dx++)
                {
                    var voisin = x + dx;
                    if (voisin < 0 || voisin >= w || !over[y * w + voisin])
                        continue;

                    Color ecorce = Px(voisin, y);
                    teinte = new Color(255, ecorce.R * 4 / 5, ecorce.G * 4 / 5, ecorce.B * 4 / 5);

                    break;
                }

                Poser(4, x, y, teinte);
            }

            // Only foliage of the top and middle tiers feeds Points and the highlights.
            if (type != 2 || etage == 2)
                continue;
            // Samples a pixel when both coordinates are multiples of 3.
            if (x % 3 == 0 && y % 3 == 0)
                points.Add((x, y));

            if (lum[idx] < p90)
                continue;
            // Blends 38% toward (255,252,210), so R=100 gives round(100+155*0.38) = 159. Each of
            // the six poses samples Vent.Bruit2 at shifted coordinates, so the poses light
            // different pixels.
            var clair = new Color(255, (int)Math.Round(c.R + (255 - c.R) * 0.38), (int)Math.Round(c.G + (252 - c.G) * 0.38), (int)Math.Round(c.B + (210 - c.B) * 0.38));

            // Bruit 2D (lisse)
            for (var k = 0; k < PosesReflets; k++)
                if (Vent.Bruit2(x / 4.5 + k * 13.7, y / 4.5 + k * 7.3) > 0.6)
                    Poser((etage == 0 ? RefletsHaut : RefletsMilieu) + k, x, y, clair);
        }

        Points = points.ToArray();
    }

    /// <summary>
    /// Keeps the colour and forces alpha to 255.
    /// </summary>
    private static Color Opaque(Color c) => new Color(255, (int)c.R, (int)c.G, (int)c.B);

    // Image PNG quatre canaux huit bits, sans filtre.
    private static byte[] Png(byte[] rgba, int largeur, int hauteur)
    {
        // Writes the eight-byte PNG signature, then the IHDR, IDAT and IEND chunks.
        using var sortie = new MemoryStream();

        // Signature
        sortie.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        // IHDR (Largeur, hauteur, profondeur, type, compression)
        byte[] enTete = new byte[13];
        EcrireEntier(enTete, 0, largeur);
        EcrireEntier(enTete, 4, hauteur);
        // Bit depth 8 and colour type 6, which is RGBA. Compression, filter and interlace stay 0
        // from the zeroed array.
        enTete[8] = 8;
        enTete[9] = 6;
        Morceau(sortie, "IHDR", enTete);

        // Chaque ligne : un octet de filtre nul, puis 4 * largeur octets
        var lignes = new byte[(largeur * 4 + 1) * hauteur];
        // Each scanline is 4*largeur+1 bytes, 41 for a width of 10. Its leading filter byte stays
        // 0 because the array starts zeroed.
        for (var y = 0; y < hauteur; y++)
        {
            // Octet de filtre : aucun
            Buffer.BlockCopy(rgba, y * largeur * 4, lignes, y * (largeur * 4 + 1) + 1, largeur * 4);
        }

        using (var compresse = new MemoryStream())
        {
            // leaveOpen keeps compresse usable, and disposing the zlib stream flushes it before
            // ToArray reads the bytes.
            using (var zlib = new ZLibStream(compresse, CompressionLevel.Fastest, true))
                zlib.Write(lignes, 0, lignes.Length);
            Morceau(sortie, "IDAT", compresse.ToArray());
        }

        Morceau(sortie, "IEND", []);

        return sortie.ToArray();
    }

    private static void EcrireEntier(byte[] cible, int position, int valeur)
    {
        cible[position] = (byte)(valeur >> 24);
        cible[position + 1] = (byte)(valeur >> 16);
        cible[position + 2] = (byte)(valeur >> 8);
        cible[position + 3] = (byte)valeur;
    }

    private static void Morceau(Stream sortie, string type, byte[] donnees)
    {
        byte[] longueur = new byte[4];
        // The chunk length counts only the data, not the type or the CRC.
        EcrireEntier(longueur, 0, donnees.Length);
        sortie.Write(longueur);

        // Longueur, type, données et Crc des quatre octets de type plus les donnees
        byte[] corps = new byte[4 + donnees.Length];
        for (var i = 0; i < 4; i++)
            corps[i] = (byte)type[i];

        Buffer.BlockCopy(donnees, 0, corps, 4, donnees.Length);
        sortie.Write(corps);

        // This is CRC-32 over the type plus the data, starting at 0xFFFFFFFF and inverted at the
        // end, as PNG requires.
        uint c;
        c = 0xFFFFFFFF;
        foreach (var octet in corps)
            c = Crc[(int)(c ^ octet) & 0xFF] ^ (c >> 8);

        byte[] code = new byte[4];
        EcrireEntier(code, 0, (int)(c ^ 0xFFFFFFFF));
        sortie.Write(code);
    }

    /// <summary>
    /// Table-driven CRC-32 using the reflected polynomial 0xEDB88320, with one entry per byte
    /// value.
    /// </summary>
    private static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var i = 0; i < 8; i++)
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;

        return c;
    }).ToArray();
}
