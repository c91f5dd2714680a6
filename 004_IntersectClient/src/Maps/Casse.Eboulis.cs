/*
 * Breaks a flattened map image along a jagged cut and redraws it as one rubble layer: the standing
 * base stays in place and the broken part falls as shaded rock chunks. Ebouler runs its stages in
 * a fixed order, and each stage reads arrays the earlier ones filled. `proprietaire` records who
 * owns each output pixel: -1 for empty, -2 for base, -3 for a filled hole, or a chunk index.
 * `refus` holds the topmost occupied row of each column, and falling chunks come to rest on it.
 * Ebouler takes its random choices from a Random seeded with `graine`, while Entre uses the shared
 * `Hasard`.
 */
using System.Collections.Concurrent;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Framework.File_Management;
using Intersect.Config;
using Intersect.Framework.Core.GameObjects.Casse;

namespace Intersect.Client.Maps;

public static partial class Casse
{
    /// <summary>
    /// Replaces every layer in `couches` with the rubble result. Every layer is cleared, and only
    /// the layer picked by CoucheDesEboulis receives pixels. `L` and `H` are the image width and
    /// height, and every buffer is RGBA with 4 bytes per pixel at index `(y * L + x) * 4`.
    /// </summary>
    private static void Ebouler(CasseObjet o, Dictionary<string, byte[]> couches, int L, int H, int graine)
    {
        // Px is read from here on as the original image, so it must be taken before the layers are
        // cleared below.
        var Px = Aplatir(couches, Options.Instance.Map.Layers.All, L, H);

        foreach (var dest in couches.Values)
        {
            Array.Clear(dest);
        }

        // The rubble buffer starts fully transparent, and it is stored in `couches` before
        // drawing. If no opaque pixel exists, the method returns early and leaves that layer empty
        // while every other layer stays cleared.
        var pixelsEboulis = new byte[L * H * 4];
        couches[CoucheDesEboulis(o)] = pixelsEboulis;

        // These hold the bounding box of pixels with alpha of at least 128. They start inverted so
        // that `y1 < 0` afterwards means the image has no opaque pixel at all.
        var y0 = H;
        var y1 = -1;
        var x0 = L;
        var x1 = -1;
        for (var y = 0; y < H; y++)
        {
            for (var x = 0; x < L; x++)
            {
                if (Px[(y * L + x) * 4 + 3] < 128)
                {
                    continue;
                }

                y0 = Math.Min(y0, y);
                y1 = Math.Max(y1, y);
                x0 = Math.Min(x0, x);
                x1 = Math.Max(x1, x);
            }
        }

        if (y1 < 0)
        {
            return;
        }

        // A fixed mask is XORed into the seed, so this stream differs from other Randoms built
        // from the same `graine`.
        var hasard = new Random(graine ^ 0x2EB0);
        // The cut sits a fraction `ecart` of the opaque height above the bottom row. For example,
        // with y0 = 20, y1 = 99 and Sol, ancrageY = 99 - 80 * 0.45 = 63.
        var ecart = o.Genre == CasseGenre.Sol ? 0.45f : 0.3f;
        var ancrageY = y1 - ((y1 - y0 + 1) * ecart);
        var ancrageX = new float[L];
        var derive = 0f;
        for (var x = 0; x < L; x++)
        {
            // The per-column cut row follows a random walk: each step moves it by less than ±1.3
            // rows, and the total offset stays within ±4 rows, so the break looks jagged but keeps
            // close to ancrageY.
            derive = Math.Clamp(derive + (float)(hasard.NextDouble() - 0.5) * 2.6f, -4f, 4f);
            ancrageX[x] = ancrageY + derive;
        }

        // Returns 0 for pixels above the column's cut row and the pixel's alpha otherwise. Only
        // non-transparent pixels at or below the cut can join a region.
        int Coupe(int index) => index / L < ancrageX[index % L] ? 0 : Px[index * 4 + 3];

        // A value of -1 means the output pixel is still empty. Other values are written as base
        // and chunks are drawn.
        var proprietaire = new int[L * H];
        Array.Fill(proprietaire, -1);
        var composantes = new int[L * H];
        Array.Fill(composantes, -1);
        // These three lists are indexed by region id. They hold whether the region counts as
        // ground, whether it joins the part above the cut, and its lowest row (its largest y).
        var faitDuSol = new List<bool>();
        var surLeSol = new List<bool>();
        var sommet = new List<int>();

        var pile = new Stack<int>();
        Span<int> voisins = [0, 0, 0, 0];
        // Flood-fills 4-connected regions of below-cut pixels with an explicit stack, and gives
        // each unvisited seed the next id.
        for (var index = 0; index < L * H; index++)
        {
            if (composantes[index] >= 0 || Coupe(index) == 0)
            {
                continue;
            }

            var id = faitDuSol.Count;
            var haut = 0;
            var touche = false;
            composantes[index] = id;
            pile.Push(index);
            while (pile.Count > 0)
            {
                var courant = pile.Pop();
                var x = courant % L;
                var y = courant / L;
                haut = Math.Max(haut, y);
                // A region "touches" when some pixel of it sits directly under an opaque pixel
                // that lies above the cut, which means it was attached to the part that breaks
                // off.
                if (y > 0 && y - 1 < ancrageX[x] && Px[(courant - L) * 4 + 3] >= 128)
                {
                    touche = true;
                }

                voisins[0] = x > 0 ? courant - 1 : -1;
                voisins[1] = x < L - 1 ? courant + 1 : -1;
                voisins[2] = y > 0 ? courant - L : -1;
                voisins[3] = y < H - 1 ? courant + L : -1;
                foreach (var voisin in voisins)
                {
                    if (voisin < 0 || composantes[voisin] >= 0 || Coupe(voisin) == 0)
                    {
                        continue;
                    }

                    composantes[voisin] = id;
                    pile.Push(voisin);
                }
            }

            // A region is ground if it reaches within 3 rows of the image bottom, or if it never
            // attached to the falling part.
            faitDuSol.Add(haut >= y1 - 3 || !touche);
            surLeSol.Add(touche);
            sommet.Add(haut);
        }

        // For each pixel this records the lowest row reachable by going straight down without
        // leaving its region. It is filled bottom-up, so the value for the row below is always
        // ready first.
        var sourceAuDessus = new int[L * H];
        for (var y = H - 1; y >= 0; y--)
        {
            for (var x = 0; x < L; x++)
            {
                var index = y * L + x;
                sourceAuDessus[index] = y < H - 1 && composantes[index] >= 0 && composantes[index + L] == composantes[index] ? sourceAuDessus[index + L] : y;
            }
        }

        // The margin is 12% of the opaque height, with a minimum of 4. A height of 100 gives 12,
        // and a height of 20 gives 4.
        var marge = Math.Max(4, (int)((y1 - y0 + 1) * 0.12f));
        var bloc = new List<int>();
        for (var index = 0; index < L * H; index++)
        {
            var alpha = Px[index * 4 + 3];
            if (alpha == 0)
            {
                continue;
            }

            var id = composantes[index];
            // Ground regions are kept whole when they are free-standing. Regions that touch the
            // falling part keep only the columns whose straight-down run reaches within `marge` of
            // the region's bottom, so overhangs hanging from the break do not stay.
            if (id >= 0 && faitDuSol[id] && (!surLeSol[id] || sourceAuDessus[index] >= sommet[id] - marge))
            {
                Array.Copy(Px, index * 4, pixelsEboulis, index * 4, 4);
                proprietaire[index] = -2;
            }
            else if (alpha >= 128)
            {
                // Every other opaque pixel becomes chunk material, including everything above the
                // cut. Semi-transparent pixels that are not kept are dropped.
                bloc.Add(index);
            }
        }

        // Per column, this starts as the top row of kept base. It stays int.MaxValue where a
        // column has no base.
        var refus = new int[L];
        Array.Fill(refus, int.MaxValue);
        for (var x = 0; x < L; x++)
        {
            for (var y = 0; y < H; y++)
            {
                if (proprietaire[y * L + x] != -2)
                {
                    continue;
                }

                refus[x] = y;
                // A highlight is drawn only when the top base pixel lies within 2 rows of the cut,
                // which marks a fresh break face. Deeper tops are only recorded.
                if (y > ancrageX[x] + 2f)
                {
                    break;
                }

                Eclaircir(pixelsEboulis, (y * L + x) * 4, 1.1f, 18);
                if (y + 1 < H && proprietaire[(y + 1) * L + x] == -2)
                {
                    Eclaircir(pixelsEboulis, ((y + 1) * L + x) * 4, 1.04f, 6);
                }

                break;
            }
        }

        // Without chunk material there is nothing to break, so the layer holds only the base.
        if (bloc.Count == 0)
        {
            return;
        }

        // There is roughly one chunk per 120 pixels, between 3 and 36 chunks. For example, 2400
        // pixels give 20, and 100 pixels give 3.
        var nombre = Math.Clamp(bloc.Count / 120, 3, 36);
        var graines = new (int X, int Y)[nombre];
        for (var i = 0; i < nombre; i++)
        {
            // Seeds are random chunk pixels and may repeat. A repeated seed leaves its later copy
            // with no pixels, because ties go to the lower index.
            var graine2 = bloc[hasard.Next(bloc.Count)];
            graines[i] = (graine2 % L, graine2 / L);
        }

        var blocs = new BlocDeRocher[nombre];
        for (var i = 0; i < nombre; i++)
        {
            blocs[i] = new BlocDeRocher();
        }

        var blocDe = new int[L * H];
        Array.Fill(blocDe, -1);
        // Splits the material into Voronoi cells by assigning each pixel to its nearest seed by
        // squared distance.
        foreach (var index in bloc)
        {
            var x = index % L;
            var y = index / L;
            var meilleur = 0;
            var plusProche = float.MaxValue;
            for (var i = 0; i < nombre; i++)
            {
                var dx = x - graines[i].X;
                var dy = y - graines[i].Y;
                var dist = dx * dx + dy * dy;
                if (dist >= plusProche)
                {
                    continue;
                }

                plusProche = dist;
                meilleur = i;
            }

            var b = blocs[meilleur];
            b.Pixels.Add(index);
            b.X0 = Math.Min(b.X0, x);
            b.X1 = Math.Max(b.X1, x);
            b.Y0 = Math.Min(b.Y0, y);
            b.Y1 = Math.Max(b.Y1, y);
            blocDe[index] = meilleur;
        }

        bool MemeBloc(int x, int y, int id) => x >= 0 && y >= 0 && x < L && y < H && blocDe[y * L + x] == id;

        // Runs two erosion passes. Each pass first collects the pixels to remove and then removes
        // them, so removals within a pass do not affect each other.
        for (var iteration = 0; iteration < 2; iteration++)
        {
            var sacrifiables = new List<int>();
            foreach (var index in bloc)
            {
                var i = blocDe[index];
                if (i < 0)
                {
                    continue;
                }

                var x = index % L;
                var y = index / L;
                var gauche = MemeBloc(x - 1, y, i);
                var droite = MemeBloc(x + 1, y, i);
                var haut = MemeBloc(x, y - 1, i);
                var bas = MemeBloc(x, y + 1, i);
                var contacts = (gauche ? 1 : 0) + (droite ? 1 : 0) + (haut ? 1 : 0) + (bas ? 1 : 0);
                // A pixel is removed if it has at most one neighbour in its own chunk, which trims
                // spurs. A pixel with exactly one horizontal and one vertical neighbour is a
                // corner, and two out of three corners are also removed, chosen by Hache, to round
                // the chunk outlines.
                if (contacts <= 1 || (contacts == 2 && gauche != droite && haut != bas && Hache(x, y, graine) % 3 != 0))
                {
                    sacrifiables.Add(index);
                }
            }

            foreach (var index in sacrifiables)
            {
                blocs[blocDe[index]].Pixels.Remove(index);
                blocDe[index] = -1;
            }
        }

        // Bounds are recomputed after erosion. A chunk left empty keeps MaxValue and -1 bounds,
        // and the filter below excludes it.
        foreach (var b in blocs)
        {
            b.Y0 = b.X0 = int.MaxValue;
            b.Y1 = b.X1 = -1;
            foreach (var index in b.Pixels)
            {
                b.X0 = Math.Min(b.X0, index % L);
                b.X1 = Math.Max(b.X1, index % L);
                b.Y0 = Math.Min(b.Y0, index / L);
                b.Y1 = Math.Max(b.Y1, index / L);
            }
        }

        var vivants = Enumerable.Range(0, nombre).Where(i => blocs[i].Pixels.Count > 0).ToList();
        // Orders the non-empty chunks from the lowest bottom edge upward.
        var bas2 = vivants.OrderByDescending(i => blocs[i].Y1).ToList();

        var poses = new List<int>();
        for (var rang = 0; rang < bas2.Count; rang++)
        {
            var b = blocs[bas2[rang]];
            if (b.Pixels.Count < 10)
            {
                continue;
            }

            // The two lowest chunks are always kept when they have 10 or more pixels. Each higher
            // one has a 16% chance of being dropped, and dropped chunks are never drawn.
            if (rang >= 2 && hasard.NextDouble() < 0.16f)
            {
                continue;
            }

            poses.Add(bas2[rang]);
        }

        var milieu = (x0 + x1) / 2f;
        var etalement = o.Genre == CasseGenre.Sol ? 0.55f : 0.42f;
        var place = new List<int>();
        foreach (var i in poses)
        {
            var b = blocs[i];
            var centre = (b.X0 + b.X1) / 2f;
            // Chunks under 90 pixels have a 40% chance of being flung. A flung chunk spreads 1.5
            // times farther from the centre and lands near the bottom row.
            var eloigne = b.Pixels.Count < 90 && hasard.NextDouble() < 0.4;
            var cibleX = milieu + ((centre - milieu) * (eloigne ? 1.5f : 1.04f)) + ((float)(hasard.NextDouble() - 0.5) * 5);
            // Other chunks keep a fraction `etalement` of their height above the bottom. For
            // example, with y1 = 100, a bottom at 60 and Sol, the target is 100 - 40 * 0.55 = 78,
            // plus jitter.
            var cibleY = eloigne ? y1 + hasard.Next(-2, 5) : y1 - ((y1 - b.Y1) * etalement) + hasard.Next(-2, 3);
            // The clamps keep the moved chunk between columns 1 and L-2, with its top at row 0 or
            // lower and its bottom at row H-3 or higher.
            b.Dx = Math.Clamp((int)MathF.Round(cibleX - centre), 1 - b.X0, L - 2 - b.X1);
            b.Dy = Math.Clamp((int)MathF.Round(cibleY - b.Y1), -b.Y0, H - 3 - b.Y1);
            place.Add(i);
        }

        // Chunks settle from the lowest target first, so higher chunks land on those already
        // placed through `refus`.
        foreach (var i in place.OrderByDescending(i => blocs[i].Y1 + blocs[i].Dy))
        {
            var b = blocs[i];
            var bornes = new Dictionary<int, int>();
            // Only the middle half of the chunk's width is tested for support, so the chunk edges
            // may overhang neighbours.
            var xMin = b.X0 + b.Dx + ((b.X1 - b.X0) / 4);
            var xMax = b.X1 + b.Dx - ((b.X1 - b.X0) / 4);
            foreach (var index in b.Pixels)
            {
                var dx = index % L + b.Dx;
                var dy = index / L + b.Dy;
                if (dx >= xMin && dx <= xMax)
                {
                    // Keeps the lowest moved row of the chunk in each tested column.
                    bornes[dx] = bornes.TryGetValue(dx, out var autre) ? Math.Max(autre, dy) : dy;
                }
            }

            // The floor for columns with nothing beneath is 1 to 4 rows below the opaque bottom,
            // varied per chunk by Hache, and never lower than row H-2.
            var plafond = Math.Min(H - 2, y1 + 1 + (int)(Hache(i, 3, graine) % 4));
            var pas = int.MaxValue;
            var descend = false;
            foreach (var entree in bornes)
            {
                var (x, basBloc) = (entree.Key, entree.Value);
                // This is the free rows under the chunk in that column. For example, with refus
                // 90, a floor of 101 and a bottom at 80, the gap is 90 - 1 - 80 = 9.
                var largeur = Math.Min(refus[x], plafond) - 1 - basBloc;
                // Takes the smallest gap. On a tie it prefers a column that rests on something, so
                // `descend` reports real support.
                if (largeur >= pas && (largeur != pas || refus[x] >= plafond))
                {
                    continue;
                }

                pas = largeur;
                descend = refus[x] < plafond;
            }

            if (pas > 0 && bornes.Count > 0)
            {
                // Drops the chunk by the gap. When it lands on a pile it sinks in further by 30%
                // of its height, between 1 and 5 rows, so chunks interlock. A chunk that overlaps
                // (pas <= 0) is never lifted.
                b.Dy += pas + (descend ? Math.Clamp((int)((b.Y1 - b.Y0 + 1) * 0.3f), 1, 5) : 0);
                b.Dy = Math.Min(b.Dy, H - 3 - b.Y1);
            }

            // The chunk's pixels raise the surface that later, higher chunks land on.
            foreach (var index in b.Pixels)
            {
                var dx = index % L + b.Dx;
                var dy = index / L + b.Dy;
                refus[dx] = Math.Min(refus[dx], dy);
            }
        }

        // This is a depth buffer of bottom rows. Base counts as y1, so only chunks whose bottom
        // ends at or below y1 can cover base pixels.
        var haut2 = new int[L * H];
        Array.Fill(haut2, int.MinValue);
        for (var index = 0; index < L * H; index++)
        {
            if (proprietaire[index] == -2)
            {
                haut2[index] = y1;
            }
        }

        // Draws higher chunks first, so chunks that end lower overwrite them and appear in front.
        foreach (var i in place.OrderBy(i => blocs[i].Y1 + blocs[i].Dy))
        {
            var b = blocs[i];
            var bandeau = b.Y1 + b.Dy;
            foreach (var index in b.Pixels)
            {
                var x = index % L;
                var y = index / L;
                var cx = x + b.Dx;
                var cy = y + b.Dy;
                // Pixels pushed off-image are skipped, and so are pixels already covered by
                // something whose bottom is lower.
                if (cx < 0 || cy < 0 || cx >= L || cy >= H || haut2[cy * L + cx] > bandeau)
                {
                    continue;
                }

                haut2[cy * L + cx] = bandeau;
                var reponse = (cy * L + cx) * 4;
                Array.Copy(Px, index * 4, pixelsEboulis, reponse, 4);
                pixelsEboulis[reponse + 3] = 255;
                // The top edge is brightened, and more strongly where the source pixel above was
                // opaque, which marks a fracture. Bottom and right edges are darkened, with the
                // bottom darker.
                if (!MemeBloc(x, y - 1, i))
                {
                    var fendu = y > 0 && Px[((y - 1) * L + x) * 4 + 3] >= 128;
                    Eclaircir(pixelsEboulis, reponse, fendu ? 1.05f : 1.02f, fendu ? 5 : 2);
                }
                else if (!MemeBloc(x, y + 1, i))
                {
                    Assombrir(pixelsEboulis, reponse, 0.6f);
                }
                else if (!MemeBloc(x + 1, y, i))
                {
                    Assombrir(pixelsEboulis, reponse, 0.82f);
                }

                proprietaire[cy * L + cx] = i;
            }
        }

        // Collects single empty pixels whose four neighbours are all occupied. The scan skips the
        // outer border, so neighbour indices stay in range.
        var brouillards = new List<int>();
        for (var y = 1; y < H - 1; y++)
        {
            for (var x = 1; x < L - 1; x++)
            {
                if (proprietaire[y * L + x] != -1)
                {
                    continue;
                }

                bool Plein(int dx, int dy) => proprietaire[(y + dy) * L + x + dx] != -1;

                if (Plein(-1, 0) && Plein(1, 0) && Plein(0, -1) && Plein(0, 1))
                {
                    brouillards.Add(y * L + x);
                }
            }
        }

        // Each hole gets a dark fill at 42% of the average 3x3 colour. The hole's own zero RGB is
        // part of that average.
        foreach (var index in brouillards)
        {
            var bx = index % L;
            var by = index / L;
            var cr = 0;
            var cg = 0;
            var cb = 0;
            var comptes = 0;
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    if (!((uint)(bx + dx) < L && (uint)(by + dy) < H))
                    {
                        continue;
                    }

                    var v = ((by + dy) * L + bx + dx) * 4;
                    cr += pixelsEboulis[v];
                    cg += pixelsEboulis[v + 1];
                    cb += pixelsEboulis[v + 2];
                    comptes++;
                }
            }

            var ombre = index * 4;
            comptes = Math.Max(1, comptes);
            pixelsEboulis[ombre] = (byte)(cr / comptes * 0.42f);
            pixelsEboulis[ombre + 1] = (byte)(cg / comptes * 0.42f);
            pixelsEboulis[ombre + 2] = (byte)(cb / comptes * 0.42f);
            pixelsEboulis[ombre + 3] = 255;
        }

        // Holes are marked only after all of them are filled, so the contact-shadow pass below
        // treats them as neither empty nor owners.
        foreach (var index in brouillards)
        {
            proprietaire[index] = -3;
        }

        // Where a chunk pixel sits on a pixel of a different chunk or of the base, the pixel below
        // and the one below-right are darkened once, which forms a contact shadow. `face` prevents
        // the same pixel being darkened twice.
        var face = new bool[L * H];
        for (var yCol = 0; yCol < H - 1; yCol++)
        {
            for (var x = 0; x < L; x++)
            {
                var basCol = proprietaire[yCol * L + x];
                if (basCol < 0)
                {
                    continue;
                }

                for (var decal = 0; decal <= 1 && x + decal < L; decal++)
                {
                    var dessous = (yCol + 1) * L + x + decal;
                    if (proprietaire[dessous] == basCol || proprietaire[dessous] is -3 or -1 || face[dessous])
                    {
                        continue;
                    }

                    face[dessous] = true;
                    Assombrir(pixelsEboulis, dessous * 4, 0.74f);
                }
            }
        }

        // Finds the horizontal span of columns that hold base or chunks.
        var grandX0 = L;
        var grandX1 = -1;
        for (var x = 0; x < L; x++)
        {
            if (refus[x] == int.MaxValue)
            {
                continue;
            }

            grandX0 = Math.Min(grandX0, x);
            grandX1 = Math.Max(grandX1, x);
        }

        // Makes one pebble attempt per 7 columns, between 4 and 22 attempts. Attempts that fail
        // the checks below are skipped, not retried.
        var compte = Math.Clamp(L / 7, 4, 22);
        var demie = Math.Max(6f, ((grandX1 - grandX0) / 2f) + 6);
        var centre2 = (grandX0 + grandX1) / 2f;
        for (var i = 0; i < compte; i++)
        {
            // The sum of three uniforms, centred and divided by 1.5, lies in [-1, 1] and clusters
            // around 0, so pebbles gather near the pile centre.
            var aLaVolee = (float)(hasard.NextDouble() + hasard.NextDouble() + hasard.NextDouble() - 1.5) / 1.5f;
            var ox = (int)MathF.Round(centre2 + (aLaVolee * demie * 1.15f));
            var oy = y1 - 3 + hasard.Next(0, 9);
            var (w, h) = hasard.Next(4) switch
            {
                0 => (1, 1),
                1 => (2, 1),
                2 => (2, 2),
                _ => (3, 2),
            };
            // A pebble must keep a 1-pixel border inside the image, so the clearance test below
            // stays in range.
            if (!(ox >= 1 && oy >= 1 && ox + w < L - 1 && oy + h < H - 1))
            {
                continue;
            }

            // The pebble and a 1-pixel ring around it must be fully transparent, so pebbles never
            // touch rubble or each other.
            var place2 = true;
            for (var dy = -1; dy <= h && place2; dy++)
            {
                for (var dx = -1; dx <= w; dx++)
                {
                    if (pixelsEboulis[((oy + dy) * L + ox + dx) * 4 + 3] != 0)
                    {
                        place2 = false;
                        break;
                    }
                }
            }

            if (!place2)
            {
                continue;
            }

            // Pebble colour is copied from a random chunk pixel of the original image.
            var couleur = bloc[hasard.Next(bloc.Count)] * 4;
            for (var yy = 0; yy < h; yy++)
            {
                for (var xx = 0; xx < w; xx++)
                {
                    var cible = ((oy + yy) * L + ox + xx) * 4;
                    Array.Copy(Px, couleur, pixelsEboulis, cible, 4);
                    pixelsEboulis[cible + 3] = 255;
                    if (yy == h - 1 && h > 1)
                    {
                        Assombrir(pixelsEboulis, cible, 0.62f);
                    }
                    else if (yy == 0 && xx == 0)
                    {
                        Eclaircir(pixelsEboulis, cible, 1.1f, 8);
                    }
                    else
                    {
                        Assombrir(pixelsEboulis, cible, 0.88f);
                    }
                }
            }
        }

        // Under the lowest opaque pixel of each column, up to 2 transparent pixels get a fixed
        // dark colour at fading alpha 72 and 30. It stops at the first pixel that is not
        // transparent.
        for (var xx = 0; xx < L; xx++)
        {
            var sol = -1;
            for (var yy = H - 1; yy >= 0; yy--)
            {
                if (pixelsEboulis[(yy * L + xx) * 4 + 3] < 128)
                {
                    continue;
                }

                sol = yy;
                break;
            }

            for (var ombre = 1; ombre <= 2 && sol >= 0 && sol + ombre < H; ombre++)
            {
                var i = ((sol + ombre) * L + xx) * 4;
                if (pixelsEboulis[i + 3] != 0)
                {
                    break;
                }

                pixelsEboulis[i] = 22;
                pixelsEboulis[i + 1] = 18;
                pixelsEboulis[i + 2] = 14;
                pixelsEboulis[i + 3] = (byte)(ombre == 1 ? 72 : 30);
            }
        }
    }

    /// <summary>
    /// Scales the RGB bytes at `i` and adds a fixed amount, capped at 255, and leaves alpha
    /// untouched. For example, 200 * 1.1 + 18 = 238.
    /// </summary>
    private static void Eclaircir(byte[] px, int i, float facteur, int ajout)
    {
        px[i] = (byte)Math.Min(255f, (px[i] * facteur) + ajout);
        px[i + 1] = (byte)Math.Min(255f, (px[i + 1] * facteur) + ajout);
        px[i + 2] = (byte)Math.Min(255f, (px[i + 2] * facteur) + ajout);
    }

    /// <summary>
    /// Scales the RGB bytes at `i` by a factor below 1, truncating, and leaves alpha untouched.
    /// </summary>
    private static void Assombrir(byte[] px, int i, float facteur)
    {
        px[i] = (byte)(px[i] * facteur);
        px[i + 1] = (byte)(px[i + 1] * facteur);
        px[i + 2] = (byte)(px[i + 2] * facteur);
    }

    /// <summary>
    /// Empties each of the listed effect collections, then calls OublierMorceaux and OublierArbres.
    /// </summary>
    private static void OublierEffets()
    {
        Particules.Clear();
        Gerbes.Clear();
        EclatsDesMurs.Clear();
        Barres.Clear();
        EclairsDesChocs.Clear();
        FlammesDesCoups.Clear();
        FumeesDesCoups.Clear();
        Contours.Clear();
        OublierMorceaux();
        OublierArbres();
    }

    /// <summary>
    /// Returns a uniform value in [min, max) drawn from the shared `Hasard`, not from a seeded
    /// stream.
    /// </summary>
    private static float Entre(float min, float max) => min + (float)Hasard.NextDouble() * (max - min);

    /// <summary>
    /// Gives three colours per genre. Roche and Metal share one set, and so do the three plant
    /// genres that EstVegetal also groups. Any other genre falls to the last set.
    /// </summary>
    private static Color[] PaletteDe(CasseGenre genre) => genre switch
    {
        CasseGenre.Lave => [new(255, 116, 78, 48), new(255, 92, 60, 36), new(255, 140, 98, 60)],
        CasseGenre.Roche or CasseGenre.Metal => [new(255, 196, 190, 180), new(255, 160, 155, 148), new(255, 120, 115, 110)],
        CasseGenre.Bois or CasseGenre.Feuillage or CasseGenre.Herbe => [new(255, 70, 120, 40), new(255, 50, 90, 30), new(255, 96, 64, 34)],
        CasseGenre.Neige => [new(255, 60, 96, 40), new(255, 74, 78, 82), new(255, 38, 52, 30)],
        _ => [new(255, 150, 140, 125), new(255, 110, 100, 90), new(255, 180, 170, 150)],
    };

    private static bool EstVegetal(CasseGenre genre) => genre is CasseGenre.Bois or CasseGenre.Feuillage or CasseGenre.Herbe;
}
