/*
 * Draws water effects and answers water queries for the weather code: mirrored character
 * reflections near water, per-map water and grass masks, and the trench, spray, steam, waves and
 * foam that a ray leaves on water. RayonSurLEau runs once per frame for each ray and keeps a
 * RayonEau state in RayonsEau, keyed by the caller's object, so that successive frames continue
 * one effect. A ray still firing is drawn through DessinerTranchee and Souffler. When it stops,
 * Retomber runs once and adds the traces that DessinerTracesDesRayons animates until they expire.
 * DessinerRayonsDessus later draws the lower spray curtain of horizontal rays and the rising
 * steam, for the states marked Dessus during that frame. Public entry points return early while
 * _enPanne is set, and the try-wrapped ones hand any exception to Panne.
 */
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Maps;
using Microsoft.Extensions.Logging;
using Intersect.Client.Framework.Maps;

namespace Intersect.Client.Maps;

public static partial class Meteo
{
    /// <summary>
    ///     Les reflets des personnages près de l'eau : renversés ligne par ligne sur une toile, découpés par le sol des
    ///     cartes visibles, puis posés sur la vue.
    /// </summary>
    private static void DessinerRefletsPersonnages(FloatRect vue)
    {
        // A first pass looks only for a character worth reflecting, so the canvas is not created
        // or cleared on frames that show none.
        bool aVoir = false;
        foreach (Personnage p in Personnages.Values)
        {
            if (p.PresDeLEau && p.NbCouches > 0 && p.Image >= _imageEau - 2 && Dedans(p.PiedsX, p.PiedsY, vue, 60f))
            {
                aVoir = true;
                break;
            }
        }

        if (!aVoir)
        {
            return;
        }

        if (Graphics.Renderer is not { } renderer || renderer.WhitePixel == null)
        {
            return;
        }

        // The canvas is the size of the screen and is rebuilt only when the screen size changes;
        // the old texture is disposed before it is replaced.
        if (_toileReflets == null || _toileReflets.Width != renderer.ScreenWidth || _toileReflets.Height != renderer.ScreenHeight)
        {
            _toileReflets?.Dispose();
            _toileReflets = renderer.CreateRenderTexture(renderer.ScreenWidth, renderer.ScreenHeight);
        }

        var toile = _toileReflets;
        toile.Clear(Color.Transparent);
        // The canvas covers the screen, so every world position drawn onto it is shifted by the
        // current view's top-left corner.
        float deX = Graphics.CurrentView.Left;
        float deY = Graphics.CurrentView.Top;
        float t0 = (float)_t;
        float nuit = 1f - _etal.Jour;
        var blanc = new Color(255, 150, 190, 235);
        foreach (Personnage p in Personnages.Values)
        {
            // These conditions mirror the test in the first pass, so only the characters it
            // detected get drawn.
            if (!p.PresDeLEau || p.NbCouches == 0 || p.Image < _imageEau - 2 || !Dedans(p.PiedsX, p.PiedsY, vue, 60f))
            {
                continue;
            }

            for (var c = 0; c < p.NbCouches; c++)
            {
                (IGameTexture texture, FloatRect sourceCorps, FloatRect sourceReflet, byte teinte) = p.Couches[c];
                // Each layer's body rectangle gives the number of source rows; a layer with fewer
                // than two rows is skipped.
                int nbLignes = (int)sourceCorps.Height;
                if (nbLignes < 2)
                {
                    continue;
                }

                float echelle = sourceReflet.Height / sourceCorps.Height;
                // Immersed rows are capped at nbLignes - 1, so at least one row is always
                // reflected.
                int immergees = Math.Min(p.LignesImmergees, nbLignes - 1);
                // The reflection starts above the bottom of the reflection rectangle by the
                // immersed height, and each row then moves down by echelle.
                float yReflet = sourceReflet.Y + sourceReflet.Height - immergees * echelle;
                for (int k = immergees; k < nbLignes; k++)
                {
                    int ligne = k - immergees;
                    float exposition = (float)ligne / nbLignes;
                    // Opacity falls with distance from the waterline and scales with the layer
                    // tint and with daylight. At row 0 with tint 255 in full day it is 0.62 * 0.85
                    // ≈ 0.53; at the far end it is about 0.62 * 0.08 ≈ 0.05; full night cuts it by
                    // a further 25%.
                    float voile = 0.62f * (0.85f - 0.77f * exposition) * (teinte / 255f) * (1f - 0.25f * nuit);
                    if (voile <= 0.01f)
                    {
                        continue;
                    }

                    // The first five rows stay still. Further rows shift by a rounded sine of time
                    // and row, so each moves -1, 0 or +1 pixel to make a ripple.
                    float decale = ligne <= 4 ? 0f : MathF.Round(MathF.Sin(t0 * 0.005f + ligne * 0.55f));
                    blanc.A = (byte)(voile * 255f);
                    // Source row nbLignes - 1 - k walks the body upward from just above the
                    // immersed rows. Each row is one pixel tall and lands as one echelle-tall
                    // strip, added onto the transparent canvas.
                    Graphics.DrawGameTexture(texture, new FloatRect(sourceCorps.X, sourceCorps.Y + nbLignes - 1 - k, sourceCorps.Width, 1), new FloatRect(MathF.Round(sourceReflet.X + decale - deX), MathF.Round(yReflet + ligne * echelle - deY), sourceReflet.Width, echelle), blanc, toile, GameBlendModes.Add, null, 0, false);
                }
            }
        }

        int largeurCarte = Options.Instance.Map.TileWidth * Options.Instance.Map.MapWidth;
        int hauteurCarte = Options.Instance.Map.TileHeight * Options.Instance.Map.MapHeight;
        foreach (MapInstance carte in _visibles)
        {
            // A map uses its own ground texture as the cutout only when its analysis belongs to
            // this very instance, has water, holds a ground texture and the map isn't an interior
            // zone.
            if (Analyses.TryGetValue(carte.Id, out var analyse) && ReferenceEquals(analyse.Carte, carte) && analyse.AEau && analyse.TexSol is { } sol && ZoneDe(carte) != GenreZone.Interieur)
            {
                Graphics.DrawGameTexture(sol, new FloatRect(0, 0, analyse.L, analyse.H), new FloatRect(carte.X - deX, carte.Y - deY, analyse.L, analyse.H), Color.White, toile, GameBlendModes.Cutout, null, 0, false);
            }
            else
            {
                // On any other visible map, a full map-sized white rectangle in Cutout mode
                // removes every reflection drawn over it.
                Graphics.DrawGameTexture(renderer.WhitePixel, new FloatRect(0, 0, 1, 1), new FloatRect(carte.X - deX, carte.Y - deY, largeurCarte, hauteurCarte), Color.White, toile, GameBlendModes.Cutout, null, 0, false);
            }
        }

        // The canvas must be ended before it can be drawn as a texture onto the view with alpha
        // blending.
        toile.End();
        Graphics.DrawGameTexture(toile, toile.Bounds, vue, Color.White, null, GameBlendModes.Alpha, null, 0, false);
    }

    /// <summary>
    ///     Vrai si le point du monde est sur l'eau ; faux en panne.
    /// </summary>
    internal static bool EstDeLEau(float x, float y)
    {
        // While in failure mode every point counts as dry, and any exception from the lookup
        // switches to failure mode and also answers false.
        if (_enPanne)
        {
            return false;
        }

        try
        {
            return EauMonde(x, y);
        }
        catch (Exception ex)
        {
            Panne(ex);
            return false;
        }
    }

    /// <summary>
    ///     Le masque d'eau d'une carte, ou null : sans eau ou sans analyse à jour.
    /// </summary>
    internal static byte[]? EauDeLaCarte(MapInstance carte, out int largeur)
    {
        largeur = 0;
        // Null is returned when there is no analysis, when the analysis belongs to a different
        // instance with the same id, when its width is zero or less, when the water array doesn't
        // match L * H, or when the map has no water.
        if (_enPanne || !Analyses.TryGetValue(carte.Id, out var analyse) || !ReferenceEquals(analyse.Carte, carte) || analyse.L <= 0 || analyse.Eau.Length != analyse.L * analyse.H || !analyse.AEau)
        {
            return null;
        }

        largeur = analyse.L;
        return analyse.Eau;
    }

    /// <summary>
    ///     Le masque d'herbe d'une carte, sur sa grille, ou null si elle n'a pas été établie ; vide sans herbe.
    /// </summary>
    internal static ushort[]? HerbeDeLaCarte(MapInstance carte, out int largeur)
    {
        largeur = 0;
        // Unlike EauDeLaCarte, this check doesn't require water, so a dry map with a valid
        // analysis can still return grass.
        if (_enPanne || !Analyses.TryGetValue(carte.Id, out var analyse) || !ReferenceEquals(analyse.Carte, carte) || analyse.L <= 0 || analyse.Eau.Length != analyse.L * analyse.H)
        {
            return null;
        }

        largeur = analyse.L;
        // A grass array whose size doesn't fit the grid counts as "no grass": the result is empty
        // rather than null, and the width is still set.
        if (analyse.Herbe.Length != analyse.L * analyse.H)
        {
            return [];
        }

        return analyse.Herbe;
    }

    /// <summary>
    ///     Un rayon qui passe sur l'eau : son état est retenu d'une image à l'autre, on cherche où il touche l'eau, on y
    ///     creuse la tranchée et il souffle les embruns ; à son arrêt, l'eau retombe.
    /// </summary>
    public static void RayonSurLEau(object rayon, float x0, float y0, float cos, float sin, float debut, float fin, float largeur, Color lumiere, float force, float k = 0f)
    {
        // A ray whose range is empty (fin <= debut) leaves no trace and creates no state.
        if (_enPanne || !_actif || !_initialise || fin <= debut)
        {
            return;
        }

        try
        {
            long maintenant = Timing.Global.Milliseconds;
            // States unseen for over a second are dropped first, so a key that comes back after
            // that gap starts fresh with a new Tir.
            OublierRayonsEau(maintenant);
            if (!RayonsEau.TryGetValue(rayon, out var e))
            {
                e = new RayonEau { Tir = maintenant };
                RayonsEau[rayon] = e;
            }

            e.Vu = maintenant;
            e.Dessus = false;
            // Arret records the first frame the ray's force fell below full and is never reset, so
            // stopping happens once per state.
            if (force < 0.999f && e.Arret == 0L)
            {
                e.Arret = maintenant;
            }

            float premier = -1f, dernier = -1f;
            // The ray is sampled every whole unit from at least 6 up to fin, and the first and
            // last distances that land on water are kept; if none does, both stay at -1.
            for (float r = MathF.Ceiling(MathF.Max(6f, debut)); r <= fin; r++)
            {
                (float x, float y, _, _) = Intersect.Config.ArcDuRayon.Point(x0, y0, cos, sin, k, r);
                if (!EauMonde(x, y))
                {
                    continue;
                }

                if (premier < 0f)
                {
                    premier = r;
                }

                dernier = r;
            }

            // Width maps to a level from 0 to 2 by rounding (largeur - 7) / 4: width 7 gives 0, 11
            // gives 1, and 15 or more gives 2.
            e.Niveau = Math.Clamp((int)MathF.Round((largeur - 7f) / 4f), 0, 2);
            // The half-width of the trench is three quarters of the ray width, never under 3:
            // width 8 gives 6.
            e.Demi = MathF.Max(3f, largeur * 3f / 4f);
            // Ferme stays at 1 while the ray fires and drops linearly to 0 over the 250 ms after
            // Arret; at 125 ms it is 0.5.
            e.Ferme = e.Arret == 0L ? 1f : 1f - Math.Clamp((maintenant - e.Arret) / 250f, 0f, 1f);
            e.X0 = x0;
            e.Y0 = y0;
            e.Cos = cos;
            e.Sin = sin;
            e.Force = force;
            e.Premier = premier;
            e.Dernier = dernier;
            e.K = k;
            if (premier >= 0f)
            {
                // The opened span grows to cover every stretch of water the ray has crossed, and
                // Retomber later uses it as the extent of the fall-back.
                e.OuvertDe = MathF.Min(e.OuvertDe, premier);
                e.OuvertA = MathF.Max(e.OuvertA, dernier);
            }

            // Retombe makes the fall-back run once, and only if some water span was ever opened.
            if (e.Arret != 0L && !e.Retombe && e.OuvertDe <= e.OuvertA)
            {
                e.Retombe = true;
                Retomber(e, maintenant);
            }

            // Once Ferme has faded, or when the ray crosses no water, nothing is drawn and Dessus
            // stays false, so DessinerRayonsDessus skips this state too.
            if (premier < 0f || e.Ferme <= 0.01f)
            {
                return;
            }

            DessinerTranchee(e, maintenant, lumiere);
            e.Dessus = true;
            // Spray, steam and wave traces are emitted only while the ray has not stopped.
            if (e.Arret == 0L)
            {
                Souffler(e, maintenant, fin);
            }
        }
        catch (Exception ex)
        {
            Panne(ex);
        }
    }

    /// <summary>
    ///     La gerbe où le rayon frappe l'eau : deux gerbes de plus et des gouttes projetées. Vrai s'il y avait de l'eau.
    /// </summary>
    public static bool GeyserDeRayon(float x, float y, int niveau)
    {
        // The main splash radius grows with the level: 34 at level 0 and 46 at level 2. Without
        // water at the point, nothing else is added.
        if (!GerbeDeKi(x, y, 34f + 6f * niveau))
        {
            return false;
        }

        AjouterGerbe(x - 6f, y + 2f, 24f);
        AjouterGerbe(x + 6f, y + 2f, 24f);
        ProjeterGouttes(x, y - 6f, 18, 1.5f);
        return true;
    }

    /// <summary>
    ///     Les traces des rayons sur l'eau : des vagues qui s'écartent de la trace, ou un sillon d'écume qui s'efface.
    /// </summary>
    public static void DessinerTracesDesRayons()
    {
        if (_enPanne || !_actif || !_initialise || TracesEau.Count == 0)
        {
            return;
        }

        try
        {
            long maintenant = Timing.Global.Milliseconds;
            // Expired traces are removed before drawing, and a trace whose start lies in the
            // future is skipped until it begins; Retomber dates the foam 250 ms ahead.
            TracesEau.RemoveAll(t => maintenant - t.Debut >= t.Vie);
            foreach (TraceEau t in TracesEau)
            {
                long age = maintenant - t.Debut;
                if (age < 0)
                {
                    continue;
                }

                if (t.Ecume)
                {
                    DessinerEcumeDeRayon(t, age, maintenant);
                }
                else
                {
                    DessinerVaguesDeRayon(t, age);
                }
            }
        }
        catch (Exception ex)
        {
            Panne(ex);
        }
    }

    /// <summary>
    ///     L'axe franc d'une direction (vrai s'il est horizontal), le pas le long du rayon pour avancer d'une case, et
    ///     l'échelle de la largeur sur cet axe.
    /// </summary>
    private static (bool, float, float) Trame(float cos, float sin)
    {
        // When |cos| >= |sin| the ray advances mainly in x, so a step of 1/|cos| moves one column.
        // The scale divides a half-weighted cos² plus sin² by the major component: cos 1, sin 0
        // gives (true, 1, 0.5). The clamp at 0.01 bounds the step.
        if (MathF.Abs(cos) >= MathF.Abs(sin))
        {
            return (true, 1f / MathF.Max(0.01f, MathF.Abs(cos)), MathF.Abs((0.5f * cos * cos + sin * sin) / cos));
        }

        return (false, 1f / MathF.Max(0.01f, MathF.Abs(sin)), MathF.Abs((sin * sin + 0.5f * cos * cos) / sin));
    }

    /// <summary>La grosseur le long du rayon, qui court avec la vague.</summary>
    private static float Gonflement(float u, float vague)
    {
        // A Gaussian bump of width about 8 around the wave position, repeating every 90 units
        // along the ray. At r 100 with vague 10 it gives 1, and at r 26 it gives e^-4 ≈ 0.02.
        float d = ((u % 90f) - vague) / 8f;
        return MathF.Exp(-d * d);
    }

    /// <summary>
    ///     Un hachage entier rapide : un aléa stable pour une case et une image.
    /// </summary>
    private static uint HacheEau(int a, int b)
    {
        // The multiplications are meant to wrap in 32 bits, and the xor-shifts mix the high bits
        // down, so equal inputs always give the same value.
        uint h = (uint)(a * 374761393 + b * 668265263);
        h = (h ^ (h >> 13)) * 1274126177u;
        return h ^ (h >> 16);
    }

    /// <summary>
    /// Maps the hash to [0, 0.9999] in steps of 1/10000.
    /// </summary>
    private static float AuHasardEau(int a, int b) => (float)(HacheEau(a, b) % 10000) / 10000f;

    /// <summary>
    ///     La tranchée que le rayon ouvre dans l'eau : un halo doux à sa couleur, la traînée bleutée et son cœur clair,
    ///     les bords blancs et le rideau de vapeur.
    /// </summary>
    private static void DessinerTranchee(RayonEau e, long maintenant, Color lumiere)
    {
        (bool horizontal, float pasAxe, float echelle) = Trame(e.Cos, e.Sin);
        // image advances every 50 ms, so the random choices keyed on it hold still for that long.
        int image = (int)(maintenant / 50);
        // The bulge position moves along the ray at a speed set by BrumeSurLEau and wraps in
        // 90-unit cycles, running from -10 to 80.
        float vague = ((maintenant - e.Tir) * BrumeSurLEau % 90f) - 10f;
        // A fading ray keeps at least 35% of the intensity, so the trench doesn't vanish before
        // Ferme closes it.
        float soufflage = MathF.Max(e.Force, 0.35f);
        if (_texHalo != null)
        {
            // The halo is stamped every 4 units along the span and turned to match the local
            // tangent: wide for horizontal runs, tall for vertical ones.
            for (float r = e.Premier; r <= e.Dernier; r += 4f)
            {
                (float x, float y, float tx, float ty) = Intersect.Config.ArcDuRayon.Point(e.X0, e.Y0, e.Cos, e.Sin, e.K, r);
                float op = BrumeSurLEau * soufflage * (Douceur + 0.4f * Gonflement(r, vague)) * e.Ferme;
                if (MathF.Abs(tx) >= MathF.Abs(ty))
                {
                    Texture(_texHalo, MathF.Round(x - 11f), MathF.Round(y - 8f), 22f, 16f, lumiere.R, lumiere.G, lumiere.B, op);
                }
                else
                {
                    Texture(_texHalo, MathF.Round(x - 8f), MathF.Round(y - 11f), 16f, 22f, lumiere.R, lumiere.G, lumiere.B, op);
                }
            }
        }

        for (float r = e.Premier; r <= e.Dernier; r += pasAxe)
        {
            (float x, float y, float tx, float ty) = Intersect.Config.ArcDuRayon.Point(e.X0, e.Y0, e.Cos, e.Sin, e.K, r);
            (horizontal, pasAxe, echelle) = Trame(tx, ty);
            if (!EauMonde(x, y))
            {
                continue;
            }

            int cx = (int)MathF.Floor(x);
            int cy = (int)MathF.Floor(y);
            float u = Gonflement(r, vague);
            // The drawn half-width grows with the bulge and shrinks with Ferme and the axis scale.
            // For example Demi 6 with no bulge, Ferme 1 and scale 0.5 gives round(2.55) = 3.
            int demiF = (int)MathF.Round(e.Demi * (0.85f + BrumeSurLEau * u) * e.Ferme * echelle);
            if (demiF < 1)
            {
                continue;
            }

            // La traînée, ajoutée à l'eau : elle ne noircit rien.
            float soufflageF = (0.45f + 0.4f * u) * soufflage * (0.75f + 0.25f * AuHasardEau((int)r >> 2, image));
            if (horizontal)
            {
                // For a horizontal ray the trench is a vertical column across the ray: a wide glow
                // 2 * demiF + 1 tall, a narrower band, then two single core pixels.
                Carre(cx, cy - demiF, 1f, 2 * demiF + 1, 10, 30, PlafondDuSon, 0.38f * soufflage, GameBlendModes.Add);
                Carre(cx, cy - demiF / 2, 1f, demiF + 1, 6, 22, 48, BrumeSurLEau * soufflage, GameBlendModes.Add);
                Carre(cx, cy - 1, 1f, 1f, 108, 203, 255, soufflageF);
                Carre(cx, cy, 1f, 1f, 207, 244, 255, (BrumeSurLEau + 0.5f * u) * soufflage);
            }
            else
            {
                Carre(cx - demiF, cy, 2 * demiF + 1, 1f, 10, 30, PlafondDuSon, 0.38f * soufflage, GameBlendModes.Add);
                Carre(cx - demiF / 2, cy, demiF + 1, 1f, 6, 22, 48, BrumeSurLEau * soufflage, GameBlendModes.Add);
                Carre(cx - 1, cy, 1f, 1f, 108, 203, 255, soufflageF);
                Carre(cx, cy, 1f, 1f, 207, 244, 255, (BrumeSurLEau + 0.5f * u) * soufflage);
            }

            // Les bords de part et d'autre de la tranchée, décalés au hasard d'une case, avec leur rideau de vapeur.
            for (int cote = -1; cote <= 1; cote += 2)
            {
                // Each edge sits one cell beyond the half-width, and about one time in three it
                // moves out one more cell, so the border looks ragged.
                int depart = demiF + 1 + (HacheEau((int)r >> 1, (image * 3) + cote + 7) % 3u == 0u ? 1 : 0);
                int px = horizontal ? cx : cx + (cote * depart);
                int py = horizontal ? cy + (cote * depart) : cy;
                if (EauMonde(px, py))
                {
                    Carre(px, py, 1f, 1f, 255, 255, 255, 0.95f * soufflage, GameBlendModes.Add);
                    if (horizontal)
                    {
                        Carre(px, py + cote, 1f, 1f, 180, 225, 250, 0.7f * soufflage, GameBlendModes.Add);
                    }
                    else
                    {
                        Carre(px + cote, py, 1f, 1f, 180, 225, 250, 0.7f * soufflage, GameBlendModes.Add);
                    }

                    // For a horizontal ray only the upper side raises a curtain here, and the
                    // lower one comes later from DessinerRayonsDessus; a vertical ray gets a
                    // curtain on both sides every third unit.
                    if (horizontal ? cote < 0 : ((int)r % 3) == 0)
                    {
                        Rideau(e, r, px, py, cote, u, image, maintenant, false);
                    }
                }
            }
        }
    }

    /// <summary>
    ///     Le rideau d'embruns qui monte du bord de la tranchée : plus dense et bleuté au pied, blanc au-dessus, et qui
    ///     frémit avec l'horloge.
    /// </summary>
    private static void Rideau(RayonEau e, float u, int x, int pied, int cote, float g, int image, long maintenant, bool apresLaNuit)
    {
        // The parameter u receives the distance along the ray and g receives the bulge. The upper
        // side (cote < 0) reaches higher than the lower one, and height pulses with the clock and
        // the bulge, plus up to 2 random pixels.
        float jour = (cote < 0 ? 9f : 7f) * (Douceur + 0.1f * e.Niveau);
        float hauteur = (jour * (0.5f + 0.5f * MathF.Sin((u * 0.41f) + (maintenant * 0.018f) + (cote * 1.3f))) * (0.75f + 0.5f * g) * e.Ferme) + AuHasardEau((int)u, image) * 2f;
        var h = (int)hauteur;
        if (h < 1)
        {
            return;
        }

        float force = (cote < 0 ? 0.75f : 0.6f) * MathF.Max(e.Force, 0.35f);
        // The dense bluish base is 45% of the height, at least 1, and the white part takes the
        // rest minus one row. With h 10, the base is 4 rows above the foot, then 5 white rows,
        // then a single tip at foot - 10 in about 70% of frames.
        int dense = Math.Max(1, (int)(h * 0.45f));
        int fin = Math.Max(0, h - dense - 1);
        TraitDEmbruns(x, pied - dense, dense, 170, 220, 255, force * 0.85f, apresLaNuit);
        if (fin > 0)
        {
            TraitDEmbruns(x, pied - dense - fin, fin, 255, 255, 255, force * 0.6f, apresLaNuit);
        }

        if (AuHasardEau((int)u + 31, image) < 0.7f)
        {
            TraitDEmbruns(x, pied - h, 1, 255, 255, 255, force * BrumeSurLEau, apresLaNuit);
        }
    }

    /// <summary>
    ///     Un trait de rideau : ajouté comme le reste, ou par <c>CarreL</c> quand il est dessiné après la nuit.
    /// </summary>
    private static void TraitDEmbruns(int x, int y, int h, int r, int g, int b, float a, bool apresLaNuit)
    {
        // After the night pass the trait goes through CarreL instead of additive Carre.
        if (apresLaNuit)
        {
            CarreL(x, y, 1f, h, r, g, b, a);
            return;
        }

        Carre(x, y, 1f, h, r, g, b, a, GameBlendModes.Add);
    }

    /// <summary>
    ///     Le rayon souffle sur l'eau : des embruns arrachés aux bords, de la vapeur, une trace d'onde régulière et, au
    ///     bout du rayon, la gerbe.
    /// </summary>
    private static void Souffler(RayonEau e, long maintenant, float fin)
    {
        float etendue = e.Dernier - e.Premier;
        // Each timer field holds the next allowed time, so emission runs at a fixed rate whatever
        // the frame rate: spray every 50 ms, steam every 85 ms, wave traces every 380 ms, and
        // splashes every 110 ms.
        if (maintenant >= e.ProchainsEmbruns)
        {
            e.ProchainsEmbruns = maintenant + 50L;
            for (var embrun = 0; embrun < 4; embrun++)
            {
                float r = e.Premier + (H01() * etendue);
                float cote = embrun % 2 == 0 ? -1f : 1f;
                (float px, float py, float tx, float ty) = Intersect.Config.ArcDuRayon.Point(e.X0, e.Y0, e.Cos, e.Sin, e.K, r);
                (bool horizontal, _, float nx) = Trame(tx, ty);
                // Spray starts one cell past the trench edge, on the side that alternates between
                // -1 and +1 across the four drops.
                float de = (e.Demi * nx) + 1f;
                Arracher(horizontal ? px : px + (cote * de), horizontal ? py + (cote * de) : py, cote, horizontal, 12f + (H01() * 18f), (90f + (H01() * 80f)) * e.Force);
            }
        }

        if (maintenant >= e.ProchaineVapeur)
        {
            e.ProchaineVapeur = maintenant + 85L;
            float r = e.Premier + (H01() * etendue);
            (float px, float py, _, _) = Intersect.Config.ArcDuRayon.Point(e.X0, e.Y0, e.Cos, e.Sin, e.K, r);
            VapeursEau.Add(new VapeurEau { X = px, Y = py - 2f, Derive = (H01() - 0.5f) * 6f, Vie = 1300f + (H01() * 500f), Debut = maintenant });
        }

        if (maintenant >= e.ProchaineVague)
        {
            e.ProchaineVague = maintenant + 380L;
            TracesEau.Add(new TraceEau { X0 = e.X0, Y0 = e.Y0, Cos = e.Cos, Sin = e.Sin, K = e.K, De = e.Premier, A = e.Dernier, Vie = 1800f, Force = 0.75f, Debut = maintenant });
        }

        (float bx, float by, _, _) = Intersect.Config.ArcDuRayon.Point(e.X0, e.Y0, e.Cos, e.Sin, e.K, fin);
        // The end splash is placed at fin, the end of the ray, not at the last wet point, and only
        // if that end is on water.
        if (maintenant >= e.ProchaineGerbe && EauMonde(bx, by))
        {
            e.ProchaineGerbe = maintenant + 110L;
            AjouterGerbe(bx + ((H01() - 0.5f) * 6f), by + 1f, 22f + (3f * e.Niveau) + (H01() * 6f));
            ProjeterGouttes(bx, by - 2f, 6, 1.25f * e.Force);
        }
    }

    /// <summary>
    ///     Une goutte éjectée d'un point précis, avec sa vitesse de côté et son élan.
    /// </summary>
    private static void Arracher(float x, float y, float cote, bool horizontal, float vitesse, float elan)
    {
        // ProjeterGouttes may add nothing, for example when the drop pool is full. The count is
        // compared to detect that, and only a newly added drop, taken as the last slot, gets its
        // velocity overwritten.
        int avant = _nbGouttesEau;
        ProjeterGouttes(x, y, 1, 0.9f);
        if (_nbGouttesEau == avant)
        {
            return;
        }

        ref GoutteEau g = ref GouttesEau[_nbGouttesEau - 1];
        // The side speed goes across the ray: on Vy for a horizontal ray and on Vx for a vertical
        // one, with a small random drift on the other axis.
        g.Vx = horizontal ? (H01() - 0.5f) * 8f : cote * vitesse;
        g.Vy = horizontal ? cote * vitesse : (H01() - 0.5f) * 8f;
        g.Vh = elan;
    }

    /// <summary>
    ///     L'arrêt du rayon : les embruns qui retombent le long de la tranchée, des ondes, la trace d'onde et l'écume.
    /// </summary>
    private static void Retomber(RayonEau e, long maintenant)
    {
        float de = e.OuvertDe;
        float a = e.OuvertA;
        float longueur = a - de;
        // Up to 46 drops fall back along the opened span; the loop stops at the first drop that
        // couldn't be added.
        for (var i = 0; i < 46; i++)
        {
            float r = de + (H01() * longueur);
            float cote = H01() < 0.5f ? -1f : 1f;
            (float px, float py, float tx, float ty) = Intersect.Config.ArcDuRayon.Point(e.X0, e.Y0, e.Cos, e.Sin, e.K, r);
            (bool horizontal, _, float nx) = Trame(tx, ty);
            float ecart = e.Demi * nx;
            int avant = _nbGouttesEau;
            ProjeterGouttes(horizontal ? px : px + (cote * ecart), horizontal ? py + (cote * ecart) : py, 1, Douceur);
            if (_nbGouttesEau == avant)
            {
                break;
            }

            ref GoutteEau g = ref GouttesEau[_nbGouttesEau - 1];
            g.H = 4f + (H01() * 8f);
            g.Vh = 10f + (H01() * 40f);
            if (horizontal)
            {
                g.Vy = cote * (4f + (H01() * 10f));
            }
            else
            {
                g.Vx = cote * (4f + (H01() * 10f));
            }
        }

        for (var onde = 0; onde < 5; onde++)
        {
            float r = de + (H01() * longueur);
            (float px, float py, _, _) = Intersect.Config.ArcDuRayon.Point(e.X0, e.Y0, e.Cos, e.Sin, e.K, r);
            // The five ripples get increasingly negative last arguments in steps of 90, which
            // staggers them.
            AjouterOnde(px, py, 1200f, 16f + (H01() * 10f), Douceur, -onde * 90);
        }

        TracesEau.Add(new TraceEau { X0 = e.X0, Y0 = e.Y0, Cos = e.Cos, Sin = e.Sin, K = e.K, De = de, A = a, Vie = 2000f, Force = 1f, Debut = maintenant });
        // The foam trace starts 250 ms after the wave trace and lasts longer; until then
        // DessinerTracesDesRayons skips it because its age is negative.
        TracesEau.Add(new TraceEau { X0 = e.X0, Y0 = e.Y0, Cos = e.Cos, Sin = e.Sin, K = e.K, De = de, A = a, Vie = 2600f, Force = 1f, Debut = maintenant + 250L, Ecume = true });
    }

    /// <summary>
    ///     Les vagues de part et d'autre de la trace, qui s'écartent, ondulent et s'effacent, et un demi-cercle au bout.
    /// </summary>
    private static void DessinerVaguesDeRayon(TraceEau t, long age)
    {
        float u = (float)age / t.Vie;
        // The waves spread from 4 to 30 units across the trace as Sortie eases u from 0 to 1,
        // while the opacity fades linearly to zero.
        float e = 4f + (26f * Sortie(u));
        float op = 0.65f * t.Force * (1f - u);
        int image = (int)(age / 60);
        for (int cote = -1; cote <= 1; cote += 2)
        {
            int i = 0;
            for (float r = t.De - 4f; r <= t.A + 2f; r += 1.5f)
            {
                // One sample in four is skipped, and the gap shifts every 60 ms, so the wave lines
                // look dashed and the dashes crawl.
                if ((i + image) % 4 == 3)
                {
                    i++;
                    continue;
                }

                float d = MathF.Sin((r * 0.22f) + (age * 0.008f)) * Douceur;
                (float bx, float by, float tx, float ty) = Intersect.Config.ArcDuRayon.Point(t.X0, t.Y0, t.Cos, t.Sin, t.K, r);
                (float px, float py) = (bx - (ty * e * cote), by + tx * 0.5f * e * cote + d);
                if (EauMonde(px, py))
                {
                    Carre(MathF.Floor(px), MathF.Floor(py), 1f, 1f, 235, 248, 255, op, GameBlendModes.Add);
                }

                i++;
            }
        }

        // Un demi-cercle au bout de la trace, tourné vers l'avant.
        int demiTours = (int)MathF.Ceiling(e * 3f);
        (float x, float y, float cos, float sin) = Intersect.Config.ArcDuRayon.Point(t.X0, t.Y0, t.Cos, t.Sin, t.K, t.A);
        (float ax, float ay) = (-sin, cos * 0.5f);
        for (var demi = 0; demi <= demiTours; demi++)
        {
            // The angle sweeps from -π/2 to π/2 around the forward tangent, with about 3 * e
            // samples: spread 4 gives 12 steps and 13 points.
            float angle = -MathF.PI / 2 + ((float)demi / demiTours * MathF.PI);
            float sa = MathF.Cos(angle) * e;
            float sb = MathF.Sin(angle) * e;
            float px = x + (cos * sa) + (ax * sb);
            float py = y + (sin * sa) + (ay * sb);
            if (EauMonde(px, py))
            {
                Carre(MathF.Floor(px), MathF.Floor(py), 1f, 1f, 235, 248, 255, op, GameBlendModes.Add);
            }
        }
    }

    /// <summary>
    ///     L'écume le long de la trace : des points semés au hasard, plus nombreux près de la trace, qui s'effacent.
    /// </summary>
    private static void DessinerEcumeDeRayon(TraceEau t, long age, long maintenant)
    {
        float u = (float)age / t.Vie;
        int image = (int)(maintenant / 80L);
        (bool horizontal, float pas, _) = Trame(t.Cos, t.Sin);
        float op = 0.85f * (1f - (u * 0.6f));
        for (float r = t.De; r <= t.A; r += pas)
        {
            (float x, float y, float tx, float ty) = Intersect.Config.ArcDuRayon.Point(t.X0, t.Y0, t.Cos, t.Sin, t.K, r);
            (horizontal, pas, _) = Trame(tx, ty);
            for (int i = -3; i <= 3; i++)
            {
                // A cell is kept with probability (1 - u)(1 - |i|/4) * 0.9. At the start that is
                // 0.9 on the trace and 0.225 three cells away, and everything dies out as u
                // reaches 1.
                if (AuHasardEau((int)r * 7 + i, image) >= ((1f - u) * (1f - (MathF.Abs(i) / 4f)) * 0.9f))
                {
                    continue;
                }

                float px = horizontal ? x : x + i;
                float py = horizontal ? y + i : y;
                if (EauMonde(px, py))
                {
                    Carre(MathF.Floor(px), MathF.Floor(py), 1f, 1f, 245, 252, 255, op, GameBlendModes.Add);
                }
            }
        }
    }

    /// <summary>
    ///     Ce qui passe devant : le rideau sous les rayons horizontaux qui touchent l'eau, et les vapeurs qui montent et
    ///     se dissipent.
    /// </summary>
    private static void DessinerRayonsDessus(FloatRect vue)
    {
        long maintenant = Timing.Global.Milliseconds;
        foreach (RayonEau e in RayonsEau.Values)
        {
            // Only states drawn as a trench this frame, seen within the last 100 ms and crossing
            // water get their lower curtain.
            if (!e.Dessus || maintenant - e.Vu > 100L || e.Premier < 0f)
            {
                continue;
            }

            int image = (int)(maintenant / 50);
            float vague = ((maintenant - e.Tir) * BrumeSurLEau % 90f) - 10f;
            float pas = 1f;
            for (float r = e.Premier; r <= e.Dernier; r += pas)
            {
                (float x, float y, float tx, float ty) = Intersect.Config.ArcDuRayon.Point(e.X0, e.Y0, e.Cos, e.Sin, e.K, r);
                (bool horizontal, pas, float echelle) = Trame(tx, ty);
                if (!horizontal || !EauMonde(x, y))
                {
                    continue;
                }

                float u = Gonflement(r, vague);
                var demiF = (int)MathF.Round(e.Demi * (0.85f + BrumeSurLEau * u) * e.Ferme * echelle);
                var cx = (int)MathF.Floor(x);
                // The curtain's foot is one cell below the trench's lower half-width, and it is
                // drawn with cote 1 and the after-night flag.
                var pied = (int)MathF.Floor(y) + demiF + 1;
                if (demiF >= 1 && EauMonde(cx, pied))
                {
                    Rideau(e, r, cx, pied, 1, u, image, maintenant, true);
                }
            }
        }

        // Expired steam is pruned even when there is no halo texture to draw it with.
        VapeursEau.RemoveAll(v => maintenant - v.Debut >= v.Vie);
        if (_texHalo == null)
        {
            return;
        }

        float jour = _etal.Eclairage;
        foreach (VapeurEau v in VapeursEau)
        {
            float u = (float)(maintenant - v.Debut) / v.Vie;
            float l = 6f + (14f * u);
            float h = 4f + (6f * u);
            float x = v.X + (v.Derive * u);
            // Steam widens from 6 to 20 and grows from 4 to 10 tall, drifts sideways and rises up
            // to 22 units; its colour is scaled by the current lighting.
            float y = v.Y - (22f * Sortie(u));
            if (Dedans(x, y, vue, 30f))
            {
                // Opacity rises as a sine over the first ~71% of life and is multiplied by (1 -
                // u), so it peaks early and is zero at the end.
                float op = BrumeNappes * MathF.Sin(MathF.PI * MathF.Min(1f, u * 1.4f)) * (1f - u);
                Texture(_texHalo, MathF.Round(x - (l / 2f)), MathF.Round(y - (h / 2f)), l, h, (int)(236f * jour), (int)(244f * jour), (int)(250f * jour), op, GameBlendModes.Add);
            }
        }
    }

    /// <summary>
    ///     Oublie les rayons qu'on n'a plus vus depuis une seconde.
    /// </summary>
    private static void OublierRayonsEau(long maintenant)
    {
        if (RayonsEau.Count == 0)
        {
            return;
        }

        // Stale keys are gathered in a reused list and removed after the loop, so the dictionary
        // isn't changed while it is being enumerated.
        _rayonsOublies.Clear();
        foreach (KeyValuePair<object, RayonEau> entree in RayonsEau)
        {
            (object cle, RayonEau valeur) = entree;
            if (maintenant - valeur.Vu > 1000L)
            {
                _rayonsOublies.Add(cle);
            }
        }

        foreach (object cle in _rayonsOublies)
        {
            RayonsEau.Remove(cle);
        }
    }

    /// <summary>
    ///     Le souffle d'un envol sur l'eau : deux ondes et quelques gouttes, selon la force.
    ///     Faux là où il n'y a pas d'eau.
    /// </summary>
    public static bool SouffleDeVolSurLEau(float x, float y, float force = 1f)
    {
        if (_enPanne || !_actif || !_initialise || !EauMonde(x, y))
        {
            return false;
        }

        try
        {
            AjouterOnde(x, y, 1300f, 17f * force, 1.25f, 0f);
            AjouterOnde(x, y, 1300f, 10f * force, 1.25f, -260f);
            // The drop count grows with the square of the force: force 1 gives 3 drops, 0.5 gives
            // round(0.75) = 1, and 0.25 gives 0.
            ProjeterGouttes(x, y - 2f, (int)MathF.Round(3f * force * force), 0.35f * force);
            return true;
        }
        catch (Exception ex)
        {
            Panne(ex);
            return false;
        }
    }
}
