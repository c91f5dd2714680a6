/*
 * Builds and draws the scorched trail that a breaking object leaves on a map, working in pixels on
 * the map's own coordinate grid. FabriquerSillon reads the support layer's tile pixels, normalises
 * their brightness and paints two RGBA images: a cold one made of charcoal, earth, ash and a
 * scorched fringe, and a hot glow for the core. LireCeQuiSeDresse and Dresser record, per pixel,
 * what stands above the support, and FaireLeDessus uses that record to mask the top copy of the
 * images. DessinerSillonsDessus draws that copy each frame and rebuilds it when the map's version
 * changes. When a sheet's PNG is not decoded yet, a build step returns early and leaves the trail
 * unmarked, so it is tried again on a later pass.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Casse;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;

namespace Intersect.Client.Maps;

public static partial class Casse
{
    #region Sillons

    /// <summary>
    /// Fills in the trail's images, masks and origin, or marks it Vide when nothing can be drawn.
    /// An early return that leaves Vide unset means some tile pixels were not ready, and the whole
    /// build runs again later.
    /// </summary>
    private static void FabriquerSillon(MapInstance carte, SillonVu s)
    {
        var largeurCarte = Options.Instance.Map.MapWidth * Case;
        var hauteurCarte = Options.Instance.Map.MapHeight * Case;

        // La zone touchée : le cœur et la ceinture, plus la marge.
        var marge = s.Demi + 24f + (s.K != 0 ? s.Arc.Item3 * s.Arc.Item3 * MathF.Abs(s.K) / 8 + 2 : 0);
        // The box is the segment's bounding box widened by the margin, which is Demi plus 24, plus
        // Arc.Item3 squared times |K| over eight plus two when K is non-zero. It is then clamped
        // to the map's pixel size, so it can end up empty.
        var gauche = Math.Max(0, (int)MathF.Floor(MathF.Min(s.X0, s.X1) - marge));
        var droite = Math.Min(largeurCarte, (int)MathF.Ceiling(MathF.Max(s.X0, s.X1) + marge));
        var haut = Math.Max(0, (int)MathF.Floor(MathF.Min(s.Y0, s.Y1) - marge));
        var fond = Math.Min(hauteurCarte, (int)MathF.Ceiling(MathF.Max(s.Y0, s.Y1) + marge));

        if (droite <= gauche || fond <= haut)
        {
            s.Vide = true;
            return;
        }

        // Le support : la plus basse des couches de la carte.
        var coucheSupport = Options.Instance.Map.Layers.All.FirstOrDefault() ?? "Ground";
        // A map without the first configured layer (or "Ground" when none is configured) has no
        // support to tint from, so the trail is marked empty.
        if (!carte.Layers.TryGetValue(coucheSupport, out var support))
        {
            s.Vide = true;
            return;
        }

        var largeur = droite - gauche;
        var hauteur = fond - haut;

        var teintes = new float[largeur * hauteur];
        var tuiles = new Dictionary<(int X, int Y), byte[]?>();
        // This must succeed before any tinting is done, because the standing-pixel grid it stores
        // in s.Dresses is sized to this same box.
        if (!LireCeQuiSeDresse(carte, s, gauche, haut, largeur, hauteur))
        {
            return; // le décor n'a pas fini de se lire : réessai au prochain passage
        }

        var teinteMin = 1f;
        var teinteMax = 0f;

        // Les octets des planches se lisent par tuile, une fois chacune.
        for (var y = 0; y < hauteur; y++)
        {
            // Tile bytes are cached per tile in the tuiles dictionary, keyed by tile coordinates,
            // so each tile is read once however many pixels fall in it. A null entry means there
            // is no tile there.
            for (var x = 0; x < largeur; x++)
            {
                var px = gauche + x;
                var py2 = haut + y;
                var tx = px / Case;
                var ty = py2 / Case;

                if (!tuiles.TryGetValue((tx, ty), out var octets))
                {
                    octets = null;
                    if (tx < support.GetLength(0) && ty < support.GetLength(1))
                    {
                        if (support[tx, ty].TilesetTexture is IGameTexture texture
                            && !TuileDe(texture, support[tx, ty].X, support[tx, ty].Y, out octets))
                        {
                            return; // le PNG n'est pas lu encore : on refera au prochain passage
                        }
                    }

                    tuiles[(tx, ty)] = octets;
                }

                var t = AtterrissageTemps;
                if (octets is not null)
                {
                    var pos = ((py2 % Case) * Case + (px % Case)) * 4;
                    // Uses the usual 0.3/0.59/0.11 luma weights. For example, a pixel of (200,
                    // 100, 50) gives (60 + 59 + 5.5) / 255 ≈ 0.49.
                    t = (0.3f * octets[pos] + 0.59f * octets[pos + 1] + 0.11f * octets[pos + 2]) / 255f;
                }

                teintes[y * largeur + x] = t;
                teinteMin = Math.Min(teinteMin, t);
                teinteMax = Math.Max(teinteMax, t);
            }
        }

        // Both the water map and the grass map may be null. When the grass map is null, EstHerbe
        // falls back to the tile colours.
        var eau = Meteo.EauDeLaCarte(carte, out var largeurEau);
        var herbeVue = Meteo.HerbeDeLaCarte(carte, out var largeurHerbe);

        // Pixel à pixel, hors de l'eau : le charbon au cœur, puis la terre, la
        // cendre et la ceinture (paille sur l'herbe, roussi ailleurs) ; et, dans
        // l'autre image, l'éclat chaud au cœur avec quelques braises autour.
        var froid = new byte[largeur * hauteur * 4];
        // The two buffers share the box's layout at 4 bytes per pixel. Pixels left untouched keep
        // alpha 0, so anything outside the fringe, and all water, stays transparent.
        var chaud = new byte[largeur * hauteur * 4];
        var vide = true;
        for (var y = 0; y < hauteur; y++)
        {
            for (var x = 0; x < largeur; x++)
            {
                var px = gauche + x;
                var py = haut + y;
                // Only map pixels flagged in the water map are skipped. An index past the end of
                // the map counts as dry.
                if (eau is not null && py * largeurEau + px < eau.Length && eau[py * largeurEau + px] != 0)
                {
                    continue;
                }

                var monde = (X: px + carte.X, Y: py + carte.Y);
                // Brightness is stretched to 0..1 across the box. On a flat ground, where max
                // equals min, the divisor floors at 0.01 and every t becomes 0.
                var t = (teintes[y * largeur + x] - teinteMin) / MathF.Max(0.01f, teinteMax - teinteMin);
                var dist = s.Distance(px + 0.5f, py + 0.5f) + (Bruit(monde.X, monde.Y, 83, 3f) - 0.5f) * 2f;
                // The fringe's outer radius wobbles with noise and grows on bright ground by up to
                // 3 pixels. With Demi = 10, noise at 0.5 and t = 0.5 it is 18: the ash band would
                // end at 7.56, under the fixed earth band's 9, so it vanishes. Earth then runs
                // from 9 to 11.16 and straw or scorch from 11.16 to 18.
                var lisere = s.Demi + 8f + (Bruit(monde.X, monde.Y, 84, 9f) - 0.5f) * PiedProche + (t - 0.5f) * 6f;
                (byte R, byte G, byte B)? teinte = null;
                if (dist < 1.5f)
                {
                    teinte = Rampe(RampeCharbon, 0.1f + t * 0.2f);
                }
                else if (dist < 3f)
                {
                    teinte = Rampe(RampeCharbon, 0.2f + t * 0.3f);
                }
                else if (dist < 5f)
                {
                    teinte = Rampe(RampeCharbon, 0.35f + t * 0.4f);
                }
                else if (dist < 9f)
                {
                    teinte = Rampe(RampeTerre, t);
                }
                else if (dist < lisere * 0.42f)
                {
                    teinte = Rampe(RampeCendre, t * 1.1f - 0.05f);
                }
                else if (dist < lisere * 0.62f)
                {
                    teinte = Rampe(RampeTerre, t * 0.7f + 0.3f);
                }
                else if (dist < lisere)
                {
                    // Grass inside the fringe turns to straw. Anything else is darkened from its
                    // own colour by Roussi.
                    teinte = EstHerbe(herbeVue, largeurHerbe, tuiles, px, py) ? Rampe(RampePaille, t) : Roussi(tuiles, px, py, t);
                }

                if (teinte is not null)
                {
                    var (rouge, vert, bleu) = teinte.Value;
                    var bas = (y * largeur + x) * 4;
                    froid[bas] = rouge;
                    froid[bas + 1] = vert;
                    froid[bas + 2] = bleu;
                    froid[bas + 3] = 255;
                    vide = false;

                    (byte R, byte G, byte B)? eclat = null;
                    // The hot image mirrors the three charcoal bands. Every pixel under 8 already
                    // has a cold colour, because of the earth band up to 9, so embers between 5
                    // and 8 appear only where the hash modulo 100 is below 4.
                    if (dist < 1.5f)
                    {
                        eclat = (255, 214, 130);
                    }
                    else if (dist < 3f)
                    {
                        eclat = (246, 132, 46);
                    }
                    else if (dist < 5f)
                    {
                        eclat = (150, 56, 26);
                    }
                    else if (dist < 8f && Hache(monde.X, monde.Y, 85) % 100 < 4)
                    {
                        eclat = (255, 170, 70);
                    }

                    if (eclat is not null)
                    {
                        chaud[bas] = eclat.Value.R;
                        chaud[bas + 1] = eclat.Value.G;
                        chaud[bas + 2] = eclat.Value.B;
                        chaud[bas + 3] = 255;
                    }
                }
            }
        }

        // A trail entirely over water or outside the fringe yields no pixels and is dropped.
        if (vide)
        {
            s.Vide = true;
            return;
        }

        s.Gauche = gauche;
        s.Haut = haut;
        // Every texture gets a fresh name from the shared counter _fabriquees, so successive
        // builds on the same map never reuse a name.
        s.Froid = Graphics.Renderer?.CreateTextureFromPixels(
            $"casse/sillon/{carte.Id}/{++_fabriquees}", largeur, hauteur, froid, null!);
        // The raw cold and hot bytes are kept, because FaireLeDessus masks copies of them to build
        // the top images.
        s.Masque = froid;
        s.MasqueL = largeur;
        s.MasqueH = hauteur;
        s.OctetsChauds = chaud;
        s.Chaud = Graphics.Renderer?.CreateTextureFromPixels(
            $"casse/sillon/{carte.Id}/{++_fabriquees}", largeur, hauteur, chaud, null!);

        // Only a missing cold texture empties the trail. A missing hot texture simply leaves no
        // glow.
        if (s.Froid is null)
        {
            s.Vide = true;
            return;
        }

        if (AvecDessus)
        {
            FaireLeDessus(carte, s, Timing.Global.Milliseconds);
        }
    }

    /// <summary>Le dessus n'a de sens que s'il y a une couche au-dessus du support.</summary>
    private static bool AvecDessus => Options.Instance.Map.Layers.LowerLayers.Count > 1;

    /// <summary>Ce qui reste d'éclat à cet instant : vif 0,7 seconde, puis retombé sur 5,3 secondes.</summary>
    private static float Chaleur(SillonVu s, long maintenant)
    {
        // Full glow for the first 700 ms, then a linear fade that reaches zero at 6 s. For
        // example, 3350 ms after Debut gives 1 − 2650/5300 = 0.5.
        var ecoule = maintenant - s.Debut;
        return ecoule < 700 ? 1f : Math.Clamp(1f - (ecoule - 700) / 5300f, 0f, 1f);
    }

    /// <summary>Le sol visible est-il de l'herbe ?</summary>
    private static bool EstHerbe(ushort[]? herbeVue, int largeur, Dictionary<(int X, int Y), byte[]?> octets, int x, int y)
    {
        // Prefers the weather module's grass map. Otherwise a pixel counts as grass when its green
        // beats both red and blue by more than 4, and a missing tile counts as grass.
        if (herbeVue is not null)
        {
            var indice = (y * largeur) + x;
            return indice >= 0 && indice < herbeVue.Length && herbeVue[indice] != 0;
        }

        if (!octets.TryGetValue((x / Case, y / Case), out var planche) || planche is null)
        {
            return true;
        }

        var pos = ((y % Case * Case) + (x % Case)) * 4;

        return planche[pos + 1] > planche[pos] + 4 && planche[pos + 1] > planche[pos + 2] + 4;
    }

    /// <summary>Le sol visible, roussi : assombri d'après sa teinte, ou la terre sur ce qui est vert.</summary>
    private static (byte R, byte G, byte B) Roussi(Dictionary<(int X, int Y), byte[]?> octets, int x, int y, float t)
    {
        // A missing tile or a green pixel gets the same earth shade as the middle earth band.
        // Other pixels are darkened with blue cut most, so (100, 100, 100) becomes (72, 64, 56).
        if (!octets.TryGetValue((x / Case, y / Case), out var planche) || planche is null)
        {
            return Rampe(RampeTerre, t * 0.7f + 0.3f);
        }

        var pos = ((y % Case * Case) + (x % Case)) * 4;
        if (planche[pos + 1] > planche[pos] + 4 && planche[pos + 1] > planche[pos + 2] + 4)
        {
            return Rampe(RampeTerre, t * 0.7f + 0.3f);
        }

        return ((byte)(planche[pos] * 0.72f), (byte)(planche[pos + 1] * 0.64f), (byte)(planche[pos + 2] * 0.56f));
    }

    /// <summary>
    /// Ce qui se dresse au-dessus du support, pixel à pixel sur le sillon :
    /// le porteur (objet et partie de la carte) qui le couvre, ou caché.
    /// Faux si une planche n'est pas lue encore.
    /// </summary>
    private static bool LireCeQuiSeDresse(
        MapInstance carte,
        SillonVu s,
        int x0,
        int y0,
        int L,
        int H
    )
    {
        // Each entry is a pixel of the box: -2 or -1 as commented, or an index into the carriers
        // list.
        var dresses = new short[L * H];
        Array.Fill<short>(dresses, -2); // -2 : rien de dressé ; -1 : caché
        var porteurs = new List<(int Objet, int Partie)>();

        // With only the support layer, or no autotile data, nothing is marked as standing and the
        // top image equals the full trail.
        if (Options.Instance.Map.Layers.LowerLayers.Count < 2 || carte.Autotiles?.Layers is not { } autotiles)
        {
            s.Dresses = dresses;
            s.Porteurs = porteurs;
            return true; // rien au-dessus du support : rien ne se dresse
        }

        // Les cases à couvrir, et les objets de la carte qui y tiennent.
        var cx0 = x0 / Case;
        // Tile range covered by the box, inclusive at both ends.
        var cy0 = y0 / Case;
        var cx1 = (x0 + L - 1) / Case;
        var cy1 = (y0 + H - 1) / Case;

        var reperee = CarteDe(carte);
        var dejaLa = new Dictionary<(string, int, int), int>();
        if (reperee is not null)
        {
            for (var numero = 0; numero < reperee.Objets.Length; numero++)
            {
                var objetVu = reperee.Objets[numero];
                // An object is kept when its tile rectangle overlaps the range. Its cells are
                // keyed by layer name and tile. TryAdd keeps the first object listed for a cell
                // that two objects share.
                if (objetVu.X <= cx1 && objetVu.Y <= cy1 && objetVu.X + objetVu.Largeur > cx0 && objetVu.Y + objetVu.Hauteur > cy0)
                {
                    foreach (var case_ in objetVu.Cases)
                    {
                        dejaLa.TryAdd(case_, numero);
                    }
                }
            }
        }

        // L'eau, par case : une case dont un seul pixel est de l'eau compte.
        var eau = Meteo.EauDeLaCarte(carte, out var largeurEau);
        // Water results are cached per tile. A tile counts as water if any of its pixels inside
        // the mask's width is flagged.
        var leau = new Dictionary<(int X, int Y), bool>();
        bool CaseDEau(int tx, int ty)
        {
            if (eau is null || tx < 0 || ty < 0)
            {
                return false;
            }

            if (leau.TryGetValue((tx, ty), out var connu))
            {
                return connu;
            }

            var deau = false;
            for (var py = (ty * Case); py < (ty * Case) + Case && !deau; py++)
            {
                for (var px = (tx * Case); px < (tx * Case) + Case && px < largeurEau; px++)
                {
                    var pos = (py * largeurEau) + px;
                    if (pos < eau.Length && eau[pos] != 0)
                    {
                        deau = true;
                        break;
                    }
                }
            }

            leau[(tx, ty)] = deau;
            return deau;
        }

        // Checks the tile and its eight neighbours. The 3×3 square is symmetric, so the crossed
        // ox/oy offsets still reach each neighbour.
        bool AuBordDeLEau(int mx, int my)
        {
            for (var ox = -1; ox <= 1; ox++)
            {
                for (var oy = -1; oy <= 1; oy++)
                {
                    if (CaseDEau(mx + oy, my + ox))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Les couches au-dessus du support : ce qui appartient à un objet porte
        // son code ; le reste est caché s'il bloque, borde l'eau ou est du terrain.
        var attributs = carte.Attributes;
        // Each distinct (object, part) pair gets one code, handed out in order of first sight, and
        // the code is its index in porteurs.
        var porteursPar = new Dictionary<(int Objet, int Partie), short>();
        // Starts at lower layer 1 and skips index 0.
        for (var couche = 1; couche < Options.Instance.Map.Layers.LowerLayers.Count; couche++)
        {
            if (
                !carte.Layers.TryGetValue(Options.Instance.Map.Layers.LowerLayers[couche], out var planche)
                || !autotiles.TryGetValue(Options.Instance.Map.Layers.LowerLayers[couche], out var dessinees)
            )
            {
                continue;
            }

            for (var ty = Math.Max(0, cy0); ty <= cy1 && ty < planche.GetLength(1); ty++)
            {
                for (var tx = Math.Max(0, cx0); tx <= cx1 && tx < planche.GetLength(0); tx++)
                {
                    var tuile = planche[tx, ty];
                    var auto = dessinees[tx, ty];
                    // RenderState 0 means the autotile data has nothing to draw here.
                    if (auto.RenderState == 0 || tuile.TilesetTexture is not IGameTexture planchette)
                    {
                        continue;
                    }

                    short code;
                    var horsHerbe = false;
                    if (reperee is not null && dejaLa.TryGetValue((Options.Instance.Map.Layers.LowerLayers[couche], tx, ty), out var objet))
                    {
                        var partie = PartieTouchee(reperee, objet, (tx + 0.5f) * Case, (ty + 0.5f) * Case);
                        if (!porteursPar.TryGetValue((objet, partie), out code))
                        {
                            // Capped at short.MaxValue, so past that count several pairs would
                            // share the last code.
                            code = (short)Math.Min(short.MaxValue, porteurs.Count);
                            porteursPar[(objet, partie)] = code;
                            porteurs.Add((objet, partie));
                        }
                    }
                    else if
                    (
                        attributs is not null
                        && tx < attributs.GetLength(0)
                        && ty < attributs.GetLength(1)
                        && (attributs[tx, ty] is MapBlockedAttribute or MapAnimationAttribute { IsBlock: true } or MapWarpAttribute)
                    )
                    {
                        code = -1;
                    }
                    else
                    {
                        // Un bord d'eau ou une tuile de terrain : caché, hors de son herbe.
                        if (!AuBordDeLEau(tx, ty) && !Meteo.TuileDeTerrain(planchette, tuile.X, tuile.Y))
                        {
                            continue;
                        }

                        code = -1;
                        horsHerbe = true;
                    }

                    // State 1 is drawn as a whole tile from its own pixels. Any other state is
                    // drawn from the full sheet as four quarters.
                    if (auto.RenderState == 1)
                    {
                        if (!TuileDe(planchette, tuile.X, tuile.Y, out var rgba))
                        {
                            // A sheet that is not decoded aborts the whole scan, and
                            // FabriquerSillon will retry later.
                            return false;
                        }

                        if
                        (
                            rgba is not null
                        )
                        {
                            Dresser(dresses, L, H, x0, y0, rgba, Case, 0, 0, tx * Case, ty * Case, Case, Case, code, horsHerbe);
                        }

                        continue;
                    }

                    if (!PlancheDe(planchette, out var planchette2, out var largeur))
                    {
                        return false;
                    }

                    if
                    (
                        planchette2 is not null
                    )
                    {
                        // Autotile kinds 4 and 5 read their quarters one tile higher on the sheet.
                        var decale = tuile.Autotile is 4 or 5 ? -Case : 0;

                        // Quarters 1 to 4 are top-left, top-right, bottom-left and bottom-right.
                        // Quarters 2 and 4 are shifted right by half a tile, and quarters 3 and 4
                        // down by half a tile.
                        for (var quart = 1; quart <= 4; quart++)
                        {
                            var doff = auto.QuarterTile[quart];
                            Dresser(
                                dresses,
                                L,
                                H,
                                x0,
                                y0,
                                planchette2,
                                largeur,
                                doff.X,
                                doff.Y + decale,
                                tx * Case + (quart is 2 or 4 ? Case / 2 : 0),
                                ty * Case + (quart is 3 or 4 ? Case / 2 : 0),
                                Case / 2,
                                Case / 2,
                                code,
                                horsHerbe
                            );
                        }
                    }
                }
            }
        }

        s.Dresses = dresses;
        s.Porteurs = porteurs;
        return true;
    }

    /// <summary>Reporte les pixels opaques d'une planche sur la grille des dressés.</summary>
    private static void Dresser(
        short[] dresses,
        int L,
        int H,
        int x0,
        int y0,
        byte[] rgba,
        int pl,
        int sx,
        int sy,
        int dx,
        int dy,
        int w,
        int h,
        short code,
        bool horsHerbe = false
    )
    {
        // The sheet's height in pixels is derived from its byte count and its width pl. Source
        // reads above that height or outside the width are clipped like destination writes outside
        // the box.
        var hp = rgba.Length / 4 / Math.Max(1, pl);
        for (var y = 0; y < h; y++)
        {
            var ty = dy + y - y0;
            var iy = sy + y;
            if (ty < 0 || ty >= H || iy < 0 || iy >= hp)
            {
                continue;
            }

            for (var x = 0; x < w; x++)
            {
                var tx = dx + x - x0;
                var ix = sx + x;
                // Pixels with alpha under 128 do not stand.
                if (tx < 0 || tx >= L || ix < 0 || ix >= pl || rgba[((iy * pl) + ix) * 4 + 3] < 128)
                {
                    continue;
                }

                var pos = ((iy * pl) + ix) * 4;
                if (horsHerbe && rgba[pos + 1] > rgba[pos] + 4 && rgba[pos + 1] > rgba[pos + 2] + 4)
                {
                    continue;
                }

                // Un pixel caché le reste ; sinon le premier porteur le garde,
                // et un caché l'emporte sur lui.
                ref var dresse = ref dresses[(ty * L) + tx];
                // Priority: a cell at -1 never changes, -1 overwrites a carrier, and a carrier
                // only takes an empty cell. For example, a cell at 2 becomes -1 under code -1 but
                // stays 2 under code 5, and an empty cell becomes 5.
                if (dresse != -1 && (code == -1 || dresse == -2))
                {
                    dresse = code;
                }
            }
        }
    }

    /// <summary>
    /// Les pixels d'une planche, lus une fois et retenus par son nom.
    /// Faux si le PNG n'est pas lu encore : on retentera plus tard.
    /// </summary>
    private static bool PlancheDe(IGameTexture planche, out byte[]? rgba, out int largeur)
    {
        // The first request creates the cache entry and starts decoding. Later calls reuse the
        // entry and refresh its Vue time.
        rgba = null;
        largeur = 0;
        var maintenant = Timing.Global.Milliseconds;
        if (!PlanchesLues.TryGetValue(planche.Name, out var lue))
        {
            PlanchesLues[planche.Name] = lue = new() { Vue = maintenant };
            Decoder(planche, lue);
        }

        // Pixels come from Rgba, or from the map-based read when the entry is flagged ParLaCarte.
        // If neither has produced them yet, the answer is false, meaning try later.
        var pixels = lue.Rgba ?? (lue.ParLaCarte ? LireParLaCarte(planche, lue) : null);
        if (pixels is null)
        {
            return false;
        }

        lue.Vue = maintenant;

        // A buffer shorter than L×H×4 still returns true but yields a null rgba, and callers then
        // skip drawing that tile.
        if (pixels.Length >= lue.L * lue.H * 4 && lue.L > 0)
        {
            (rgba, largeur) = (pixels, lue.L);
        }

        return true;
    }

    /// <summary>Cette partie de l'objet est-elle partie ? Tranchée, changée de couche, ou en repousse.</summary>
    private static bool Parti(Guid carte, CasseCarte reperee, int objet, int partie)
    {
        // A part with no recorded state has not left.
        var etat = EtatDe(carte, objet, partie);
        if (etat is null)
        {
            return false;
        }

        // A part regrowing counts as gone, except for the two mushroom-gem pot kinds.
        return etat.Tranche
            || etat.Couche != 0
            || (
                etat.Etat == CasseEtat.Repousse
                && objet < reperee.Objets.Length
                && reperee.Objets[objet].Genre is not (CasseGenre.PotGemmeChampignon or CasseGenre.PotGemmeChampignonVert)
            );
    }

    /// <summary>
    /// L'image du dessus du sillon : cachée là où quelque chose se dresse,
    /// sauf là où la partie qui le porte est partie.
    /// </summary>
    private static void FaireLeDessus(MapInstance carte, SillonVu s, long maintenant)
    {
        // Does nothing until FabriquerSillon has stored the masks and the standing grid.
        if (s.Masque is not { } masque || s.OctetsChauds is not { } chauds || s.Dresses is not { } dresses)
        {
            return;
        }

        var reperee = CarteDe(carte);
        var parts = new bool[s.Porteurs.Count];
        var cle = 17;
        for (var i = 0; i < parts.Length; i++)
        {
            parts[i] = reperee is { } && Parti(carte.Id, reperee, s.Porteurs[i].Objet, s.Porteurs[i].Partie);
            // The key folds in which carriers are gone. With two carriers where only the second is
            // gone: 17×31 + 0 = 527, then 527×31 + 2 = 16339.
            cle = (cle * 31) + (parts[i] ? i + 1 : 0);
        }

        // The version and time are stored before the early return, so an unchanged set of gone
        // parts still stops DessinerSillonsDessus from retrying until the version moves again.
        s.VersionDessus = Version(carte.Id);
        s.DessusA = maintenant; // on ne regarde pas la carte à chaque image

        if (cle == s.PartisDessus && s.FroidDessus is not null)
        {
            return;
        }

        var froidDessus = (byte[])masque.Clone();
        var chaudDessus = (byte[])chauds.Clone();
        for (var i = 0; i < dresses.Length; i++)
        {
            var bresse = dresses[i];
            // A pixel turns transparent when it is hidden (-1), or when its carrier is still
            // standing. Pixels whose carrier is gone show the trail again. Codes at or above the
            // carrier count stay visible.
            if (bresse == -1 || (bresse >= 0 && bresse < parts.Length && !parts[bresse]))
            {
                froidDessus[(i * 4) + 3] = 0;
                chaudDessus[(i * 4) + 3] = 0;
            }
        }

        var froid = Graphics.Renderer?.CreateTextureFromPixels(
            $"casse/sillon/{carte.Id}/{++_fabriquees}", s.MasqueL, s.MasqueH, froidDessus, null!);
        var chaud = Graphics.Renderer?.CreateTextureFromPixels(
            $"casse/sillon/{carte.Id}/{++_fabriquees}", s.MasqueL, s.MasqueH, chaudDessus, null!);
        // The old top textures are disposed only after the new ones exist, then replaced.
        s.FroidDessus?.Dispose();
        s.ChaudDessus?.Dispose();

        s.FroidDessus = froid;
        s.ChaudDessus = chaud;
        s.PartisDessus = cle;
    }

    #endregion

    #region Dessin

    /// <summary>
    /// Le dessus des sillons de gravats encore visibles sur la carte : le
    /// froid, puis l'éclat du bris qui s'éteint.
    /// </summary>
    internal static void DessinerSillonsDessus(MapInstance carte)
    {
        // The trail list is copied under Verrou, so drawing and rebuilding run outside the lock.
        List<SillonVu> sillons;
        var maintenant = Timing.Global.Milliseconds;
        lock (Verrou)
        {
            if (!SillonsVus.TryGetValue(carte.Id, out var repris) || repris.Count == 0)
            {
                return;
            }

            sillons = [.. repris];
        }

        var version = Version(carte.Id);
        foreach (var s in sillons)
        {
            // Only rubble trails with a built cold texture, and whose Fin time has not passed, are
            // drawn here.
            if (s.Genre is not CasseTrace.Gravats || s.Froid is null || s.Fin <= maintenant)
            {
                continue;
            }

            // Le décor a changé : on refait le dessus, au plus une fois par
            // image et pas plus souvent que toutes les 150 ms par sillon.
            if (s.VersionDessus != version && maintenant - s.DessusA >= 150 && _dessusRefaitA != _image)
            {
                // Marking the frame first means no other trail on this frame rebuilds its top.
                _dessusRefaitA = _image;
                FaireLeDessus(carte, s, maintenant);
            }

            if (s.FroidDessus is { } froid)
            {
                // The cold top is drawn at the trail's origin offset by the map's position.
                Graphics.DrawGameTexture(froid, carte.X + s.Gauche, carte.Y + s.Haut, null, GameBlendModes.None, null, 0);

                // L'éclat du bris, qui s'éteint.
                var part = Chaleur(s, maintenant);
                // Below about 1/255 the glow would round to nothing, so the draw is skipped.
                // Otherwise it is added on top, with the colour's first component at 255 × part:
                // at part 0.5 that is 127.
                if (part > 0.004f && s.ChaudDessus is { } chaud)
                {
                    Graphics.DrawGameTexture(
                        chaud,
                        new(0, 0, chaud.Width, chaud.Height),
                        new(carte.X + s.Gauche, carte.Y + s.Haut, chaud.Width, chaud.Height),
                        new((int)(255f * part), 255, 255, 255),
                        null,
                        GameBlendModes.Add
                    );
                }
            }
        }
    }

    /// <summary>Où en est la glissade à l'instant donné, entre 0 (encore calée au bord) et 1.</summary>
    private static float AvanceeDeGlissade(float t, bool contreLeDecor)
    {
        // On part vite et on ralentit (ease-out) ; contre le décor, une part
        // avance à vitesse constante.
        var lisse = 1f - (1f - t) * (1f - t);
        // Without the decor, t = 0.5 gives 1 − 0.25 = 0.75. Against the decor, the eased part is
        // weighted 0.55 and a linear term in AtterrissageTemps is added.
        return !contreLeDecor ? lisse : 0.55f * lisse + AtterrissageTemps * t;
    }

    /// <summary>Jusqu'où le sillon est creusé à cet instant.</summary>
    private static float PartCreusee(SillonVu s, long maintenant)
    {
        // A non-positive reveal time shows the whole trail at once.
        if (s.RevelerMs <= 0)
        {
            return 1f;
        }

        // The curve is chosen by Courbe. 1 eases out, so t = 0.5 gives 0.75. 2 plays the decor
        // slide from 0.45 onward, rescaled so it runs from 0 to 1. 3 uses the decor slide as is.
        // Any other value is linear.
        var t = Math.Clamp((float)(maintenant - s.Debut) / s.RevelerMs, 0f, 1f);

        return s.Courbe switch
        {
            1 => 1f - (1f - t) * (1f - t),

            2 =>
                Math.Clamp(
                    (AvanceeDeGlissade(0.45f + (t * (1f - 0.45f)), true) - AvanceeDeGlissade(0.45f, true)) / MathF.Max(0.01f, 1f - AvanceeDeGlissade(0.45f, true)),
                    0f,
                    1f
                ),

            3 => AvanceeDeGlissade(t, true),

            _ => t,
        };
    }
    #endregion
}
