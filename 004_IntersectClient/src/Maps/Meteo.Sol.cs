/*
 * Builds per-map desert data from composited sprite pixels and draws the ground layer of the
 * weather effects. ConstruireDesert splits the map into 4-pixel cells, derives brightness,
 * obstacle and open masks, then uses them to pick sand points, bright points, ridge points,
 * clusters of near-white pixels and spots beside small obstacles. The drawing helpers all tint
 * through the shared Teinte colour, and PtL also reads _etal, which DessinerSol recomputes every
 * frame before drawing. Voiles generates the veil textures' pixels on a background task and
 * uploads them on a later call. DessinerSol draws the global ground effects, then heat shimmer,
 * wetness, puddles and snow per visible map, then mountain footprints, passing any exception to
 * Panne.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.MonoGame.Graphics;
using Intersect.Client.Localization;
using Intersect.Models;
using Intersect.Utilities;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Maps;

public static partial class Meteo
{
    private static DonneesDesert ConstruireDesert(Analyse a, List<(byte[] px, int pw, int lo, int ha, int x, int y, int w, (int l, int s))> posesBas, List<(byte[] px, int pw, int lo, int ha, int x, int y, int w, (int l, int s))> posesHaut)
    {
        // Bottom poses are composited before top poses, so top pixels win where both cover the
        // same pixel.
        var (L, H) = (a.L, a.H);
        const int pas = 4;
        // Ceiling division so a partial last cell still counts: L = 101 gives g = 26 columns, the
        // last one covering a single pixel column.
        int g = (L + pas - 1) / pas, n = (H + pas - 1) / pas;
        var simple = new byte[L * H * 4];
        ComposerPoses(simple, posesBas, L, H);
        ComposerPoses(simple, posesHaut, L, H);
        var donnees = new DonneesDesert { Colonnes = g, Luma = new byte[g * n], Obstacles = new byte[g * n] };
        var nu = new bool[g * n];
        var sables = new List<int>();
        var clairs = new List<int>();
        for (int by = 0; by < n; by++)
            for (int bx = 0; bx < g; bx++)
            {
                int obs = 0, tot = 0; float somme = 0;
                for (int y = by * pas; y < Math.Min(H, (by + 1) * pas); y++)
                    for (int x = bx * pas; x < Math.Min(L, (bx + 1) * pas); x++)
                    {
                        int p = y * L + x;
                        // Accumulates brightness over at most 16 pixels; clipped edge cells have
                        // fewer, and tot keeps their average correct.
                        tot++; somme += Luma(p, ref simple);
                        if (!Rempli(p, ref simple)) obs++;
                    }

                int i = by * g + bx;
                donnees.Luma[i] = (byte)Math.Clamp(somme / Math.Max(1, tot), 0, 255);
                // A cell is an obstacle when 6 or more of its pixels are not filled, and open when
                // 2 or fewer are; cells with 3 to 5 are neither.
                donnees.Obstacles[i] = (byte)(obs >= 6 ? 1 : 0);
                nu[i] = obs <= 2;

                // The +2 puts the sample point at the centre of the 4×4 cell.
                int baseX = bx * pas + 2, baseY = by * pas + 2;
                if (nu[i])
                {
                    // Only open cells on a checkerboard contribute sand points, capped at 8000,
                    // each packed as x in the low bits and y shifted by TuilesPourLAuDela.
                    if ((bx + by) % 2 == 0 && sables.Count < 8000) sables.Add(baseX | baseY << TuilesPourLAuDela);
                    // Bright open cells (average luma above 212) are thinned by the index pattern,
                    // capped at 3000, and jittered by -1, 0 or +1 pixel on each axis before
                    // packing.
                    if (donnees.Luma[i] > 212 && (bx * 7 + by * 3) % 3 == 0 && clairs.Count < 3000)
                        clairs.Add(baseX + (bx * 5 + by) % 3 - 1 | (baseY + (by * 3 + bx) % 3 - 1) << TuilesPourLAuDela);
                }
            }

        donnees.Sables = sables.ToArray();
        donnees.Clairs = clairs.ToArray();

        var crêtes = new List<(short X, short Y)>();
        for (int bx = 1; bx < g; bx++)
        {
            int ligne = 0;
            // The loop runs one step past the last row (by == n) so a run reaching the bottom edge
            // is still flushed.
            for (int by = 0; by <= n; by++)
            {
                // A ridge cell is open while the cell to its left is an obstacle, i.e. a vertical
                // left-side edge.
                bool dur = by < n && nu[by * g + bx] && donnees.Obstacles[by * g + bx - 1] == 1;
                if (dur) { ligne++; continue; }
                // Runs of 5 or more cells emit a point every other cell at the boundary x; a run
                // over rows 3 to 7 flushed at row 8 gives points for rows 3, 5 and 7.
                if (ligne >= 5)
                    for (int y = by - ligne; y < by; y += 2) crêtes.Add(((short)(bx * pas), (short)(y * pas + 2)));
                ligne = 0;
            }
        }

        donnees.Cretes = crêtes.Take(400).ToArray();

        var blanc = new bool[L * H];
        for (int p = 0; p < L * H; p++)
        {
            if (simple[p * 4 + 3] == 0) continue;
            int rouge = simple[p * 4], vert = simple[p * 4 + 1], bleu = simple[p * 4 + 2];
            // Near-white means luma above 232 and a channel spread under 22; fully transparent
            // pixels stay false.
            blanc[p] = Luma(p, ref simple) > 232 && Math.Max(rouge, Math.Max(vert, bleu)) - Math.Min(rouge, Math.Min(vert, bleu)) < 22;
        }

        var vu = new bool[L * H];
        var pile = new Stack<int>();
        var taches = new List<(int X, int Y, int Taille)>();
        // 4-connected flood fill over near-white pixels with an explicit stack, summing
        // coordinates to get each blob's centroid and size.
        for (int p0 = 0; p0 < L * H; p0++)
        {
            if (!blanc[p0] || vu[p0]) continue;
            vu[p0] = true;
            pile.Push(p0);
            long sommeX = 0, sommeY = 0; int taille = 0;
            while (pile.Count > 0)
            {
                int p = pile.Pop(), px = p % L, py = p / L;
                taille++; sommeX += px; sommeY += py;
                if (px > 0 && blanc[p - 1] && !vu[p - 1]) { vu[p - 1] = true; pile.Push(p - 1); }
                if (px < L - 1 && blanc[p + 1] && !vu[p + 1]) { vu[p + 1] = true; pile.Push(p + 1); }
                if (py > 0 && blanc[p - L] && !vu[p - L]) { vu[p - L] = true; pile.Push(p - L); }
                if (py < H - 1 && blanc[p + L] && !vu[p + L]) { vu[p + L] = true; pile.Push(p + L); }
            }

            // Blobs smaller than 8 or larger than 2000 pixels are dropped.
            if (taille >= 8 && taille <= 2000) taches.Add(((int)(sommeX / taille), (int)(sommeY / taille), taille));
        }

        var restes = new List<(short X, short Y)>();
        // Largest blobs first, keeping at most 3 results at least 160 pixels apart on some axis.
        foreach (var tache in taches.OrderByDescending(t => t.Taille))
        {
            if (restes.Count >= 3 || restes.Any(c => Math.Abs(c.X - tache.X) < 160 && Math.Abs(c.Y - tache.Y) < 160)) continue;
            // The neighbour list includes the blob itself, so three neighbours means two others
            // within 48 pixels.
            var voisines = taches.Where(t => Math.Abs(t.X - tache.X) < 48 && Math.Abs(t.Y - tache.Y) < 48).ToList();
            // A blob qualifies when it has at least 45 pixels or sits in a group of 3; the point
            // stored is the average centroid of that group.
            if (tache.Taille >= 45 || voisines.Count >= 3)
                restes.Add(((short)voisines.Average(t => t.X), (short)voisines.Average(t => t.Y)));
        }

        donnees.Carcasses = restes.ToArray();
        // gibier marks obstacle cells already reached, so each obstacle region is filled only
        // once.
        var gibier = new bool[g * n];
        var carcasses = new List<(short X, short Y, short Hauteur, short Largeur)>();
        // The generator is seeded from the map Id's hash code, so the same Id gives the same
        // attempts for the same obstacle layout.
        var rng = new Random(a.Carte.Id.GetHashCode());
        // Stops scanning once 14 spots are found.
        for (int i0 = 0; i0 < g * n && carcasses.Count < 14; i0++)
        {
            if (donnees.Obstacles[i0] == 0) continue;
            if (gibier[i0]) continue;
            gibier[i0] = true;
            var file = new Stack<int>();
            file.Push(i0);
            var taille = 0; var sgx = int.MaxValue; var sgx2 = -1; var sgy = -1; var puit = false;
            while (file.Count > 0)
            {
                // Tracks the region's leftmost and rightmost column and its lowest row while
                // filling.
                int i = file.Pop(), cx = i % g, cy = i / g; taille++;
                sgx = Math.Min(sgx, cx); sgx2 = Math.Max(sgx2, cx); sgy = Math.Max(sgy, cy);
                // Oversized regions keep filling so all their cells get marked, but are flagged
                // for rejection.
                if (taille > 80) puit = true;
                if (cx > 0 && donnees.Obstacles[i - 1] == 1 && !gibier[i - 1]) { gibier[i - 1] = true; file.Push(i - 1); }
                if (cx < g - 1 && donnees.Obstacles[i + 1] == 1 && !gibier[i + 1]) { gibier[i + 1] = true; file.Push(i + 1); }
                if (cy > 0 && donnees.Obstacles[i - g] == 1 && !gibier[i - g]) { gibier[i - g] = true; file.Push(i - g); }
                if (cy < n - 1 && donnees.Obstacles[i + g] == 1 && !gibier[i + g]) { gibier[i + g] = true; file.Push(i + g); }
            }

            // Keeps regions of 3 to 60 cells whose bottom row is not the last grid row.
            if (puit || taille < 3 || taille > 60 || sgy + 1 >= n) continue;
            // ox is the pixel centre of the region's column span and oy the first pixel row below
            // it: columns 2 to 4 cover pixels 8 to 19, giving ox = 7 * 4 / 2 = 14.
            int ox = (sgx + sgx2 + 1) * pas / 2, oy = (sgy + 1) * pas;
            for (int essai = 0; essai < 12; essai++)
            {
                // The angle lies in 0 to π, so its sine is non-negative and the candidate is never
                // above oy; the distance is 12 to 26 pixels, shortened vertically by 0.6.
                float a2 = (float)(rng.NextDouble() * Math.PI), d = 12 + (float)rng.NextDouble() * 14;
                var x = ox + MathF.Cos(a2) * d;
                var y = oy + MathF.Sin(a2) * d * 0.6f;
                int cx = (int)x / pas, cy = (int)y / pas;
                // The candidate cell and both horizontal neighbours must be open and away from the
                // grid border; up to 12 attempts, then the region is skipped.
                if (cx >= 1 && cy >= 1 && cx < g - 1 && cy < n - 1 && nu[cy * g + cx] && nu[cy * g + cx - 1] && nu[cy * g + cx + 1])
                {
                    // Stores the origin two pixels above the region's lower edge, followed by the
                    // accepted candidate's x and y.
                    carcasses.Add(((short)ox, (short)(oy - 2), (short)x, (short)y)); break;
                }
            }
        }

        donnees.Cachettes = carcasses.ToArray();

        return donnees;
    }

    private static bool Pret() => !_enPanne && _actif && _initialise && Core.Graphics.Renderer != null;

    /// <summary>
    /// Overwrites the shared Teinte on every call and returns it; alpha is scaled from 0–1 to 0–255
    /// and all channels are clamped.
    /// </summary>
    private static Color Couleur(int r, int g, int b, float a)
    {
        Teinte.A = (byte)Math.Clamp(a * 255, 0, 255);
        Teinte.R = (byte)Math.Clamp(r, 0, 255);
        Teinte.G = (byte)Math.Clamp(g, 0, 255);
        Teinte.B = (byte)Math.Clamp(b, 0, 255);
        return Teinte;
    }

    private static void Carre(
        float x,
        float y,
        float l,
        float h,
        int r,
        int g,
        int b,
        float a,
        GameBlendModes mode = GameBlendModes.Alpha
    )
    {
        // Alpha at or below 0.004 is roughly under one step of 255 and would not show; without a
        // white pixel texture nothing can be drawn.
        if (a <= 0.004f || l <= 0 || h <= 0 || Core.Graphics.Renderer?.WhitePixel is not { } t)
        {
            return;
        }
        // Stretches the single white pixel source over the rectangle, tinted by the colour.
        Core.Graphics.DrawGameTexture(t, UnPixel, new FloatRect(x, y, l, h), Couleur(r, g, b, a), null, mode);
    }

    private static void Pt(float x, float y, int r, int g, int b, float a, GameBlendModes mode = GameBlendModes.Alpha) => Carre(MathF.Floor(x), MathF.Floor(y), 1, 1, r, g, b, a, mode);

    /// <summary>
    /// Scales the colour by the current lighting factor, so _etal must already be computed for this
    /// frame.
    /// </summary>
    private static void PtL(float x, float y, int r, int g, int b, float a = 1f)
    {
        var e = _etal.Eclairage;
        Carre(MathF.Floor(x), MathF.Floor(y), 1, 1, (int)(r * e), (int)(g * e), (int)(b * e), a);
    }

    private static void Texture(
        IGameTexture texture,
        float x,
        float y,
        float l,
        float h,
        int r,
        int g,
        int b,
        float a,
        GameBlendModes mode = GameBlendModes.Alpha,
        IGameRenderTexture cible = null
    )
    {
        if (a <= 0.004f)
        {
            return;
        }

        // Draws the whole texture stretched to the destination rectangle, optionally into a render
        // target.
        Core.Graphics.DrawGameTexture(
            texture,
            new FloatRect(0, 0, texture.Width, texture.Height),
            new FloatRect(x, y, l, h),
            Couleur(r, g, b, a),
            cible,
            mode
        );
    }

    private static bool Dedans(float x, float y, FloatRect vue, float marge = 2f) => x >= vue.Left - marge && x < vue.Right + marge && y >= vue.Top - marge && y < vue.Bottom + marge;

    /// <summary>
    /// Linear congruential step with wrap-around arithmetic; dividing by uint.MaxValue maps the new
    /// state to 0–1, and the caller's state advances for the next draw.
    /// </summary>
    private static float Alea(ref uint etat)
    {
        etat = etat * 1664525 + 1013904223;
        return etat / (float)uint.MaxValue;
    }

    /// <summary>
    /// Three states: textures exist (true), pixel data is ready and gets uploaded now (true), or
    /// generation has not finished or not started (false, starting it once).
    /// </summary>
    private static bool Voiles()
    {
        if (_texHalo != null)
        {
            return true;
        }

        // Uploading happens on the caller's thread; array indices 0 to 6 follow the order the task
        // fills _voilesPrets.
        if (_voilesPrets is { } prets && Core.Graphics.Renderer is MonoRenderer rendu)
        {
            _texNuages = rendu.CreerTexturePixels("meteo/nuages", 512, 512, prets[0]);
            _texBrume = rendu.CreerTexturePixels("meteo/brume", 512, 512, prets[1]);
            _texBrume2 = rendu.CreerTexturePixels("meteo/brume2", 512, 512, prets[2]);
            _texSable = rendu.CreerTexturePixels("meteo/sable", 512, 512, prets[3]);
            _texRayons = rendu.CreerTexturePixels("meteo/rayons", 512, 1024, prets[4]);
            _texVignette = rendu.CreerTexturePixels("meteo/vignette", VoileL, 160, prets[5]);
            _texHalo = rendu.CreerTexturePixels("meteo/halo", 64, 64, prets[6]);
            // Clearing the ready data means later calls return early via the halo check instead of
            // uploading again.
            _voilesPrets = null;
            return true;
        }

        if (_voilesEnCours)
        {
            return false;
        }

        // The flag is set before the task starts and is not cleared in this code, so a failed task
        // is not retried here.
        _voilesEnCours = true;
        Task.Run(() =>
        {
            try
            {
                var rayons = new byte[512 * 1024 * 4];
                var bandes = new (float Centre, float Largeur)[] { (40, 30), (140, 46), (240, 24), (330, 40), (440, 28) };
                for (int y = 0; y < 1024; y++)
                    for (int x = 0; x < 512; x++)
                    {
                        // Shears the pattern diagonally and wraps into 0–512, with the extra + 512
                        // since % can be negative: x = 0, y = 10 gives -5, then 507.
                        float u = ((x - y * 0.5f) % 512 + 512) % 512;
                        float lum = 0;
                        foreach (var (centre, largeur) in bandes)
                        {
                            float ecart = Math.Abs(u - centre);
                            // Distance is measured around the wrap so bands near 0 and 512 join
                            // seamlessly.
                            ecart = Math.Min(ecart, 512 - ecart);
                            // Each band falls linearly from full at its centre to zero at half its
                            // width; the brightest band wins.
                            lum = Math.Max(lum, Math.Clamp(1 - ecart / (largeur / 2), 0, 1));
                        }

                        int k = (y * 512 + x) * 4;
                        rayons[k] = 255;
                        rayons[k + 1] = 236;
                        rayons[k + 2] = 180;
                        // Smoothstep on the brightness, 3l² − 2l³, softens the band edges in the
                        // alpha channel.
                        rayons[k + 3] = (byte)(lum * lum * (3 - 2 * lum) * 255);
                    }

                var vignette = new byte[VoileL * 160 * 4];
                for (int y = 0; y < 160; y++)
                    for (int x = 0; x < VoileL; x++)
                    {
                        // Coordinates are normalised around pixel centre 127.5, 79.5, so the edges
                        // sit near distance 1.
                        float sx = (x - 127.5f) / 128f;
                        float sy = (y - 79.5f) / 80f;
                        float dist = MathF.Sqrt(sx * sx + sy * sy);
                        int k = (y * VoileL + x) * 4;
                        vignette[k] = 4;
                        vignette[k + 1] = 6;
                        vignette[k + 2] = 14;
                        // Darkening starts where the distance passes 0.55.
                        vignette[k + 3] = (byte)(Lisse((dist - 0.55f) / 0.5f) * 255);
                    }

                var halo = new byte[64 * 64 * 4];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // Radial distance normalised by a 32-pixel radius; alpha falls off
                        // quadratically to zero at the edge.
                        float dist = MathF.Sqrt((x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f)) / 32f;
                        float force = Math.Clamp(1 - dist, 0, 1);
                        int k = (y * 64 + x) * 4;
                        halo[k] = halo[k + 1] = halo[k + 2] = 255;
                        halo[k + 3] = (byte)(force * force * 255);
                    }

                // Assigned only after all seven arrays are built, so an upload never sees partial
                // data.
                _voilesPrets =
                [
                    Teindre(Bruit(512, 5, 4, 11), 512, 0.5f, 0.66f, 18, 26, 52),
                    Teindre(Bruit(512, 3, 4, 23), 512, 0.22f, 0.86f, 255, 255, 255),
                    Teindre(Bruit(512, 5, 3, 37), 512, 0.30f, 0.88f, 255, 255, 255),
                    Teindre(Bruit(512, 6, 4, 53), 512, 0.36f, 0.72f, 255, 255, 255),
                    rayons,
                    vignette,
                    halo,
                ];
            }
            catch (Exception e)
            {
                Intersect.Core.ApplicationContext.Context.Value?.Logger.LogWarning(e, "Voiles de la meteo impossibles");
            }
        });

        return false;
    }

    private static void Paves(
        IGameTexture texture,
        float echelleX,
        float echelleY,
        float ox,
        float oy,
        int r,
        int g,
        int b,
        float a,
        GameBlendModes mode,
        IGameRenderTexture cible = null
    )
    {
        if (a <= 0.004f)
        {
            return;
        }

        var vue = Core.Graphics.WorldViewport;
        // Tile size in world pixels after scaling.
        float l = texture.Width * echelleX, h = texture.Height * echelleY;
        // Reduces the offsets into one tile, then aligns the first tile at or before the viewport
        // edge: l = 512, ox = 100, Left = 1000 gives floor(900/512) * 512 + 100 = 612.
        ox %= l;
        oy %= h;
        float x0 = MathF.Floor((vue.Left - ox) / l) * l + ox;
        float y0 = MathF.Floor((vue.Top - oy) / h) * h + oy;
        // When drawing into a render target, world positions are shifted by the current view's
        // origin.
        float decalX = cible == null ? 0 : Core.Graphics.CurrentView.Left;
        float decalY = cible == null ? 0 : Core.Graphics.CurrentView.Top;
        for (var y = y0; y < vue.Bottom; y += h)
            for (var x = x0; x < vue.Right; x += l)
            {
                // Rounding to whole pixels keeps adjacent tiles from leaving seams.
                Core.Graphics.DrawGameTexture(
                    texture,
                    new FloatRect(0, 0, texture.Width, texture.Height),
                    new FloatRect(MathF.Round(x - decalX), MathF.Round(y - decalY), l, h),
                    Couleur(r, g, b, a),
                    cible,
                    mode
                );
            }
    }

    public static void DessinerSol()
    {
        if (!Pret())
        {
            return;
        }

        try
        {
            // Lighting is recomputed every frame before anything else, including interior frames
            // that draw nothing else here.
            _etal = Calculer(Flash());

            if (_zone == GenreZone.Interieur)
            {
                return;
            }

            var vue = Core.Graphics.WorldViewport;
            // Global effects are drawn first, so per-map overlays below land on top of them.
            DessinerEau(vue);
            DessinerOmbresPortees();
            DessinerFlaquesDeLumiere();
            DessinerChutesAuSol();

            foreach (var carte in _visibles)
            {
                var climat = ClimatDe(GenreDuCiel(carte));
                var brut = climat != Climat.Interieur;
                if (!brut)
                {
                    continue;
                }

                // Skips maps without an analysis, whose analysis belongs to a different instance
                // with the same Id, or whose water data is empty.
                if (
                    !Analyses.TryGetValue(carte.Id, out var a)
                    || !ReferenceEquals(a.Carte, carte)
                    || a.Eau.Length == 0
                )
                {
                    continue;
                }

                if (climat == Climat.Desert)
                {
                    DessinerChaleur(carte, a);
                }

                if (Pluvieuse(GenreDuCiel(carte)))
                {
                    DessinerMouille(carte, a);
                }

                if (_enneigement > 0.01f && NeigeDe(a) is { } nv)
                {
                    // The snow texture matches the map's pixel size and is drawn 1:1 at the map
                    // origin.
                    Core.Graphics.DrawGameTexture(
                        nv,
                        new FloatRect(0, 0, a.L, a.H),
                        new FloatRect(carte.X, carte.Y, a.L, a.H),
                        Color.White,
                        null,
                        GameBlendModes.Alpha
                    );
                }
            }

            if (_zone == GenreZone.Montagne)
            {
                for (int i = 0; i < _nbTraces; i++)
                {
                    var f = Traces[i];
                    // Footprints fade linearly from 0.55 at age 0 to nothing at age 9000.
                    float a2 = 0.55f * (1 - f.Age / 9000f);
                    // Each footprint is a 2×1 mark with a fainter, lighter pixel below its left
                    // end.
                    Carre(MathF.Floor(f.X), MathF.Floor(f.Y), 2, 1, 132, 146, 178, a2);
                    Pt(f.X, f.Y + 1, 160, 172, 200, a2 * 0.6f);
                }
            }
        }
        catch (Exception e)
        {
            Panne(e);
        }
    }

    private static void DessinerChaleur(MapInstance carte, Analyse a)
    {
        // Heat only shows in daylight; below 0.05 or without a ground texture nothing is drawn.
        var force = _p.Chaleur * _etal.Jour;
        if (force < 0.05f || a.TexTerre is not { } terre)
        {
            return;
        }

        var vue = Core.Graphics.WorldViewport;
        // Rows and columns are clipped to the viewport, with a 2-pixel horizontal margin so
        // shifted rows do not leave gaps at the edges.
        int haut = (int)Math.Max(0, vue.Top - carte.Y);
        int bas = (int)Math.Min(a.H, vue.Bottom - carte.Y + 1);
        int gauche = (int)Math.Max(0, vue.Left - carte.X - 2);
        int droite = (int)Math.Min(a.L, vue.Right - carte.X + 2);
        if (droite <= gauche)
        {
            return;
        }

        var t = (float)_t;
        for (int y = haut; y < bas; y++)
        {
            int ecranY = carte.Y + y;
            // Slow bands drift down the screen over time; Lisse receives values that are negative
            // where the sine is below 0.35.
            float bande = Lisse((MathF.Sin(ecranY * 0.055f + t * 0.0024f) - 0.35f) / 0.65f);
            // The row shift is rounded to whole pixels, at most ±1.4·force·bande; at full force
            // that rounds to -1, 0 or +1, and zero-shift rows are not redrawn.
            float decalage = MathF.Round(MathF.Sin(ecranY * 0.5f + t * 0.009f) * 1.4f * force * bande);
            if (decalage != 0)
            {
                // Redraws a one-pixel-high strip of the ground texture shifted sideways over the
                // original row.
                Core.Graphics.DrawGameTexture(
                    terre,
                    new FloatRect(gauche, y, droite - gauche, 1),
                    new FloatRect(carte.X + gauche + decalage, ecranY, droite - gauche, 1),
                    Color.White,
                    null,
                    GameBlendModes.Alpha
                );
            }
        }
    }

    private static void DessinerMouille(MapInstance carte, Analyse a)
    {
        // Storms wet the ground more than rain per unit of intensity.
        var mouille = _p.Pluie * 0.3f + _p.Orage * 0.4f;
        if (mouille > 0.02f && a.TexEau is { } eau)
        {
            // Dark blue tint over the water areas, at alpha mouille × 0.4125.
            Texture(eau, carte.X, carte.Y, a.L, a.H, 40, 55, 80, mouille * 0.55f * 0.75f);
        }

        // Puddles spread with CroissanceFlaques; each pixel appears once the growth reaches its
        // own threshold.
        var croissance = CroissanceFlaques();
        if (croissance <= 0.02f)
        {
            return;
        }

        var vue = Core.Graphics.WorldViewport;
        var nombre = _zone switch
        {
            GenreZone.Ile => 7,
            GenreZone.Desert => 5,
            _ => 12,
        };

        for (int i = 0; i < Math.Min(nombre, a.Flaques.Length); i++)
        {
            var flaque = a.Flaques[i];
            float cx = carte.X + flaque.Cx;
            float cy = carte.Y + flaque.Cy;
            // A 20-pixel margin keeps puddles whose centre is just off-screen visible.
            if (!Dedans(cx, cy, vue, 20))
            {
                continue;
            }

            foreach (var (dx, dy, seuil) in flaque.Pixels)
            {
                float x = cx + dx, y = cy + dy;
                // Dry pixels within 0.4 above the growth get a faint dark halo before the water
                // reaches them.
                if (seuil > croissance)
                {
                    if (seuil < croissance + 0.4f)
                    {
                        Pt(x, y, 52, 44, 40, 0.2f);
                    }

                    continue;
                }

                // Pixels within 0.26 below the growth form the rim; the upper-left part of the rim
                // is lit, the rest is dark.
                bool bord = seuil > croissance - 0.26f;
                if (bord && dy <= 0 && dx <= 1)
                {
                    Pt(x, y, 205, 216, 230, 0.85f);
                }
                else if (bord)
                {
                    Pt(x, y, 58, 60, 70, 0.6f);
                }
                else
                {
                    // Interior pixels near the line dx + 2.2·dy = −2 form a diagonal highlight.
                    bool reflet = Math.Abs(dx + dy * 2.2f + 2) < 1.1f;
                    // Maps dy from −4 to +4 onto 0–1, so the water goes from the lighter colour at
                    // the top toward the darker one at the bottom.
                    float v = Math.Clamp((dy + 4) / 8f, 0, 1);
                    if (reflet)
                    {
                        Pt(x, y, 168, 182, 204, 0.92f);
                    }
                    else
                    {
                        Pt(x, y, (int)Lerp(104, 72, v), (int)Lerp(118, 82, v), (int)Lerp(140, 102, v), 0.92f);
                    }
                }
            }
        }
    }
}
