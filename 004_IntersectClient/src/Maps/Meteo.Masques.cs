using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.MonoGame.Graphics;

namespace Intersect.Client.Maps;

/// <summary>
/// La météo des cartes : on y lit l'eau, le sable, l'herbe et le sol,
/// et on y pose la neige.
/// </summary>
public static partial class Meteo
{
    public static bool EstAuDela(MapInstance? carte) => EtatAuDela(carte)?.AuDela == true;

    private static void Construire(
        Analyse a,
        List<(byte[] Pixels, int L, int H, int Ox, int Oy, int W, int T, (int Ox, int Oy) Pose)> poses,
        bool chaleur,
        List<(byte[] Pixels, int L, int H, int Ox, int Oy, int W, int T, (int Ox, int Oy) Pose)> hautes = null,
        List<(byte[] Pixels, int L, int H, int Ox, int Oy, int W, int T, (int Ox, int Oy) Pose)> fonds = null,
        List<(int, int, int)> chutes = null,
        List<(byte[] Pixels, int L, int H, int Ox, int Oy, int W, int T, (int Ox, int Oy) Pose)> objets = null
    )
    {
        // L'image, lue telle qu'on la dessine...
        var L = a.L;
        var H = a.H;
        var c = L * H;
        var px = new byte[c * 4];
        var image = new fl { px = px, L = L, H = H };
        EmpreindreParPoses(poses);
        // ... et tamisée en grille, comme l'ombre : c'est d'elle qu'on
        // juge si un carré regarde l'eau.
        var TX = (L + MargeOmbres - 1) / MargeOmbres;
        var TY = (H + MargeOmbres - 1) / MargeOmbres;
        var part = new float[TX * TY];
        ChoisirLesCarres();
        // Les couches hautes qui ont surtout la couleur de l'eau, posées sur
        // un carré qui en regarde déjà : on les ajoute, de proche en proche.
        if (hautes?.Count > 0)
        {
            var autre = new List<(byte[] px, int l, int h, int ox, int oy, int w, int t, (int dx, int dy) dx)>();
            foreach (var m in hautes)
            {
                var compte = 0;
                var quart = 0;
                for (var ty = 0; ty < m.T; ty++)
                {
                    for (var tx = 0; tx < m.W; tx++)
                    {
                        var ex = m.Ox + tx;
                        var ey = m.Oy + ty;
                        if (ex < 0 || ey < 0 || ex >= m.L || ey >= m.H) continue;
                        var o = (ey * m.L + ex) * 4;
                        if (m.Pixels[o + 3] < 128) continue;
                        compte++;
                        var age = m.Pixels[o];
                        var ami = m.Pixels[o + 1];
                        var atr = m.Pixels[o + 2];
                        if (atr > 140 && atr - age >= 60 && atr >= ami - 10 && ami + 5 >= age) quart++;
                    }
                }
                // A layer counts as water-coloured when at least a fifth of its whole rectangle,
                // transparent pixels included, matches the water colour. For example, a 32×32
                // layer needs 205 matching pixels.
                if (compte > 0 && quart * 5 >= m.T * m.W) autre.Add(m);
            }
            if (autre.Count > 0)
            {
                var reste = autre;
                var encore = true;
                // At most six passes: a layer accepted in one pass can make a neighbouring square
                // watery, which lets further layers be accepted in the next pass. The loop stops
                // early when a pass accepts nothing.
                for (var passe = 0; passe < 6 && encore && reste.Count > 0; passe++)
                {
                    encore = false;
                    var garder = reste;
                    reste = [];
                    var retenues = new List<(byte[] px, int l, int h, int ox, int oy, int w, int t, (int dx, int dy) dx)>();
                    foreach (var m in garder)
                    {
                        // The layer is judged by the grid square under its pose origin and the
                        // eight squares around it. A square counts when more than 20% of it is
                        // water.
                        var tx = m.dx.dx / MargeOmbres;
                        var ty = m.dx.dy / MargeOmbres;
                        var sur = false;
                        for (var cy = -1; cy <= 1 && !sur; cy++)
                        {
                            for (var cx = -1; cx <= 1; cx++)
                            {
                                var gx = tx + cx;
                                var gy = ty + cy;
                                if (gx < 0 || gy < 0 || gx >= TX || gy >= TY) continue;
                                if (part[gy * TX + gx] > 0.2f) { sur = true; break; }
                            }
                        }
                        (sur ? retenues : reste).Add(m);
                    }
                    if (retenues.Count > 0)
                    {
                        // The accepted layers are stamped and the squares are chosen again, so
                        // later passes see the water they added.
                        EmpreindreParPoses(retenues);
                        ChoisirLesCarres();
                        encore = true;
                    }
                }
            }
        }

        // Chaque pixel : 1 l'eau, 0 le sol ; 2 n'est qu'un bord, le temps
        // d'une passe.
        var ciel = new byte[c];
        var pied = new byte[c];
        for (var y = 0; y < H; y++)
        {
            for (var x = 0; x < L; x++)
            {
                var i = y * L + x;
                var gx = x / MargeOmbres;
                var gy = y / MargeOmbres;
                var o = i * 4;
                // In a water square, a pixel is ground only when all three hold: RPixel and
                // AMitoyenne are both false, and its third channel is at most ten above its first.
                // Every other pixel there is water.
                if (ASur(gx, gy)) ciel[i] = (byte)(!RPixel(i) && !AMitoyenne(i) && px[o + 2] <= px[o] + 10 ? 0 : 1);
                else if (part[gy * TX + gx] > 0.02f)
                {
                    // Un carré dont une partie seulement est dans l'eau,
                    // voisin d'un carré qui y est.
                    var sous = false;
                    for (var dy = -1; dy <= 1 && !sous; dy++)
                    {
                        for (var dx = -1; dx <= 1; dx++)
                        {
                            if (ASur(gx + dx, gy + dy)) { sous = true; break; }
                        }
                    }
                    // A partial square takes only the RPixel pixels, and only when it touches a
                    // water square. Partial squares with no water neighbour stay ground.
                    if (sous && RPixel(i))
                    {
                        ciel[i] = 1;
                    }
                }
                // Le sol clair et chaud, où pourront se former les flaques :
                var r = px[o];
                var v = px[o + 1];
                var j = px[o + 2];
                // Puddle ground is taken only from pixels still marked as ground. The edge pass
                // below clears any that later become water.
                if (ciel[i] == 0 && r > 185 && v > 150 && j < 205 && r > j + 30 && v <= r)
                {
                    pied[i] = 1;
                }
            }
        }

        // Un pixel mitoyen qui touche l'eau en devient le bord.
        for (var y = 1; y < H - 1; y++)
        {
            for (var x = 1; x < L - 1; x++)
            {
                var i = y * L + x;
                if (ciel[i] != 0 || !AMitoyenne(i)) continue;
                if (ciel[i - 1] == 1 || ciel[i + 1] == 1 || ciel[i - L] == 1 || ciel[i + L] == 1)
                {
                    ciel[i] = 2;
                }
            }
        }
        // Le bord devient de l'eau, et n'est plus du sol.
        for (var i = 0; i < c; i++)
        {
            if (ciel[i] != 2) continue;
            ciel[i] = 1;
            pied[i] = 0;
        }

        // Les objets posés par-dessus cachent le sol : pas de flaque dessous.
        if (objets?.Count > 0)
        {
            foreach (var o in objets)
            {
                var mp = o.Pixels;
                var ml = o.L;
                var mh = o.H;
                var ox = o.Ox;
                var oy = o.Oy;
                var mw = o.W;
                var mt = (int)o.T;
                var (mpx, mpy) = o.Pose;
                for (var sy = 0; sy < mt; sy++)
                {
                    var cy = mpy + sy;
                    var my = oy + sy;
                    if (cy < 0 || cy >= H || my < 0 || my >= mh) continue;
                    for (var sx = 0; sx < mw; sx++)
                    {
                        var cx = mpx + sx;
                        var mx = ox + sx;
                        if (cx < 0 || cx >= L || mx < 0 || mx >= ml) continue;
                        if (mp[(my * ml + mx) * 4 + 3] >= 128) pied[cy * L + cx] = 0;
                    }
                }
            }
        }

        // Ce qui tombe d'une cascade n'est pas de l'eau calme : on rend ces
        // pixels au sol, et on les garde à part.
        var chute = chutes?.Count > 0 ? Cascades.Masque(poses, chutes, L, H) : null;
        if (chute != null)
        {
            var devenus = new bool[c];
            for (var i = 0; i < c; i++)
            {
                // Only pixels that were water are recorded in EauDeChute, so it holds exactly the
                // water that the cascade took away.
                if (!chute[i] || ciel[i] == 0) continue;
                ciel[i] = 0;
                devenus[i] = true;
            }
            a.EauDeChute = devenus;
        }
        RetirerFaussesEaux(px, ciel, L, H);

        // Une étendue qui ne touche nulle part la couleur de l'eau des fonds,
        // et reste petite, n'est pas de l'eau. On ne compte que la couleur de
        // l'eau, jamais le filet clair qui ourle une chute.
        if (fonds != null)
        {
            var envers = new bool[c];
            foreach (var top in fonds)
            {
                var mp = top.Pixels;
                var ml = top.L;
                var mh = top.H;
                var ox = top.Ox;
                var oy = top.Oy;
                var mw = top.W;
                var mt = (int)top.T;
                var (mpx, mpy) = top.Pose;
                for (var sy = 0; sy < mt; sy++)
                {
                    var cy = mpy + sy;
                    var my = oy + sy;
                    if (cy < 0 || cy >= H || my < 0 || my >= mh) continue;
                    for (var sx = 0; sx < mw; sx++)
                    {
                        var cpx = mpx + sx;
                        var mx = ox + sx;
                        if (cpx < 0 || cpx >= L || mx < 0 || mx >= ml) continue;
                        var mo = (my * ml + mx) * 4;
                        if (mp[mo + 3] < 128) continue;
                        var age = mp[mo];
                        var ami = mp[mo + 1];
                        var atr = mp[mo + 2];
                        // The last write wins here: an upper layer with a non-water pixel clears a
                        // mark left by a lower one.
                        envers[cy * L + cpx] = atr > 140 && atr - age >= 60 && atr >= ami - 10 && !(ami + 5 < age);
                    }
                }
            }
            var vus = new bool[c];
            // Each pixel is pushed at most once because vus is set when it is pushed, so c entries
            // are always enough for the fill.
            var pile = new int[c];
            for (var depart = 0; depart < c; depart++)
            {
                if (ciel[depart] == 0 || vus[depart]) continue;
                var s = 0;
                var n = 0;
                var relie = false;
                pile[n++] = depart;
                vus[depart] = true;
                while (s < n)
                {
                    var i = pile[s++];
                    relie |= envers[i];
                    var ix = i % L;
                    if (ix > 0 && ciel[i - 1] != 0 && !vus[i - 1]) { vus[i - 1] = true; pile[n++] = i - 1; }
                    if (ix < L - 1 && ciel[i + 1] != 0 && !vus[i + 1]) { vus[i + 1] = true; pile[n++] = i + 1; }
                    if (i >= L && ciel[i - L] != 0 && !vus[i - L]) { vus[i - L] = true; pile[n++] = i - L; }
                    if (i < c - L && ciel[i + L] != 0 && !vus[i + L]) { vus[i + L] = true; pile[n++] = i + L; }
                }
                // A water region is removed only when no pixel of it touches the water colour and
                // it has fewer than 12288 pixels. A region at that size or above is kept even
                // without the colour.
                if (relie || n >= 12288) continue;
                for (var k = 0; k < n; k++) ciel[pile[k]] = 0;
            }
        }
        // Le sable, puis l'herbe.
        a.Sable = MasqueSable(px, ciel, pied, L, H, chaleur);
        ConstruireHerbe(a, px, ciel, L, H);
        var surface = 0;
        for (var i = 0; i < c; i++) surface += ciel[i];

        // À quelle distance du sol se trouve chaque point de l'eau, de
        // proche en proche, bornée à 40.
        var dist = new byte[c];
        if (surface > 0)
        {
            Array.Fill(dist, (byte)255);
            var file = new int[c];
            var tete = 0;
            var queue = 0;
            for (var i = 0; i < c; i++)
            {
                if (ciel[i] != 0) continue;
                dist[i] = 0;
                file[queue++] = i;
            }
            while (tete < queue)
            {
                var i = file[tete++];
                var x = i % L;
                var v = dist[i];
                if (v >= 40) continue;
                // Un voisin pas encore atteint est à un pas de plus du sol.
                void Propager(int j)
                {
                    if (dist[j] != 255) return;
                    dist[j] = (byte)(v + 1);
                    file[queue++] = j;
                }

                if (x > 0) Propager(i - 1);
                if (x < L - 1) Propager(i + 1);
                if (i >= L) Propager(i - L);
                if (i < c - L) Propager(i + L);
            }
            for (var i = 0; i < c; i++)
            {
                if (dist[i] == 255) dist[i] = 40;
            }
        }

        // Les berges : là où l'eau touche le sol, avec leur sens et une phase.
        var bleu = new Random(a.Carte.Id.GetHashCode());
        var berges = new List<(short X, short Y, sbyte Dx, sbyte Dy, float Phase)>();
        for (var y = 1; y < H - 1; y++)
        {
            for (var x = 1; x < L - 1; x++)
            {
                var i = y * L + x;
                if (ciel[i] == 0) continue;
                int dx = 0, dy = 0;
                // A neighbour on the left that is ground pushes dx up, and one on the right pushes
                // it down. The sign therefore points away from the ground, and in a one-pixel
                // strait the two cancel out.
                if (ciel[i - 1] == 0) dx++;
                if (ciel[i + 1] == 0) dx--;
                if (ciel[i - L] == 0) dy++;
                if (ciel[i + L] == 0) dy--;
                if (dx == 0 && dy == 0) continue;
                berges.Add(((short)x, (short)y, (sbyte)Math.Sign(dx), (sbyte)Math.Sign(dy), (float)(bleu.NextDouble() * Math.PI * 2)));
            }
        }

        // Les flaques : des ellipses sur le sol clair, loin de l'eau et les
        // unes des autres.
        var creux = new List<Flaque>();
        var creusMap = new byte[c];
        for (var essai = 0; essai < 6000 && creux.Count < 12; essai++)
        {
            var rx = 5 + bleu.Next(7);
            var ry = 2 + bleu.Next(3);
            // The centre is kept at least radius+4 from each edge. Math.Max keeps the argument to
            // Next at 1 or more on maps too small to hold a puddle.
            var cx = rx + 4 + bleu.Next(Math.Max(1, L - 2 * rx - 8));
            var cy = ry + 4 + bleu.Next(Math.Max(1, H - 2 * ry - 8));
            int creuses = 0, cases = 0;
            var deja = false;
            for (var hy = cy - ry - 2; hy <= cy + ry + 2; hy++)
            {
                for (var hx = cx - rx - 3; hx <= cx + rx + 3; hx++)
                {
                    cases++;
                    if (hx < 0 || hy < 0 || hx >= L || hy >= H) continue;
                    creuses += pied[hy * L + hx];
                    deja |= ciel[hy * L + hx] == 1;
                }
            }
            // At least 90% of the surrounding box has to be puddle ground, and the box must
            // contain no water. Cells outside the map count in the total but never as ground, so
            // puddles near the edge are rejected.
            if (deja || creuses < cases * 0.9f) continue;
            // The vertical gap is weighted by 2.56, which is 1.6 squared, so puddles must sit
            // about 44 pixels apart across but only about 27.5 apart up and down.
            if (creux.Any(f2 => Math.Sqrt((f2.Cx - cx) * (f2.Cx - cx) + (f2.Cy - cy) * (f2.Cy - cy) * 2.56) < 44)) continue;
            var cases2 = new List<(sbyte, sbyte, float)>();
            for (var dy = -ry - 1; dy <= ry + 1; dy++)
            {
                for (var dx = -rx - 2; dx <= rx + 2; dx++)
                {
                    // The ellipse test is jittered by ±0.175, which ragged the outline. The kept
                    // range of r below 1.15 is stored ×100 in FlaqueMap, with a minimum of 1 so
                    // that 0 still means no puddle.
                    var r = (float)dx / rx * ((float)dx / rx) + (float)dy / ry * ((float)dy / ry)
                          + ((float)bleu.NextDouble() - 0.5f) * 0.35f;
                    var x = cx + dx;
                    var y = cy + dy;
                    if (r >= 1.15f || x < 0 || y < 0 || x >= L || y >= H || pied[y * L + x] != 1) continue;
                    cases2.Add(((sbyte)dx, (sbyte)dy, r));
                    creusMap[y * L + x] = (byte)Math.Max(1, Math.Round(r * 100));
                }
            }
            creux.Add(new Flaque { Cx = cx, Cy = cy, Pixels = cases2.ToArray() });
        }

        // Des points tirés au hasard : dans l'eau (avec des ronds de pluie),
        // sur le sol et dans l'herbe.
        var pluieV = new List<(short X, short Y, float Phase, float Duree, bool Long)>();
        var pointsEau = new List<int>();
        var partout = new List<int>();
        var naviguees = new List<int>();
        // Sampling stops once every list is full or after 60000 draws. The water quota is ignored
        // when there is no water, so a dry map never waits on it.
        for (var essai = 0; essai < 60000 && (pointsEau.Count < 1500 && surface > 0 || partout.Count < 1500 || naviguees.Count < 600); essai++)
        {
            var x = bleu.Next(L);
            var y = bleu.Next(H);
            var i = y * L + x;
            if (ciel[i] == 1)
            {
                if (pointsEau.Count < 1500) pointsEau.Add(i);
                // Assez loin de la berge pour que la pluie y commence en toute vérité.
                if (pluieV.Count < 140 && dist[i] > 5)
                {
                    pluieV.Add(((short)x, (short)y, (float)(bleu.NextDouble() * Math.PI * 2), 0.6f + (float)bleu.NextDouble() * 1.4f, bleu.NextDouble() < 0.15));
                }
                continue;
            }
            // Le reste, hors des cascades.
            if (chute != null && chute[i]) continue;
            if (partout.Count < 1500) partout.Add(i);
            var er = px[i * 4];
            var eg = px[i * 4 + 1];
            var eb = px[i * 4 + 2];
            if (naviguees.Count < 600 && eg > er + 8 && eg > eb + 20) naviguees.Add(i);
        }

        double moy = 0, mo2 = 0;
        var restant = 0;
        for (var i = 0; i < c; i++)
        {
            if (ciel[i] == 1 || chute != null && chute[i]) continue;
            // This is a weighted luminance over the ground only. Water and cascade pixels are left
            // out of the mean and deviation that set where snow lands.
            var l = (px[i * 4] * 0.3 + px[i * 4 + 1] * 0.55 + px[i * 4 + 2] * 0.15) / 255;
            moy += l;
            mo2 += l * l;
            restant++;
        }
        var mu = moy / Math.Max(1, restant);
        // The variance is clamped to at least 0.0001 so that a flat map does not divide by zero
        // below.
        var sigma = Math.Sqrt(Math.Max(0.0001, mo2 / Math.Max(1, restant) - mu * mu));
        // La luminance du sol, centrée et réduite, et le seuil où la neige le
        // couvre : l'eau et les cascades ne se couvrent jamais.
        var grain = GrainNeige();
        var masque = new byte[c];
        var lum = new byte[c];
        for (var y = 0; y < H; y++)
            for (var x = 0; x < L; x++)
            {
                var i = y * L + x;
                var lu = (px[i * 4] * 0.3 + px[i * 4 + 1] * 0.55 + px[i * 4 + 2] * 0.15) / 255;
                // The value is scaled so that ±1.5 standard deviations map onto 0 to 1. For
                // example, a pixel at mu+sigma gives 0.5+1/3, which is about 0.83.
                var l = Math.Clamp((lu - mu) / (3 * sigma) + 0.5, 0, 1);
                lum[i] = (byte)(l * 255);
                // Water and cascades get 255, and ground is capped at 254. Because the snow
                // threshold is never reached by 255, those pixels never take snow. Ground gets
                // half darkness and half noise, so darker ground snows first.
                masque[i] = ciel[i] == 1 || chute != null && chute[i] ? (byte)255 : (byte)Math.Min(254, (0.5 * (1 - l) + 0.5 * grain[(y & 255) * VoileL + (x & 255)]) * 254);
            }

        a.Eau = ciel;
        a.Dist = dist;
        a.Seuil = masque;
        a.Relief = lum;
        a.FlaqueMap = creusMap;
        a.Rive = berges.ToArray();
        a.Flaques = creux.ToArray();
        a.Etoiles = pluieV.ToArray();
        a.PointsEau = pointsEau.ToArray();
        a.PointsSol = partout.ToArray();
        a.PointsHerbe = naviguees.ToArray();
        a.AEau = surface > 0;

        DireCeQuElleVoit(a, ciel, L, H);

        if (a.AEau)
        {
            // L'eau et le sol, chacun en blanc opaque sur sa texture.
            var rgbaEau = new byte[c * 4];
            var rgbaSol = new byte[c * 4];
            for (var i = 0; i < c; i++)
            {
                var cible = ciel[i] == 1 ? rgbaEau : rgbaSol;
                cible[i * 4] = cible[i * 4 + 1] = cible[i * 4 + 2] = cible[i * 4 + 3] = 255;
            }
            a.RgbaEau = rgbaEau;
            a.RgbaSol = rgbaSol;

            // Et l'eau adoucie, à demi-taille.
            var demiL = L / 2;
            var demiH = H / 2;
            var flou = new float[demiL * demiH];
            for (var y = 0; y < demiH; y++)
            {
                for (var x = 0; x < demiL; x++)
                {
                    // Each half-size cell averages three of its four source pixels, clamped at the
                    // right and bottom edges when L or H is odd.
                    flou[y * demiL + x] = (ciel[y * 2 * L + x * 2] + ciel[y * 2 * L + Math.Min(L - 1, x * 2 + 1)] + ciel[Math.Min(H - 1, y * 2 + 1) * L + x * 2]) / 3f;
                }
            }
            // Three box passes of radius 3 give a rough Gaussian on the half-size mask.
            for (var passe = 0; passe < 3; passe++)
            {
                flou = Flou(flou, demiL, demiH, 3);
            }
            var rgbaFlou = new byte[demiL * demiH * 4];
            for (var i = 0; i < flou.Length; i++)
            {
                rgbaFlou[i * 4] = rgbaFlou[i * 4 + 1] = rgbaFlou[i * 4 + 2] = 255;
                rgbaFlou[i * 4 + 3] = (byte)(Math.Clamp(flou[i], 0f, 1f) * 255f);
            }
            a.RgbaFlou = rgbaFlou;
            ConstruireEau(a, px, ciel, dist, pied, bleu);
        }

        if (chaleur)
        {
            for (var i = 0; i < c; i++)
            {
                // The terrain texture keeps only the ground, with water made transparent. px is
                // handed over as RgbaTerre, so it must not be reused after this.
                if (ciel[i] == 1) px[i * 4 + 3] = 0;
            }
            a.RgbaTerre = px;
        }

        // Les poses, empreintes dans l'image telle qu'on la dessine.
        void EmpreindreParPoses(IEnumerable<(byte[], int, int, int, int, int, int, (int, int))> lot) => Coller(lot, ref image);

        // La part de pixels couleur d'eau de chaque carré de la grille.
        void ChoisirLesCarres()
        {
            var eau = new int[TX * TY];
            var tous = new int[TX * TY];
            for (var i = 0; i < c; i++)
            {
                var g = i / L / MargeOmbres * TX + i % L / MargeOmbres;
                tous[g]++;
                if (RPixel(i)) eau[g]++;
            }
            for (var g = 0; g < part.Length; g++) part[g] = tous[g] == 0 ? 0f : eau[g] / (float)tous[g];
        }

        // Un carré qui regarde l'eau : plus d'un cinquième de ses pixels en ont la couleur.
        bool ASur(int gx, int gy) => gx >= 0 && gy >= 0 && gx < TX && gy < TY && part[gy * TX + gx] > 0.2f;

        // Un pixel couleur d'eau.
        bool RPixel(int i) => Eau(i, ref image);

        // Un pixel d'écume, presque blanc, qui borde l'eau.
        bool AMitoyenne(int i) => Jour(i, ref image);
    }

    /// <summary>
    /// Un flou en boîte : une passe horizontale, puis une verticale.
    /// </summary>
    private static float[] Flou(float[] source, int l, int h, int rayon)
    {
        var temp = new float[source.Length];
        var sortie = new float[source.Length];
        for (var y = 0; y < h; y++)
        {
            float somme = 0;
            var nombre = 0;
            // This is a running sum over a window of 2*rayon+1. At the borders, nombre counts only
            // the cells inside the image, so the edges average fewer samples instead of reading
            // zeros.
            for (var x = -rayon; x < l; x++)
            {
                var entree = x + rayon;
                if (entree < l) { somme += source[y * l + entree]; nombre++; }
                var sortieI = x - rayon - 1;
                if (sortieI >= 0) { somme -= source[y * l + sortieI]; nombre--; }
                if (x >= 0) temp[y * l + x] = somme / Math.Max(1, nombre);
            }
        }
        for (var x = 0; x < l; x++)
        {
            float somme = 0;
            var nombre = 0;
            for (var y = -rayon; y < h; y++)
            {
                var entree = y + rayon;
                if (entree < h) { somme += temp[entree * l + x]; nombre++; }
                var sortieI = y - rayon - 1;
                if (sortieI >= 0) { somme -= temp[sortieI * l + x]; nombre--; }
                if (y >= 0) sortie[y * l + x] = somme / Math.Max(1, nombre);
            }
        }
        return sortie;
    }
    /// <summary>
    /// Les textures, une par frame : charger toute une carte d'un coup
    /// bloquerait le rendu.
    /// </summary>
    private static bool FinaliserUnPas(Analyse a)
    {
        // With a renderer other than MonoRenderer, nothing is uploaded and the work counts as
        // done.
        if (Graphics.Renderer is not MonoRenderer mono) return true;
        var cle = $"meteo/{a.Carte.Id}";
        // Each buffer is uploaded and then set to null before returning false, so the next call
        // moves on to the next buffer. The order of these steps is the upload order.
        if (a.RgbaEau != null) { a.TexEau = mono.CreerTexturePixels(cle + "/eau", a.L, a.H, a.RgbaEau); a.RgbaEau = null; return false; }
        if (a.RgbaSol != null) { a.TexSol = mono.CreerTexturePixels(cle + "/sol", a.L, a.H, a.RgbaSol); a.RgbaSol = null; return false; }
        if (a.RgbaFlou != null) { a.TexEauFlou = mono.CreerTexturePixels(cle + "/flou", a.L / 2, a.H / 2, a.RgbaFlou); a.RgbaFlou = null; return false; }
        if (a.RgbaTerre != null) { a.TexTerre = mono.CreerTexturePixels(cle + "/terre", a.L, a.H, a.RgbaTerre); a.RgbaTerre = null; return false; }
        if (a.RgbaProfondeur != null) { a.TexProfondeur = mono.CreerTexturePixels(cle + "/profondeur", a.L, a.H, a.RgbaProfondeur); a.RgbaProfondeur = null; return false; }
        if (a.RgbaReflet != null) { a.TexReflet = mono.CreerTexturePixels(cle + "/reflet", a.L, a.H, a.RgbaReflet); a.RgbaReflet = null; return false; }
        if (a.RgbaHerbeClaire != null) { a.TexHerbeClaire = mono.CreerTexturePixels(cle + "/herbe", a.L, a.H, a.RgbaHerbeClaire); a.RgbaHerbeClaire = null; return false; }
        if (a.RgbaOmbres != null) { a.TexOmbres = mono.CreerTexturePixels(cle + "/ombres", a.OmbresL, a.OmbresH, a.RgbaOmbres); a.RgbaOmbres = null; return false; }
        if (a.RgbaSolLibre != null) { a.TexSolLibre = mono.CreerTexturePixels(cle + "/sol-libre", a.OmbresL, a.OmbresH, a.RgbaSolLibre); a.RgbaSolLibre = null; return false; }
        if (a.Ville is { } v)
        {
            if (v.RgbaVitres != null) { v.TexVitres = mono.CreerTexturePixels(cle + "/vitres", a.L, a.H, v.RgbaVitres); v.RgbaVitres = null; return false; }
            if (v.RgbaEnseignes != null) { v.TexEnseignes = mono.CreerTexturePixels(cle + "/enseignes", a.L, a.H, v.RgbaEnseignes); v.RgbaEnseignes = null; return false; }
        }
        return true; // tout est prêt : plus besoin d'y revenir
    }
    /// <summary>
    /// La couche de neige de la carte, bleutée, refaite en tâche de fond
    /// chaque fois que le niveau d'enneigement change.
    /// </summary>
    internal static IGameTexture NeigeDe(Analyse a)
    {
        // Le niveau, arrondi au quarantième.
        var niveau = MathF.Round(_enneigement * 40) / 40;
        // The finished buffer is read only when the worker is no longer running. The level is
        // updated together with the texture so that the level and the image match.
        if (a.RgbaNeige != null && !a.NeigeEnCours)
        {
            // La couche prête part sur la texture.
            if (Graphics.Renderer is MonoRenderer m)
            {
                if (a.TexNeige == null) a.TexNeige = m.CreerTexturePixels($"meteo/{a.Carte.Id}/neige", a.L, a.H, a.RgbaNeige);
                else MonoRenderer.RemplacerPixels(a.TexNeige, a.RgbaNeige);
            }
            a.NeigeNiveau = a.NeigeNiveauPret;
            a.RgbaNeige = null;
        }
        // Only one rebuild runs at a time, and only after the previous result has been taken. The
        // length check ensures that Seuil covers the whole map.
        if (niveau != a.NeigeNiveau && !a.NeigeEnCours && a.RgbaNeige == null && a.Seuil.Length == a.L * a.H)
        {
            a.NeigeEnCours = true;
            // Au fil : le rendu reprend pendant que la couche se pose.
            _ = Task.Run(() =>
            {
                try
                {
                    var n = new byte[a.L * a.H * 4];
                    var seuil = (VentY + niveau * Douceur) * 254;
                    var bande = 12.7f; // la frange est une lisière de la texture, pas du niveau
                    for (var y = 0; y < a.H; y++)
                    {
                        for (var x = 0; x < a.L; x++)
                        {
                            var i = y * a.L + x;
                            var m = a.Seuil[i];
                            if (m >= seuil) continue; // l'eau, et ce qui reste sec
                            // Ground within 12.7 below the threshold forms the edge. Half of it is
                            // skipped in a checkerboard, and the rest is drawn at lower alpha.
                            var bord = m > seuil - bande;
                            if (bord && ((x + y) & 1) == 1) continue; // la frange, en damier
                            var r = a.Relief[i] / 255f;
                            n[i * 4] = (byte)(128 + 124 * r);
                            n[i * 4 + 1] = (byte)(146 + 106 * r);
                            n[i * 4 + 2] = (byte)(188 + 67 * r); // la neige, claire d'abord ; l'ombre la teinte avec le reste
                            n[i * 4 + 3] = (byte)(bord ? 120 : 218); // la frange, plus transparente
                        }
                    }
                    a.NeigeNiveauPret = niveau;
                    a.RgbaNeige = n;
                }
                finally { a.NeigeEnCours = false; }
            });
        }
        // Below 0.01, no layer is drawn, even if a texture exists.
        return a.NeigeNiveau > 0.01f ? a.TexNeige : null;
    }
    /// <summary>Le grain de la neige, calculé une seule fois.</summary>
    private static float[] GrainNeige() => _grain ??= Bruit(VoileL, 12, 3, 91);
    /// <summary>
    /// Un bruit de valeurs lissé, en octaves : texture carrée qui se marie
    /// bord à bord avec elle-même.
    /// </summary>
    internal static float[] Bruit(int taille, int cellules, int octaves, int graine)
    {
        var r = new Random(graine);
        var sortie = new float[taille * taille];
        var amplitude = 1f;
        float somme = 0;
        var n = cellules;
        for (var o = 0; o < octaves; o++)
        {
            var grille = new float[n * n];
            for (var i = 0; i < grille.Length; i++) grille[i] = (float)r.NextDouble();
            for (var y = 0; y < taille; y++)
            {
                var gy = (float)y / taille * n;
                int y0 = (int)gy;
                var fy = gy - y0;
                // Smoothstep easing removes creases at the cell edges. The modulo on the next
                // index wraps the last cell back to the first, which is what makes the tile
                // seamless.
                fy = fy * fy * (3 - 2 * fy);
                var y1 = (y0 + 1) % n;
                for (var x = 0; x < taille; x++)
                {
                    var gx = (float)x / taille * n;
                    int x0 = (int)gx;
                    var fx = gx - x0;
                    fx = fx * fx * (3 - 2 * fx);
                    var x1 = (x0 + 1) % n;
                    var a = grille[y0 * n + x0] + (grille[y0 * n + x1] - grille[y0 * n + x0]) * fx;
                    var b = grille[y1 * n + x0] + (grille[y1 * n + x1] - grille[y1 * n + x0]) * fx;
                    sortie[y * taille + x] += (a + (b - a) * fy) * amplitude;
                }
            }
            somme += amplitude;
            // Each octave has half the amplitude and twice the cells. Dividing by the sum of
            // amplitudes keeps the output between 0 and 1.
            amplitude *= 0.5f;
            n *= 2;
        }
        for (var i = 0; i < sortie.Length; i++) sortie[i] /= somme;
        return sortie;
    }

    private static void MenageAnalyses()
    {
        // Au-delà de douze analyses, on libère celles des cartes éloignées
        // de celle où l'on se trouve.
        if (Analyses.Count <= 12 || Globals.Me?.MapInstance is not MapInstance enCours) return;
        // The loop walks a copy because entries are removed while iterating.
        foreach (var (id, a) in Analyses.ToArray())
        {
            // sa carte a pu disparaître ou sortir de la grille, et l'analyse garde une
            // référence : à libérer aussi, sans quoi ses textures fuient à chaque déplacement.
            if (Math.Abs(a.Carte.GridX - enCours.GridX) > 2 ||
                Math.Abs(a.Carte.GridY - enCours.GridY) > 2 ||
                !MapInstance.TryGet(id, out var c) || !ReferenceEquals(c, a.Carte))
            {
                a.Liberer();
                Analyses.Remove(id);
            }
        }
    }
}
