/*
 * Manages a set of identical tree images stamped at several positions, and rewrites the pixels of
 * a target RGBA buffer according to each tree's state. Foret shares one source image (Arbre), its
 * per-tree positions and a per-tree Etat array. Etats must run first to rebuild Etat from the
 * zones. Appliquer is then called pixel by pixel: it erases fallen trees and their fringe, paints
 * burning trees through Bruler, and scorches intact green trees near Sillons through Roussir.
 * MargeDUnTombe and PiedDe answer position queries against the same tree list.
 */
namespace Intersect.Client.Maps;

using System;
using System.Collections.Generic;
using System.Text.Json;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Config;
using Intersect.Utilities;

public static partial class Casse
{
    /// <summary>
    /// Positional data record; Periode is 0 when a caller leaves it out.
    /// </summary>
    internal sealed record PieceDeForet(
        int TX,
        int TY,
        int L,
        int H,
        (int X, int Y)[] Arbres,
        int Periode = 0
    );

    /// <summary>
    /// Each entry of Arbres is the top-left corner of one copy of Arbre, so a pixel belongs to tree
    /// a when X - Arbres[a].X lies in 0..ArbreL-1 and Y - Arbres[a].Y lies in 0..ArbreH-1.
    /// </summary>
    internal sealed class Foret
    {
        public required MotifDeForet Motif { get; init; }

        /// <summary>
        /// Read as RGBA, four bytes per pixel in rows of Motif.ArbreL; an alpha of 128 or more
        /// counts as solid everywhere in this class.
        /// </summary>
        public required byte[] Arbre { get; init; }

        /// <summary>
        /// Adding Motif.Pied to an entry gives that tree's foot, which all the distance tests use.
        /// </summary>
        public required (int X, int Y)[] Arbres { get; init; }

        public required Dictionary<string, bool[]> DuMotif { get; init; }

        public Dictionary<string, bool[]> DuSeul { get; init; } = new();

        /// <summary>
        /// One flag per tree; MargeDUnTombe ignores trees whose flag is false.
        /// </summary>
        public bool[] Seul { get; init; } = [];

        /// <summary>
        /// Empty until Etats runs. Appliquer indexes it for every tree, so Etats must be called
        /// before any pixel is processed. The value is -1 for an untouched tree, the zone's T for a
        /// burning tree, and 2 or more for a fallen tree.
        /// </summary>
        public float[] Etat { get; private set; } = [];

        public (int, int, int, int) Tuiles { get; set; }

        public List<SillonVu> Sillons { get; set; } = [];

        // Bornes de luminance des pixels de feuillage de l'arbre, calculées au premier besoin.
        private float _feuilleMin = -1f,
            _feuilleMax = 0f;

        // Profondeur de chaque pixel de l'arbre, calculée au premier besoin.
        private float[]? _profondeur;

        /// <summary>
        /// Divisor in Roussir: every 26 units of path to the foliage edge lower the heat cap by 1.
        /// </summary>
        private const float CroissantRoussi = 26f;

        /// <summary>
        /// True when (X, Y) falls in the margin rectangle around a fallen tree whose Seul flag is
        /// set, but outside that tree's own image.
        /// </summary>
        public bool MargeDUnTombe(int X, int Y)
        {
            // This also returns false before Etats has run, while Etat is still empty.
            if (Etat.Length != Arbres.Length || Seul.Length != Arbres.Length)
            {
                return false;
            }

            for (var a = 0; a < Arbres.Length; a++)
            {
                if (!Seul[a] || Etat[a] < 2)
                {
                    continue;
                }

                var dx = X - Arbres[a].X;
                var dy = Y - Arbres[a].Y;
                // For example, with Tuiles = (2, 3, 10, 12), dx must be in -2..7 and dy in -3..8;
                // the last test then keeps only points outside the image.
                if (
                    dx >= -Tuiles.Item1
                    && dy >= -Tuiles.Item2
                    && dx < Tuiles.Item3 - Tuiles.Item1
                    && dy < Tuiles.Item4 - Tuiles.Item2
                    && (dx < 0 || dy < 0 || dx >= Motif.ArbreL || dy >= Motif.ArbreH)
                )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each zone is centred at (Cx, Cy + CimeHaut). Every tree whose foot lies within that
        /// zone's radius takes the zone's state. When zones overlap, the highest value wins.
        /// </summary>
        public void Etats(IReadOnlyList<Zone> zones)
        {
            // Rien par défaut: un arbre à plein bois tient debout; il ne reste à planter que
            // ce qui doit plier ou tomber en paquet mais n'a encore jamais poussé.
            Etat = new float[Arbres.Length];
            Array.Fill(Etat, -1f);
            foreach (var z in zones)
            {
                var ox = z.Cx;
                var oy = z.Cy + CimeHaut;
                for (var a = 0; a < Arbres.Length; a++)
                {
                    var dx = Arbres[a].X + Motif.Pied.X - ox;
                    var dy = Arbres[a].Y + Motif.Pied.Y - oy;
                    // The comparison is strict against 16 squared. A foot 15 units away (225)
                    // counts; one at exactly 16 (256) does not.
                    if (dx * dx + dy * dy < 256)
                    {
                        // Un arbre déjà supporté ne redescend pas si une zone d'alentour revient: elle
                        // est redite en boucle, et pour moins qu'il n'y paraisse cela décompterait.
                        Etat[a] = z.Etat == CasseEtat.Paquet ? 2f : Math.Max(Etat[a], z.T);
                    }
                }
            }
        }

        /// <summary>Le pied de l'arbre qu'un coup porté ici viserait; null si le coup ne tombe sur aucun.</summary>
        public (int, int)? PiedDe(int x, int y)
        {
            (int, int)? p = null;
            // Only feet closer than 16 units qualify. Each hit shrinks d, so the nearest foot
            // wins, and on an exact tie the tree listed first is kept.
            var d = 16f * 16f;
            foreach (var (ax, ay) in Arbres)
            {
                var px = ax + Motif.Pied.X;
                var py = ay + Motif.Pied.Y;
                var dx = px - x;
                var dy = py - y;
                if (dx * dx + dy * dy < d)
                {
                    // Un coup porté sur une touffe ne compte que pour l'arbre qu'il touche: un arbre
                    // d'à côté encore debout ne doit pas casser parce que le rideau finit dessus.
                    d = dx * dx + dy * dy;
                    p = (ax + Motif.Pied.X, ay + Motif.Pied.Y);
                }
            }

            return p;
        }

        /// <summary>
        /// i is the byte offset of pixel (X, Y) in px. Trees are examined in list order, and the
        /// first intact or burning tree that covers the pixel with a solid pixel ends the loop. A
        /// tree listed after it is therefore never erased at that pixel.
        /// </summary>
        public void Appliquer(byte[] px, int i, int X, int Y)
        {
            // Un arbre tombé efface ses pixels et sa frange; un arbre encore là les redessine par-dessus.
            var debout = false;
            var surTrame = false;
            for (var a = 0; a < Arbres.Length; a++)
            {
                var dx = X - Arbres[a].X;
                var dy = Y - Arbres[a].Y;
                if (dx < 0 || dy < 0 || dx >= Motif.ArbreL || dy >= Motif.ArbreH)
                {
                    // This marks the row just above a fallen tree, across its width, for clearing.
                    surTrame |= Etat[a] >= 2 && dy == -1 && dx >= 0 && dx < Motif.ArbreL;
                    continue;
                }

                var o = (dy * Motif.ArbreL + dx) * 4;
                var al = Arbre[o + 3];
                if (al < 128)
                {
                    // Le bord semi-transparent d'un arbre tombé est effacé avec lui.
                    surTrame |= al > 0 && Etat[a] >= 2;
                    continue;
                }

                // debout here means a solid pixel of a fallen tree was found. A later intact tree
                // then repaints the pixel; if no tree does, the pixel is cleared after the loop.
                if (Etat[a] >= 2)
                {
                    debout = true;
                    continue;
                }

                // Un arbre en train de brûler peint son propre pixel.
                if (Etat[a] >= 0)
                {
                    Bruler(px, i, o, Etat[a], X, Y);
                    return;
                }

                // Là où un arbre tombé a été effacé, le pixel de cet arbre intact est redessiné.
                if (debout)
                {
                    // Colour comes from Arbre, not from the current px. Alpha is forced to 255
                    // because the pixel may already have been cleared.
                    px[i + 0] = Arbre[o + 0];
                    px[i + 1] = Arbre[o + 1];
                    px[i + 2] = Arbre[o + 2];
                    px[i + 3] = 255;
                }

                Roussir(px, i, a, X, Y);
                return;
            }

            // Pixel couvert par un arbre tombé ou par sa frange: rendu transparent.
            if (debout || surTrame)
            {
                // Only alpha is zeroed; the colour bytes are left as they were.
                px[i + 3] = 0;
            }
        }

        /// <summary>
        /// Normalises a luminance to 0..1 against the range of solid green pixels in Arbre. A pixel
        /// counts as green when its G channel exceeds both R and B by more than 8.
        /// </summary>
        private float TonFeuille(float l)
        {
            // A negative minimum is the "not computed" sentinel. After one pass it stays at or
            // above 0, so the scan never repeats, even when no pixel was green.
            if (_feuilleMin < 0f)
            {
                _feuilleMin = 1f;
                _feuilleMax = 0f;
                for (var o = 0; o < Arbre.Length; o += 4)
                {
                    if (Arbre[o + 3] >= 128 && Arbre[o + 1] > Arbre[o] + 8 && Arbre[o + 1] > Arbre[o + 2] + 8)
                    {
                        var lum = (0.3f * Arbre[o] + 0.59f * Arbre[o + 1] + 0.11f * Arbre[o + 2]) / 255f;
                        _feuilleMin = MathF.Min(_feuilleMin, lum);
                        _feuilleMax = MathF.Max(_feuilleMax, lum);
                    }
                }
            }

            // With a leaf range of 0.2..0.6, l = 0.4 gives 0.5. If no pixel was green, min 1 and
            // max 0 make the divisor fall back to 0.01.
            return Math.Clamp((l - _feuilleMin) / MathF.Max(0.01f, _feuilleMax - _feuilleMin), 0f, 1f);
        }

        // Chemin que parcourt le point (X, Y), dans la direction du sillon le plus proche du pied,
        // avant de sortir de l'ellipse du feuillage.
        private static float DepuisLeBord(SillonVu s, float piedX, float piedY, int X, int Y)
        {
            // The direction points from the foot toward the sillon's nearest point.
            var (bx, by) = s.Proche(piedX, piedY);
            var dirX = bx - piedX;
            var dirY = by - piedY;
            var n = MathF.Sqrt(dirX * dirX + dirY * dirY);
            // When that point is within one unit of the foot, the direction falls back to straight
            // up.
            if (n < 1f)
            {
                dirX = 0f;
                dirY = -1f;
            }
            else
            {
                dirX /= n;
                dirY /= n;
            }

            // Coordinates are rescaled so the foliage ellipse becomes the unit circle. The ellipse
            // is centred 55 above the foot, with half-widths DemiTranchee horizontally and 33
            // vertically.
            var ex = (X - piedX) / DemiTranchee;
            var ey = (Y - (piedY - 55f)) / 33f;
            var ux = dirX / DemiTranchee;
            var uy = dirY / 33f;
            var qa = ux * ux + uy * uy;
            var qb = ex * ux + ey * uy;
            var disc = qb * qb - qa * (ex * ex + ey * ey - 1f);
            if (disc <= 0f)
            {
                return 0f;
            }

            // This is the larger root of qa*t² + 2*qb*t + (|e|² - 1) = 0, so t is the path length
            // in pixels. Example: at the centre, heading up, qa = 1/1089, qb = 0 and disc =
            // 1/1089, giving t = 33. A negative result, behind the ellipse, is clamped to 0.
            return MathF.Max(0f, (-qb + MathF.Sqrt(disc)) / qa);
        }

        /// <summary>
        /// Shifts an intact tree's green pixels toward dry, autumn or charcoal tones, based on how
        /// near its foot is to a sillon and how far the pixel is from the foliage edge facing it.
        /// </summary>
        private void Roussir(byte[] px, int i, int a, int X, int Y)
        {
            // Seuls les pixels verts roussissent.
            if (Sillons.Count == 0 || px[i + 1] <= px[i] + 8 || px[i + 1] <= px[i + 2] + 8)
            {
                return;
            }

            float piedX = Arbres[a].X + Motif.Pied.X;
            float piedY = Arbres[a].Y + Motif.Pied.Y;
            var chaleur = float.MinValue;
            foreach (var s in Sillons)
            {
                var dist = s.Distance(piedX, piedY);
                // Only sillons whose distance from the foot is more than Demi + 10 and at most
                // Demi + 60 take part.
                if (dist > s.Demi + 10f && dist <= s.Demi + 60f)
                {
                    // The first term is a 0.6-weighted closeness of the foot. The second is a
                    // 0.6-weighted closeness of a point 20 below the pixel. The sum is capped by
                    // the edge-distance term, and the strongest sillon wins.
                    var m = (s.Demi + DemiTranchee - dist) / DemiTranchee * 0.6f
                        + (s.Demi + 30f - s.Distance(X, Y + 20)) / 30f * 0.6f;
                    chaleur = MathF.Max(
                        chaleur,
                        MathF.Min(m, 1.05f - DepuisLeBord(s, piedX, piedY, X, Y) / CroissantRoussi)
                    );
                }
            }

            // The sentinel survives only when no sillon qualified.
            if (chaleur == float.MinValue)
            {
                return;
            }

            var ton = TonFeuille((0.3f * px[i] + 0.59f * px[i + 1] + 0.11f * px[i + 2]) / 255f);
            // Tone shifts the score by up to ±0.175 and noise by (Bruit - 0.5) * 0.3. Example:
            // heat 0.8 with tone 0.5 and a noise of 0.5 gives f = 0.8, which selects the autumn
            // ramp. A score of 0.35 or less leaves the pixel unchanged.
            var f = chaleur + (ton - 0.5f) * 0.35f + (Bruit(X, Y, 88, 6f) - 0.5f) * 0.3f;
            (byte, byte, byte)? teinte =
                f > 0.95f ? Rampe(RampeCharbon, 0.35f + ton * 0.6f)
                : f > 0.65f ? Rampe(RampeAutomne, ton)
                : f > 0.35f ? Rampe(RampeSec, ton)
                : null;

            if (teinte is { } t)
            {
                px[i + 0] = t.Item1;
                px[i + 1] = t.Item2;
                px[i + 2] = t.Item3;
            }
        }

        /// <summary>
        /// Computed once from Arbre and indexed per pixel (byte offset / 4).
        /// </summary>
        private float[] Profondeur => _profondeur ??= ProfondeurDe(Arbre, Motif.ArbreL, Motif.ArbreH);

        /// <summary>
        /// s is the byte offset in Arbre and t is the burn amount. The source colour is always read
        /// from Arbre, so repeated calls do not compound. Alpha is always set to 255.
        /// </summary>
        private void Bruler(byte[] px, int i, int s, float t, int X, int Y)
        {
            float r0 = Arbre[s],
                v0 = Arbre[s + 1],
                b0 = Arbre[s + 2];
            var lum = (0.3f * r0 + 0.59f * v0 + 0.11f * b0) / 255f;
            // This stretches luminance around 0.42 by a factor of 1.8. For example, 0.5 maps to
            // 0.564.
            var contraste = Math.Clamp((lum - 0.42f) * 1.8f + 0.42f, 0f, 1f);
            // The hash seeds change every 0.2 of t, so ember and spark pixels jump in steps rather
            // than every frame.
            var etape = (int)(t * 5f);
            var prof = Profondeur[s / 4] + (Bruit(X, Y, 877, 5f) - 0.5f) * 0.3f;
            // Pixels whose jittered depth is below front burn. The front passes depth 1.15 when t
            // reaches 1.
            var front = t * 1.15f;
            float r, v, b;
            // Non-green pixels are treated as wood; the branches below apply only to green ones.
            if (!(v0 > r0 + 8f) || !(v0 > b0 + 8f))
            {
                // Le bois noircit, avec quelques braises.
                var m = Math.Clamp(t * 1.3f, 0f, 1f);
                r = r0 + (18f + 62f * contraste - r0) * m;
                v = v0 + (13f + DemiTranchee * contraste - v0) * m;
                b = b0 + (12f + 28f * contraste - b0) * m;
                // About 2 hashed pixels in 100 glow as embers once t exceeds 0.3.
                if (t > 0.3f && Hache(X, Y, 419 + etape) % 100u < 2u)
                {
                    r = 170f;
                    v = 52f;
                    b = 14f;
                }
            }
            else if (Profondeur[s / 4] < 0.07f)
            {
                // The shallowest green pixels glow from noise. Past t = 0.75 the glow fades, down
                // to 40% at t = 1.
                var n = (1f - Math.Clamp((t - 0.75f) / 0.25f, 0f, 0.6f))
                    * Math.Clamp((Bruit(X, Y, 353 + etape, 4f) - 0.25f) * 2f, 0.15f, 1f);
                r = 150f + 105f * n;
                v = 45f + 95f * n * (0.5f + contraste * 0.5f);
                b = 12f + 18f * n;
            }
            else if (prof < front - 0.14f)
            {
                // More than 0.14 behind the front the pixel is fully charred, and about 3 in 100
                // pixels show embers.
                r = 18f + 62f * contraste;
                v = 13f + DemiTranchee * contraste;
                b = 12f + 28f * contraste;
                if (Hache(X, Y, 419 + etape) % 100u < 3u)
                {
                    r = 170f;
                    v = 52f;
                    b = 14f;
                }
            }
            else if (prof < front)
            {
                // o rises from 0 at front - 0.14 to 1 at the front itself. Roughly 12 in 100
                // pixels flash bright.
                var o = 1f - (front - prof) / 0.14f;
                r = 150f + 105f * o;
                v = DemiTranchee + (70f + 90f * contraste) * o;
                b = 10f + 30f * o * o;
                if (Hache(X, Y, 911 + etape) % 100u < 12u)
                {
                    r = 255f;
                    v = 220f;
                    b = 90f;
                }
            }
            else
            {
                // Ahead of the front, pixels warm toward orange. The strength grows with t and
                // falls off with distance past the front, but never below a factor of 0.25.
                var p = Math.Clamp(t * 2.2f, 0f, 1f)
                    * Math.Clamp(1f - (prof - front) / AtterrissageTemps, 0.25f, 1f);
                r = r0 + (60f + 160f * contraste - r0) * p;
                v = v0 + (DemiTranchee + 100f * contraste - v0) * p;
                b = b0 + (12f + 28f * contraste - b0) * p;
            }

            // Clamping keeps the embers and blends inside the byte range.
            px[i + 0] = (byte)Math.Clamp(r, 0f, 255f);
            px[i + 1] = (byte)Math.Clamp(v, 0f, 255f);
            px[i + 2] = (byte)Math.Clamp(b, 0f, 255f);
            px[i + 3] = 255;
        }
    }

    /// <summary>
    /// A plain mutable holder whose fields are written directly.
    /// </summary>
    private sealed class Morceau
    {
        /// <summary>
        /// Texture starts as null!, so it must be assigned before use.
        /// </summary>
        public IGameTexture Texture = null!;

        public float X0;

        public float Y0;

        public int L;

        public int H;

        public float Vx;

        public float Vy;

        public long Depart;

        public float Chute;
    }

    // Pixels, texture et rectangles source et destination d'un dessin sur une couche.
    internal readonly record struct DessinTombe(
        byte[] Rgba,
        IGameTexture Image,
        int L,
        int H,
        int Sx,
        int Sy,
        int W,
        int Hh,
        int Dx,
        int Dy,
        string Couche
    );
}
