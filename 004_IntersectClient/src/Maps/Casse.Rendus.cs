/*
 * Carves live damage into tile pixels and manages the cached renders, tile slices and burning
 * canopy zones that map drawing uses. Enfoncer, Ecailler, Fissurer and Cabosser write into an RGBA
 * byte buffer around an impact point, and each is seeded so the same seed redraws the same mark.
 * Tile pixels come from TuileDe, which decodes the sheet's image file on a background task and
 * falls back to reading the texture through the renderer; until one of these yields pixels it
 * returns false. Preparer and DessinerObjet build or reuse renders keyed by map id and object
 * index, within a per-frame rebuild budget that Presser raises for 250 ms after a hit. Zones
 * gathers burning canopies from the map and its neighbours, cached per quarter second, while
 * PurgerRendus and OublierRendus drop cached entries by age or all at once.
 */
using System.Runtime.CompilerServices;

using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Core;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Casse;
using Intersect.Framework.Core.GameObjects.Maps;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Maps;

/// <summary>
/// La casse en direct : ce qui est frappé se brise, à l'endroit où le coup a porté.
/// </summary>
public static partial class Casse
{
    /// <summary>Le trou d'un coup porté : éclats de bois, feuilles arrachées ou pierre creusée et fendue.</summary>
    private static void Enfoncer(byte[] px, int L, int H, int cx, int cy, int graine, CasseGenre genre)
    {
        // Seeded with graine, so the same seed repeats the same hole shape and splinters on every
        // redraw.
        var hasard = new Random(graine);
        if (genre == CasseGenre.Bois)
        {
            // The wood hole is nine rows tall. Each row draws a fresh half-width, narrowed by 0.12
            // per row away from the centre.
            for (var y = cy - 4; y <= cy + 4; y++)
            {
                // Example: on the centre row demi lies between 1.6 and 2.5, and four rows off it
                // lies between 1.12 and 2.02. With cx 10 and demi 2.0, the row covers x 8 to 12.
                var demi = 1.6f + (float)hasard.NextDouble() * 0.9f - MathF.Abs(y - cy) * 0.12f;
                for (var x = (int)MathF.Floor(cx - demi); x <= (int)MathF.Ceiling(cx + demi); x++)
                {
                    // Pixels for which Peint returns false are left untouched, and the row carries
                    // on.
                    if (!Peint(px, L, H, x, y, false))
                    {
                        continue;
                    }

                    // Edge pixels lie within 0.6 of the half-width or on the top and bottom rows;
                    // with demi 2.0 these are x 8 and 12. About 55 percent of them get the pale
                    // splinter colour, and the rest get the dark inner shade, which varies by up
                    // to 8 per channel.
                    var bord = MathF.Abs(x - cx) > demi - 0.6f || Math.Abs(y - cy) == 4;
                    if (bord && Hache(x, y, graine) % 100 < 55)
                    {
                        Poser(px, L, x, y, 240, 200, 144);
                    }
                    else
                    {
                        var nuance = (int)(Hache(x, y, graine + 1) % 9);
                        Poser(px, L, x, y, 42 + nuance, 24 + nuance, 10 + nuance / 2);
                    }
                }
            }

            // There are two or three splinters. The first runs at cx - 1, and later ones at cx + 4
            // or 5 and cx + 6 or 7, to the right of the hole.
            var echardes = 2 + hasard.Next(2);
            for (var n = 0; n < echardes; n++)
            {
                var colonne = cx + (n == 0 ? -1 : 2 + n * 2 + hasard.Next(2));
                // Each splinter is drawn both upward and downward from the impact row.
                foreach (var sens in new[] { -1, 1 })
                {
                    var x = colonne;
                    // The first splinter is 6 to 8 steps long and later ones are 8 to 13. Steps
                    // start at 2, so each line begins just off the impact row.
                    var longueur = (n == 0 ? 6 : 8) + hasard.Next(n == 0 ? 3 : 6);
                    for (var pas = 2; pas < longueur; pas++)
                    {
                        var y = cy + sens * pas;
                        // On steps 3, 7 and 11 there is a one-in-three chance that the line shifts
                        // one column left or right.
                        if (pas % 4 == 3 && hasard.Next(3) == 0)
                        {
                            x += hasard.Next(2) == 0 ? -1 : 1;
                        }

                        // A splinter stops at the first pixel where Peint is false, so it never
                        // resumes past a gap.
                        if (!Peint(px, L, H, x, y, false))
                        {
                            break;
                        }

                        Poser(px, L, x, y, 42, 22, 8);
                        // The pixel to the right gets Teinter with 1.18 and 18, which forms an
                        // edge beside the line.
                        if (Peint(px, L, H, x + 1, y, false))
                        {
                            Teinter(px, L, x + 1, y, 1.18f, 18);
                        }
                    }
                }
            }

            return;
        }

        // Foliage gets no deep hole; a hit draws the same marks as Ecailler's foliage branch.
        if (genre == CasseGenre.Feuillage)
        {
            Ecailler(px, L, H, cx, cy, graine, genre);
            return;
        }

        // Every other genre gets an elliptical pit 11 pixels wide and 7 tall, with radii 5 and 3
        // in the normalised distance below.
        for (var y = cy - 3; y <= cy + 3; y++)
        {
            for (var x = cx - 5; x <= cx + 5; x++)
            {
                if (!Peint(px, L, H, x, y, false))
                {
                    continue;
                }

                // Example: two columns right of centre gives 4/25 = 0.16, inside the 0.32 core, so
                // it is painted dark grey. Three columns gives 0.36, in the ring that gets
                // Teinter, whose outer limit Bruit pulls in by up to 0.3.
                var distance = (x - cx) * (x - cx) / 25f + (y - cy) * (y - cy) / 9f;
                if (distance < 0.32f)
                {
                    var nuance = (int)(Hache(x, y, graine) % 8);
                    Poser(px, L, x, y, 44 + nuance, 44 + nuance, 50 + nuance);
                }
                else if (distance < 1f - Bruit(x, y, graine, 2f) * 0.3f)
                {
                    Teinter(px, L, x, y, 1.12f, 26);
                }
            }
        }

        // Four to six cracks, each 6 to 11 steps long, run out from the pit.
        Fissurer(px, L, H, cx, cy, graine, 4 + hasard.Next(3), 6, 12);
    }

    /// <summary>Une marque plus légère qu'un trou : quelques feuilles en moins, une entaille, un éclat.</summary>
    private static void Ecailler(byte[] px, int L, int H, int cx, int cy, int graine, CasseGenre genre)
    {
        // Seeded like Enfoncer, so the same graine gives the same sliver length and crack count.
        var hasard = new Random(graine);
        if (genre == CasseGenre.Feuillage)
        {
            // For foliage, about 70 percent of the 3 by 3 pixels around the point get alpha zero,
            // which leaves gaps in the leaves.
            for (var y = cy - 1; y <= cy + 1; y++)
            {
                for (var x = cx - 1; x <= cx + 1; x++)
                {
                    if (Peint(px, L, H, x, y, false) && Hache(x, y, graine) % 100 < 70)
                    {
                        // The index (y * L + x) * 4 + 3 is the alpha byte of pixel (x, y), with L
                        // as the row width in pixels.
                        px[(y * L + x) * 4 + 3] = 0;
                    }
                }
            }

            return;
        }

        if (genre == CasseGenre.Bois)
        {
            // For wood, a dark 2 by 2 notch is drawn with its top-left corner at the impact point.
            for (var y = cy; y <= cy + 1; y++)
            {
                for (var x = cx; x <= cx + 1; x++)
                {
                    if (Peint(px, L, H, x, y, false))
                    {
                        Poser(px, L, x, y, 40, 22, 10);
                    }
                }
            }

            // Then comes a pale sliver of 3 to 5 pixels in column cx + 2, going up from the impact
            // row. It ends early at the first pixel that Peint rejects.
            var longueur = 3 + hasard.Next(3);
            for (var pas = 1; pas <= longueur; pas++)
            {
                if (!Peint(px, L, H, cx + 2, cy - pas + 1, false))
                {
                    break;
                }

                Poser(px, L, cx + 2, cy - pas + 1, 236, 196, 140);
            }

            return;
        }

        // For other genres, an ellipse with radii 3 and 2, centred half a pixel up and left of the
        // point, gets Teinter with 1.1 and 26.
        for (var y = cy - 2; y <= cy + 2; y++)
        {
            for (var x = cx - 3; x <= cx + 3; x++)
            {
                var distance = (x - cx + 0.5f) * (x - cx + 0.5f) / 9f + (y - cy + 0.5f) * (y - cy + 0.5f) / 4f;
                if (distance < 1f && Peint(px, L, H, x, y, false))
                {
                    Teinter(px, L, x, y, 1.1f, 26);
                }
            }
        }

        // Five pixels around the point then get Teinter with factors 0.22 to 0.3, or 0.5 for the
        // pixel to the right, forming a small chip.
        foreach (var (dx, dy, facteur) in new[] { (-1, -1, 0.3f), (0, -1, 0.26f), (-1, 0, 0.26f), (0, 0, 0.22f), (1, 0, 0.5f) })
        {
            if (Peint(px, L, H, cx + dx, cy + dy, false))
            {
                Teinter(px, L, cx + dx, cy + dy, facteur, 0);
            }
        }

        // Two or three short cracks of 4 to 6 steps follow.
        Fissurer(px, L, H, cx, cy, graine, 2 + hasard.Next(2), 4, 7);
    }

    /// <summary>Des fentes qui partent du point d'impact en serpentant, assombries et bordées de clair.</summary>
    private static void Fissurer(byte[] px, int L, int H, int cx, int cy, int graine, int nombre, int min, int max)
    {
        // Fissurer derives its own seed from graine, so the cracks do not replay the caller's
        // Random sequence.
        var hasard = new Random(graine * 31 + 7);
        for (var n = 0; n < nombre; n++)
        {
            // Cracks are spread evenly around the circle with up to about ±0.45 radian of jitter;
            // with nombre 4 they head near 0, 90, 180 and 270 degrees.
            var angle = (float)n / nombre * MathF.PI * 2f + (float)(hasard.NextDouble() - 0.5) * 0.9f;
            // Max keeps the Random bound at least one, so a max that is not above min still gives
            // a length of min.
            var longueur = min + hasard.Next(Math.Max(1, max - min));
            // Each crack starts on an ellipse 3 wide and 2 tall around the point.
            var x = cx + MathF.Cos(angle) * 3f;
            var y = cy + MathF.Sin(angle) * 2f;
            for (var pas = 0; pas < longueur; pas++)
            {
                // At each step the crack turns by up to ±0.25 radian and advances one unit, and
                // the position is rounded to the nearest pixel.
                angle += (float)(hasard.NextDouble() - 0.5) * 0.5f;
                x += MathF.Cos(angle);
                y += MathF.Sin(angle);
                var ix = (int)MathF.Round(x);
                var iy = (int)MathF.Round(y);
                // A crack ends at the first pixel that Peint rejects.
                if (!Peint(px, L, H, ix, iy, false))
                {
                    break;
                }

                // The crack pixel gets factor 0.4, and its right neighbour gets 1.05 and 8.
                Teinter(px, L, ix, iy, 0.4f, 0);
                if (Peint(px, L, H, ix + 1, iy, false))
                {
                    Teinter(px, L, ix + 1, iy, 1.05f, 8);
                }
            }
        }
    }

    /// <summary>Le métal ne casse pas : un point percé, ou un creux ombré avec un reflet en haut à gauche.</summary>
    private static void Cabosser(byte[] px, int L, int H, int cx, int cy, int graine, bool corps)
    {
        // Without corps, a single dark pixel goes at the point, and its four side neighbours get
        // Teinter with 1.2 and 30.
        if (!corps)
        {
            if (Peint(px, L, H, cx, cy, false))
            {
                Poser(px, L, cx, cy, 22, 22, 24);
            }

            foreach (var (dx, dy) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
            {
                if (Peint(px, L, H, cx + dx, cy + dy, false))
                {
                    Teinter(px, L, cx + dx, cy + dy, 1.2f, 30);
                }
            }

            return;
        }

        // With corps, the dent is 9 pixels wide and 11 tall, with radii 4 and 5.
        for (var y = cy - 5; y <= cy + 5; y++)
        {
            for (var x = cx - 4; x <= cx + 4; x++)
            {
                if (!Peint(px, L, H, x, y, false))
                {
                    continue;
                }

                // Inside the ellipse the factor runs from 0.62 at the centre to 0.92 at the rim.
                // Two columns off centre gives 4/16 = 0.25 and a factor of 0.695.
                var distance = (x - cx) * (x - cx) / 16f + (y - cy) * (y - cy) / 25f;
                if (distance < 1f)
                {
                    Teinter(px, L, x, y, 0.62f + 0.3f * distance, 0);
                }
                else if (distance < 1.35f && x < cx && y < cy)
                {
                    Teinter(px, L, x, y, 1.25f, 24);
                }
            }
        }
    }

    /// <summary>
    /// Tile size in pixels from the options, used here as both the tile width and the tile height.
    /// </summary>
    private static int Case => Options.Instance.Map.TileWidth;

    /// <summary>
    /// Opens a 250 millisecond window in which BudgetDeLImage allows RefaitesApresUnCoup rebuilds
    /// per frame instead of three.
    /// </summary>
    internal static void Presser()
    {
        _presseJusqua = Timing.Global.Milliseconds + 250;
    }

    /// <summary>Juste après un coup, davantage de rendus refaits par image ; sinon trois.</summary>
    private static int BudgetDeLImage => Timing.Global.Milliseconds < _presseJusqua ? RefaitesApresUnCoup : 3;

    /// <summary>
    /// Starts a new frame count, setting the rebuild counter that Preparer checks back to zero.
    /// </summary>
    private static void NouvelleImage()
    {
        _image++;
        _refaitesCetteImage = 0;
    }

    /// <summary>Oublie ce qui n'a plus été vu depuis 15 secondes.</summary>
    private static void PurgerRendus(long maintenant)
    {
        // The purge runs at most once every five seconds.
        if (maintenant < _prochainePurge)
        {
            return;
        }

        _prochainePurge = maintenant + 5000;
        // ToList takes a snapshot so that entries can be removed while iterating.
        foreach (var ((carte, objet), rendu) in Rendus.ToList())
        {
            // A render is dropped only if it has gone unseen for 15 seconds and its map does not
            // report it as drawn. A map that MapInstance.Get does not return also counts as not
            // drawing it.
            if (maintenant - rendu.Vue > 15000
                && MapInstance.Get(carte)?.CasseDessine(objet) != true)
            {
                rendu.Liberer();
                Rendus.Remove((carte, objet));
            }
        }

        foreach (var (nom, lue) in PlanchesLues.ToList())
        {
            // Decoded sheets unseen for 20 seconds are forgotten. Entries whose pixels are still
            // null are kept, so a read in progress is not started again.
            if (lue.Rgba != null && maintenant - lue.Vue > 20000)
            {
                PlanchesLues.Remove(nom);
            }
        }

        // Tile slices are not aged one by one; above 8192 entries the whole cache is emptied and
        // refilled on demand.
        if (Tuiles.Count > 8192)
        {
            Tuiles.Clear();
        }
    }

    /// <summary>Au changement de fichiers : tout se refait au prochain passage.</summary>
    private static void OublierRendus()
    {
        // Each render's Liberer runs before the dictionaries are cleared.
        foreach (var rendu in Rendus.Values)
        {
            rendu.Liberer();
        }

        Rendus.Clear();
        Ronds.Clear();
        Forets.Clear();
        ZonesGardees.Clear();
        Tuiles.Clear();
        PlanchesLues.Clear();
    }

    /// <summary>Les pixels d'une tuile dans sa planche, lus depuis le fichier de l'image —
    /// avec repli sur les pixels que le moteur lit dans la texture quand le fichier n'est pas lisible.
    /// Faux tant que la planche est encore en lecture.</summary>
    private static bool TuileDe(IGameTexture planche, int tx, int ty, out byte[] tuile)
    {
        // Slices are cached by sheet name and tile coordinates. A cached null still counts as
        // found, for an empty or off-sheet tile, so a true result can come with a null tile.
        var cle = (planche.Name, tx, ty);
        if (Tuiles.TryGetValue(cle, out tuile))
        {
            return true;
        }

        var maintenant = Timing.Global.Milliseconds;
        // The first request for a sheet registers an entry and starts its background decode.
        if (!PlanchesLues.TryGetValue(planche.Name, out var lue))
        {
            lue = new PlancheLue { Vue = maintenant };
            PlanchesLues[planche.Name] = lue;
            Decoder(planche, lue);
        }

        var rgba = lue.Rgba;
        // With no pixels yet, it waits for the decode unless the decode has given up, in which
        // case it reads through the renderer here.
        if (rgba == null)
        {
            if (!lue.ParLaCarte)
            {
                return false;
            }

            rgba = LireParLaCarte(planche, lue);
        }

        lue.Vue = maintenant;
        // Example: with Case 32, tile (3, 2) is cut from pixel (96, 64) of the sheet.
        tuile = Couper(rgba, lue.L, lue.H, tx * Case, ty * Case);
        Tuiles[cle] = tuile;
        return true;
    }

    /// <summary>Les pixels d'une case de planche — les mêmes qu'<see cref="TuileDe" />
    /// va chercher pour découper, par le même chemin.</summary>
    internal static bool PixelsDeTuile(IGameTexture planche, int tx, int ty, out byte[] tuile) =>
        TuileDe(planche, tx, ty, out tuile);

    /// <summary>Lit le fichier de la planche en arrière-plan ; s'il est illisible ou d'une autre taille,
    /// la planche sera lue dans sa texture.</summary>
    private static void Decoder(IGameTexture planche, PlancheLue lue)
    {
        // Size and name are read before the task starts, so the background code compares against
        // these values.
        var largeur = planche.Width;
        var hauteur = planche.Height;
        var nom = planche.Name;
        Task.Run(() =>
        {
            try
            {
                using var source = planche.OuvrirSource();
                // The file is used only if it decodes and matches the texture's size; otherwise
                // the code falls through to the texture fallback.
                if (source != null && PngBrut.Lire(source) is { } image && image.Item2 == largeur && image.Item3 == hauteur)
                {
                    // L and H are set before Rgba because TuileDe takes a non-null Rgba as ready
                    // and then reads L and H.
                    lue.L = image.Item2;
                    lue.H = image.Item3;
                    lue.Rgba = image.Item1;
                    return;
                }
            }
            catch (Exception exception)
            {
                ApplicationContext.Context.Value?.Logger.LogWarning(
                    exception,
                    "Casse des decors : planche {Planche} illisible dans son fichier",
                    nom
                );
            }

            // This is reached on a missing source, a failed decode, a size mismatch or an
            // exception; TuileDe then reads the texture on its next call.
            lue.ParLaCarte = true;
        });
    }

    private static byte[] LireParLaCarte(IGameTexture planche, PlancheLue lue)
    {
        // On failure an empty array is stored, so the renderer is not asked again and Couper
        // returns null for every tile of that sheet.
        var rgba = Array.Empty<byte>();
        if (Graphics.Renderer is { } renderer
            && renderer.TryReadPixels(planche, out var pixels, out var largeur, out var hauteur)
            && pixels.Length >= largeur * hauteur * 4)
        {
            rgba = pixels;
            lue.L = largeur;
            lue.H = hauteur;
        }

        lue.Rgba = rgba;
        return rgba;
    }

    /// <summary>Une case découpée dans la planche ; null si elle sort de la planche ou n'a aucun pixel visible.</summary>
    private static byte[] Couper(byte[] rgba, int L, int H, int sx, int sy)
    {
        // This check also rejects a buffer smaller than L by H pixels, which covers the empty
        // fallback array.
        if (rgba.Length < L * H * 4 || sx < 0 || sy < 0 || sx >= L || sy >= H)
        {
            return null;
        }

        var tuile = new byte[Case * Case * 4];
        // Rows are clipped at the right edge: with L 100, sx 96 and Case 32, only 4 pixels per row
        // are copied. Rows past the bottom are skipped, and uncopied bytes stay zero, which is
        // transparent.
        var largeur = Math.Min(Case, L - sx);
        for (var ligne = 0; ligne < Case && sy + ligne < H; ligne++)
        {
            Buffer.BlockCopy(rgba, ((sy + ligne) * L + sx) * 4, tuile, ligne * Case * 4, largeur * 4);
        }

        // Only alpha bytes are scanned, and the first non-zero one keeps the tile.
        for (var i = 3; i < tuile.Length; i += 4)
        {
            if (tuile[i] != 0)
            {
                return tuile;
            }
        }

        return null;
    }

    /// <summary>Vrai quand le rendu de l'objet est fait ; le refait seulement si ses planches sont lues
    /// et qu'il reste du budget à cette image.</summary>
    internal static bool Preparer(MapInstance carte, CasseCarte reperee, int objet)
    {
        // A finished render is reused without touching the budget.
        if (Rendus.TryGetValue((carte.Id, objet), out var rendu) && rendu.Faite)
        {
            return true;
        }

        // Pret is evaluated before the budget check, so missing sheet reads start even on frames
        // whose budget is spent.
        if (!Pret(carte, reperee.Objets[objet]) || _refaitesCetteImage >= BudgetDeLImage)
        {
            return false;
        }

        rendu = RenduDe(carte, reperee, objet);
        // Stamping Vue keeps the render from being purged as unseen.
        rendu.Vue = Timing.Global.Milliseconds;
        return rendu.Faite;
    }

    /// <summary>Toutes les planches des cases de l'objet sont lues ; lance la lecture de celles qui manquent.</summary>
    internal static bool Pret(MapInstance carte, CasseObjet o)
    {
        // The loop does not stop at the first missing sheet, so one call starts every missing
        // read.
        var pret = true;
        foreach (var (couche, x, y) in o.Cases)
        {
            // Cases outside the layer grid, unknown layers and tiles without a texture do not hold
            // readiness back.
            if (carte.Layers.TryGetValue(couche, out var tuiles)
                && x >= 0 && y >= 0 && x < tuiles.GetLength(0) && y < tuiles.GetLength(1))
            {
                var tuile = tuiles[x, y];
                if (tuile.TilesetTexture is IGameTexture planche && !TuileDe(planche, tuile.X, tuile.Y, out _))
                {
                    pret = false;
                }
            }
        }

        return pret;
    }

    /// <summary>Dessine une couche de l'objet, ses fentes éclairées sur la couche haute et ses décors.</summary>
    internal static void DessinerObjet(MapInstance carte, CasseCarte reperee, int objet, string couche)
    {
        // An out-of-range index draws nothing.
        if (objet < 0 || objet >= reperee.Objets.Length)
        {
            return;
        }

        var o = reperee.Objets[objet];
        var rendu = RenduDe(carte, reperee, objet);
        rendu.Vue = Timing.Global.Milliseconds;
        if (rendu.Couches.TryGetValue(couche, out var texture))
        {
            // The layer is placed at the map's pixel origin plus the object's tile position times
            // Case.
            Graphics.DrawGameTexture(texture, carte.X + o.X * Case, carte.Y + o.Y * Case, null, GameBlendModes.None);
        }

        // The crack glow is drawn only with the top layer, so it appears once for the object.
        if (rendu.Fentes is { } fentes && couche == rendu.CoucheHaute)
        {
            // Below 0.004 the scaled component 255 * lueur would be 1 or less, so the draw is
            // skipped.
            if (LueurDesFentes(carte.Id, objet, Timing.Global.Milliseconds / 1000d) is { } lueur && lueur > 0.004f)
            {
                Graphics.DrawGameTexture(
                    fentes,
                    new FloatRect(0, 0, fentes.Width, fentes.Height),
                    new FloatRect(carte.X + o.X * Case, carte.Y + o.Y * Case, fentes.Width, fentes.Height),
                    new Color((int)(255f * lueur), 255, 255, 255),
                    null,
                    GameBlendModes.None
                );
            }
        }

        foreach (var decor in rendu.Decors)
        {
            // Decors on other layers and standing decors are skipped here.
            if (decor.Couche != couche || decor.Debout)
            {
                continue;
            }

            // Ground decors are drawn only when their layer is one of the lower layers; other
            // decors are drawn with their own layer.
            if (!decor.AuSol || SousLesCorps(decor.Couche))
            {
                DessinerDecor(carte, objet, o, decor);
            }
        }
    }

    /// <summary>
    /// The layer name is checked against the configured list of lower layers.
    /// </summary>
    private static bool SousLesCorps(string couche) => Options.Instance.Map.Layers.LowerLayers.Contains(couche);

    /// <summary>Un décor de l'objet, et la braise de sa partie quand elle brûle.</summary>
    private static void DessinerDecor(MapInstance carte, int objet, CasseObjet o, Decor decor)
    {
        var texture = GameContentManager.Current.GetTexture(TextureType.Image, decor.Image);
        if (texture == null)
        {
            return;
        }

        var cible = new FloatRect(carte.X + decor.X, carte.Y + decor.Y, decor.Source.Width, decor.Source.Height);
        Graphics.DrawGameTexture(texture, decor.Source, cible, Color.White, null, GameBlendModes.None);
        // Decors not linked to a valid part have no embers.
        if (decor.Partie < 0 || decor.Partie >= o.Parties.Length)
        {
            return;
        }

        // Images without an ember overlay stop here.
        var braise = BraisesDe(decor.Image)?.Lueur;
        if (braise == null)
        {
            return;
        }

        var (partieX, partieY) = o.Parties[decor.Partie];
        if (LueurDesBraises(carte.Id, objet, decor.Partie, partieX, partieY, Timing.Global.Milliseconds / 1000d) is { } lueur
            && lueur > 0.004f)
        {
            // The ember overlay uses the decor's own source and target rectangles, so it lines up
            // with the decor.
            Graphics.DrawGameTexture(
                braise,
                decor.Source,
                cible,
                new Color((int)(255f * lueur), 255, 255, 255),
                null,
                GameBlendModes.None
            );
        }
    }

    /// <summary>La cime d'une zone touche-t-elle ce rectangle, avec une marge de huit pixels.</summary>
    internal static bool Touche(Zone z, float x0, float y0, float x1, float y1) =>
        x1 >= z.Cx - CimeRx - 8f
        && x0 <= z.Cx + CimeRx + 8f
        && y1 >= z.Cy - CimeRy - 8f
        && y0 <= z.Cy + CimeRy + CimeHaut + 8f;

    /// <summary>Les cimes en feu de la carte et de ses voisines, gardées un quart de seconde
    /// tant que le voisinage ne change pas.</summary>
    internal static List<Zone> Zones(MapInstance carte, CasseCarte reperee, long maintenant)
    {
        // Zones are cached per map while both the neighbourhood version and the 250 ms slice
        // match; for example, times 1000 to 1249 share slice 4.
        var version = VersionDuVoisinage(carte);
        var tranche = maintenant / 250;
        if (ZonesGardees.TryGetValue(carte.Id, out var gardee) && gardee.Item1 == version && gardee.Item2 == tranche)
        {
            return gardee.Item3;
        }

        // The completeness flag is stored beside the zones for ZonesIncompletes.
        var zones = LireZones(carte, reperee, maintenant, out var completes);
        ZonesGardees[carte.Id] = (version, tranche, zones, completes);
        return zones;
    }

    /// <summary>
    /// Returns false when no zones have been computed for the map.
    /// </summary>
    internal static bool ZonesIncompletes(Guid carte) =>
        ZonesGardees.TryGetValue(carte, out var gardee) && !gardee.Item4;

    private static List<Zone> LireZones(MapInstance carte, CasseCarte reperee, long maintenant, out bool completes)
    {
        var zones = new List<Zone>();
        completes = true;
        // The map's own zones use no offset and no bounds filter, and zones from neighbouring maps
        // are added after them.
        AjouterZones(zones, carte, reperee, maintenant, 0, 0, null, ref completes);
        AjouterZonesVoisines(zones, carte, maintenant, ref completes);
        return zones;
    }

    /// <summary>Une zone par partie en feu ou brûlée d'un arbre rond ; incomplet tant qu'un objet n'est pas lu.</summary>
    private static void AjouterZones(
        List<Zone> zones,
        MapInstance carte,
        CasseCarte reperee,
        long maintenant,
        int dx,
        int dy,
        (int, int)? bornes,
        ref bool completes
    )
    {
        // Only trees and bushes with a valid index are considered.
        foreach (var (objet, parties) in ObjetsTouches(carte.Id))
        {
            if (objet < 0 || objet >= reperee.Objets.Length
                || reperee.Objets[objet].Genre is not (CasseGenre.Arbre or CasseGenre.Buisson))
            {
                continue;
            }

            // A null answer means the sheets are not read yet. The result is then marked
            // incomplete, so callers can tell that a zone may be missing.
            var rond = EstRond(carte, reperee, objet);
            if (rond == null)
            {
                completes = false;
                continue;
            }

            // Objects that are not round produce no canopy zone.
            if (!rond.Value)
            {
                continue;
            }

            var o = reperee.Objets[objet];
            foreach (var (partie, etat) in parties)
            {
                // Only parts that are burning or burnt are kept.
                if (partie < 0 || partie >= o.Parties.Length
                    || etat.Etat is not (CasseEtat.EnFeu or CasseEtat.Brule))
                {
                    continue;
                }

                // Burnt parts count as 1, and burning parts as the elapsed share of the fire
                // duration, with the duration floored at 1000 ms and the result clamped to 0..1.
                // With a 4000 ms fire, 1000 ms in gives 0.25.
                var avance = etat.Etat == CasseEtat.Brule
                    ? 1f
                    : Math.Clamp((float)(maintenant - etat.Depuis) / Math.Max(1000, Reglages.FeuDureeMs), 0f, 1f);
                var (partieX, partieY) = o.Parties[partie];
                // The zone centre is raised by CimeHaut above the part and shifted by dx and dy
                // for neighbouring maps. Touche extends the box back down by CimeHaut, to the
                // part's own row plus CimeRy.
                var zone = new Zone(partieX + dx, partieY + dy - CimeHaut, etat.Etat, avance, (int)Hache(partieX, partieY, 5));
                // With bounds set, a zone is kept only if its canopy box touches the rectangle
                // from 0,0 to the given size.
                if (bornes is { } limites && !Touche(zone, 0f, 0f, limites.Item1, limites.Item2))
                {
                    continue;
                }

                zones.Add(zone);
            }
        }
    }

    /// <summary>Null tant que les planches de l'objet ne sont pas lues.</summary>
    private static bool? EstRond(MapInstance carte, CasseCarte reperee, int objet)
    {
        // Only definite answers are cached, so objects not yet read are retried on every call.
        if (Ronds.TryGetValue((carte.Id, objet), out var connu))
        {
            return connu;
        }

        var o = reperee.Objets[objet];
        if (!Pret(carte, o) || Composer(carte, o) is not { } couches)
        {
            return null;
        }

        // ForetDe must report that its read is done, and a forest found there makes the object
        // round whatever its pixels.
        var foret = ForetDe(carte, o, out var lue);
        if (!lue)
        {
            return null;
        }

        Forets[(carte.Id, objet)] = foret;
        // Without a forest, Composer's layers are measured with a row width of the object's width
        // in tiles times Case.
        var rond = foret != null || Rond(o, couches, o.Largeur * Case);
        Ronds[(carte.Id, objet)] = rond;
        return rond;
    }

    /// <summary>Un arbre rond : assez de vert parmi ses pixels pleins, et pas deux fois plus haut que large.</summary>
    internal static bool Rond(CasseObjet o, Dictionary<string, byte[]> couches, int L)
    {
        if (o.Genre is not (CasseGenre.Arbre or CasseGenre.Buisson))
        {
            return false;
        }

        // These counters cover pixels with alpha of 128 or more across all layers.
        var verts = 0;
        var pleins = 0;
        var minX = int.MaxValue;
        var maxX = -1;
        var minY = int.MaxValue;
        var maxY = -1;
        foreach (var couche in couches.Values)
        {
            for (var i = 0; i < couche.Length; i += 4)
            {
                if (couche[i + 3] < 128)
                {
                    continue;
                }

                pleins++;
                // The pixel number i / 4 splits into x and y using row width L; with L 64 and i
                // 1000, pixel 250 is at x 58, y 3.
                var x = i / 4 % L;
                var y = i / 4 / L;
                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);
                if (Vert(couche, i))
                {
                    verts++;
                }
            }
        }

        // An object is tall when its filled box is more than twice as high as it is wide, so 20
        // wide by 41 high is tall. With no filled pixels, maxX stays at -1 and the check is false.
        var elance = maxX >= minX && maxY - minY + 1 > (maxX - minX + 1) * 2f;
        // More than 30 percent of the filled pixels must be green, so 31 out of 100 passes. With
        // no filled pixels both counts are 0 and the result is false.
        return verts > pleins * 0.3f && !elance;
    }
}
