/*
 * Turns a recorded trace segment into a cached texture and draws it over its map. FabriquerTrace
 * samples the map's first tile layer into an RGB background patch around the segment. ImageDeTrace
 * carves a hollow mask into that patch through CreuserGlissade or CreuserFissure, then colours it.
 * DessinerTrace draws the texture, revealing it along the path while PartCreusee is below 1 and
 * fading it out in the last TraceFonduMs before s.Fin. A trace that yields nothing is marked Vide,
 * while one whose tiles cannot yet be read leaves Vide untouched, and mask shapes come from a seed
 * hashed from the segment ends. VersionDuVoisinage and AjouterZonesVoisines use CarteDeLaGrille to
 * visit a map's eight grid neighbours, to fingerprint their state and to gather their zones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Intersect.Client.Core;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Casse;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Models;

using Microsoft.Extensions.Logging;

namespace Intersect.Client.Maps;

public static partial class Casse
{
    private static void DessinerTrace(MapInstance carte, SillonVu s, IGameTexture texture, long maintenant)
    {
        // Time left until s.Fin. In the last TraceFonduMs the alpha falls towards 0, and once the
        // end has passed the negative age clamps to 0 and nothing is drawn.
        var age = s.Fin - maintenant;
        var voile = age < TraceFonduMs ? Math.Clamp(age / TraceFonduMs, 0f, 1f) : 1f;
        if (voile <= 0.01f)
        {
            return;
        }
        var largeur = (float)texture.Width;
        var hauteur = (float)texture.Height;

        // Tant que la trace se creuse, on ne dessine que la partie déjà parcourue, dans le sens du trajet.
        var source = new[] { 0f, 0f, largeur, hauteur };
        // Gauche and Haut are the patch's top-left in map pixels, set by FabriquerTrace, so adding
        // the map's world position places the texture.
        var px = carte.X + s.Gauche;
        var py = carte.Y + s.Haut;
        // Fraction of the path already dug; at 1 or more the whole texture is drawn.
        var part = PartCreusee(s, maintenant);
        if (part < 1f)
        {
            var dx = s.X1 - s.X0;
            var dy = s.Y1 - s.Y0;
            // (bx, by) is the current dig point relative to the patch, and the source rectangle is
            // cut there on the dominant axis with 2 extra pixels. Example: moving right with bx =
            // 10 in a 40-pixel-wide patch keeps x 0..12, while moving left with bx = 10 gives
            // source[0] = 8 and width 32.
            var bx = s.X0 + dx * part - s.Gauche;
            var by = s.Y0 + dy * part - s.Haut;
            if (MathF.Abs(dx) >= MathF.Abs(dy))
            {
                if (dx >= 0f)
                {
                    source[2] = Math.Clamp(bx + 2f, 0f, largeur);
                }
                else
                {
                    source[0] = Math.Clamp(bx - 2f, 0f, largeur);
                    source[2] = largeur - source[0];
                }
            }
            else if (dy >= 0f)
            {
                source[3] = Math.Clamp(by + 2f, 0f, hauteur);
            }
            else
            {
                source[1] = Math.Clamp(by - 2f, 0f, hauteur);
                source[3] = hauteur - source[1];
            }
        }
        // Nothing visible yet, for instance right at the start of the dig.
        if (source[2] <= 0.5f || source[3] <= 0.5f)
        {
            return;
        }
        // The destination is offset by the same source origin, so a partial slice lands where it
        // sits in the full texture. The fade factor, scaled to 0..255, is the first colour
        // component and the others stay at 255.
        Core.Graphics.DrawGameTexture(
            texture,
            new FloatRect(MathF.Round(source[0]), MathF.Round(source[1]), MathF.Round(source[2]), MathF.Round(source[3])),
            new FloatRect(
                px + MathF.Round(source[0]),
                py + MathF.Round(source[1]),
                MathF.Round(source[2]),
                MathF.Round(source[3])
            ),
            new Color((int)(255 * voile), 255, 255, 255)
        );
    }

    /// <summary>
    /// Fabrique la texture d'une trace : le fond est lu dans les tuiles de la première couche de la carte,
    /// puis le creux y est dessiné. Sans tuile lisible, la fabrication est remise à plus tard.
    /// </summary>
    private static void FabriquerTrace(MapInstance carte, SillonVu s)
    {
        // Patch bounds are the segment's bounding box grown by a margin (18 + Demi for a Trou, 10
        // otherwise) and clamped to the map's pixel size. Example: X0 = 100, X1 = 140 and margin
        // 10 give gauche 90 and droite 150.
        var largeur = Options.Instance.Map.MapWidth * Case;
        var hauteur = Options.Instance.Map.MapHeight * Case;
        var marge = s.Genre == CasseTrace.Trou ? 18f + s.Demi : 10f;
        var gauche = Math.Max(0, (int)MathF.Floor(MathF.Min(s.X0, s.X1) - marge));
        var droite = Math.Min(largeur, (int)MathF.Ceiling(MathF.Max(s.X0, s.X1) + marge));
        var haut = Math.Max(0, (int)MathF.Floor(MathF.Min(s.Y0, s.Y1) - marge));
        var bas = Math.Min(hauteur, (int)MathF.Ceiling(MathF.Max(s.Y0, s.Y1) + marge));
        // A box clamped to nothing, such as a segment lying entirely off the map, is marked empty.
        if (droite <= gauche || bas <= haut)
        {
            s.Vide = true;
            return;
        }

        // The background comes from the first configured layer, or from the layer named Ground
        // when none is configured; a map without that layer gets no trace.
        var coucheRelief = Options.Instance.Map.Layers.All.FirstOrDefault() ?? "Ground";
        if (!carte.Layers.TryGetValue(coucheRelief, out var relief))
        {
            s.Vide = true;
            return;
        }
        var w = droite - gauche;
        var h = bas - haut;
        // Three bytes (R, G, B) per patch pixel.
        var fond = new byte[w * h * 3];

        // Per-tile pixel cache for this build, keyed by tile coordinates. A null entry means the
        // cell has no tileset texture or lies outside the layer, so its pixels keep the default
        // colour.
        var planches = new Dictionary<(int, int), byte[]?>();
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var px = gauche + x;
                var py = haut + y;
                var tx = px / Case;
                var ty = py / Case;
                if (!planches.TryGetValue((tx, ty), out var planche))
                {
                    planche = null;
                    if (tx < relief.GetLength(0) && ty < relief.GetLength(1))
                    {
                        var source = relief[tx, ty].TilesetTexture as IGameTexture;
                        if (source is not null && !TuileDe(source, relief[tx, ty].X, relief[tx, ty].Y, out planche))
                        {
                            // La tuile n'est pas encore lisible : on réessaiera au prochain affichage.
                            return;
                        }
                    }
                    planches[(tx, ty)] = planche;
                }
                // Default olive colour, overwritten when the tile's pixels are available.
                var index = (y * w + x) * 3;
                fond[index] = 110;
                fond[index + 1] = 120;
                fond[index + 2] = 60;
                if (planche is not null)
                {
                    // Tile pixels are read as four bytes each within a Case × Case block, and only
                    // the first three are copied.
                    var e = ((py % Case) * Case + (px % Case)) * 4;
                    fond[index] = planche[e];
                    fond[index + 1] = planche[e + 1];
                    fond[index + 2] = planche[e + 2];
                }
            }
        }

        var pixels = ImageDeTrace(s, fond, w, h, gauche, haut);
        if (pixels is null)
        {
            // Une trace sans creux n'a rien à montrer.
            s.Vide = true;
            return;
        }
        // Set only on success, because DessinerTrace uses them as the draw offset.
        s.Gauche = gauche;
        s.Haut = haut;
        // The incrementing counter gives every built texture its own name.
        s.Froid = Core.Graphics.Renderer?.CreateTextureFromPixels($"casse/trace/{carte.Id}/{++_fabriquees}", w, h, pixels);
        (s.Masque, s.MasqueL, s.MasqueH) = (pixels, w, h);
        // A missing renderer or a failed texture creation also marks the trace empty.
        if (s.Froid is null)
        {
            s.Vide = true;
        }
    }

    /// <summary>
    /// Dessine le creux d'une trace sur son fond : les teintes suivent la luminosité du fond, et une bordure
    /// plus claire borde le haut du creux. Renvoie null si rien n'a été creusé.
    /// </summary>
    internal static byte[] ImageDeTrace(SillonVu s, byte[] fond, int L, int H, int x0, int y0)
    {
        // Luminance of each background pixel in 0..1, using 0.3/0.59/0.11 weights. Its minimum and
        // maximum over the patch are used below to spread shades across the local range.
        var lum = new float[L * H];
        var lmin = 1f;
        var lmax = 0f;
        for (var i = 0; i < L * H; i++)
        {
            lum[i] = (0.3f * fond[i * 3] + 0.59f * fond[i * 3 + 1] + 0.11f * fond[i * 3 + 2]) / 255f;
            lmin = MathF.Min(lmin, lum[i]);
            lmax = MathF.Max(lmax, lum[i]);
        }

        var creux = new byte[L * H];
        // Seed from the truncated endpoints, so the same segment always carves the same shape and
        // noise.
        var graine = (int)Hache((int)s.X0, (int)s.Y0, (int)s.X1 * 31 + (int)s.Y1);
        // Effondrement traces get slide grooves, and every other kind, Trou included, gets an
        // impact crack.
        if (s.Genre == CasseTrace.Effondrement)
        {
            CreuserGlissade(s, creux, L, H, x0, y0, graine);
        }
        else
        {
            CreuserFissure(s, creux, L, H, x0, y0, graine);
        }

        // For a Trou, an intact pixel just below heaped earth can also become border. For a mostly
        // vertical trace, one just right of a hollow can too.
        var buteAssez = s.Genre == CasseTrace.Trou;
        var verticale = MathF.Abs(s.Y1 - s.Y0) > MathF.Abs(s.X1 - s.X0);

        var pixels = new byte[L * H * 4];
        var rien = true;
        for (var y = 0; y < H; y++)
        {
            for (var x = 0; x < L; x++)
            {
                var i = y * L + x;
                var rebord = creux[i];
                // A border pixel is intact and sits directly under a hollow (or, for a Trou, under
                // earth), or right of a hollow on a vertical trace. It is kept only where the
                // noise exceeds 0.3, which breaks up the lip.
                var bordure =
                    rebord == 0 && (
                        y > 0 && (creux[i - L] == 1 || buteAssez && creux[i - L] == 2) ||
                        verticale && x > 0 && creux[i - 1] == 1
                    ) &&
                    Bruit(x0 + x, y0 + y, graine + 7, 3f) > 0.3f;
                if (rebord == 0 && !bordure)
                {
                    continue;
                }
                var r0 = fond[i * 3];
                var g0 = fond[i * 3 + 1];
                var b0 = fond[i * 3 + 2];
                // Relative brightness within the patch; the 0.01 floor avoids dividing by zero on
                // a uniform background.
                var chaud = (lum[i] - lmin) / MathF.Max(0.01f, lmax - lmin);
                // When Verdatre holds for the background colour, shades come from the ramps;
                // otherwise the background colour itself is scaled.
                var terre = Verdatre(r0, g0, b0);
                (byte R, byte G, byte B) couleur;
                // La bordure est plus claire que le sol autour.
                if (bordure)
                {
                    couleur = terre
                        ? Rampe(RampePaille, 0.5f + (chaud * 0.3f))
                        : ((byte)Math.Min(255, r0 * 1.12f + 16), (byte)Math.Min(255, g0 * 1.12f + 16), (byte)Math.Min(255, b0 * 1.12f + 16));
                }
                else if (rebord == 2)
                {
                    // La terre remontée est plus sombre que le sol.
                    couleur = terre
                        ? Rampe(RampeTerre, 0.45f + (chaud * 0.4f))
                        : ((byte)(r0 * 0.6f), (byte)(g0 * 0.6f), (byte)(b0 * 0.6f));
                }
                else
                {
                    // Depth factor: 0.2 for a Trou, AtterrissageTemps otherwise.
                    var assez = s.Genre == CasseTrace.Trou ? 0.2f : AtterrissageTemps;
                    var de = Hache(x0 + x, y0 + y, graine);
                    // Hollow pixels whose hash gives de % 100 below 12 become dark marks, except
                    // on a Trou.
                    if (!buteAssez && terre && de % 100 < 12)
                    {
                        // Et quelques marques sombres, au hasard, sur le sol plat.
                        couleur = ((byte)(r0 * 0.62f), (byte)(g0 * 0.62f), (byte)(b0 * 0.62f));
                    }
                    else
                    {
                        // de % 3 shifts the ramp position by -0.12, 0 or +0.12 per pixel. Example:
                        // assez 0.2 and chaud 0.5 give 0.18 plus that shift.
                        var t = assez * (0.4f + chaud) + (((int)(de % 3) - 1) * 0.12f);
                        couleur = terre
                            ? Rampe(RampeTerre, t)
                            : ((byte)(r0 * (t + 0.15f)), (byte)(g0 * (t + 0.15f)), (byte)(b0 * (t + 0.15f)));
                    }
                }
                // Written pixels are opaque, while untouched ones stay all zero and so are
                // transparent.
                var o = i * 4;
                (pixels[o], pixels[o + 1], pixels[o + 2], pixels[o + 3]) = (couleur.R, couleur.G, couleur.B, 255);
                rien = false;
            }
        }
        // Null when no hollow, earth or border pixel was produced.
        return rien ? null : pixels;
    }

    // 0 : intact ; 1 : creux ; 2 : terre remuée. Un creux n'est jamais recouvert.
    private static void Creuser(byte[] creux, int L, int H, int x0, int y0, float X, float Y, byte valeur = 1)
    {
        // Rounds a map-pixel point to the nearest pixel, converts it to patch coordinates and
        // drops points outside the patch. A hollow may overwrite earth (2), but earth never
        // overwrites a hollow.
        var x = (int)MathF.Round(X) - x0;
        var y = (int)MathF.Round(Y) - y0;
        if (x >= 0 && y >= 0 && x < L && y < H && creux[y * L + x] != 1)
        {
            creux[y * L + x] = valeur;
        }
    }

    // Une glissade : deux sillons parallèles le long du trajet, un petit bourrelet au bout de chacun,
    // puis des mottes de terre éparpillées autour.
    private static void CreuserGlissade(SillonVu s, byte[] creux, int L, int H, int x0, int y0, int graine)
    {
        var dx = s.X1 - s.X0;
        var dy = s.Y1 - s.Y0;
        var long_ = MathF.Sqrt(dx * dx + dy * dy);
        // A segment shorter than a pixel carves nothing, which leads ImageDeTrace to return null.
        if (long_ < 1f)
        {
            return;
        }
        // (jx, jy) is the unit direction of travel and (qx, qy) its perpendicular, which places
        // the two grooves Demi pixels to either side.
        var jx = dx / long_;
        var jy = dy / long_;
        var qx = -jy;
        var qy = jx;

        // Les deux sillons, irréguliers, qui peuvent manquer par endroits au début.
        float[] lesCotes = [-1f, 1f];
        foreach (var cote in lesCotes)
        {
            // Half-pixel steps keep each groove continuous.
            for (var t = 0f; t <= long_; t += 0.5f)
            {
                var avance = t / long_;
                // Noise is keyed on the step index and a per-side constant. espace wobbles the
                // groove sideways, and debut decides the gaps in the first quarter and the
                // widening past 30% of the length.
                var espace = (Bruit((int)(t * 2f), cote > 0f ? 3 : 9, graine, 9f) - 0.5f) * 2.4f;
                var debut = Bruit((int)(t * 2f), cote > 0f ? 5 : 11, graine + 1, 3f);
                if (avance < 0.25f && debut < 0.4f)
                {
                    continue;
                }
                var c = cote * s.Demi + espace;
                var X = s.X0 + jx * t + qx * c;
                var Y = s.Y0 + jy * t + qy * c;
                Creuser(creux, L, H, x0, y0, X, Y);
                // Plus loin, le sillon s'élargit d'un pixel par endroits.
                if (avance > 0.3f && debut > 0.22f)
                {
                    // The extra pixel goes above for a mostly horizontal trace and to the left for
                    // a vertical one.
                    if (MathF.Abs(jx) >= MathF.Abs(jy))
                    {
                        Creuser(creux, L, H, x0, y0, X, Y - 1f);
                    }
                    else
                    {
                        Creuser(creux, L, H, x0, y0, X - 1f, Y);
                    }
                }
            }
        }

        // Un petit bourrelet au bout de chaque sillon.
        foreach (var cote in lesCotes)
        {
            // Each groove end gets four earth pixels beyond the end point: 1 and 2 pixels ahead,
            // and two more 1.5 pixels ahead, one pixel to each side.
            var ax = s.X1 + qx * cote * s.Demi;
            var ay = s.Y1 + qy * cote * s.Demi;
            Creuser(creux, L, H, x0, y0, ax + jx, ay + jy, valeur: 2);
            Creuser(creux, L, H, x0, y0, ax + jx * 2f, ay + jy * 2f, valeur: 2);
            Creuser(creux, L, H, x0, y0, ax + jx * 1.5f + qx, ay + jy * 1.5f + qy, valeur: 2);
            Creuser(creux, L, H, x0, y0, ax + jx * 1.5f - qx, ay + jy * 1.5f - qy, valeur: 2);
        }

        // Des mottes éparpillées, surtout au bout du trajet, quelques-unes au départ.
        var de = new Random(graine);
        // Eight clods come from the seeded generator. The first six land within ±6 × ±4 of the end
        // and are pushed 3 pixels along jx; the last two land within ±4 × ±2.5 of the start and
        // are pulled 1 pixel back. One draw in three adds a second pixel to the right.
        for (var g = 0; g < 8; g++)
        {
            var francs = g < 6;
            var x = francs ? s.X1 : s.X0;
            var y = francs ? s.Y1 : s.Y0;
            var Xg = x + (((float)de.NextDouble() - 0.5f) * (francs ? 12f : 8f)) + jx * (francs ? 3f : -1f);
            var Yg = y + (((float)de.NextDouble() - 0.5f) * (francs ? 8f : 5f));
            Creuser(creux, L, H, x0, y0, Xg, Yg, 2);
            if (de.Next(3) == 0)
            {
                Creuser(creux, L, H, x0, y0, Xg + 1f, Yg, 2);
            }
        }
    }

    // Une fissure : une ellipse d'impact avec quelques rayons, puis une ligne brisée le long du coup,
    // plus épaisse au début, et quelques embranchements courts.
    private static void CreuserFissure(SillonVu s, byte[] creux, int L, int H, int x0, int y0, int graine)
    {
        // Seeded by graine, so rays, offsets and branches repeat for the same segment.
        var de = new Random(graine);
        // The impact ellipse is centred on the start point, reaching Demi pixels sideways and half
        // that vertically.
        var a = s.Demi;
        var b = s.Demi * 0.5f;

        // L'ellipse d'impact : sa moitié basse est de la terre remuée.
        for (var j = (int)MathF.Floor(s.Y0 - b - 1); j <= (int)MathF.Ceiling(s.Y0 + b + 1); j++)
        {
            for (var i = (int)MathF.Floor(s.X0 - a - 1); i <= (int)MathF.Ceiling(s.X0 + a + 1); i++)
            {
                // Ellipse test: cells on or above the centre row become hollow, and those below
                // become heaped earth.
                var e = ((i - s.X0) * (i - s.X0) / (a * a)) + ((j - s.Y0) * (j - s.Y0) / (b * b));
                if (e < 1f)
                {
                    Creuser(creux, L, H, x0, y0, i, j, valeur: (byte)(j <= s.Y0 ? 1 : 2));
                }
            }
        }

        // Six rayons qui partent de l'ellipse.
        for (var n = 0; n < 6; n++)
        {
            // Six rays spaced 60° apart with up to 0.6 rad of jitter. Each runs from 0.9·a out to
            // a + 2..6 pixels, squashed vertically to 0.45.
            var angle = (n / 6f * MathF.PI * 2) + ((float)de.NextDouble() * 0.6f);
            var rayon = a + 2 + ((float)de.NextDouble() * 4f);
            for (var r = a * 0.9f; r <= rayon; r += 0.5f)
            {
                Creuser(creux, L, H, x0, y0, s.X0 + (MathF.Cos(angle) * r), s.Y0 + (MathF.Sin(angle) * r * 0.45f));
            }
        }

        // Le fil de la fissure, sur la direction du coup.
        var dx = s.X1 - s.X0;
        var dy = s.Y1 - s.Y0;
        var long_ = MathF.Sqrt(dx * dx + dy * dy);
        // Under 2 pixels long, only the impact and its rays are drawn.
        if (long_ < 2)
        {
            return;
        }
        var qx = -dy / long_;
        var qy = dx / long_;

        // Onze points sur le fil, décalés au hasard sauf aux deux bouts, moins loin vers la fin.
        var points = new (float X, float Y)[11];
        for (var n = 0; n <= 10; n++)
        {
            var p = n / 10f;
            // End points stay on the segment. Inner points move up to ±3 pixels across it, scaled
            // by 1 − 0.4p (so ±2.4 at the middle), and the vertical part of that move is cut to
            // 60%.
            var G = (n == 0 || n == 10) ? 0f : (((float)de.NextDouble() - 0.5f) * 6f * (1f - (p * 0.4f)));
            points[n] = (s.X0 + (dx * p) + (qx * G), s.Y0 + (dy * p) + (qy * G * 0.6f));
        }
        // La fissure relie les points, plus épaisse sur son premier tiers.
        for (var n = 0; n < 10; n++)
        {
            var (px, py) = points[n];
            var (qx_, qy_) = points[n + 1];
            // Two samples per pixel of the longer axis, with at least one step, so joined points
            // leave no gaps.
            var pas = Math.Max(1, (int)MathF.Ceiling(MathF.Max(MathF.Abs(qx_ - px), MathF.Abs(qy_ - py)) * 2f));
            for (var k = 0; k <= pas; k++)
            {
                var X = px + (qx_ - px) * k / pas;
                var Y = py + (qy_ - py) * k / pas;
                Creuser(creux, L, H, x0, y0, X, Y);
                // The line gains a pixel above it while its overall fraction along the crack is
                // below 0.35.
                if ((n + ((float)k / pas)) / 10f < 0.35f)
                {
                    Creuser(creux, L, H, x0, y0, X, Y - 1f);
                }
            }
        }

        // Quatre embranchements courts qui partent de biais de la fissure.
        float[] points_ = [0.18f, 0.3f, 0.52f, 0.7f];
        // Branches start at points 2, 3, 5 and 7 (the fractions times ten, rounded) and turn to a
        // random side. Each heads half forward and half sideways with its vertical part halved.
        // Length is 4 plus up to 5 × (1 − point), for example 4 to 8.1 at 0.18.
        foreach (var point in points_)
        {
            var (px, py) = points[(int)MathF.Round(point * 10)];
            var cote = de.Next(2) == 0 ? 1f : -1f;
            var pendant = 4 + ((float)de.NextDouble() * 5f * (1f - point));
            var dxp = (dx / long_ * 0.5f) + (qx * cote);
            var dyp = ((dy / long_ * 0.5f) + (qy * cote)) * 0.5f;
            var norme = MathF.Max(0.01f, MathF.Sqrt((dxp * dxp) + (dyp * dyp)));
            for (var d = 0f; d <= pendant; d += 0.5f)
            {
                Creuser(creux, L, H, x0, y0, px + (dxp / norme * d), py + (dyp / norme * d));
            }
        }
    }

    /// <summary>
    /// Une empreinte des traces de la carte et de ses huit voisines sur la grille, gardée en cache
    /// pour l'image courante tant que la version de la carte ne change pas.
    /// </summary>
    internal static int VersionDuVoisinage(MapInstance carte)
    {
        // A cache hit needs the same frame (_image) and the same version of this map, so neighbour
        // changes within one frame are not re-read.
        var miensCasses = Version(carte.Id);
        if (VoisinagesVus.TryGetValue(carte.Id, out var deja) && deja.Image == _image && deja.Version == miensCasses)
        {
            return deja.Voisins;
        }
        var v = miensCasses;
        // The eight neighbours are visited row by row and folded in as v * 31 + hash, so their
        // order matters. A neighbour's id, its version, and whether its instance and data are
        // loaded all change the result.
        for (var gy = carte.GridY - 1; gy <= carte.GridY + 1; gy++)
        {
            for (var gx = carte.GridX - 1; gx <= carte.GridX + 1; gx++)
            {
                if (gx == carte.GridX && gy == carte.GridY)
                {
                    continue;
                }
                var id = CarteDeLaGrille(carte, gx, gy);
                var existante = id != Guid.Empty && MapInstance.TryGet(id, out var c) && CarteDe(c) is not null;
                v = (v * 31) + HashCode.Combine(id, Version(id), existante);
            }
        }
        // Clears the sign bit so the fingerprint is never negative.
        v &= int.MaxValue;
        VoisinagesVus[carte.Id] = (_image, miensCasses, v);
        return v;
    }

    private static Guid CarteDeLaGrille(MapInstance carte, int gx, int gy)
    {
        var grille = Globals.MapGrid;
        // Returns Guid.Empty when there is no grid, when either cell lies outside it, or when the
        // grid no longer holds this map at its own GridX/GridY. This way stale coordinates never
        // yield another map's neighbours.
        if (grille is null || gx < 0 || gy < 0 || gx >= Globals.MapGridWidth || gy >= Globals.MapGridHeight ||
            carte.GridX < 0 || carte.GridY < 0 || carte.GridX >= Globals.MapGridWidth || carte.GridY >= Globals.MapGridHeight ||
            grille[carte.GridX, carte.GridY] != carte.Id)
        {
            return Guid.Empty;
        }
        return grille[gx, gy];
    }

    private static void AjouterZonesVoisines(List<Zone> zones, MapInstance carte, long maintenant, ref bool completes)
    {
        // Map size in pixels, passed to AjouterZones with each neighbour.
        var taille = (Options.Instance.Map.MapWidth * Options.Instance.Map.TileWidth, Options.Instance.Map.MapHeight * Options.Instance.Map.TileHeight);
        for (var gy = carte.GridY - 1; gy <= carte.GridY + 1; gy++)
        {
            for (var gx = carte.GridX - 1; gx <= carte.GridX + 1; gx++)
            {
                if (gx == carte.GridX && gy == carte.GridY)
                {
                    continue;
                }
                var id = CarteDeLaGrille(carte, gx, gy);
                // A neighbour is skipped when there is none, it has no touched objects, its
                // instance is not loaded, or CarteDe gives no data.
                if (id == Guid.Empty || ObjetsTouches(id).Count == 0 || !MapInstance.TryGet(id, out var voisine))
                {
                    continue;
                }
                var donnees = CarteDe(voisine);
                if (donnees is null)
                {
                    continue;
                }
                // The offset is the neighbour's world position minus this map's, placing it
                // relative to this map; completes is passed by reference for AjouterZones to
                // update.
                AjouterZones(zones, voisine, donnees, maintenant, voisine.X - carte.X, voisine.Y - carte.Y, taille, ref completes);
            }
        }
    }
}
