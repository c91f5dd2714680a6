/*
 * Applies damage effects to RGBA layers and keeps a per-map list of trace records built from
 * server packets. Each layer is a flat byte array of L×H pixels, four bytes per pixel, with alpha
 * at offset 3. Mineral, Trou and Gravats change those arrays in place, and FentesDuCouvercle
 * builds a separate overlay from a composite of all layers. Recevoir and RecevoirSillons turn
 * packets into SillonVu records under the Verrou lock, matching or chaining them to earlier
 * records. DessinerSillons prunes expired or superseded records under the lock, then builds and
 * draws the rest outside it.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Config;
using Intersect.Framework.Core.GameObjects.Casse;
using Intersect.Framework.Core.Timing;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Maps;

public static partial class Casse
{
    /// <summary>
    /// Marks dark interior pixels in a band below each column's top row and returns them as an
    /// overlay, or null when nothing is marked. hauts needs one entry per column, and a negative
    /// entry skips that column.
    /// </summary>
    internal static byte[] FentesDuCouvercle(Dictionary<string, byte[]> couches, int L, int H, int[] hauts)
    {
        byte[] dessin = new byte[L * H * 4];

        // Plein checks bounds first, so neighbour tests at the image edge give false instead of
        // indexing out of range. It reads the composite, so it is only valid once the loop below
        // has filled it.
        bool Plein(int x, int y) => x >= 0 && y >= 0 && x < L && y < H && dessin[(y * L + x) * 4 + 3] > 0;

        // Layers are combined in dictionary enumeration order, and a later opaque pixel replaces
        // all four bytes of an earlier one without blending.
        foreach (byte[] c in couches.Values)
        {
            for (int i = 0; i < L * H; i++)
            {
                if (c[i * 4 + 3] > 0)
                {
                    Array.Copy(c, i * 4, dessin, i * 4, 4);
                }
            }
        }

        // If every hauts entry is negative, haut stays H.
        int bas = 0, haut = H;

        for (int x = 0; x < L; x++)
        {
            if (hauts[x] >= 0)
            {
                haut = Math.Min(haut, hauts[x]);
            }
        }

        for (int i = 0; i < L * H; i++)
        {
            if (dessin[i * 4 + 3] > 0)
            {
                // i / L is the row of pixel i, so bas ends as the lowest opaque row.
                bas = Math.Max(bas, i / L);
            }
        }

        // The band depth is half the span from the highest top row to the lowest opaque row, never
        // under 8. For haut 20 and bas 60 it is 20. For bas 30 it is 8, as it is whenever the span
        // is negative.
        float epaisseur = Math.Max(8, (bas - haut) * 0.5f);
        byte[] fentes = new byte[L * H * 4];
        int traces = 0;

        for (int x = 0; x < L; x++)
        {
            if (hauts[x] < 0)
            {
                continue;
            }

            // The band starts two rows below the column's top and ends before hauts[x] +
            // epaisseur, clipped to H.
            for (int y = hauts[x] + 2; y < Math.Min(H, hauts[x] + epaisseur); y++)
            {
                int i = (y * L + x) * 4;

                // The pixel and its four neighbours must all be opaque, so shape borders are never
                // marked.
                if (Plein(x, y) && Plein(x - 1, y) && Plein(x + 1, y) && Plein(x, y - 1) && Plein(x, y + 1) && Luma(dessin, i) <= 72f)
                {
                    // t runs from 0 at the column top to 1 at the band depth, so the sine makes
                    // alpha highest mid-band. With epaisseur 20 and y = hauts[x] + 10, t = 0.5 and
                    // the sine is 1. If Bruit gives 0, v = 0.75 and alpha = 191.
                    float t = (y - hauts[x]) / epaisseur;
                    float v = MathF.Sin(MathF.PI * Math.Clamp(t, 0, 1)) * (0.75f + 0.25f * Bruit(x, y, 97, 4));
                    fentes[i] = 255;
                    fentes[i + 1] = 118;
                    fentes[i + 2] = 34;
                    fentes[i + 3] = (byte)Math.Round(255 * Math.Clamp(v, 0f, 1f));
                    traces++;
                }
            }
        }

        // The null return tells callers there is no overlay to use.
        return traces > 0 ? fentes : null;
    }

    /// <summary>
    /// Darkens opaque pixels in a 15×15 box centred on (cx, cy) and leaves alpha unchanged. At the
    /// centre d is 0 and the factor is 1 − 0.58 = 0.42, rising to 1 at the noisy cutoff.
    /// </summary>
    private static void Suie(byte[] px, int L, int H, int cx, int cy, int graine)
    {
        for (int y = Math.Max(0, cy - 7); y < Math.Min(H, cy + 7 + 1); y++)
        {
            for (int x = Math.Max(0, cx - 7); x < Math.Min(L, cx + 7 + 1); x++)
            {
                int i = (y * L + x) * 4;

                if (px[i + 3] == 0)
                {
                    continue;
                }

                // Vertical offsets are weighted 1.3 inside the root, so the darkening reaches its
                // cutoff sooner above and below than to the sides.
                float d = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy) * 1.3f) / 7;
                float mort = 0.7f + 0.35f * Bruit(x, y, graine, 3);

                if (d >= mort)
                {
                    continue;
                }

                float e = 1 - 0.58f * MathF.Pow(1 - d / mort, 0.7f);
                px[i] = (byte)(px[i] * e);
                px[i + 1] = (byte)(px[i + 1] * e);
                px[i + 2] = (byte)(px[i + 2] * e);
            }
        }
    }

    /// <summary>
    /// Only the first entry of parties is read. An unbroken part replays its recorded hits on every
    /// layer. A broken Rocher goes to Ebouler. Any other broken object keeps only the basse layer,
    /// cut along a jagged line and darkened, with optional holes and then rubble.
    /// </summary>
    private static void Mineral(CasseObjet o, Dictionary<string, byte[]> couches, List<(int Point, EtatPartie Par)> parties, string basse, int L, int H, int ox, int oy, int graine)
    {
        EtatPartie partie = parties.Count > 0 ? parties[0].Par : null;

        if (partie == null)
        {
            return;
        }

        if (partie.Etat != CasseEtat.Casse)
        {
            // Hit positions become layer-local by subtracting ox and oy, and the int cast
            // truncates them.
            foreach ((float x, float y, int Graine, CasseCoup Effet) in partie.Coups)
            {
                foreach (byte[] px in couches.Values)
                {
                    switch (Effet)
                    {
                        case CasseCoup.Crate: Enfoncer(px, L, H, (int)x - ox, (int)y - oy, Graine, o.Genre); break;
                        case CasseCoup.Fissure: Ecailler(px, L, H, (int)x - ox, (int)y - oy, Graine, o.Genre); break;
                        default: Trou(px, L, H, (int)x - ox, (int)y - oy, Graine, o.Genre); break;
                    }
                }
            }

            return;
        }

        if (o.Rocher)
        {
            Ebouler(o, couches, L, H, graine);
            return;
        }

        // part is the fraction of the opaque height kept above the bottom row. With sommet 10,
        // pied 50 and part 0.40, coupe = 50 − 16 = 34, before jitter.
        float part = o.Genre switch
        {
            CasseGenre.Charbon => 0.35f,

            CasseGenre.France => 0.40f,

            _ =>
                o.Hauteur <= 4 ? 0.30f : 0.45f,
        };

        // Cleared layers stay in the dictionary as fully transparent arrays.
        foreach (KeyValuePair<string, byte[]> entree in couches.ToList())
        {
            (string nom, byte[] calque) = entree;

            if (nom != basse)
            {
                Array.Clear(calque);
                continue;
            }

            // These are the top and bottom opaque rows. A layer with no opaque pixels, or with
            // only one opaque row, fails the check below and is skipped.
            int sommet = H, pied = 0;

            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < L; x++)
                {
                    if (calque[(y * L + x) * 4 + 3] > 0)
                    {
                        sommet = Math.Min(sommet, y);
                        pied = Math.Max(pied, y);
                    }
                }
            }

            if (pied <= sommet)
            {
                continue;
            }

            float coupe = pied - ((pied - sommet) * part);

            List<(byte R, byte G, byte B)> tournant = new List<(byte R, byte G, byte B)>();
            float penche = 0;
            // Seeding with graine makes the cut line, hole positions and rubble repeat for the
            // same seed.
            Random hasard = new Random(graine);

            for (int x = 0; x < L; x++)
            {
                // penche is a random walk of up to ±1.5 rows per column, clamped to ±7 rows.
                penche = Math.Clamp(penche + (float)(hasard.NextDouble() - 0.5) * 3, -7, 7);
                // Each 37-column block may carry a triangular spike peaking at 10 rows where x %
                // 37 == 18, about 17 columns wide. It appears only when the block's hash is even,
                // and it lowers the crest so more is removed there.
                float pointe = MathF.Max(0, 10 - (MathF.Abs(x % 37 - 18) * 1.2f)) * (Hache(x / 37, 0, graine) % 2 == 0 ? 1 : 0);
                float crete = coupe + penche + pointe;

                for (int y = 0; y < H; y++)
                {
                    int i = (y * L + x) * 4;

                    if (calque[i + 3] == 0)
                    {
                        continue;
                    }

                    if (y < crete)
                    {
                        // Colours of removed pixels within 22 rows above the crest are sampled,
                        // about one in five by hash, up to 400, to form the rubble palette.
                        if (tournant.Count < 400 && y > crete - 22 && Hache(x, y, graine) % 5 == 0)
                        {
                            tournant.Add((calque[i], calque[i + 1], calque[i + 2]));
                        }

                        // Every opaque pixel above the crest is made transparent.
                        calque[i + 3] = 0;
                        continue;
                    }

                    // Below the crest, brightness is scaled by 0.85 − 0.45 × eclat. This gives
                    // 0.40 right at the crest and 0.85 from 26 rows down.
                    float eclat = Math.Clamp(1 - ((y - crete) / 26), 0, 1);
                    float volume = 1 - (0.45f * eclat) - 0.15f;
                    calque[i] = (byte)(calque[i] * volume);
                    calque[i + 1] = (byte)(calque[i + 1] * volume);
                    calque[i + 2] = (byte)(calque[i + 2] * volume);
                }
            }

            // These three genres get three holes at random columns in [8, max(9, L − 8)). Their
            // rows fall 25% to 65% of the way from coupe down to pied.
            if (o.Genre is CasseGenre.France or CasseGenre.Hardial or CasseGenre.DuVocable)
            {
                for (int t = 0; t < 3; t++)
                {
                    Trou(calque, L, H, hasard.Next(8, Math.Max(9, L - 8)), (int)(coupe + ((pied - coupe) * (0.25f + (0.4f * (float)hasard.NextDouble())))), graine + t, o.Genre);
                }
            }

            // The rubble height is 18% of the opaque span for Charbon and 24% otherwise. A span of
            // 40 gives 7 or 9.
            Gravats(calque, L, pied, (int)((pied - sommet) * (o.Genre == CasseGenre.Charbon ? 0.18f : 0.24f)), tournant, hasard);
        }
    }

    /// <summary>
    /// Carves a jagged hole from 16 spokes of random length around (cx, cy), and the same graine
    /// gives the same shape. Charbon only makes pixels transparent. Other genres recolour the
    /// inside, light or tint a rim on some spokes, darken a 4-pixel ring, and then draw two or
    /// three cracks.
    /// </summary>
    private static void Trou(byte[] px, int L, int H, int cx, int cy, int graine, CasseGenre genre)
    {
        Random r = new Random(graine);

        bool plafond = genre == CasseGenre.Charbon;
        bool raide = genre == CasseGenre.Hardial;
        // Both branches give a radius from 3 to 5.
        int rayon = plafond ? 3 + r.Next(3) : 3 + r.Next(3);

        float[] bras = new float[16];

        for (int k = 0; k < bras.Length; k++)
        {
            // Each spoke is 0.75 to 1.25 times the radius long.
            bras[k] = rayon * (0.75f + (float)r.NextDouble() * 0.5f);
        }

        // The scan box reaches 6 pixels past the radius, with exclusive upper bounds.
        for (int y = Math.Max(0, cy - rayon - 6); y < Math.Min(H, cy + rayon + 6); y++)
        {
            for (int x = Math.Max(0, cx - rayon - 6); x < Math.Min(L, cx + rayon + 6); x++)
            {
                int i = (y * L + x) * 4;

                if (px[i + 3] == 0)
                {
                    continue;
                }

                float dx = x - cx, dy = y - cy;
                float d = MathF.Sqrt((dx * dx) + (dy * dy));
                // Atan2 gives [−π, π], which is mapped to [0, 1) and then to a spoke index. The
                // modulo folds an angle of exactly π, which would give 16, back to 0.
                int bout = (int)(((MathF.Atan2(dy, dx) + MathF.PI) / (2 * MathF.PI)) * bras.Length) % bras.Length;
                float seuil = bras[bout];

                if (d < seuil)
                {
                    if (plafond)
                    {
                        px[i + 3] = 0;
                    }
                    else
                    {
                        int bruit = (int)(Hache(x, y, graine) % 9);
                        // pres goes from 0 at the centre to 1 at the spoke edge, so the inside
                        // gets lighter toward its rim. Math.Max(1, seuil) keeps the divisor at
                        // least 1.
                        float pres = Math.Clamp(d / Math.Max(1, seuil), 0, 1);

                        if (raide)
                        {
                            px[i] = (byte)(40 + bruit + (pres * 18));
                            px[i + 1] = (byte)(26 + bruit + (pres * 12));
                            px[i + 2] = (byte)(18 + (bruit / 2) + (pres * 8));
                        }
                        else
                        {
                            px[i] = (byte)(40 + bruit + (pres * 16));
                            px[i + 1] = (byte)(38 + bruit + (pres * 16));
                            px[i + 2] = (byte)(42 + bruit + (pres * 16));
                        }
                    }
                }
                else
                {
                    // The rim test hashes the spoke index rather than the pixel, so whole spokes
                    // get a rim or none. The chance is 65% for Hardial and 50% otherwise.
                    if (!plafond && d < seuil + 1.4f && Hache(bout, 1, graine) % 100 < (raide ? 65 : 50))
                    {
                        if (raide)
                        {
                            px[i] = 198;
                            px[i + 1] = 158;
                            px[i + 2] = 106;
                        }
                        else
                        {
                            // Math.Min keeps the +30 lightening from wrapping past 255.
                            px[i] = (byte)System.Math.Min(255, px[i] + 30);
                            px[i + 1] = (byte)System.Math.Min(255, px[i + 1] + 30);
                            px[i + 2] = (byte)System.Math.Min(255, px[i + 2] + 30);
                        }
                    }
                    else if (!plafond && d < seuil + 4)
                    {
                        // The ring factor rises from 0.62 at the spoke edge to 0.90 four pixels
                        // out.
                        float ombre = 0.62f + (0.28f * (d - seuil) / 4f);
                        px[i] = (byte)(px[i] * ombre);
                        px[i + 1] = (byte)(px[i + 1] * ombre);
                        px[i + 2] = (byte)(px[i + 2] * ombre);
                    }
                }
            }
        }

        // Charbon returns before drawing cracks, so it makes fewer draws from r.
        if (plafond)
        {
            return;
        }

        int ticos = 2 + r.Next(2);

        for (int ti = 0; ti < ticos; ti++)
        {
            // Hardial cracks head roughly up or down, ±π/2 with up to ±0.35 rad of jitter, while
            // other cracks take any direction. All start one pixel beyond the radius.
            float dir = raide ? (r.Next(2) == 0 ? -MathF.PI / 2 : MathF.PI / 2) + ((float)(r.NextDouble() - 0.5) * 0.7f) : (float)(r.NextDouble() * Math.PI * 2);
            int longueur = raide ? 3 + r.Next(3) : 4 + r.Next(4);
            float x = cx + (MathF.Cos(dir) * (rayon + 1)), y = cy + (MathF.Sin(dir) * (rayon + 1));

            for (int pas = 0; pas < longueur; pas++)
            {
                dir += ((float)(r.NextDouble() - 0.5) * 0.4f);
                x += MathF.Cos(dir);
                y += MathF.Sin(dir);
                int px_ = (int)x, py = (int)y;

                // A crack stops at the image edge or at its first transparent pixel.
                if (px_ < 0 || py < 0 || px_ >= L || py >= H)
                {
                    break;
                }

                int i = (py * L + px_) * 4;

                if (px[i + 3] == 0)
                {
                    break;
                }

                if (raide)
                {
                    px[i] = 188;
                    px[i + 1] = 148;
                    px[i + 2] = 98;
                }
                else
                {
                    px[i] = (byte)(px[i] * 0.45f);
                    px[i + 1] = (byte)(px[i + 1] * 0.45f);
                    px[i + 2] = (byte)(px[i + 2] * 0.45f);
                }
            }
        }
    }

    /// <summary>
    /// Draws max(6, L/4) flattened polygons above row bas, coloured from the palette, then max(1,
    /// L/64) dark upward trails. It does nothing with an empty palette or a height under 4. It
    /// shares the caller's Random, so its output depends on what was drawn from it before.
    /// </summary>
    private static void Gravats(byte[] px, int L, int bas, int hauteur, List<(byte R, byte G, byte B)> palette, Random hasard)
    {
        if (palette.Count == 0 || hauteur < 4)
        {
            return;
        }

        // H is taken from the array length, which assumes the array holds exactly L columns of
        // four-byte pixels.
        int H = px.Length / 4 / L;
        int compte = Math.Max(6, L / 4);

        for (int i = 0; i < compte; i++)
        {
            (byte R, byte G, byte B) = palette[hasard.Next(palette.Count)];
            byte r = R, g = G, b = B;
            float gris = (r + g + b) / 3f;
            float vie = 0.72f + (0.25f * (float)hasard.NextDouble());
            // Each colour is blended 20% toward its grey and dimmed by a factor from 0.72 to 0.97.
            byte br = (byte)(((r * 0.8f) + (gris * 0.2f)) * vie);
            byte bg = (byte)(((g * 0.8f) + (gris * 0.2f)) * vie);
            byte bb = (byte)(((b * 0.8f) + (gris * 0.2f)) * vie);
            int cx = 4 + hasard.Next(Math.Max(1, L - 8));
            // With hauteur 9, baseY lies 0 to 6 rows above bas, and taille is 3 to 6.
            int baseY = bas - hasard.Next(Math.Max(1, (int)(hauteur * 0.8f)));
            int taille = 3 + hasard.Next(Math.Max(1, Math.Min(10, hauteur / 2)));
            int sommets = 5 + hasard.Next(3);
            (float X, float Y)[] forme = new (float X, float Y)[sommets];

            for (int s = 0; s < sommets; s++)
            {
                float a = (s * MathF.PI * 2 / sommets) + ((float)hasard.NextDouble() * 0.5f);
                float r2 = taille * (0.7f + ((float)hasard.NextDouble() * 0.5f));
                // Vertical radii are scaled by 0.7, which flattens each piece.
                forme[s] = (cx + (MathF.Cos(a) * r2), baseY + (MathF.Sin(a) * r2 * 0.7f));
            }

            // Rows are capped at bas, so no piece reaches below the base row.
            for (int y = Math.Max(0, baseY - taille); y <= Math.Min(Math.Min(bas, H - 1), baseY + taille); y++)
            {
                for (int x = Math.Max(0, cx - taille - 1); x <= Math.Min(L - 1, cx + taille + 1); x++)
                {
                    // Each pixel is tested at its centre, which is why 0.5 is added.
                    if (!DansLePolygone(forme, x + .5f, y + .5f))
                    {
                        continue;
                    }

                    int p = (y * L + x) * 4;
                    // Rows above the polygon's centre are brightened by 1.08 and lower rows
                    // darkened to 0.86, and Math.Min prevents byte wrap.
                    float lum = y < baseY ? 1.08f : 0.86f;
                    px[p] = (byte)Math.Min(255, br * lum);
                    px[p + 1] = (byte)Math.Min(255, bg * lum);
                    px[p + 2] = (byte)Math.Min(255, bb * lum);
                    px[p + 3] = 255;
                }
            }
        }

        for (int i = 0; i < Math.Max(1, L / 64); i++)
        {
            float x = hasard.Next(L), y = bas - hasard.Next(Math.Max(1, hauteur));
            float a = (float)(hasard.NextDouble() * Math.PI);

            for (int pas = 0; pas < 10; pas++)
            {
                a += (float)(hasard.NextDouble() - 0.5) * 0.5f;
                x += MathF.Cos(a);
                // Subtracting the absolute sine means a trail never moves down.
                y -= MathF.Abs(MathF.Sin(a));
                int px_ = (int)x, py = (int)y;

                if (px_ < 0 || py < 0 || px_ >= L || py >= H)
                {
                    break;
                }

                int p = (py * L + px_) * 4;
                px[p] = 58;
                px[p + 1] = 50;
                px[p + 2] = 48;
                px[p + 3] = 255;
            }
        }
    }

    /// <summary>Rai qui traverse (parité).</summary>
    private static bool DansLePolygone((float X, float Y)[] p, float x, float y)
    {
        bool dedans = false;

        // The even-odd rule flips dedans for each edge crossed by a ray going right. The straddle
        // test guarantees the two Y values differ, so the division is never by zero.
        for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
        {
            if ((p[i].Y > y) != (p[j].Y > y) && x < ((p[j].X - p[i].X) * (y - p[i].Y) / (p[j].Y - p[i].Y)) + p[i].X)
            {
                dedans = !dedans;
            }
        }

        return dedans;
    }

    /// <summary>
    /// Picks the nearest entry for t clamped to [0, 1]. With 5 entries, t = 0.5 gives index 2. The
    /// array must not be empty, because Math.Clamp throws when its max of −1 is below its min of 0.
    /// </summary>
    internal static (byte R, byte G, byte B) Rampe((byte R, byte G, byte B)[] rampe, float t) => rampe[Math.Clamp((int)MathF.Round(Math.Clamp(t, 0, 1) * (rampe.Length - 1)), 0, rampe.Length - 1)];

    /// <summary>
    /// Samples each record's arc at ceil(third Arc component / 16) + 1 points, at least 2, through
    /// ArcDuRayon.Point. It returns true when any sample lies within Demi + 60 of the box [x0, x1]
    /// × [y0, y1]. dx and dy measure distance outside the box and are 0 inside it.
    /// </summary>
    internal static bool PresDUnSillon(List<SillonVu> sillons, float x0, float y0, float x1, float y1)
    {
        foreach (SillonVu s in sillons)
        {
            float marge = s.Demi + 60f;

            for (int pas = Math.Max(1, (int)MathF.Ceiling(s.Arc.Item3 / 16)), i = 0; i <= pas; i++)
            {
                (float a, float b, _, _) = ArcDuRayon.Point(s.X0, s.Y0, s.Arc.Item1, s.Arc.Item2, s.K, s.Arc.Item3 * i / pas);
                float dx = MathF.Max(MathF.Max(x0 - a, 0), a - x1), dy = MathF.Max(MathF.Max(y0 - b, 0), b - y1);

                if ((dx * dx) + (dy * dy) <= marge * marge)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public static void Recevoir(CasseSillonPacket paquet)
    {
        long maintenantClient = Global.Milliseconds;

        lock (Verrou)
        {
            if (!SillonsVus.TryGetValue(paquet.MapId, out List<SillonVu> liste))
            {
                SillonsVus[paquet.MapId] = liste = new List<SillonVu>();
            }

            SillonVu sillon = Nouveau(paquet, maintenantClient);

            // Only Coupure records whose third Arc component exceeds 1 can join a chain.
            if (sillon.Genre == CasseTrace.Coupure && sillon.Arc is (float DiX, float DiY, float Long))
            {
                foreach (SillonVu o in liste)
                {
                    // An earlier unchained Coupure with the same start, Demi and K, and a
                    // direction dot product of at least 0.999, gets the new record as its Suivant.
                    // If the directions are unit vectors, that is within about 2.6 degrees.
                    // DessinerSillons later drops the earlier record once its successor is built.
                    if (o.Suivant == null && o.Genre == CasseTrace.Coupure && Long > 1
                        && MathF.Abs(o.X0 - sillon.X0) < .5f && MathF.Abs(o.Y0 - sillon.Y0) < .5f
                        && MathF.Abs(o.Demi - sillon.Demi) < .5f && MathF.Abs(o.K - sillon.K) <= 1e-5f
                        && (o.Arc.Item1 * DiX) + (o.Arc.Item2 * DiY) >= 0.999f)
                    {
                        o.Suivant = sillon;
                    }
                }
            }

            liste.Add(sillon);
            Changer(paquet.MapId, -1);
        }

        // Presser and CasseChangee run after the lock is released.
        Presser();
        MapInstance.Get(paquet.MapId)?.CasseChangee();
    }

    /// <summary>
    /// Reconciles a map's records with a full snapshot. A matching record is reused and keeps its
    /// built textures and start time. Unmatched packets become new records, and left-over old
    /// records are freed. Demi and K are normalised the same way Nouveau does, so a record built
    /// from an equal packet matches.
    /// </summary>
    private static void RecevoirSillons(Guid carte, CasseSillonPacket[] paquets, long maintenant)
    {
        lock (Verrou)
        {
            List<SillonVu> precedents = SillonsVus.GetValueOrDefault(carte) ?? new List<SillonVu>();
            List<SillonVu> nouveaux = new List<SillonVu>();

            foreach (CasseSillonPacket sillon in paquets)
            {
                SillonVu pareil = precedents.FirstOrDefault(s => s.Genre == sillon.Genre && MathF.Abs(s.X0 - sillon.X0) < 0.5f && MathF.Abs(s.Y0 - sillon.Y0) < 0.5f && MathF.Abs(s.X1 - sillon.X1) < 0.5f && MathF.Abs(s.Y1 - sillon.Y1) < 0.5f && MathF.Abs(s.Demi - (sillon.Demi > 1 ? sillon.Demi : DemiTranchee)) < 0.5f && MathF.Abs(s.K - (float.IsFinite(sillon.K) ? sillon.K : 0f)) <= 1e-5f);

                if (pareil != null)
                {
                    // Removing the match lets a duplicate packet match only a different record.
                    precedents.Remove(pareil);
                    nouveaux.Add(pareil);
                }
                else
                {
                    nouveaux.Add(Nouveau(sillon, maintenant));
                }
            }

            foreach (SillonVu o in precedents)
            {
                o.Liberer();
            }

            // An empty snapshot removes the map's entry entirely.
            if (nouveaux.Count == 0)
            {
                SillonsVus.Remove(carte);
            }
            else
            {
                SillonsVus[carte] = nouveaux;
            }
        }
    }

    /// <summary>Un souvenir dessinable à la date du client.</summary>
    private static SillonVu Nouveau(CasseSillonPacket p, long maintenant)
    {
        // Only Coupure ages are clamped to zero. Other kinds may have a negative age, which puts
        // Debut in the future, and DessinerSillons waits until then.
        int age = p.Genre != CasseTrace.Coupure ? p.AgeMs : Math.Max(0, p.AgeMs);
        // For example, with maintenant 10000, age 300 and VieMs 500, Debut is 9700 and Fin is
        // 10700, since lifetimes are at least 1000 ms.
        float k = p.Genre == CasseTrace.Coupure && float.IsFinite(p.K) ? p.K : 0;

        return new SillonVu
        {
            X0 = p.X0,
            Y0 = p.Y0,
            X1 = p.X1,
            Y1 = p.Y1,
            K = k,
            Arc = ArcDuRayon.DepuisLaCorde(p.X0, p.Y0, p.X1, p.Y1, k),
            Demi = p.Genre == CasseTrace.Coupure ? p.Demi > 1 ? p.Demi : DemiTranchee : Math.Max(0.5f, p.Demi),
            Debut = maintenant - age,
            Fin = maintenant - age + Math.Max(1000, p.VieMs),
            Genre = p.Genre,
            RevelerMs = Math.Max(0, p.RevelerMs),
            Courbe = p.Courbe,
        };
    }

    /// <summary>
    /// Returns each record's offset, size and mask where a mask exists and Froid is built. With no
    /// such record it returns null rather than an empty list.
    /// </summary>
    internal static List<(int Gauche, int Haut, int L, int H, byte[] Masque)> MasquesDuSol(Guid carte)
    {
        lock (Verrou)
        {
            if (!SillonsVus.TryGetValue(carte, out List<SillonVu> liste) || liste.Count == 0)
            {
                return null;
            }

            List<(int, int, int, int, byte[])> masques = null;

            foreach (SillonVu s in liste)
            {
                if (s.Masque is byte[] m && s.Froid != null)
                {
                    (masques ??= new List<(int, int, int, int, byte[])>()).Add((s.Gauche, s.Haut, s.MasqueL, s.MasqueH, m));
                }
            }

            return masques;
        }
    }

    /// <summary>
    /// masques must not be null. A point counts as covered when the mask's alpha byte at the local
    /// pixel is non-zero.
    /// </summary>
    internal static bool SousUnSillon(List<(int Gauche, int Haut, int L, int H, byte[] Masque)> masques, int x, int y)
    {
        foreach ((int g, int h, int ml, int mh, byte[] m) in masques)
        {
            int px = x - g, py = y - h;

            if (px < 0 || py < 0 || px >= ml || py >= mh)
            {
                continue;
            }

            int i = (((py * ml) + px) * 4) + 3;

            if (m[i] != 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns a copy holding only unexpired Coupure records that have no Suivant.
    /// </summary>
    internal static List<SillonVu> SillonsDe(Guid carte)
    {
        long maintenant = Global.Milliseconds;

        lock (Verrou)
        {
            return SillonsVus.TryGetValue(carte, out List<SillonVu> liste)
                ? liste.Where(s => s.Fin > maintenant && s.Genre == CasseTrace.Coupure && s.Suivant == null).ToList()
                : new List<SillonVu>();
        }
    }

    /// <summary>
    /// Under the lock, drops records that have expired or whose successor is already built or Vide,
    /// then copies the list and draws outside the lock.
    /// </summary>
    internal static void DessinerSillons(MapInstance carte)
    {
        long maintenant = Global.Milliseconds;
        List<SillonVu> sillons;

        lock (Verrou)
        {
            if (!SillonsVus.TryGetValue(carte.Id, out List<SillonVu> liste) || liste.Count == 0)
            {
                return;
            }

            foreach (SillonVu p in liste.Where(s => s.Fin <= maintenant || (s.Suivant is SillonVu x && (x.Froid != null || x.Vide))).ToList())
            {
                p.Liberer();
                liste.Remove(p);
            }

            sillons = liste.ToList();
        }

        int compteFroid = 0;

        foreach (SillonVu s in sillons)
        {
            if (s.Genre != CasseTrace.Coupure && maintenant < s.Debut)
            {
                continue;
            }

            // compteFroid only increments once the first two tests pass. So only the first
            // unbuilt, non-Vide record is built in each call, which spreads texture creation
            // across frames.
            if (s.Froid == null && !s.Vide && compteFroid++ == 0)
            {
                if (s.Genre == CasseTrace.Coupure)
                {
                    FabriquerSillon(carte, s);
                }
                else
                {
                    FabriquerTrace(carte, s);
                }
            }

            if (s.Froid is IGameTexture texture)
            {
                if (s.Genre != CasseTrace.Coupure)
                {
                    DessinerTrace(carte, s, texture, maintenant);
                    continue;
                }

                Graphics.DrawGameTexture(texture, (float)(carte.X + s.Gauche), (float)(carte.Y + s.Haut), null, GameBlendModes.Add);

                if (!AvecDessus)
                {
                    float chaleur = Chaleur(s, maintenant);

                    // Below 0.004 the tint component (int)(255 × chaleur) would be at most 1, so
                    // the overlay is skipped.
                    if (chaleur > 0.004f && s.Chaud is IGameTexture chaud)
                    {
                        Graphics.DrawGameTexture(
                            chaud,
                            new FloatRect(0, 0, chaud.Width, chaud.Height),
                            new FloatRect(carte.X + s.Gauche, carte.Y + s.Haut, chaud.Width, chaud.Height),
                            new Color((int)(255 * chaleur), 255, 255, 255),
                            null,
                            GameBlendModes.Add
                        );
                    }
                }
            }
        }
    }
}
