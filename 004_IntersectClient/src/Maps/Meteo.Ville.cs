/*
 * Finds small shaped regions in images by colour and builds map decoration data from them.
 * FenetresDImage reads one texture's pixels, and ConstruireVille blends two composed map layers
 * into one buffer. Both mark pixels that pass a colour test and group them into blobs with Taches,
 * then keep blobs by size, fill ratio and the share of matching pixels in a ring around them.
 * NoterLesReperes converts hand-placed marks listed per texture file into map coordinates and
 * stores them in a ReperesConnus. ConstruireVille takes such a ReperesConnus to drop, replace or
 * append results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Intersect.Client.Maps;

public static partial class Meteo
{
    /// <summary>
    /// Returns null when there is no Texture2D, the atlas region is rotated, or the region has zero
    /// area or more than 1024×1024 pixels. Otherwise it returns at most 40 shapes from Forme, the
    /// rgba buffer and the region size. Two blob sets are pooled: bluish blobs kept only by box
    /// size, then dark blobs that also pass the ring test.
    /// </summary>
    internal static (VitreEclairee[] vitres, byte[] data, int width, int height)? FenetresDImage(IGameTexture texture)
    {
        var etat = new EtatImage();
        var texture2D = texture.GetTexture<Texture2D>();
        if (texture2D is null || texture.AtlasReference?.IsRotated == true)
        {
            return null;
        }

        // An atlas entry reads only its Bounds from the shared sheet; otherwise the whole texture
        // is read.
        var source = texture.AtlasReference is { } r ? new Rectangle(r.Bounds.X, r.Bounds.Y, r.Bounds.Width, r.Bounds.Height)
            : new Rectangle(0, 0, texture2D.Width, texture2D.Height);
        var w = source.Width;
        var h = source.Height;
        if (w * h is 0 or > 1024 * 1024)
        {
            return null;
        }
        etat.couleurs = new Microsoft.Xna.Framework.Color[w * h];
        // Pixels arrive row by row, so index i is y * w + x. Every later index test relies on
        // this.
        texture2D.GetData(0, source, etat.couleurs, 0, w * h);
        var vitre = new bool[w * h];
        for (var i = 0; i < w * h; ++i)
        {
            var px = etat.couleurs[i];
            // First mask: visible pixels whose blue is above 150 and leads red by more than 45 and
            // green by more than 5, with Teinte from 90 to 235.
            vitre[i] = px.A > 0 && px.B > 150 && px.B - px.R > 45 && px.B > px.G + 5 && px.G >= px.R - 10 && etat.Teinte(i) is >= 90f and <= 235f;
        }
        // With reach 2, pixels up to two apart join one blob, so one-pixel gaps are bridged. Blobs
        // of 6 to 1200 pixels are kept, and their box must be under 90 wide and 60 tall.
        var bosses = Taches(vitre, w, h, 2, 6, 1200).Where(t => t.MaxL - t.MinL < 90 && t.MaxH - t.MinH < 60).ToList();
        for (var i = 0; i < w * h; ++i)
        {
            var px = etat.couleurs[i];
            // The mask array is reused for the second test, dark visible pixels, so the first set
            // of blobs must be taken before this loop.
            vitre[i] = px.A > 0 && px.R < 95 && px.G < 85 && px.B < 75 && etat.Teinte(i) > 12f;
        }
        foreach (var tache in Taches(vitre, w, h, 4, 20, 700))
        {
            var lg = tache.MaxL - tache.MinL + 1;
            var hg = tache.MaxH - tache.MinH + 1;
            // A 20×10 box needs at least 50 member pixels to pass the quarter-fill rule.
            if (lg is < 10 or > RangeeDuRideau || hg is < 8 or > 40 || tache.ListIdx.Count < lg * hg * 0.25f)
            {
                continue;
            }
            var adossee = 0;
            var audessus = 0;
            // The ring is 2 to 4 pixels out from the box, because the box grown by one is skipped.
            // Fully inside a 20×10 box, that is 28×18 − 22×12 = 240 pixels, so 132 must pass
            // Facade.
            for (var yy = tache.MinH - 4; yy <= tache.MaxH + 4; ++yy)
            {
                for (var xx = tache.MinL - 4; xx <= tache.MaxL + 4; ++xx)
                {
                    if (xx < 0 || yy < 0 || xx >= w || yy >= h || (xx >= tache.MinL - 1 && xx <= tache.MaxL + 1 && yy >= tache.MinH - 1 && yy <= tache.MaxH + 1))
                    {
                        continue;
                    }
                    ++adossee;
                    if (etat.Facade(yy * w + xx))
                    {
                        ++audessus;
                    }
                }
            }
            if (adossee > 0 && audessus >= adossee * 0.55f)
            {
                bosses.Add(tache);
            }
        }
        // The seed depends only on the asset name, so each texture gets the same random sequence
        // every time.
        int graine = 17;
        foreach (var k in ((IAsset)texture).Name)
        {
            graine = graine * 31 + k;
        }

        etat.hasard = new Random(graine);
        etat.rgba = new byte[w * h * 4];
        // etat.hasard and etat.rgba are set just before Forme runs on each blob. Blobs are used in
        // the order they were added, bluish ones first.
        return (bosses.Take(40).Select(etat.Forme).ToArray(), etat.rgba, w, h);
    }

    /// <summary>
    /// Finds connected groups of set mask pixels with a stack-based fill. Two pixels join when both
    /// their x and y differ by at most portee. Each group comes back with its pixel indices and
    /// inclusive bounding box, and only when its size lies in [min, max].
    /// </summary>
    private static List<(List<int> ListIdx, int MinL, int MinH, int MaxL, int MaxH)> Taches(bool[] masque, int L, int H, int portee, int min, int max)
    {
        var vus = new bool[L * H];
        var deja = new Stack<int>();
        var reponse = new List<(List<int>, int, int, int, int)>();
        for (var depart = 0; depart < L * H; ++depart)
        {
            if (!masque[depart] || vus[depart])
            {
                continue;
            }
            // A pixel is marked as seen when pushed, not when popped, so it enters the stack at
            // most once.
            vus[depart] = true;
            deja.Push(depart);
            var ListIdx = new List<int>();
            var minL = int.MaxValue;
            var minH = int.MaxValue;
            var maxL = -1;
            var maxH = -1;
            while (deja.Count > 0)
            {
                var idx = deja.Pop();
                ListIdx.Add(idx);
                var xx = idx % L;
                var yy = idx / L;
                minL = Math.Min(minL, xx);
                minH = Math.Min(minH, yy);
                maxL = Math.Max(maxL, xx);
                maxH = Math.Max(maxH, yy);
                // Past 3 × max pixels the group stops growing but empties its stack. Set pixels it
                // never reached can start a new group later. Such a group is already over max and
                // is dropped.
                if (ListIdx.Count > max * 3)
                {
                    continue;
                }
                for (var dy = -portee; dy <= portee; ++dy)
                {
                    for (var dx = -portee; dx <= portee; ++dx)
                    {
                        var nx = xx + dx;
                        var ny = yy + dy;
                        if (nx < 0 || ny < 0 || nx >= L || ny >= H)
                        {
                            continue;
                        }
                        var k = ny * L + nx;
                        if (!masque[k] || vus[k])
                        {
                            continue;
                        }
                        vus[k] = true;
                        deja.Push(k);
                    }
                }
            }
            // Groups outside the range are dropped, but their pixels stay marked as seen.
            if (ListIdx.Count >= min && ListIdx.Count <= max)
            {
                reponse.Add((ListIdx, minL, minH, maxL, maxH));
            }
        }
        return reponse;
    }

    /// <summary>
    /// For each mark listed for this texture's file name that falls inside the source rectangle
    /// (sx, sy, w, h), stores the mark at its drawn position. Example: a source tile at (64,32)
    /// drawn at (320,96) moves a mark at (70,40) to (326,104). Each list skips exact duplicates.
    /// </summary>
    private static void NoterLesReperes(IGameTexture planche, int sx, int sy, int w, int h, int dx, int dy, ReperesConnus? reperes)
    {
        // Only the file name is compared, ignoring case, so the folder in the asset name does not
        // matter.
        var nom = Path.GetFileName(((IAsset)planche).Name);
        foreach (var (texture, x, y) in ChemineesConnues)
        {
            if (x < sx || y < sy || x >= sx + w || y >= sy + h || !string.Equals(nom, texture, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var pose = ((short)(dx + x - sx), (short)(dy + y - sy));
            if (!reperes.Cheminees.Contains(pose))
            {
                reperes.Cheminees.Add(pose);
            }
        }
        foreach (var f in FenetresConnues)
        {
            if (f.Item2 < sx || f.Item3 < sy || f.Item2 >= sx + w || f.Item3 >= sy + h || !string.Equals(nom, f.Item1, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Only the position is moved; the other five window values are copied unchanged as
            // shorts.
            var pose = ((short)(dx + f.Item2 - sx), (short)(dy + f.Item3 - sy), (short)f.Item4, (short)f.Item5, (short)f.Item6, (short)f.Item7, (short)f.Item8.Item1, (short)f.Item8.Item2);
            if (!reperes.Fenetres.Contains(pose))
            {
                reperes.Fenetres.Add(pose);
            }
        }
        foreach (var (texture, x, y, l, h2) in PasDesFenetres)
        {
            if (x < sx || y < sy || x >= sx + w || y >= sy + h || !string.Equals(nom, texture, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var pose = ((short)(dx + x - sx), (short)(dy + y - sy), (short)l, (short)h2);
            if (!reperes.PasDesFenetres.Contains(pose))
            {
                reperes.PasDesFenetres.Add(pose);
            }
        }
    }

    /// <summary>
    /// Blends the two composed layers, decides Urbaine from how many pixels pass Pavee, and fills
    /// the matching sets of blobs. It then adds dark blobs in both cases, applies the known marks
    /// and returns m.v. The result is null for a non-urban map with no Tuyaux and no Vitres.
    /// </summary>
    private static DonneesVille? ConstruireVille(Analyse a, List<(byte[] Pixels, int SX, int SY, int Larg, int Haut, int DestX, int DestY, (int BasLarg, int BasHaut) Bas)> posesBas, List<(byte[] Pixels, int SX, int SY, int Larg, int Haut, int DestX, int DestY, (int BasLarg, int BasHaut) Bas)> posesHaut, ReperesConnus? reperes = null)
    {
        var m = new EtatVille();
        m.reperes = reperes;
        var cheminees = m.reperes?.Cheminees;
        m.L = a.L;
        m.H = a.H;
        var n = m.L * m.H;
        m.px = new byte[n * 4];
        m.haut = new byte[n * 4];
        ComposerPoses(m.px, posesBas, m.L, m.H);
        ComposerPoses(m.haut, posesHaut, m.L, m.H);
        // Standard alpha blending of the top layer over the lower one. Example: top value 200 at
        // alpha 128 over 100 gives about 200·0.502 + 100·0.498 ≈ 150. Blended pixels become
        // opaque.
        for (var i = 0; i < n; ++i)
        {
            var alpha = m.haut[i * 4 + 3] / 255f;
            if (alpha <= 0)
            {
                continue;
            }
            for (var c = 0; c < 3; ++c)
            {
                m.px[i * 4 + c] = (byte)(m.haut[i * 4 + c] * alpha + m.px[i * 4 + c] * (1 - alpha));
            }
            m.px[i * 4 + 3] = 255;
        }
        m.v = new DonneesVille();
        // Seeded from the map id, so the same map gives the same random choices.
        m.hasard = new Random(a.Carte.Id.GetHashCode());
        var pavees = 0;
        for (var i = 0; i < n; ++i)
        {
            if (m.px[i * 4 + 3] > 0 && m.Pavee(i))
            {
                ++pavees;
            }
        }
        m.v.Urbaine = pavees >= n * VentY;
        var fenetres = new List<(List<int> ListIdx, int MinL, int MinH, int MaxL, int MaxH)>();
        if (m.v.Urbaine)
        {
            var et = new EtatRoutes();
            et.m = m;
            var tw = Options.Instance.Map.TileWidth;
            var th = Options.Instance.Map.TileHeight;
            // Whole tiles only; a remainder strip at the right or bottom edge is ignored.
            et.m.v.TrottoirL = et.m.L / tw;
            et.m.v.TrottoirH = et.m.H / th;
            et.m.v.Trottoir = new bool[et.m.v.TrottoirL * et.m.v.TrottoirH];
            for (var cy = 0; cy < et.m.v.TrottoirH; ++cy)
            {
                for (var cx = 0; cx < et.m.v.TrottoirL; ++cx)
                {
                    var roulees = 0;
                    var eclairees = 0;
                    var n2 = 0;
                    // Samples odd offsets inside each tile. For a 32×32 tile that is 16×16 = 256
                    // samples, so Trottoir needs at least 128 that pass Pavee but fail Rouletee,
                    // and fewer than 64 covered by the top layer.
                    for (var j = cy * th + 1; j < (cy + 1) * th; j += 2)
                    {
                        for (var i = cx * tw + 1; i < (cx + 1) * tw; i += 2)
                        {
                            var k = j * et.m.L + i;
                            ++n2;
                            if (et.m.Pavee(k) && !et.m.Rouletee(k)) ++roulees;
                            if (et.m.haut[k * 4 + 3] > 0) ++eclairees;
                        }
                    }
                    et.m.v.Trottoir[cy * et.m.v.TrottoirL + cx] = roulees * 2 >= n2 && eclairees * 4 < n2;
                }
            }
            et.routes = new List<(short, short, bool)>();
            // Pass 0 scans rows and pass 1 scans columns. A line counts as open when at least half
            // its pixels pass Rouletee, using integer half of the line length.
            for (var horiz = 0; horiz < 2; ++horiz)
            {
                var dim = horiz == 0 ? et.m.H : et.m.L;
                var deb = horiz == 0 ? et.m.L : et.m.H;
                var courante = -1;
                // The extra step at ligne == dim is never open, so a run reaching the edge is
                // still closed and recorded.
                for (var ligne = 0; ligne <= dim; ++ligne)
                {
                    var ouverte = false;
                    if (ligne < dim)
                    {
                        var roulees = 0;
                        for (var c = 0; c < deb; ++c)
                        {
                            var k = horiz == 0 ? ligne * et.m.L + c : c * et.m.L + ligne;
                            if (et.m.Rouletee(k))
                            {
                                ++roulees;
                            }
                        }
                        ouverte = roulees >= deb / 2;
                    }
                    if (ouverte && courante < 0)
                    {
                        courante = ligne;
                    }
                    else if (!ouverte && courante >= 0)
                    {
                        var longueur = ligne - courante;
                        // Runs of 36 to 160 lines are kept as (first, last, isRow). Example: rows
                        // 100 to 139 open give (100, 139, true).
                        if (longueur >= 36 && longueur <= 160)
                        {
                            et.routes.Add(((short)courante, (short)(ligne - 1), horiz == 0));
                        }
                        courante = -1;
                    }
                }
            }
            et.m.v.Routes = et.routes.ToArray();
            et.masque = new bool[n];
            for (var k = 0; k < n; ++k)
            {
                et.masque[k] = et.m.px[k * 4 + 3] > 0 && et.m.B(k) > 150 && et.m.B(k) - et.m.R(k) > 45 && et.m.B(k) > et.m.G(k) + 5 && et.m.G(k) >= et.m.R(k) - 10 && et.m.Teinte(k) is >= 90f and <= 235f;
            }
            fenetres.AddRange(Taches(et.masque, et.m.L, et.m.H, 2, 6, 1200).Where(et.fenetreUrbaine));
            for (var k = 0; k < n; ++k)
            {
                // Sign mask: strongly saturated pixels with high m.R, and either high m.G with low
                // m.B or low m.G.
                et.masque[k] = et.m.px[k * 4 + 3] > 0 && et.m.R(k) > 190 && et.m.Sat(k) > 110 && (et.m.G(k) > 170 && et.m.B(k) < 120 || et.m.G(k) < 80);
            }
            var ensei = new List<(short X, short Y, short L, short H, byte R, byte G, byte B)>();
            et.m.v.RgbaEnseignes = new byte[n * 4];
            foreach (var tache in Taches(et.masque, et.m.L, et.m.H, 2, 30, 900))
            {
                var lg = tache.MaxL - tache.MinL + 1;
                var hg = tache.MaxH - tache.MinH + 1;
                // Drops blobs larger than 70×50, more than 4 times longer one way than the other,
                // or under a quarter filled.
                if (lg > 70 || hg > 50 || lg > 4 * hg || hg > 4 * lg || tache.ListIdx.Count < lg * hg * 0.25f)
                {
                    continue;
                }
                var adossee = 0;
                var brumeuse = 0;
                for (var yy = tache.MinH - 3; yy <= tache.MaxH + 3; ++yy)
                {
                    for (var xx = tache.MinL - 3; xx <= tache.MaxL + 3; ++xx)
                    {
                        if (xx < 0 || yy < 0 || xx >= et.m.L || yy >= et.m.H || (xx >= tache.MinL && xx <= tache.MaxL && yy >= tache.MinH && yy <= tache.MaxH))
                        {
                            continue;
                        }
                        ++adossee;
                        var k = yy * et.m.L + xx;
                        if (et.m.R(k) > 170 && et.m.G(k) > 140 && et.m.B(k) < 150 && et.m.Sat(k) > 60)
                        {
                            ++brumeuse;
                        }
                    }
                }
                // Blobs whose ring holds too many pixels passing the warm colour test are skipped,
                // and at most 40 signs are kept.
                if (adossee == 0 || brumeuse >= adossee * BrumeSurLEau || ensei.Count >= 40)
                {
                    continue;
                }
                long r = 0;
                long g = 0;
                long b = 0;
                // Sums the member values for the stored average colour and copies each member
                // pixel into RgbaEnseignes at the same index.
                foreach (var k in tache.ListIdx)
                {
                    r += et.m.R(k);
                    g += et.m.G(k);
                    b += et.m.B(k);
                    Buffer.BlockCopy(et.m.px, k * 4, et.m.v.RgbaEnseignes, k * 4, 4);
                }

                ensei.Add(((short)tache.MinL, (short)tache.MinH, (short)lg, (short)hg, (byte)(r / tache.ListIdx.Count), (byte)(g / tache.ListIdx.Count), (byte)(b / tache.ListIdx.Count)));
            }
            et.m.v.Enseignes = ensei.ToArray();
            if (ensei.Count == 0)
            {
                // With no signs the full-size buffer is discarded, so consumers see null.
                et.m.v.RgbaEnseignes = null;
            }
            var pigeons = new List<(short, short)>();
            // Tries grid points 24 pixels apart and keeps at most three. A point needs every
            // sampled pixel around it to pass Pavee.
            for (var y = TuilesPourLAuDela; y < et.m.H - TuilesPourLAuDela && pigeons.Count < 3; y += 24)
            {
                for (var x = TuilesPourLAuDela; x < et.m.L - TuilesPourLAuDela && pigeons.Count < 3; x += 24)
                {
                    var nu = true;
                    for (var dy = -12; dy <= 12 && nu; dy += 3)
                    {
                        for (var dx = -16; dx <= TuilesPourLAuDela && nu; dx += 3)
                        {
                            nu = et.m.Pavee((y + dy) * et.m.L + x + dx);
                        }
                    }
                    // The modulo test thins candidates by position only, so results repeat for the
                    // same map. Kept points must be at least 260 apart by x-plus-y distance.
                    if (nu && (x * 7 + y * 13) % 5 == 0 && !pigeons.Any(p => Math.Abs(p.Item1 - x) + Math.Abs(p.Item2 - y) < 260))
                    {
                        pigeons.Add(((short)x, (short)y));
                    }
                }
            }
            et.m.v.Pigeons = pigeons.ToArray();
        }
        else
        {
            var jaunes = new bool[n];
            for (var k = 0; k < n; ++k)
            {
                // Visible top-layer pixels with m.Sat under 18 and Teinte between 70 and 175.
                jaunes[k] = m.haut[k * 4 + 3] > 0 && m.Sat(k) < 18 && m.Teinte(k) is > 70f and < 175f;
            }
            var pommiers = new List<(short X, short Y)>();
            foreach (var tache in Taches(jaunes, m.L, m.H, 1, 12, 160))
            {
                var lg = tache.MaxL - tache.MinL + 1;
                var hg = tache.MaxH - tache.MinH + 1;
                // Keeps elongated blobs at least 5 tall. Example: 4×8 passes because 8 ≥ 1.5·4,
                // but 6×8 fails.
                if (Math.Max(lg, hg) < 1.5f * Math.Min(lg, hg) || hg < 5)
                {
                    continue;
                }
                var adossee = 0;
                var verte = 0;
                for (var yy = tache.MinH - 4; yy <= tache.MaxH + 4; ++yy)
                {
                    for (var xx = tache.MinL - 4; xx <= tache.MaxL + 4; ++xx)
                    {
                        if (xx < 0 || yy < 0 || xx >= m.L || yy >= m.H || (xx >= tache.MinL && xx <= tache.MaxL && yy >= tache.MinH && yy <= tache.MaxH))
                        {
                            continue;
                        }
                        ++adossee;
                        if (m.Feuille(yy * m.L + xx))
                        {
                            ++verte;
                        }
                    }
                }
                // At least a fifth of the ring, up to 4 pixels out, must pass m.Feuille.
                if (adossee == 0 || verte < adossee * 0.2f)
                {
                    continue;
                }
                // One member pixel is chosen, the lowest by m.Tj, and stored as (index % width,
                // index / width). At most 12 are kept.
                var cote = tache.ListIdx.OrderBy(m.Tj).First();
                pommiers.Add(((short)(cote % m.L), (short)(cote / m.L)));
                if (pommiers.Count >= 12)
                {
                    break;
                }
            }
            m.v.Tuyaux = pommiers.ToArray();
        }
        m.attributs = a.Carte.Attributes;
        var arbre = new bool[n];
        for (var k = 0; k < n; ++k)
        {
            arbre[k] = m.px[k * 4 + 3] > 0 && m.R(k) < 95 && m.G(k) < 85 && m.B(k) < 75 && m.Teinte(k) > 12f;
        }
        // Same dark test and size filter as FenetresDImage, but it also needs m.AuRez. These join
        // any bluish blobs found in the urban branch.
        foreach (var tache in Taches(arbre, m.L, m.H, 4, 20, 700))
        {
            var lg = tache.MaxL - tache.MinL + 1;
            var hg = tache.MaxH - tache.MinH + 1;
            if (lg is < 10 or > RangeeDuRideau || hg is < 8 or > 40 || tache.ListIdx.Count < lg * hg * 0.25f)
            {
                continue;
            }
            var adossee = 0;
            var verte = 0;
            for (var yy = tache.MinH - 4; yy <= tache.MaxH + 4; ++yy)
            {
                for (var xx = tache.MinL - 4; xx <= tache.MaxL + 4; ++xx)
                {
                    if (xx < 0 || yy < 0 || xx >= m.L || yy >= m.H || (xx >= tache.MinL - 1 && xx <= tache.MaxL + 1 && yy >= tache.MinH - 1 && yy <= tache.MaxH + 1))
                    {
                        continue;
                    }
                    ++adossee;
                    if (m.Facade(yy * m.L + xx))
                    {
                        ++verte;
                    }
                }
            }
            if (adossee > 0 && verte >= adossee * 0.55f && m.AuRez(tache))
            {
                fenetres.Add(tache);
            }
        }
        if (m.reperes != null)
        {
            var parDesSus = m.reperes.PasDesFenetres;
            if (parDesSus is { Count: > 0 })
            {
                // Drops any blob whose box overlaps a PasDesFenetres rectangle, counting edges as
                // inclusive.
                fenetres.RemoveAll(tache => parDesSus.Any(t =>
                    t.Item1 <= tache.MaxL && t.Item1 + t.Item3 - 1 >= tache.MinL && t.Item2 <= tache.MaxH && t.Item2 + t.Item4 - 1 >= tache.MinH));
            }
        }
        if (m.reperes != null)
        {
            var decoupees = m.reperes.Fenetres;
            if (decoupees is { Count: > 0 })
            {
                var posees = new List<(List<int> ListIdx, int MinL, int MinH, int MaxL, int MaxH)>();
                // Builds up to 60 blobs from known window rectangles. Columns in [Item5,
                // Item5+Item6) and rows in [Item7, Item7+Item8) are left out, and so are pixels
                // off the map or transparent in the lower layer.
                foreach (var f in decoupees.Take(60))
                {
                    var ListIdx = new List<int>(f.Item3 * f.Item4);
                    for (var dyD = 0; dyD < f.Item4; ++dyD)
                    {
                        for (var dxD = 0; dxD < f.Item3; ++dxD)
                        {
                            var sxD = f.Item1 + dxD;
                            var syD = f.Item2 + dyD;
                            if (dxD >= f.Item5 && dxD < f.Item5 + f.Item6 || dyD >= f.Item7 && dyD < f.Item7 + f.Item8)
                            {
                                continue;
                            }
                            if (sxD >= 0 && syD >= 0 && sxD < m.L && syD < m.H && m.px[(syD * m.L + sxD) * 4 + 3] > 0)
                            {
                                ListIdx.Add(syD * m.L + sxD);
                            }
                        }
                    }
                    if (ListIdx.Count > 0)
                    {
                        posees.Add((ListIdx, f.Item1, f.Item2, f.Item1 + f.Item3 - 1, f.Item2 + f.Item4 - 1));
                    }
                }
                // Detected blobs within 2 pixels of a known window are removed, and known windows
                // go first so Take(160) keeps them.
                fenetres.RemoveAll(t => posees.Any(c => t.MinL <= c.MaxL + 2 && t.MaxL >= c.MinL - 2 && t.MinH <= c.MaxH + 2 && t.MaxH >= c.MinH - 2));
                fenetres.InsertRange(0, posees);
            }
        }
        if (fenetres.Count > 0)
        {
            m.v.RgbaVitres = new byte[n * 4];
            m.v.Vitres = fenetres.Take(160).Select(m.Forme).ToArray();
        }
        // DansLeCarre and PasLaLa filter only the found Tuyaux. Known marks are appended
        // afterwards, so they bypass both filters and the Poules loop.
        m.v.Tuyaux = m.v.Tuyaux.Where(m.DansLeCarre).ToArray();
        m.connues = cheminees != null && cheminees.Count > 0 ? cheminees.Take(12).ToArray() : Array.Empty<(short X, short Y)>();
        m.v.Tuyaux = m.v.Tuyaux.Where(m.PasLaLa).ToArray();
        var poules = new List<(short, short)>();
        foreach (var (mx, my) in m.v.Tuyaux)
        {
            // Each Poule sits 26 pixels right of the centre of the PlusProcheTuile result and 40
            // below its bottom. Example: X0 100, L 20, Y0 50, H 30 gives (136, 120). It is kept
            // only if more than 8 pixels inside the map.
            var vitre = m.PlusProcheTuile(mx, my);
            var px = vitre.X0 + vitre.L / 2 + 26;
            var py = vitre.Y0 + vitre.H + 40;
            if (px > 8 && py > 8 && px < m.L - 8 && py < m.H - 8)
            {
                poules.Add(((short)px, (short)py));
            }
        }
        m.v.Poules = poules.ToArray();
        m.v.Tuyaux = m.v.Tuyaux.Concat(m.connues).ToArray();
        if (!m.v.Urbaine && m.v.Tuyaux.Length == 0 && m.v.Vitres.Length == 0)
        {
            return null;
        }
        return m.v;
    }
}
