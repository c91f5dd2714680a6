/*
 * Draws the short-lived effects of a falling or burning piece (smoke puffs, a dust burst, a white
 * flash) and computes an ember glow strength, all as pure functions of a time T in seconds, so any
 * frame can be redrawn from stored start times. The textures these effects use are painted in code
 * into pixel arrays, turned into textures through Renderer and kept in static fields or caches
 * after first use. Flame strips pass through a chain: FaireBande lays out tongues, Langue builds
 * each outline, CourbeFermee smooths it, Remplir rasterizes it with antialiasing into
 * premultiplied floats, and Octets converts the result to straight bytes. Variation comes from
 * Hash01 and Mulberry seeds, so the same seed gives the same picture each time. BraisesDe scans a
 * map image once for red pixels to build an ember glow texture and a list of ember clusters.
 */
using System.Diagnostics.CodeAnalysis;

using Intersect.Client.Core;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using GameBlendModes = Intersect.Client.Framework.Graphics.GameBlendModes;
using Intersect.Config;
using static Intersect.Client.Core.Graphics;

namespace Intersect.Client.Maps;

public static partial class Casse
{
    // ────────────────────────────────────────────────────────────────────────
    // Les effets du moment : fumée, poussière de la chute, flash, lueur des braises.
    // ────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// La fumée : une bouffée toutes les 0,17 s entre le début et la fin de l'émission,
    /// chaude tant que le feu brûle, froide (une sur deux, plus petite, plus pâle) ensuite.
    /// Chaque bouffée monte et dérive 3,6 s au plus.
    /// </summary>
    private static void DessinerFumee(Fumee e, double T)
    {
        // Only puffs born inside the emission window [P0, W1] and within the last 3.6 s, the
        // longest life, can be visible, so births are limited to that interval.
        var debut = Math.Max(e.P0, T - 3.6);
        var fin = Math.Min(e.W1, T);

        // The window is empty when T is before P0 or more than 3.6 s after W1.
        if (debut > fin)
        {
            return;
        }

        // Births sit on a fixed 0.17 s grid counted from time zero, so a puff keeps its index c,
        // and with it its hashes, across frames. Example: T = 10, P0 = 0, W1 = 20 gives debut 6.4
        // and fin 10, so c runs from 38 to 58 (9.86 s); 59 would be born at 10.03 s, after fin.
        for (var c = (long)Math.Ceiling(debut / 0.17); c * 0.17 <= fin; c++)
        {
            var naissance = c * 0.17;
            var age = T - naissance;
            var feu = naissance < e.P1;

            // After P1 only even indices are kept, which halves the rate to one puff every 0.34 s.
            if (!feu && c % 2 != 0)
            {
                continue;
            }

            // Two per-puff values in [0, 1), seeded from the emitter seed and the index; the
            // different multipliers give the two draws different inputs.
            var h1 = Hash01(e.Graine * 7919L + c * 131L);
            var h2 = Hash01(e.Graine * 104729L + c * 17L);
            // Cold puffs live 2.88 s instead of 3.6 s, so k reaches 1 sooner and they vanish
            // earlier.
            var vie = feu ? 3.6 : 3.6 * 0.8;
            var k = age / vie;

            if (k >= 1 || age < 0)
            {
                continue;
            }

            var echelle = e.Echelle * (feu ? 1 : 0.6);
            // The growth term saturates at k = 1/1.3, about 77 % of the life, and the size is
            // constant after that.
            var taille = echelle * (0.22 + 0.78 * Adoucir(Math.Min(1, k * 1.3)));
            // The horizontal position combines a random offset of up to ±3 scaled px, a drift
            // toward positive x of 8 to 14 px per second whose speed ramps up over the first 1.25
            // s, and a ±2 px sine wobble.
            var x = e.X + (h1 - 0.5) * 6 * echelle + age * (8 + 6 * h2) * echelle * Math.Min(1, age * 0.8) + Math.Sin(age * 1.7 + h1 * 6) * 2 * echelle;
            // The puff rises 17 to 25 scaled px per second, and its rise is reduced by up to a
            // quarter as k approaches 1.
            var y = e.Y - age * (17 + 8 * h1) * echelle * (1 - 0.25 * k);
            // Opacity fades in over the first 0.25 s and then falls as (1 - k)^1.3 to zero at the
            // end of life. Example: a hot puff at age 1.8 s (k = 0.5) gets 0.5 × 1 × 0.5^1.3 ≈
            // 0.20.
            var alpha = (feu ? 0.5 : 0.26) * Math.Min(1, age / 0.25) * Math.Pow(1 - k, 1.3);
            // c % 3 cycles the three sprite variants, so neighbouring puffs differ.
            var image = (feu ? BouffeesFeu : BouffeesFroid)[c % 3];

            if (image == null)
            {
                continue;
            }

            // The sprites are 40 px squares. The destination is the same square scaled, centred on
            // x and raised so that 55 % of it lies above y.
            var cote = (float)(40 * taille);
            // Color takes alpha first. Only alpha varies; RGB stays white so the sprite keeps its
            // own colours.
            DrawGameTexture(
                image,
                new FloatRect(0, 0, 40f, 40f),
                new FloatRect((float)x - cote / 2, (float)y - cote * 0.55f, cote, cote),
                new Color((int)(255 * Math.Clamp(alpha, 0, 1)), 255, 255, 255),
                null,
                GameBlendModes.Add
            );
        }
    }

    /// <summary>
    /// La gerbe de poussière de la chute : une bouffée tous les 6 px de la longueur
    /// couchée (entre 16 et 40), qui s'écarte de part et d'autre et s'efface en 2,8 s.
    /// </summary>
    private static void DessinerPoussiere(Poussiere e, double T)
    {
        // The burst is drawn from 0.05 s before the fall time until 2.8 s after it.
        var age = T - e.T;

        if (age < -0.05 || age > 2.8)
        {
            return;
        }

        // One puff per 6 px of span, clamped to 16–40. A 150 px span gives 25 puffs, a 300 px span
        // gives 40 and a 60 px span gives 16.
        var n = (int)Math.Round(Math.Clamp((e.X1 - e.X0) / 6f, 16f, 40f));
        // Negative ages are clamped to 0, so motion and k start at the fall time.
        var k = Math.Max(0, age) / 2.8;
        // 70 % of the height between Y and Haut is the furthest the eased lift can raise a puff.
        var montee = (e.Y - e.Haut) * 0.7;

        for (var f = 0; f < n; f++)
        {
            var h1 = Hash01(e.Graine + f * 131L);
            var h2 = Hash01(e.Graine * 7L + f * 17);
            var h3 = Hash01(e.Graine * 3L + f * 29);
            // A hash sends each puff either left or right, so the burst spreads both ways.
            var sens = h3 < 0.5 ? -1 : 1;
            // Puffs start evenly spaced at the middle of each 1/n slot of the span, jittered by ±6
            // px, then move sideways at 14 to 40 px per second.
            var x = e.X0 + (e.X1 - e.X0) * (f + 0.5) / n + (h1 - 0.5) * 12 + sens * Math.Max(0, age) * (14 + 26 * h2);
            // A puff starts 6 px above Y and is lifted by up to montee × h2 over the first third
            // of its life. It also rises a further 8 to 18 px per second.
            var y = e.Y - 6f - montee * h2 * Adoucir(Math.Min(1, k * 3)) - Math.Max(0, age) * (8 + 10 * h1);
            // The growth term saturates at 62.5 % of the life.
            var taille = 0.7 + 1.1 * Adoucir(Math.Min(1, k * 1.6));
            var cote = (float)(40 * taille);
            // The fade-in spans 0.1 s starting at -0.05 s, so full opacity comes at +0.05 s. The
            // peak is 0.78, which decays to zero at 2.8 s.
            var alpha = 0.78 * Math.Pow(1 - k, 1.1) * Math.Min(1, (age + 0.05) / 0.1);
            var image = BouffeesPoussiere[f % 3];

            if (image == null)
            {
                continue;
            }

            DrawGameTexture(
                image,
                new FloatRect(0, 0, 40f, 40f),
                new FloatRect((float)x - cote / 2, (float)y - cote * 0.55f, cote, cote),
                new Color((int)(255 * Math.Clamp(alpha, 0, 1)), 255, 255, 255),
                null,
                GameBlendModes.Add
            );
        }
    }

    /// <summary>Le flash de la chute : le halo blanc, qui s'éteint en 0,3 s.</summary>
    private static void DessinerFlash((float X, float Y, double Depuis, float Rayon) f, double T)
    {
        // The flash lasts only the first 0.3 s after Depuis.
        var age = T - f.Depuis;

        if (age < 0 || age >= 0.3)
        {
            return;
        }

        // HaloBlanc builds its texture on first use. Without a renderer it is null and nothing is
        // drawn.
        var halo = HaloBlanc;

        if (halo == null)
        {
            return;
        }

        // The alpha fades linearly from 0.9. At age 0.15 s it is 0.45, which gives 114 of 255.
        var alpha = 0.9 * (1 - age / 0.3);
        // The whole halo texture is stretched over a square of side 2 × Rayon centred on the
        // point.
        DrawGameTexture(
            halo,
            new FloatRect(0, 0, halo.Width, halo.Height),
            new FloatRect(f.X - f.Rayon, f.Y - f.Rayon, f.Rayon * 2, f.Rayon * 2),
            new Color((int)(255 * alpha), 255, 255, 255),
            null,
            GameBlendModes.None
        );
    }

    /// <summary>
    /// La lueur des braises d'une partie brûlée : pleine quelques secondes (selon l'humeur
    /// du lieu), qui décline jusqu'à 0,12 à 30 s, tient jusqu'à 60 s puis s'éteint à 75 s.
    /// Elle respire lentement et frissonne, déphasée selon le pied.
    /// </summary>
    private static float? LueurDesBraises(Guid carte, int objet, int partie, float px, float py, double T)
    {
        // Only a piece in the burned state glows; any other state, or no state, yields null.
        var etat = EtatDe(carte, objet, partie);

        if (etat == null || etat.Etat != CasseEtat.Brulee)
        {
            return null;
        }

        var depuis = Secondes(etat.Depuis);

        // Outside the 75 s life, before or after, there is no glow.
        if (T < depuis || T - depuis > 75)
        {
            return null;
        }

        // The full-strength period depends on the mood at the foot: 9 s for Feu, 5 s for Braise
        // and 2 s otherwise.
        var plein = depuis + (HumeurDe(px, py) switch
        {
            Humeur.Feu => 9,
            Humeur.Braise => 5,
            _ => 2,
        });
        var tiede = depuis + 30;
        // Strength is piecewise. Example with a 2 s full period: 16 s after the burn it is 1 -
        // 14/28 = 0.5. The linear fall reaches the 0.12 floor at about 26.6 s, and at 67.5 s the
        // strength is 0.12 × (1 - 7.5/15) = 0.06.
        var force = T < plein ? 1.0
            : T < tiede ? Math.Max(0.12, 1 - (T - plein) / (tiede - plein))
            : T < depuis + 60 ? 0.12
            : 0.12 * (1 - (T - depuis - 60) / 15);

        // A phase taken from the foot position keeps neighbouring pieces from pulsing in step.
        var phase = HachePied(px, py, 50) * 6;
        // The breathing repeats about every 4.2 s. The shiver repeats about every 0.94 s and only
        // scales the value between 0.76 and 1.
        var souffle = 0.5 + 0.5 * Math.Sin(T * 1.5 + phase);
        var frisson = 0.88 + 0.12 * Math.Sin(T * 6.7 + phase * 2);

        // The base lies between 0.06 and 0.36. It is multiplied by the shiver, the strength and a
        // 0.5 s fade-in from the burn time, so the result stays at or below 0.36.
        return (float)Math.Clamp((0.06 + 0.3 * souffle) * frisson * force * Math.Min(1, (T - depuis) / 0.5), 0, 1);
    }

    /// <summary>Un nombre de [0, 1) tiré d'un entier, toujours le même pour le même entier.</summary>
    private static double Hash01(long n)
    {
        // Only the low 32 bits of n are used, so inputs that differ by a multiple of 2^32 give the
        // same value. The XOR, multiplies and shift-XORs mix the bits, and the uint arithmetic
        // wraps.
        var h = ((uint)n ^ 0x9E3779B9u) * 0x85EBCA6Bu;
        h ^= h >> 13;
        h *= 0xC2B2AE35u;
        h ^= h >> 16;

        // Dividing by 2^32 maps the whole uint range onto [0, 1); even 2^32 - 1 stays below 1.
        return h / 4294967296.0;
    }

    // ────────────────────────────────────────────────────────────────────────
    // Les bandes de feu — cinq tailles, huit images chacune, construites à la demande.
    // ────────────────────────────────────────────────────────────────────────
    #region Bandes

    private static Flamme Moindre(Flamme f) => f switch
    {
        Flamme.XL => Flamme.L,
        Flamme.L => Flamme.M,
        Flamme.M => Flamme.S,
        _ => f,
    };

    /// <summary>
    /// Each size's strip is built on first request and kept in _bandes, indexed by the enum value.
    /// </summary>
    private static Bande BandeDe(Flamme f)
    {
        _bandes ??= new Bande[5];
        // The ref points into the array slot, so the ??= below stores the new strip in the cache
        // itself.
        ref var garde = ref _bandes[(int)f];

        // The arguments are width, height, tongue count and seed. The default case covers any
        // other value with its own seed, so its textures get distinct names.
        return garde ??= f switch
        {
            Flamme.S => FaireBande(5f, 7f, 2, 11),
            Flamme.M => FaireBande(9f, 11f, 3, 23),
            Flamme.L => FaireBande(14f, 17f, 5, 37),
            Flamme.XL => FaireBande(18f, 30f, 6, 53),
            _ => FaireBande(13f, 8f, 4, 71),
        };
    }

    /// <summary>
    /// Une bande : huit images de <paramref name="n"/> langues tirées de la graine, peintes
    /// couche par couche, de la plus froide à la plus chaude, puis effacées vers le pied.
    /// </summary>
    private static Bande FaireBande(float largeur, float hauteur, int n, int graine)
    {
        // The width adds 7 px of margin on each side for drift and flank bulge, and the height
        // allows for tall tongues. Example for S (5, 7): L = 19, H = 16, with the foot at row 14.
        var L = (int)Math.Ceiling(largeur + 14);
        var H = (int)Math.Ceiling(hauteur * 1.8 + 3);
        var pied = H - 2;
        var band = new Bande { L = L, H = H, Pied = pied };

        // Eight frames. theta goes once around a full turn, so the sine terms of frame 7 lead back
        // toward frame 0 and the animation loops. Each frame gets its own seed, graine + j × 97,
        // for the small random jitter.
        for (var j = 0; j < 8; j++)
        {
            var rg = new Mulberry(graine + j * 97);
            var theta = j * 2 * Math.PI / 8;
            var tiges = new (float X, float Sommet, float T, float L, float W)[n];

            for (var t = 0; t < n; t++)
            {
                // f spreads the tongues from 0 to 1 across the width; a single tongue sits in the
                // middle.
                var f = n == 1 ? 0.5 : t / (double)(n - 1);
                // The height factor is about 1 ± 0.38: it varies with the frame angle and adds
                // ±0.06 of random jitter.
                var T = 1 + 0.22 * Math.Sin(theta + t * 2.3) + 0.1 * Math.Sin(theta * 2 + t * 0.7) + (rg.Suivant() - 0.5) * 0.12;
                // Even tongues are tall (1.18) and odd ones short (0.72).
                var L2 = t % 2 == 0 ? 1.18 : 0.72;
                // Edge tongues are up to 30 % shorter (rond). Their base is also raised by up to
                // 30 % of the height, growing quadratically with distance from the centre (sy),
                // which gives a domed outline.
                var rond = 1 - 0.3 * Math.Abs(f - 0.5) * 2;
                var G = Math.Abs(f - 0.5) * 2;
                var sy = pied - G * G * hauteur * 0.3;
                var sx = L / 2.0 + (f - 0.5) * largeur;
                var h = hauteur * T * L2 * rond;
                var derive = 2 * Math.Sin(theta + t * 1.7) + (f - 0.5) * 2 + (rg.Suivant() - 0.5) * 0.8;
                // Even tongues are narrower (55 % of their share of the width) and odd ones wider
                // (80 %), each plus 0.8 px.
                var w = largeur / n * (t % 2 == 0 ? 0.55 : 0.8) + 0.8;
                tiges[t] = ((float)sx, (float)sy, (float)h, (float)derive, (float)w);
            }

            // The pixels are premultiplied RGBA floats, with zero meaning fully transparent.
            var px = new float[L * H * 4];

            // Each layer is painted over every tongue before the next layer starts, so later
            // layers sit on top. Item1 scales height and drift, Item2 scales width, Items 3 to 5
            // are the RGB and Items 6 and 7 the alpha range.
            foreach (var b in CouchesDuFeu)
            {
                foreach (var t in tiges)
                {
                    Langue(px, L, H, t.X, t.Sommet, t.T * b.Item1, t.L * b.Item1, t.W * b.Item2, b);
                }
            }

            // Effacement en trapèze vers le pied : 35 % de la hauteur, 3 px au moins.
            var eff = pied - Math.Max(3, hauteur * 0.35f);

            // e goes from 0 at row eff to 1 at pied + 1, and z = 1 - 0.85e, so rows at and below
            // the foot keep 15 %. Example for S: eff = 14 - 3 = 11, so row 14 gives e = 0.875 and
            // z ≈ 0.26.
            for (var y = 0; y < H; y++)
            {
                var e = Math.Clamp((y + 0.5f - eff) / (pied + 1 - eff), 0f, 1f);
                var z = 1f + -0.85f * e;

                for (var x = 0; x < L; x++)
                {
                    var i = (y * L + x) * 4;
                    // All four channels are scaled together, which keeps the premultiplied colour
                    // consistent; after Octets only the alpha drops.
                    px[i] *= z;
                    px[i + 1] *= z;
                    px[i + 2] *= z;
                    px[i + 3] *= z;
                }
            }

            // Each texture is named by seed and frame. Without a renderer the frame is null.
            band.Images[j] = Renderer?.CreateTextureFromPixels($"casse/feu/{graine}/{j}", L, H, Octets(px), null);
        }

        return band;
    }

    /// <summary>
    /// Une langue : le contour — le pied, les flancs à trois dixièmes et au col, la pointe
    /// déportée de <paramref name="derive"/> à <paramref name="h"/> — passé par
    /// <see cref="CourbeFermee"/> et empli de la teinte de la couche, l'alpha allant
    /// du bas vers la pointe entre les deux bornes de la couche.
    /// </summary>
    private static void Langue(float[] px, int W, int H, float fx, float fy, float h, float derive, float w, (float, float, float, float, float, float, float) couche)
    {
        // The neck points lean by 12 % and 55 % of the drift and the tip by all of it, so the
        // tongue bends progressively.
        var col1x = fx + derive * 0.12f;
        var col1y = fy - h * 0.30f;
        var col2x = fx + derive * 0.55f;
        var col2y = fy - h * 0.68f;
        (float X, float Y)[] pts =
        {
            (fx - w, fy), (col1x - w * 1.08f, col1y), (col2x - w * 0.5f, col2y), (fx + derive, fy - h),
            (col2x + w * 0.5f, col2y), (col1x + w * 1.08f, col1y), (fx + w, fy),
        };
        // The seven points are the base corners at ±w, the flanks widened to 1.08w at 30 % of the
        // height, the neck narrowed to 0.5w at 68 %, and the tip.
        var c = CourbeFermee(pts, 0.5f);
        // The alpha ramp runs from 1 px below the base to 1 px past the tip; haut is the larger y.
        var haut = fy + 1;
        var bas = fy - h - 1;

        Remplir(px, W, H, c, y =>
        {
            // f is 0 at the base and 1 at the tip, measured at pixel-row centres. Alpha is
            // interpolated from Item6 to Item7 on the 0–255 scale, then scaled to 0–1.
            var f = Math.Clamp((haut - (y + 0.5f)) / (haut - bas), 0f, 1f);
            return (couche.Item6 + ((couche.Item7 - couche.Item6) * f)) / 255f;
        }, couche.Item3 / 255f, couche.Item4 / 255f, couche.Item5 / 255f);
    }

    /// <summary>
    /// La cardinale fermée : dix pas par segment, les tangentes prises aux voisins
    /// (selon la tension), le départ repris à l'arrivée.
    /// </summary>
    private static List<(float X, float Y)> CourbeFermee((float X, float Y)[] p, float tension)
    {
        // Each segment b→d takes its tangents from the previous point a and the next point e,
        // wrapping around the closed list.
        var n = p.Length;
        // The list starts with p[0], and the last segment ends at p[0] again, so it holds n × 10 +
        // 1 points: 71 for Langue's seven.
        var c = new List<(float X, float Y)>(n * 10 + 1) { p[0] };

        for (var i = 0; i < n; i++)
        {
            (float X, float Y) a = p[(i - 1 + n) % n], b = p[i], d = p[(i + 1) % n], e = p[(i + 2) % n];
            // The Bézier control points are offset by the neighbour chord × tension / 3. At a
            // tension of 0.5 that is a sixth of the chord.
            var c1x = b.X + ((d.X - a.X) * tension / 3);
            var c1y = b.Y + ((d.Y - a.Y) * tension / 3);
            var c2x = d.X - ((e.X - b.X) * tension / 3);
            var c2y = d.Y - ((e.Y - b.Y) * tension / 3);

            // s runs from 1 to 10, so a segment's start, already added as the previous segment's
            // end, is not duplicated.
            for (var s = 1; s <= 10; s++)
            {
                var t = s / 10f;
                var m = 1 - t;
                c.Add(((float)(m * m * m * b.X + 3 * m * m * t * c1x + 3 * m * t * t * c2x + t * t * t * d.X),
                    (float)(m * m * m * b.Y + 3 * m * m * t * c1y + 3 * m * t * t * c2y + t * t * t * d.Y)));
            }
        }

        return c;
    }

    /// <summary>
    /// Remplissage pair-impair d'un contour fermé, quatre sous-rangées par pixel. La
    /// couverture de chaque pixel, pondérée par <paramref name="alphaDeLaRangee"/>, se
    /// fond sur ce qui est déjà peint.
    /// </summary>
    private static void Remplir(float[] px, int W, int H, List<(float X, float Y)> contour, Func<int, float> alphaDeLaRangee, float r, float g, float b)
    {
        // The outline's vertical extent limits the rows scanned, clipped to the image.
        float minY = float.MaxValue, maxY = float.MinValue;

        foreach (var (_, y) in contour)
        {
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
        }

        var yMin = Math.Max(0, (int)Math.Floor(minY));
        var yMax = Math.Min(H - 1, (int)Math.Ceiling(maxY));
        // extent accumulates per-pixel coverage for one row; nuds holds the edge crossings of one
        // sub-row.
        var extent = new float[W];
        var nuds = new List<float>(16);

        for (var y = yMin; y <= yMax; y++)
        {
            Array.Clear(extent);

            for (var s = 0; s < 4; s++)
            {
                // The four sub-rows sit at 1/8, 3/8, 5/8 and 7/8 of the pixel.
                var yy = y + (s + 0.5f) / 4;
                nuds.Clear();

                for (var i = 0; i < contour.Count; i++)
                {
                    var (x0, y0) = contour[i];
                    var (x1, y1) = contour[(i + 1) % contour.Count];

                    // The half-open test counts a vertex lying exactly on a sub-row once. It also
                    // skips horizontal edges, whose division would be by zero.
                    if ((y0 <= yy && y1 > yy) || (y1 <= yy && y0 > yy))
                    {
                        nuds.Add(x0 + (yy - y0) / (y1 - y0) * (x1 - x0));
                    }
                }

                // Once sorted, the crossings pair up into inside spans under the even-odd rule.
                nuds.Sort();

                for (var i = 0; i + 1 < nuds.Count; i += 2)
                {
                    var gx = Math.Max(0, nuds[i]);
                    var gy = Math.Min((float)W, nuds[i + 1]);

                    // Each span adds its length inside each pixel, divided by the four sub-rows.
                    // Example: a span from 2.3 to 4.6 adds 0.7/4, 1/4 and 0.6/4 to pixels 2, 3 and
                    // 4.
                    for (var f = (int)Math.Floor(gx); f < gy && f < W; f++)
                    {
                        var entree = Math.Min(gy, f + 1) - Math.Max(gx, f);

                        if (entree > 0)
                        {
                            extent[f] += entree / 4;
                        }
                    }
                }
            }

            var k = alphaDeLaRangee(y);

            for (var x = 0; x < W; x++)
            {
                // Overlapping spans can push coverage past 1, hence the cap.
                var a = Math.Min(1f, extent[x]) * k;

                if (a <= 0)
                {
                    continue;
                }

                var i = (y * W + x) * 4;
                // This is premultiplied source-over blending: new = colour × a + old × (1 - a),
                // and the same for alpha.
                px[i] = (r * a) + (px[i] * (1 - a));
                px[i + 1] = (g * a) + (px[i + 1] * (1 - a));
                px[i + 2] = (b * a) + (px[i + 2] * (1 - a));
                px[i + 3] = a + (px[i + 3] * (1 - a));
            }
        }
    }

    /// <summary>Octets droits : la teinte prémultipliée redivisée par l'alpha.</summary>
    private static byte[] Octets(float[] px)
    {
        // The array is fresh, so fully transparent pixels stay all zero.
        var o = new byte[px.Length];

        for (var i = 0; i < px.Length; i += 4)
        {
            var a = Math.Clamp(px[i + 3], 0f, 1f);

            if (a <= 0)
            {
                continue;
            }

            // Dividing by alpha restores the straight colour, and adding 0.5 rounds to the nearest
            // byte.
            o[i] = (byte)Math.Clamp(px[i] / a * 255 + 0.5f, 0, 255);
            o[i + 1] = (byte)Math.Clamp(px[i + 1] / a * 255 + 0.5f, 0, 255);
            o[i + 2] = (byte)Math.Clamp(px[i + 2] / a * 255 + 0.5f, 0, 255);
            o[i + 3] = (byte)Math.Clamp(a * 255 + 0.5f, 0, 255);
        }

        return o;
    }

    #endregion

    // ────────────────────────────────────────────────────────────────────────
    // Le halo — dégradé radial de 64 px, clipé au rayon, construit une seule fois.
    // ────────────────────────────────────────────────────────────────────────
    private static IGameTexture? Halo(ref IGameTexture? garde, string nom, byte r, byte g, byte b)
    {
        // The halo is built once per cache field. When there is no renderer, the null result is
        // stored and the build is retried on the next call.
        if (garde != null)
        {
            return garde;
        }

        var s = CoupeDuTronc;
        var px = new byte[s * s * 4];

        for (var y = 0; y < s; y++)
        {
            for (var x = 0; x < s; x++)
            {
                // Pixel-centre coordinates are normalised to -1..1 around the image centre.
                var dx = (x + 0.5f - (s / 2f)) / (s / 2f);
                var dy = (y + 0.5f - (s / 2f)) / (s / 2f);
                var rr = MathF.Sqrt((dx * dx) + (dy * dy));

                // Pixels outside the inscribed circle stay transparent.
                if (rr >= 1)
                {
                    continue;
                }

                // The colour is constant and only alpha varies. Example: halfway to the edge, (1 -
                // 0.5)^2.4 ≈ 0.19, giving alpha 48.
                var o = ((y * s) + x) * 4;
                px[o] = r;
                px[o + 1] = g;
                px[o + 2] = b;
                // Puissance 2,4 : un bord diffus, sans marche.
                px[o + 3] = (byte)(255 * MathF.Pow(1 - rr, 2.4f));
            }
        }

        return garde = Renderer?.CreateTextureFromPixels("casse/halo/" + nom, s, s, px, null);
    }

    private static IGameTexture? HaloChaud => Halo(ref _haloChaud, "chaud", 255, 190, 100);

    private static IGameTexture? HaloBlanc => Halo(ref _haloBlanc, "blanc", 225, 245, 255);

    // ────────────────────────────────────────────────────────────────────────
    // Les bouffées — trois images de 40 px par teinte : un lobe central et quatre
    // lobes tirés au-dessus, en trois tons (clair en haut à gauche, sombre en bas
    // à droite), le bord semi-transparent et grignoté par endroits.
    // ────────────────────────────────────────────────────────────────────────
    private static IGameTexture[] BouffeesFeu => _bouffeesFeu ??= Bouffees(
        new (byte, byte, byte)[] { (104, 96, 92), (74, 68, 66), (52, 47, 46) }, 5, "feu");

    /// <summary>
    /// The array is built on the first call and then cached. Each tint has its own seed and texture
    /// name.
    /// </summary>
    private static IGameTexture[] BouffeesFroid => _bouffeesFroid ??= Bouffees(
        new (byte, byte, byte)[] { (176, 174, 176), (144, 142, 146), (116, 114, 120) }, 9, "froid");

    private static IGameTexture[] BouffeesPoussiere => _bouffeesPoussiere ??= Bouffees(
        new (byte, byte, byte)[] { (228, 216, 192), (202, 188, 162), (170, 154, 130) }, 13, "poussiere");

    private static IGameTexture[] Bouffees(
        (byte R, byte V, byte B)[] tons,
        int graine,
        string nom
    )
    {
        // Three variants, each with its own seed, graine + k × 31.
        var anneaux = new IGameTexture[3];

        for (var k = 0; k < 3; k++)
        {
            var rg = new Mulberry(graine + k * 31);
            // The central lobe is at (20, 23) with radius 10.5, inside a 40 px square.
            var lobes = new List<(double X, double Y, double R)> { (20, 23, 10.5) };

            // A point counts as inside if it falls within any lobe.
            bool Dedans(int x, int y) =>
                lobes.Any(t => (x - t.X) * (x - t.X) + (y - t.Y) * (y - t.Y) <= t.R * t.R);

            for (var l = 0; l < 4; l++)
            {
                // The angle lies between -0.92π and -0.08π, so, with y pointing down, the extra
                // lobes sit above the centre. They are stretched 1.25× sideways, placed 7 to 11 px
                // out, with radii from 5.5 to 9.
                var angle = -Math.PI * (0.08 + 0.84 * rg.Suivant());
                var portee = 7 + rg.Suivant() * 4;
                lobes.Add((20 + Math.Cos(angle) * portee * 1.25, 23 + Math.Sin(angle) * portee, 5.5 + rg.Suivant() * 3.5));
            }

            const int cote = 40;
            var px = new byte[cote * cote * 4];

            for (var y = 0; y < cote; y++)
            {
                for (var x = 0; x < cote; x++)
                {
                    if (!Dedans(x, y))
                    {
                        continue;
                    }

                    // A border pixel has at least one 4-neighbour outside the shape.
                    var bord = !Dedans(x - 1, y) || !Dedans(x + 1, y) || !Dedans(x, y - 1) || !Dedans(x, y + 1);

                    // A position hash drops about 40 % of the border pixels, the same ones on
                    // every build. Kept border pixels get alpha 150.
                    if (bord && Hash01(x * 31 + y * 17 + k * 7 + graine) < 0.4)
                    {
                        continue;
                    }

                    // A pixel is light when the point 3 px up-left is outside the shape, and dark
                    // when the point 2 px right and 3 px down is outside. Light wins when both
                    // hold.
                    var clair = !Dedans(x - 3, y - 3);
                    var sombre = !Dedans(x + 2, y + 3);
                    var (rouge, vert, bleu) = clair ? tons[0] : sombre ? tons[2] : tons[1];
                    var o = (y * cote + x) * 4;
                    px[o] = rouge;
                    px[o + 1] = vert;
                    px[o + 2] = bleu;
                    px[o + 3] = (byte)(bord ? 150 : 255);
                }
            }

            anneaux[k] = Renderer?.CreateTextureFromPixels($"casse/bouffee/{nom}/{k}", cote, cote, px, null);
        }

        return anneaux;
    }

    // ────────────────────────────────────────────────────────────────────────
    // Les braises — repérées une fois par image : les pixels opaques nettement
    // rouges donnent une texture de lueur, et leurs amas (composantes de 5 px au
    // moins) les points d'où partent les braises, le plus gros en tête.
    // ────────────────────────────────────────────────────────────────────────
    private static Braises? BraisesDe(string image)
    {
        // Results are cached per image name. A failed read returns null without being cached, so
        // it is retried on the next call.
        if (BraisesDes.TryGetValue(image, out var b))
        {
            return b;
        }

        var texture = GameContentManager.Current.GetTexture(Framework.Content.TextureType.Image, image);

        // The image must exist, its pixels must be readable, and there must be at least one colour
        // per pixel.
        if (texture == null
            || !PixelsPlanche.Lire(texture, out var pixels)
            || pixels.Length < texture.Width * texture.Height)
        {
            return null;
        }

        var L = texture.Width;
        var H = texture.Height;
        var px = new byte[L * H * 4];
        var n = 0;

        // Braise : pixel opaque, bien plus rouge que bleu, le vert sous 80 % du rouge ;
        // sa force croît avec le rouge au-dessus de 150.
        for (var i = 0; i < L * H; i++)
        {
            var c = pixels[i];

            // A pixel is kept only if its alpha is at least 250, its red is at least 100 above its
            // blue, and its green is at most 80 % of its red.
            if (c.A < 250 || c.R - c.B < 100 || c.G > c.R * 0.8f)
            {
                continue;
            }

            // Strength is 0 at red 150 and 1 at red 240. Example: red 195 gives 0.5, which becomes
            // alpha 128.
            var forcePx = Math.Clamp((c.R - 150) / 90f, 0f, 1f);

            if (forcePx <= 0)
            {
                continue;
            }

            // Only alpha carries the strength; the three colour channels are the same for every
            // ember pixel.
            px[i * 4] = 255;
            px[i * 4 + 1] = 168;
            px[i * 4 + 2] = CoupeDuTronc;
            px[i * 4 + 3] = (byte)Math.Round(255 * forcePx);
            n++;
        }

        // The result is cached even when no pixel qualifies, leaving no glow texture and no
        // clusters.
        var braises = new Braises { L = L, H = H };

        if (n > 0)
        {
            braises.Lueur = Renderer?.CreateTextureFromPixels($"casse/braises/{image}", L, H, px, null);

            // Composantes 8-connexes des braises fortes (alpha > 100). Chaque amas est pointé
            // au milieu de ses rangées du haut.
            var vus = new bool[L * H];
            // Using an explicit stack for the flood fill avoids deep recursion on large clusters.
            var pointe = new Stack<int>();

            for (var depart = 0; depart < L * H; depart++)
            {
                // The threshold alpha > 100 keeps pixels whose red is 186 or more.
                if (vus[depart] || px[depart * 4 + 3] <= 100)
                {
                    continue;
                }

                var pixels1 = new List<int>();
                // A pixel is marked when it is pushed, so it enters the stack only once.
                vus[depart] = true;
                pointe.Push(depart);

                while (pointe.Count > 0)
                {
                    var p = pointe.Pop();
                    pixels1.Add(p);
                    var x = p % L;
                    var y = p / L;

                    for (var dy = -1; dy <= 1; dy++)
                    {
                        for (var dx = -1; dx <= 1; dx++)
                        {
                            var x2 = x + dx;
                            var y2 = y + dy;

                            if (x2 < 0 || y2 < 0 || x2 >= L || y2 >= H)
                            {
                                continue;
                            }

                            var v = (y2 * L) + x2;

                            if (!vus[v] && px[v * 4 + 3] > 100)
                            {
                                vus[v] = true;
                                pointe.Push(v);
                            }
                        }
                    }
                }

                // Clusters of fewer than 5 pixels are ignored.
                if (pixels1.Count >= 5)
                {
                    // A cluster's point is the mean column of its top three rows, placed one row
                    // below its top. The pixel count is kept as its size.
                    var haut = pixels1.Min(i => i / L);
                    var haute = pixels1.Where(i => i / L <= haut + 2).ToList();
                    braises.Amas.Add(((int)Math.Round(haute.Average(i => i % L)), haut + 1, pixels1.Count));
                }
            }

            // The list is sorted by size, largest first.
            braises.Amas.Sort((a, b) => b.Item3.CompareTo(a.Item3));
        }

        BraisesDes[image] = braises;
        return braises;
    }
}
