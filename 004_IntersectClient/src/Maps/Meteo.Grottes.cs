/*
 * Derives the client's weather-side visuals from the maps themselves, behind the _enPanne, _actif
 * and _initialise guards that the shown entry points check. A cached outdoor light tuple is
 * computed from the temperate target. ConstruireGrotte composes a map's lower then upper poses
 * into an RGBA buffer and reads that image, together with the per-tile cases grid, into cave
 * walls, colonies, drips, openings with weighted halos, pools and pebbles. ConstruireHerbe turns
 * the same kind of buffer into a grass colour mask, flower points and a brightened grass image.
 * The Analyses entry of each visible map then feeds grass lookups, flower lists and gust drawing.
 * Lamp lights fade through a per-lamp state kept in EtatsDesLampadaires.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Client.Core;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Framework.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Intersect.Client.Maps
{
    /// <summary>
    /// Le temps du monde : lumière du jour, pluie et orage, grottes, herbe et
    /// rafales, lampadaires allumes la nuit.
    /// </summary>
    public static partial class Meteo
    {
        // "Dehors" : c'est la qu'on voit le temps qu'il fait.
        public static bool Dehors => !_enPanne && _actif && _initialise && _zone != GenreZone.Interieur;

        // Heure du jour, 0 = nuit, 1 = plein jour.
        public static float PartDuJour => !_enPanne && _initialise ? Math.Clamp(_etal.Jour, 0f, 1f) : 1f;

        // Il fait mauvais : pluie, neige, sable ou orage.
        public static bool MauvaisTemps => !_enPanne && _initialise && (_p.Pluie > 0.25f || _p.Neige > 0.25f || _p.Sable > 0.5f || _p.Orage > 0.3f);

        // Eclairage du dehors, pour les pieces qui donnent sur l'exterieur.
        internal static (int r, int v, int b, float luminosite) LumiereDuDehors()
        {
            // The result is cached against _t truncated to long. A new value is computed only when
            // _dehorsCalculeA is negative or at least 400 has passed since the last stamp.
            var maintenant = (long)_t;
            if (_dehorsCalculeA >= 0 && maintenant - _dehorsCalculeA < 400)
            {
                return _dehors;
            }

            // The stamp is set before computing, so the next 400 units reuse this value.
            _dehorsCalculeA = maintenant;
            // Uses Calculer(0f) and the temperate zone target whatever the current zone is, so
            // this light is the same for every map.
            var e = Calculer(0f);
            var cible = CibleZone(GenreZone.Tempere, false);
            // Clouds at or below 0.35 give no cover and 1.0 gives full cover; for example Nuages
            // 0.675 gives (0.325 / 0.65) = 0.5.
            var couvert = Math.Clamp((cible.Nuages - 0.35f) / 0.65f, 0f, 1f);
            var jour = Math.Clamp(e.Jour, 0f, 1f);
            // The day fraction maps brightness from 0.18 at night to 1.0 at full day, and weather
            // multiplies it by a factor held in [0.35, 1]. For example jour 1, couvert 0.5, Pluie
            // 0.4 and Orage 0 give 1 - 0.2 - 0.1 = 0.7.
            var lum = (0.18f + 0.82f * jour) * Math.Clamp(1f - 0.4f * couvert - 0.25f * cible.Pluie - 0.3f * cible.Orage, 0.35f, 1f);
            // At full day green drops by 10% and blue by 28%, which warms the colour; at jour 0
            // the channels pass only through the 0..255 clamp before the int cast.
            _dehors = ((int)Math.Clamp(e.R, 0f, 255f), (int)Math.Clamp(e.G * (1f - 0.10f * jour), 0f, 255f), (int)Math.Clamp(e.B * (1f - 0.28f * jour), 0f, 255f), lum);
            return _dehors;
        }

        // ===================================================================
        //  Grottes
        // ===================================================================

        internal static bool EstGrotte(MapInstance carte) => !_enPanne && carte.IsLoaded && ZoneDe(carte) == GenreZone.Interieur && carte.Brightness < 70;

        // La grotte d'une carte.
        internal static DonneesGrotte GrotteDe(MapInstance carte)
        {
            // A failed module reports no cave at all.
            if (_enPanne)
            {
                return null;
            }

            // Null when AnalyseDe has no analysis for this map or the analysis has no cave.
            return AnalyseDe(carte)?.Grotte;
        }

        /// <summary>
        /// ComposerPoses reads each pose tuple by position, not by name: image bytes, image width,
        /// image height, source x, source y, width, height, then destination (x, y). In cases, a
        /// value of 1 marks a blocked tile for Bloquee, and only tiles equal to 2 are examined as
        /// openings.
        /// </summary>
        private static DonneesGrotte ConstruireGrotte(Analyse a, List<(byte[] Px, int PW, int PH, int TilesetW, int TilesetH, int X, int Y, (int L, int Haut) Draw)> posesBas, List<(byte[] Px, int PW, int PH, int TilesetW, int TilesetH, int X, int Y, (int L, int Haut) Draw)> posesHaut, byte[] cases, int tuileL, int tuileH)
        {
            var L = a.L;
            var H = a.H;
            // Integer division, so a partial tile at the right or bottom edge is not counted.
            var TX = L / tuileL;
            var TY = H / tuileH;
            // The buffer starts all zero, so any pixel that no pose covers has alpha 0 and fails
            // Vide and every other alpha test.
            var px = new byte[L * H * 4];
            // Weighted brightness with weights 0.3, 0.55 and 0.15, so the range is 0..255.
            float Luma(int xb) => (px[xb * 4] * 0.3f) + (px[(xb * 4) + 1] * 0.55f) + (px[(xb * 4) + 2] * 0.15f);
            // The spread between the largest and smallest RGB channel, which is 0 for pure gray.
            int Sat(int age) => Math.Max(px[age * 4], Math.Max(px[(age * 4) + 1], px[(age * 4) + 2])) - Math.Min(px[age * 4], Math.Min(px[(age * 4) + 1], px[(age * 4) + 2]));
            // A void pixel is inside the image, has some alpha, is near-gray (spread at most 6)
            // and is dark (no channel above 56). Coordinates outside the image are never void.
            bool Vide(int amt, int and) => amt >= 0 && and >= 0 && amt < L && and < H && px[((and * L) + amt) * 4 + 3] > 0 && Sat((and * L) + amt) <= 6 && Math.Max(px[((and * L) + amt) * 4], Math.Max(px[((and * L) + amt) * 4 + 1], px[((and * L) + amt) * 4 + 2])) <= 56;
            // Tile coordinates outside the grid count as open.
            bool Bloquee(int att, int big) => att >= 0 && big >= 0 && att < TX && big < TY && cases[att + (big * TX)] == 1;

            // Le VRAI rendu de la carte (couche "dessous" puis "dessus") :
            // parois et sol sont lus sur ce qu'elle dessine.
            ComposerPoses(px, posesBas, L, H);
            // Upper poses go on after lower ones so that they blend over them.
            ComposerPoses(px, posesHaut, L, H);

            var d = new DonneesGrotte();
            // Seeded from the map id's hash code, so the random choices below depend on the map
            // and not on the clock.
            var rng = new Random(a.Carte.Id.GetHashCode());

            // -- Parois : colonnes de vide qui s'arretent net --------------
            var parois = new List<(short X, short Y, short Bas)>();
            // Columns are sampled every 3 px, with a 2 px margin on each side.
            for (var x = 2; x < L - 2; x += 3)
            {
                // y stops at H - 4 so that y - 1 and y + 2 stay inside the image.
                for (var y = 1; y < H - 3; y++)
                {
                    // vide au-dessus, paroi a partir de y
                    if (!Vide(x, y - 1) || Vide(x, y) || Vide(x, y + 1) || Vide(x, y + 2))
                    {
                        // Only the top edge of solid rock is kept: void directly above, and three
                        // non-void pixels starting at y.
                        continue;
                    }

                    // Le "mur" descend jusqu'a la premiere cellule bloquee
                    // (au plus 2 cellules plus bas), puis la suit sur au
                    // plus 6 cellules de profondeur.
                    var att = x / tuileL;
                    // depart is the first blocked tile row from y's own row down to two rows
                    // below, or -1 if there is none.
                    var depart = -1;
                    for (var big = y / tuileH; big <= (y / tuileH) + 2 && big < TY; big++)
                    {
                        if (Bloquee(att, big))
                        {
                            depart = big;
                            break;
                        }
                    }

                    if (depart < 0)
                    {
                        // With no blocked tile near the edge, the column is not anchored to the
                        // tile grid.
                        continue;
                    }

                    var bas = depart;
                    // The column extends at most 6 rows past depart, so a wall spans at most 7
                    // tiles.
                    while (bas + 1 < TY && bas - depart < 6 && Bloquee(att, bas + 1))
                    {
                        bas++;
                    }

                    // For example, with tuileH 32 and bas 5, sol is 6 * 32 - 2 = 190.
                    var sol = ((bas + 1) * tuileH) - 2; // juste au-dessus du sol
                    // Walls shorter than 20 px or taller than 220 px are dropped.
                    if (sol - y < 20 || sol - y > 220)
                    {
                        continue;
                    }

                    // Les lignes vides ne comptent pas : seule la pierre dit "mur"
                    var pleines = 0;
                    for (var j = y; j < sol; j++)
                    {
                        if (!Vide(x, j))
                        {
                            pleines++;
                        }
                    }

                    // At least 85% of rows must be rock; for a 100 px drop that means 85 non-void
                    // rows.
                    if (pleines < (sol - y) * 0.85f)
                    {
                        continue;
                    }

                    parois.Add(((short)x, (short)y, (short)sol));
                }
            }

            // Every accepted column is kept here, before any grouping.
            d.Parois = [.. parois];

            // Les colonnes qui se touchent se lisent ensemble : un mur est fait
            // de plusieurs.
            var segments = new List<List<(short X, short Y, short Bas)>>();
            // Points are walked left to right. A point joins the last segment only when it is
            // within 6 px in X and 10 px in Y of that segment's last point, so with the 3 px
            // column step, neighbouring columns chain together.
            foreach (var p in parois.OrderBy(p => p.X).ThenBy(p => p.Y))
            {
                var seg = segments.Count > 0 ? segments[^1] : null;
                if (seg != null && p.X - seg[^1].X <= 6 && Math.Abs(p.Y - seg[^1].Y) <= 10)
                {
                    seg.Add(p);
                }
                else
                {
                    segments.Add(new() { p });
                }
            }

            var colonies = new List<(short X, short Y)[]>();
            var ancrees = new List<(int X, int Y)>();
            // Only segments of 10 or more points are used, largest first, so big walls claim the
            // colony slots.
            foreach (var seg in segments.Where(s => s.Count >= 10).OrderByDescending(s => s.Count))
            {
                var milieu = seg[seg.Count / 2];
                // At most 3 colonies, and each one's segment midpoint must lie at least 180 px
                // from every midpoint already anchored.
                if (colonies.Count >= 3 || ancrees.Any(c => MathF.Sqrt(((c.X - milieu.X) * (c.X - milieu.X)) + ((c.Y - milieu.Y) * (c.Y - milieu.Y))) < 180))
                {
                    continue;
                }

                var pts = new List<(short X, short Y)>();
                // The start is random in [0, Count - 24), or 0 when Count is 25 or less, which
                // leaves room for the run of points.
                var depart = rng.Next(0, Math.Max(1, seg.Count - 24));
                // Between 4 and 7 points are wanted.
                var voulues = 4 + rng.Next(0, 4);
                for (int i = depart; i < seg.Count && pts.Count < voulues; i += 4)
                {
                    // Every 4th wall point, shifted 2 px down from the wall top.
                    pts.Add((seg[i].X, (short)(seg[i].Y + 2)));
                }

                // A run with fewer than 3 points is discarded without anchoring, so a nearby
                // smaller segment can still be used.
                if (pts.Count >= 3)
                {
                    colonies.Add([.. pts]);
                    ancrees.Add(((int)milieu.X, (int)milieu.Y));
                }
            }

            d.Colonies = [.. colonies];

            // -- Gouttes : où tomberaient les gouttes du toit jusqu'au sol
            var gouttes = new List<(short x, short y)>();
            foreach (var p in parois)
            {
                // The drip lands 8 px below the column's floor. It is skipped when beyond the
                // image, on void, on a blocked tile, or within 24 px in both axes of an existing
                // drip.
                var y = p.Bas + 8;
                if (y >= H || Vide(p.X, y) || Bloquee(p.X / tuileL, y / tuileH) || gouttes.Any(o => Math.Abs(o.x - p.X) < 24 && Math.Abs(o.y - y) < 24))
                {
                    continue;
                }

                gouttes.Add((p.X, (short)y));
                // The drip count is capped at VoileH.
                if (gouttes.Count >= VoileH)
                {
                    break;
                }
            }

            // Drips follow the order of parois, which is the order of the column scan.
            d.Gouttes = [.. gouttes];

            // -- Issues : cases libres voisines, vues a travers le mur ------
            var entrees = new List<EntreeGrotte>();
            for (var TYt = 0; TYt < TY; TYt++)
            {
                for (var TXt = 0; TXt < TX; TXt++)
                {
                    // Only tiles marked 2 in the cases grid are considered as openings.
                    if (cases[TXt + (TYt * TX)] != 2)
                    {
                        continue;
                    }

                    var centreX = (TXt * tuileL) + (tuileL / 2);
                    var centreY = (TYt * tuileH) + (tuileH / 2);

                    // -- Le halo : ce que le rendu montre de chaud et de clair
                    // autour de la case, pese par sa luminosite.
                    var zoneX0 = Math.Max(0, centreX - 48);
                    // The halo window is 97 x 113 px around the tile centre, clipped to the image.
                    // halo is indexed relative to zoneX0 and zoneY0.
                    var zoneX1 = Math.Min(L - 1, centreX + 48);
                    var zoneY0 = Math.Max(0, centreY - 56);
                    var zoneY1 = Math.Min(H - 1, centreY + 56);
                    var halo = new byte[(zoneX1 - zoneX0 + 1) * (zoneY1 - zoneY0 + 1)];
                    var compte = 0;
                    int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
                    long somX = 0, somY = 0;
                    for (var yb = zoneY0; yb <= zoneY1; yb++)
                    {
                        for (var xb = zoneX0; xb <= zoneX1; xb++)
                        {
                            var c = (yb * L) + xb;
                            // haut is the red channel and bas the blue one. A pixel is warm only
                            // when red exceeds blue by more than 30.
                            var haut = px[c * 4];
                            var bas = px[(c * 4) + 2];
                            if (haut <= bas + 30)
                            {
                                continue; // pas une masse chaude
                            }
                            // The brightness term is Lisse((Luma - 150) / 60), so luma 150 feeds 0
                            // and luma 210 feeds 1. Pixels whose red leads blue by 90 or more are
                            // cut to 30%.
                            var luminosite = Lisse((Luma(c) - 150f) / 60f) * (haut - bas < 90 ? 1f : 0.3f);

                            if (luminosite <= 0.05f)
                            {
                                continue;
                            }

                            // The weight is stored as a byte. The running bounds and sums give the
                            // halo's box and centroid.
                            halo[((yb - zoneY0) * (zoneX1 - zoneX0 + 1)) + (xb - zoneX0)] = (byte)(luminosite * 255);
                            compte++;
                            somX += xb;
                            somY += yb;
                            minX = Math.Min(minX, xb);
                            minY = Math.Min(minY, yb);
                            maxX = Math.Max(maxX, xb);
                            maxY = Math.Max(maxY, yb);
                        }
                    }

                    // Fewer than 20 warm, bright pixels means this tile gets no opening.
                    if (compte < 20)
                    {
                        continue; // un bout de roche mat : rien a quoi s'accrocher
                    }

                    // Cote libre : celui ou il reste le plus de vide autour de la case
                    int dessus = 0, dessous = 0, gauche = 0, droite = 0;
                    // Samples every 2 px over a 112 px square, 3136 points in all. Samples outside
                    // the image are never void. A void sample can count toward two sides, and the
                    // central band of 8 px either way counts toward none.
                    for (var sy = centreY - 56; sy < centreY + 56; sy += 2)
                    {
                        for (var sx = centreX - 56; sx < centreX + 56; sx += 2)
                        {
                            if (!Vide(sx, sy))
                            {
                                continue;
                            }

                            if (sy > centreY + 8)
                            {
                                dessous++;
                            }

                            if (sy < centreY - 8)
                            {
                                dessus++;
                            }

                            if (sx < centreX - 8)
                            {
                                gauche++;
                            }

                            if (sx > centreX + 8)
                            {
                                droite++;
                            }
                        }
                    }

                    // The side with the most void wins.
                    var libre = Math.Max(Math.Max(dessus, dessous), Math.Max(gauche, droite));
                    // At least 40 void samples are needed on that side.
                    if (libre < 40)
                    {
                        continue; // collé à la paroi
                    }

                    var e = new EntreeGrotte();
                    var hx = (int)(somX / compte);
                    var hy = (int)(somY / compte);
                    // Ties resolve in the order below, above, left, right. Each case places the
                    // point 8 px inside the halo box on the side facing away from the open space,
                    // with (Dx, Dy) pointing from the void toward the tile.
                    if (libre == dessous)
                    {
                        e.Dx = 0; e.Dy = -1; e.X = (short)hx; e.Y = (short)(minY + 8);
                    }
                    else if (libre == dessus)
                    {
                        e.Dx = 0; e.Dy = 1; e.X = (short)hx; e.Y = (short)(maxY - 8);
                    }
                    else if (libre == gauche)
                    {
                        e.Dx = 1; e.Dy = 0; e.X = (short)(maxX - 8); e.Y = (short)hy;
                    }
                    else
                    {
                        e.Dx = -1; e.Dy = 0; e.X = (short)(minX + 8); e.Y = (short)hy;
                    }

                    // -- Le halo, pondere -----------
                    e.X0 = (short)minX; e.Y0 = (short)minY;
                    // The box comes from accepted pixels inside the window, so every copy index
                    // below stays within halo.
                    e.L = (short)(maxX - minX + 1); e.H = (short)(maxY - minY + 1);
                    // Poids is the halo cropped to its bounding box, row-major, e.L bytes per row.
                    e.Poids = new byte[e.L * e.H];
                    for (var y0 = minY; y0 <= maxY; y0++)
                    {
                        for (var x0 = minX; x0 <= maxX; x0++)
                        {
                            e.Poids[((y0 - minY) * e.L) + x0 - minX] = halo[((y0 - zoneY0) * (zoneX1 - zoneX0 + 1)) + x0 - zoneX0];
                        }
                    }

                    entrees.Add(e);
                }
            }

            d.Entrees = [.. entrees];

            // -- Bassins : surfaces grises et claires, hors du vide
            var paroi = new bool[L * H];
            // A candidate pool pixel is opaque, low-saturation (spread at most 14), mid-to-light
            // (luma 100..235) and not void.
            for (var i = 0; i < (L * H); i++)
            {
                var luminosite = Luma(i);
                paroi[i] = px[(i * 4) + 3] > 0 && Sat(i) <= 14 && luminosite >= 100 && luminosite <= 235 && !Vide(i % L, i / L);
            }

            // Composantes connexes : un bassin est une flaque de bonne taille,
            // plus large que haute, avec du clair et du sombre.
            var mat = new bool[L * H];
            var pile = new Stack<int>();
            var bassins = new List<(short CX, short CY, byte RX, byte RY)>();
            // A 4-neighbour flood fill over candidate pixels, which stops once 12 pools are found.
            for (var depart = 0; depart < (L * H) && bassins.Count < 12; depart++)
            {
                if (!paroi[depart] || mat[depart])
                {
                    continue;
                }

                // Pixels are marked when pushed, not when popped, so each is pushed at most once.
                mat[depart] = true;
                pile.Push(depart);
                var surface = 0;
                var mw = int.MaxValue;
                var mh = int.MaxValue;
                int axw = -1, axh = -1;
                var clair = 0;
                var sombre = 0;
                while (pile.Count > 0)
                {
                    var xy = pile.Pop();
                    var xb = xy % L;
                    var yb = xy / L;
                    surface++;
                    mw = Math.Min(mw, xb);
                    mh = Math.Min(mh, yb);
                    axw = Math.Max(axw, xb);
                    axh = Math.Max(axh, yb);
                    var luminosite = Luma(xy);
                    if (luminosite > 195)
                    {
                        clair++;
                    }

                    if (luminosite < 130)
                    {
                        sombre++;
                    }

                    if (xb > 0 && paroi[xy - 1] && !mat[xy - 1])
                    {
                        mat[xy - 1] = true; pile.Push(xy - 1);
                    }

                    if (xb < L - 1 && paroi[xy + 1] && !mat[xy + 1])
                    {
                        mat[xy + 1] = true; pile.Push(xy + 1);
                    }

                    if (yb > 0 && paroi[xy - L] && !mat[xy - L])
                    {
                        mat[xy - L] = true; pile.Push(xy - L);
                    }

                    if (yb < H - 1 && paroi[xy + L] && !mat[xy + L])
                    {
                        mat[xy + L] = true; pile.Push(xy + L);
                    }
                }

                var largeur = axw - mw + 1;
                var hauteur = axh - mh + 1;
                // A 40 x 20 box, for example, passes the size tests and then needs at least 360
                // pixels (0.45 * 800), with 4 above luma 195 and 8 below 130. Pools taller than
                // they are wide are rejected.
                if (surface < 120 || surface > 1600 || largeur < 20 || largeur > 90 || hauteur < 10 || hauteur > 50 || largeur < hauteur || clair < 4 || sombre < 8 || surface < largeur * hauteur * 0.45f)
                {
                    continue;
                }

                // Centre of the box, with shrunken radii: 40 x 20 gives RX max(4, 17) = 17 and RY
                // max(3, 8) = 8.
                bassins.Add(((short)((mw + axw) / 2), (short)((mh + axh) / 2), (byte)Math.Max(4, (largeur / 2) - 3), (byte)Math.Max(3, (hauteur / 2) - 2)));
            }

            d.Bassins = [.. bassins];

            // -- Cailloux : pierres sombres et grises du sol -------------------
            var cailloux = new List<int>();
            // A 3 px grid, capped at 400 pebbles.
            for (var y = 0; y < H && cailloux.Count < 400; y += 3)
            {
                for (var x = 0; x < L && cailloux.Count < 400; x += 3)
                {
                    var c = (y * L) + x;
                    var luminosite = Luma(c);
                    // Pebbles are opaque, gray (spread at most 12), dark-to-mid (luma 55..120) and
                    // not void.
                    if (px[(c * 4) + 3] <= 0 || Sat(c) > 12 || luminosite < 55 || luminosite > 120 || Vide(x, y))
                    {
                        continue;
                    }

                    // x is packed in the low bits and y is shifted by TuilesPourLAuDela, so
                    // reading a pebble back means splitting on that same shift.
                    cailloux.Add(x | (y << TuilesPourLAuDela));
                }
            }

            d.Cailloux = [.. cailloux];

            return d;
        }

        // Empile les poses dans l'image d'octets, melangees selon leur alpha.
        private static void ComposerPoses(byte[] px, List<(byte[] Px, int PW, int PH, int TilesetW, int TilesetH, int X, int Y, (int L, int Haut) Draw)> poses, int L, int H)
        {
            // Destructured positionally; see ConstruireGrotte for the meaning of each slot.
            foreach (var (img, iw, ih, srcX, srcY, w, hh, (ox, oy)) in poses)
            {
                for (var r = 0; r < hh; r++)
                {
                    var sy = oy + r;
                    var ay = srcY + r;
                    // A row is skipped when it falls outside either the destination or the source
                    // image.
                    if (sy < 0 || sy >= H || ay < 0 || ay >= ih)
                    {
                        continue;
                    }

                    for (var cnum = 0; cnum < w; cnum++)
                    {
                        var sx = ox + cnum;
                        var ax = srcX + cnum;
                        if (sx < 0 || sx >= L || ax < 0 || ax >= iw)
                        {
                            continue;
                        }

                        // The source offset uses the image's own width iw.
                        var s = (ay * iw + ax) * 4;
                        var al = img[s + 3];
                        // Fully transparent source pixels leave the destination untouched.
                        if (al == 0)
                        {
                            continue;
                        }

                        var d = (sy * L + sx) * 4;
                        float f = al / 255f;
                        // Standard over-blend per channel: with al 128, f is about 0.502 and the
                        // result is roughly the average of source and destination.
                        px[d] = (byte)(img[s] * f + px[d] * (1 - f));
                        px[d + 1] = (byte)(img[s + 1] * f + px[d + 1] * (1 - f));
                        px[d + 2] = (byte)(img[s + 2] * f + px[d + 2] * (1 - f));
                        // Alpha keeps the larger of the two values instead of compositing, so
                        // coverage only ever grows.
                        px[d + 3] = Math.Max(px[d + 3], al);
                    }
                }
            }
        }

        // Herbe : le vert tient tete au rouge et domine nettement le bleu.
        private static bool PixelHerbe(byte[] px, int i)
        {
            // For example (80, 120, 60) passes: 130 >= 80, 120 > 100 and 260 > 90. A pixel with
            // alpha 0 never counts.
            return px[(i * 4) + 3] != 0
                && px[(i * 4) + 1] + 10 >= px[i * 4]
                && px[(i * 4) + 1] > px[(i * 4) + 2] + 40
                && px[i * 4] + px[(i * 4) + 1] + px[(i * 4) + 2] > 90;
        }

        // -- L'herbe, les fleurs et les plantes --------------------------
        private static void ConstruireHerbe(Analyse a, byte[] px, byte[] eau, int L, int H)
        {
            var N = L * H;
            // Each entry is 0 for no grass, otherwise a packed colour of the grass pixel.
            var herbe = new ushort[N];
            bool HerbeA(int x, int y) => x >= 0 && y >= 0 && x < L && y < H && herbe[(y * L) + x] != 0;

            var comptee = 0;
            for (var i = 0; i < N; i++)
            {
                // Pixels flagged in eau never count as grass.
                if (eau[i] != 0 || !PixelHerbe(px, i))
                {
                    continue;
                }

                // RGB565 packing: 5 bits red, 6 green and 5 blue.
                var q = (ushort)(((px[i * 4] >> 3) << 11) | ((px[(i * 4) + 1] >> 2) << 5) | (px[(i * 4) + 2] >> 3));
                // 0 is reserved for no grass, so a zero code is bumped to 1.
                herbe[i] = q == 0 ? (ushort)1 : q;
                comptee++;
            }

            // Under 2% grass, the method returns before assigning anything, so PointsFleurs, Herbe
            // and RgbaHerbeClaire keep whatever they held.
            if (comptee < N / 50)
            {
                return; // presque pas d'herbe
            }

            // Les fleurs : taches chaudes ou claires au milieu de l'herbe, par pas de 2.
            var fleurs = new List<int>();
            // A 3 px margin keeps the ±3 neighbour checks inside the image. The scan steps by 2
            // and is capped at 400 flowers.
            for (var yf = 3; yf < H - 3 && fleurs.Count < 400; yf += 2)
            {
                for (var xf = 3; xf < L - 3 && fleurs.Count < 400; xf += 2)
                {
                    var c = (yf * L) + xf;
                    // A flower pixel must be opaque, off water, and not grass itself.
                    if (eau[c] != 0 || herbe[c] != 0 || px[(c * 4) + 3] == 0)
                    {
                        continue;
                    }

                    var R = px[c * 4];
                    var g = px[(c * 4) + 1];
                    var B = px[(c * 4) + 2];
                    var hx = Math.Max(R, Math.Max(g, B));
                    var bas = Math.Min(R, Math.Min(g, B));
                    // Warm means a bright, saturated pixel where red leads green by 50 or blue
                    // leads green by 25; for example (200, 80, 60) has a spread of 140 > 110 and
                    // 200 > 130.
                    var chaude = hx > 120 && hx - bas > hx * 0.55f && (R > g + 50 || B > g + 25);
                    var claire = R > 210 && g > 210 && B > 195;  // blanc crème
                    if (!chaude && !claire)
                    {
                        continue;
                    }

                    // de l'herbe a 3 px, dans un axe
                    if (HerbeA(xf - 3, yf) || HerbeA(xf + 3, yf) || HerbeA(xf, yf - 3) || HerbeA(xf, yf + 3))
                    {
                        // The point is kept only when grass lies 3 px away along one axis, so
                        // isolated warm spots are ignored.
                        fleurs.Add(c);
                    }
                }
            }

            // Stored as flat pixel indexes, y * L + x.
            a.PointsFleurs = [.. fleurs];

            // L'herbe eclaircie, preparee une fois pour les rafales.
            var rgbaBas = new byte[N * 4];
            for (var i = 0; i < N; i++)
            {
                if (herbe[i] == 0)
                {
                    continue;
                }

                // Grass pixels are brightened by 1.5x plus a small offset and clamped to 255; for
                // example green 120 becomes 191. Non-grass pixels stay transparent.
                rgbaBas[i * 4] = (byte)Math.Min(255f, (px[i * 4] * 1.5f) + 9);
                rgbaBas[(i * 4) + 1] = (byte)Math.Min(255f, (px[(i * 4) + 1] * 1.5f) + 11);
                rgbaBas[(i * 4) + 2] = (byte)Math.Min(255f, px[(i * 4) + 2] * 1.5f);
                rgbaBas[i * 4 + 3] = 255;
            }

            // Herbe and the bright image are assigned together, only when enough grass was found.
            a.Herbe = herbe;
            a.RgbaHerbeClaire = rgbaBas;
        }

        // -------------------------------------------------------------------
        //  Interactions avec le reste du client
        // -------------------------------------------------------------------

        // L'herbe sous un point du monde, dans la carte de ce point.
        internal static Analyse HerbeEn(float x, float y, out MapInstance carte)
        {
            // The out map is null on every failing path.
            carte = null;
            if (_enPanne || !_actif || !_initialise)
            {
                return null;
            }

            // Map size in pixels, from tile size times tile count.
            var tuileL = Options.Instance.Map.TileWidth;
            var tuileH = Options.Instance.Map.TileHeight;
            var L = tuileL * Options.Instance.Map.MapWidth;
            var H = tuileH * Options.Instance.Map.MapHeight;
            foreach (var c in _visibles)
            {
                // The first visible map whose rectangle contains the point is the only one
                // checked.
                if (x >= c.X && y >= c.Y && x < c.X + L && y < c.Y + H)
                {
                    // A missing analysis, or one built for another instance of the map, or a Herbe
                    // whose size is not L * H, ends the search with null instead of trying other
                    // maps.
                    if (!Analyses.TryGetValue(c.Id, out var a) || a.Carte != c || a.Herbe.Length != a.L * a.H)
                    {
                        return null;
                    }

                    carte = c;
                    return a;
                }
            }
            return null;
        }

        // Les fleurs de l'herbe des cartes visibles.
        internal static void AjouterFleursDuSol(List<(float x, float y)> sortie)
        {
            if (_enPanne || !_actif || !_initialise)
            {
                return;
            }

            foreach (var c in _visibles)
            {
                if (!Analyses.TryGetValue(c.Id, out var a) || a.Carte != c)
                {
                    continue;
                }

                foreach (var i in a.PointsFleurs)
                {
                    // Each flower index is split into (i % L, i / L) and offset by the map origin
                    // to give world coordinates.
                    sortie.Add((c.X + (i % a.L), c.Y + (i / a.L)));
                }
            }
        }

        // L'herbe sous un point, mesuree a la texture d'origine.
        public static bool EstHerbe(float x, float y)
        {
            var a = HerbeEn(x, y, out var c);
            if (a == null || c == null)
            {
                return false;
            }

            // The world point is converted to a map-local pixel index, then bounds-checked before
            // reading.
            var idx = ((int)(y - c.Y) * a.L) + (int)(x - c.X);
            return idx >= 0 && idx < a.Herbe.Length && a.Herbe[idx] != 0;
        }

        // Les rafales : une brise qui passe sur l'herbe, en lumiere ajoutee.
        public static void DessinerRafales()
        {
            // Interior zones get no gusts.
            if (_enPanne || !_actif || !_initialise || _zone == GenreZone.Interieur)
            {
                return;
            }

            try
            {
                var cadre = Graphics.WorldViewport;
                var t = Timing.Global.Milliseconds;
                // Wind clamped to [0, 1] gives a liveliness between 0.5 and 1.5.
                var vivacite = 0.5f + Math.Clamp(_p.Vent, 0f, 1f);
                // Seulement l'herbe, eclaircie : la brise s'y lit.
                foreach (var c in _visibles)
                {
                    // Maps without a brightened grass texture are skipped.
                    if (!Analyses.TryGetValue(c.Id, out var a) || a.Carte != c || a.TexHerbeClaire is not IGameTexture img)
                    {
                        continue;
                    }

                    // The start is in map-local pixels, snapped down to the 8 px grid.
                    var x0 = (int)Math.Max(0, cadre.Left - c.X) / 8 * 8;
                    var y0 = (int)Math.Max(0, cadre.Top - c.Y) / 8 * 8;
                    // The end reaches 8 px past the viewport edge, then is clipped to the map
                    // size.
                    var x1 = (int)Math.Min(a.L, cadre.Right - c.X + 8);
                    var y1 = (int)Math.Min(a.H, cadre.Bottom - c.Y + 8);
                    var coupes = Casse.MasquesDuSol(c.Id);
                    for (var y = y0; y < y1; y += 8)
                    {
                        for (var x = x0; x < x1; x += 8)
                        {
                            var fx = c.X + x + 4f;
                            var fy = c.Y + y + 4f;
                            // plusieurs fronts au passage leur donnent du relief
                            var creux = MathF.Pow(MathF.Max(0f, MathF.Sin((fx * 0.045f) + (fy * 0.02f) - (t * 0.0021f))), 10);
                            // The second sine term lies in [0.2, 1.2]. Peak strength is therefore
                            // 0.22 * 1.2 * 1.5, about 0.40.
                            var puissance = (0.22f * creux * MathF.Max(0f, (MathF.Sin((fx * 0.011f) - (fy * 0.017f) + (t * 0.0004f)) * 0.5f) + 0.7f)) * vivacite;
                            // Cells this faint are not drawn.
                            if (puissance < 0.012f)
                            {
                                continue;
                            }

                            // un sillon coupe la brise
                            if (coupes != null && Casse.SousUnSillon(coupes, x + 4, y + 4))
                            {
                                continue;
                            }

                            // Edge cells are trimmed so that the source rectangle stays inside the
                            // map image.
                            var tw = Math.Min(8, a.L - x);
                            var th = Math.Min(8, a.H - y);
                            // Source and destination use the same 8 px cell, drawn additively,
                            // with the strength scaled to 0..255 as the first Color component.
                            Graphics.DrawGameTexture(img, new FloatRect(x, y, tw, th), new FloatRect(c.X + x, c.Y + y, tw, th), new Color((int)(255f * Math.Min(1f, puissance)), 255, 255, 255), null, GameBlendModes.Add);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while drawing is handed to Panne.
                Panne(e);
            }
        }

        // Les lampadaires des cartes visibles, allumes la nuit.
        public static void AjouterLampadaires(MapInstance carte)
        {
            // Nothing is lit indoors or when the lamp factor is below 0.01.
            if (_enPanne || !_actif || !_initialise || ZoneDe(carte) == GenreZone.Interieur || _etal.Lampes < 0.01f)
            {
                return;
            }

            try
            {
                var planche = PlancheDesLampadaires();
                // Without a lamp tile sheet there are no lamps to find.
                if (!planche.HasValue)
                {
                    return;
                }

                var id = planche.Value;
                var f = _etal.Lampes;
                var tuileL = Options.Instance.Map.TileWidth;
                var tuileH = Options.Instance.Map.TileHeight;
                var maintenant = Timing.Global.Milliseconds;
                // Every lamp increments visibles, lit or not, so the count shifts each lamp's
                // flicker phase.
                var visibles = 0;
                foreach (var c in CartesVisibles())
                {
                    foreach (var (x, y) in LampadairesDe(c, id))
                    {
                        var e = Allumage(c, x, y, maintenant);
                        if (e <= 0f)
                        {
                            visibles++;
                            continue;
                        }

                        // bougie mourante : jamais reguliere, jamais evanouie
                        var v = 0.94f + (0.06f * MathF.Sin((float)((_t * 0.009) + (visibles * 1.7))) * MathF.Sin((float)((_t * 0.0031) + visibles)));
                        // The final level combines time of day (f), flicker (v) and the lamp's own
                        // fade (e).
                        var l = f * v * e;
                        var px = c.X + (x * tuileL) + LampadaireGlobeX;
                        var py = c.Y + (y * tuileH) + LampadaireGlobeY;
                        // Globe glow: radius 96, intensity up to 215 at full level.
                        Graphics.AddLight(px, py, 96, (byte)MathF.Min(255f, 215f * l), 30f, Color.FromArgb(255, 255, 228, 170));
                        // et la petite lumiere au ras du sol, la ou tombe sa lueur
                        Graphics.AddLight(px, c.Y + (y * tuileH) + LampadairePiedY, 84, (byte)MathF.Min(255f, 140f * l), 20f, Color.FromArgb(255, 255, 214, LampadairePiedY));
                        visibles++;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while lighting is handed to Panne.
                Panne(e);
            }
        }

        // L'allumage d'un lampadaire : un etat oublie depuis plus de 2 s repart
        // sans animation ; un changement d'etat relance l'allumage ou l'extinction.
        private static float Allumage(MapInstance carte, int x, int y, long maintenant)
        {
            // The key is map id plus tile coordinates. The stored state is (was fallen, change
            // time, last seen).
            var tombe = Casse.LampadaireTombe(carte, x, y);
            var cle = (carte.Id, x, y);
            var connu = EtatsDesLampadaires.TryGetValue(cle, out var etat);
            var (etaitTombe, changeA, vuA) = etat;
            // A lamp not yet known, or unseen for more than 2000 ms, is reset with long.MinValue
            // as its change time and returns fully on or off at once.
            if (!connu || maintenant - vuA > 2000)
            {
                EtatsDesLampadaires[cle] = (tombe, long.MinValue, maintenant);
                return tombe ? 0f : 1f;
            }

            if (etaitTombe != tombe)
            {
                // The change time is recorded only on a flip, so a steady lamp keeps its old
                // timestamp.
                changeA = maintenant;
            }

            EtatsDesLampadaires[cle] = (tombe, changeA, maintenant);
            // long.MinValue marks "never changed" and becomes long.MaxValue elapsed before being
            // passed to Extinction or Rallumage.
            var depuis = changeA == long.MinValue ? long.MaxValue : maintenant - changeA;
            return tombe ? Extinction(depuis) : Rallumage(depuis);
        }
    }
}
