/*
 * Draws the weather in two passes over the world view. DessinerCiel paints the sky veils: drifting
 * clouds and forest light shafts go straight to the view, while fog and sand are built in a
 * screen-sized render texture that has a hole cut around the player before it is laid over the
 * view. DessinerApresNuit runs after night lighting. It tints the world, then calls a fixed
 * sequence of helpers for windows, sea, rain, snow, wind, reflections, fireflies and lightning.
 * Both entry points return early when Pret() is false or the zone is indoors, and send any
 * exception to Panne. They share the static state of the partial class: time _t, parameters _p,
 * calibration _etal, visible maps _visibles and the per-map Analyses cache. DessinerApresNuit
 * refills _analysesVisibles before the helpers that read it.
 */
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Framework.Core.GameObjects.Maps;

namespace Intersect.Client.Maps;

public static partial class Meteo
{
    /// <summary>Voiles du ciel : nuages qui glissent, rais de lumière, brume et sable.</summary>
    public static void DessinerCiel()
    {
        // Nothing is drawn before the weather is ready, inside buildings, or when Voiles() reports
        // no veils.
        if (!Pret() || _zone == GenreZone.Interieur || !Voiles())
        {
            return;
        }

        try
        {
            var vue = Graphics.WorldViewport;
            var t = (float)_t;
            // The cloud weight is the product of two ramps. The first rises from 0 to 1 over a
            // 0.15 span once Nuages passes BrumeSurLEau. The second falls from 1 at Nuages 0.45 to
            // 0 at Nuages 1.0, so a fully overcast sky shows no drifting cloud layer.
            var nuages = Math.Clamp((_p.Nuages - BrumeSurLEau) / 0.15f, 0f, 1f) * Math.Clamp(1f - Math.Max(0f, _p.Nuages - 0.45f) / 0.55f, 0f, 1f);
            // Scales by daylight and reduces with rain and fog: full rain removes the clouds, and
            // full fog keeps only 30% of them.
            var ciel = 0.22500001f * nuages * _etal.Jour * (1f - _p.Pluie) * (1f - _p.Brume * 0.7f);
            if (ciel > 0.01f)
            {
                // The layer scrolls left, faster with wind, and drifts slowly downward; additive
                // blending only brightens the scene.
                Paves(_texNuages, 2f, 2f, -t * (0.004f + 0.02f * _p.Vent), t * 0.0018f, 255, 255, 255, ciel, GameBlendModes.Add);
            }

            // Light shafts exist only in forest zones and follow the sun strength.
            var rais = _zone == GenreZone.Foret ? _p.Rayons * _etal.Soleil : 0f;
            if (rais > 0.01f)
            {
                // The shafts sway slowly by up to 22 pixels either side, and their brightness
                // pulses between 0.5 and 1.0.
                var decalage = MathF.Sin(t * 0.00021f) * 22f;
                var eclat = 0.75f + 0.25f * MathF.Sin(t * 0.0013f);
                Paves(_texRayons, 2f, 2f, decalage, 0f, 255, 255, 255, 0.42f * rais * eclat, GameBlendModes.None);
            }

            var brume = _p.Brume;
            var sable = _p.Sable;
            // Without fog or sand, or without a renderer to allocate the texture, the method stops
            // here, so the flat veils further down are skipped too.
            if (brume <= 0.01f && sable <= 0.01f || Graphics.Renderer is not { } rendu)
            {
                return;
            }

            // The render texture is recreated only when it is missing or the screen size changed.
            // The old one is disposed first so its GPU memory is released.
            if (_toileBrume == null ||
                _toileBrume.Width != rendu.ScreenWidth ||
                _toileBrume.Height != rendu.ScreenHeight)
            {
                _toileBrume?.Dispose();
                _toileBrume = rendu.CreateRenderTexture(rendu.ScreenWidth, rendu.ScreenHeight);
            }

            var toile = _toileBrume;
            // Clearing to transparent each frame stops the previous frame's fog from accumulating.
            toile.Clear(Color.Transparent);

            if (brume > 0.01f)
            {
                // Two fog layers at different scales, speeds and opposite vertical drift give a
                // parallax effect.
                Paves(_texBrume, 3f, 2f, -t * (0.006f + 0.02f * _p.Vent), t * 0.002f, 234, 239, 245, BrumeNappes * brume, GameBlendModes.Add, toile);
                Paves(_texBrume2, 2f, 1.5f, -t * (0.012f + 0.03f * _p.Vent), -t * 0.001f, 234, 239, 245, BrumeFilets * brume, GameBlendModes.Add, toile);

                // Plus épaisse sur l'eau : la mer et les lacs se perdent dans le gris
                if (_p.BrumeEau > 0.01f)
                {
                    // Only maps whose cached analysis still refers to this same map object and has
                    // a blurred water texture add extra fog over water; stale entries are skipped.
                    foreach (var carte in _visibles)
                    {
                        if (!Analyses.TryGetValue(carte.Id, out var analyse) || analyse.Carte != carte || analyse.TexEauFlou == null)
                        {
                            continue;
                        }

                        // The render texture covers the screen, so map world positions are shifted
                        // by the view's Left/Top into screen space.
                        Texture(analyse.TexEauFlou, carte.X - Graphics.CurrentView.Left, carte.Y - Graphics.CurrentView.Top, analyse.L, analyse.H, 234, 239, 245, BrumeSurLEau * _p.BrumeEau, GameBlendModes.Add, toile);
                    }
                }
            }

            if (sable > 0.01f)
            {
                // Two sand layers use the same texture; the second is smaller, faster and drifts
                // downward.
                Paves(_texSable, 3f, 1.2f, -t * (0.05f + 0.09f * _p.Vent), 0f, 216, 178, 122, 0.495f * sable, GameBlendModes.Add, toile);
                Paves(_texSable, 1.7f, 0.75f, -t * (0.11f + VentY * _p.Vent), t * 0.004f, 216, 178, 122, 0.33749998f * sable, GameBlendModes.Add, toile);
            }

            // L'endroit où l'on voit, dégagé
            var joueur = Globals.Me;
            if (joueur != null)
            {
                // The cleared radius is BrumeDegageRayon when fog dominates and 54 when sand does.
                // A tie counts as fog.
                var r = brume >= sable ? BrumeDegageRayon : 54f;
                var douceur = brume >= sable ? 0.75f : 0.45f;
                // The Cutout blend erases the fog texture under a halo centred on the player, and
                // douceur sets how much is erased.
                Texture(_texHalo, joueur.Center.X - r - Graphics.CurrentView.Left, joueur.Center.Y - r - Graphics.CurrentView.Top, r * 2f, r * 2f, 255, 255, 255, douceur, GameBlendModes.Cutout, toile);
            }

            // Drawing into the render texture must end before the texture is composited at the end
            // of this method.
            toile.End();

            if (brume > 0.01f)
            {
                // A flat fog tint covers the whole view. It is drawn outside the render texture,
                // so it is not cut out around the player.
                Carre(vue.X, vue.Y, vue.Width, vue.Height, 225, 232, 240, BrumeVoile * brume, GameBlendModes.Add);
            }

            if (sable > 0.01f)
            {
                Carre(vue.X, vue.Y, vue.Width, vue.Height, 236, 196, 140, 0.075f * sable, GameBlendModes.Add);
            }

            // The finished fog and sand texture is stretched from its own bounds onto the world
            // viewport with alpha blending.
            Graphics.DrawGameTexture(toile, toile.Bounds, vue, Color.White, null, GameBlendModes.Alpha);
        }
        catch (Exception e)
        {
            // Errors go to Panne instead of propagating into the frame loop.
            Panne(e);
        }
    }

    /// <summary>Ce qui revient à la nuit : les fenêtres et les lampadaires, la mer, la pluie, la neige, le vent, les reflets, les lucioles, les chutes et l'éclair. Dessiné après l'éclairage nocturne.</summary>
    public static void DessinerApresNuit()
    {
        // Same guard as the sky pass, without the Voiles() check.
        if (!Pret() || _zone == GenreZone.Interieur)
        {
            return;
        }

        try
        {
            var vue = Graphics.WorldViewport;
            var e = _etal;
            // Rebuilt every frame. It keeps only maps with a matching analysis and at least one
            // water entry. DessinerMer, DessinerPluie and DessinerReflets iterate this list, so it
            // must be filled before they are called.
            _analysesVisibles.Clear();
            foreach (var carte in _visibles)
            {
                if (Analyses.TryGetValue(carte.Id, out var analyse) && analyse.Carte == carte && analyse.Eau.Length != 0)
                {
                    _analysesVisibles.Add((carte, analyse));
                }
            }

            // Coloration du monde
            Carre(vue.X, vue.Y, vue.Width, vue.Height, (int)e.VoileR, (int)e.VoileG, (int)e.VoileB, e.VoileA * Douceur, GameBlendModes.None);

            // The desaturation veil adds a grey taken from a weighted mix of the calibration
            // colour, halved, and applies it additively.
            if (e.Desaturation > 0.02f)
            {
                // Teinte terne : on retire de la couleur
                var gris = (int)((e.R * BrumeSurLEau + e.G * 0.55f + e.B * 0.15f) * 0.5f);
                Carre(vue.X, vue.Y, vue.Width, vue.Height, gris, gris, gris, e.Desaturation * 0.18f, GameBlendModes.Add);
            }

            // La chaleur du jour : lueur
            Carre(vue.X, vue.Y, vue.Width, vue.Height, 255, 236, 200, 0.1f * _p.Chaleur * e.Jour, GameBlendModes.None);

            // Call order sets stacking: later effects draw over earlier ones, and the lightning
            // flash tint comes last over everything.
            DessinerFenetres(in e);
            DessinerMer(vue);
            DessinerPluie(vue);
            DessinerEauDessus(vue);
            DessinerFlocons(vue);
            DessinerVent(vue);
            DessinerReflets(vue, in e);
            DessinerLucioles(in e);
            DessinerChutesApresNuit(in e);
            DessinerEclair(vue);
            // The blue flash tint is scaled by Flash(), so it disappears when Flash returns 0.
            var eclair = Flash();
            Carre(vue.X, vue.Y, vue.Width, vue.Height, 185, 205, 255, 0.2f * eclair, GameBlendModes.None);
        }
        catch (Exception e)
        {
            Panne(e);
        }
    }

    /// <summary>Les vitres éclairées et leur halo, puis les lampadaires, torches et brasiers.</summary>
    private static void DessinerFenetres(in Etalonnage e)
    {
        // Windows and lights are skipped when lamps are off or the halo texture is missing.
        if (e.Lampes < 0.01f || _texHalo == null)
        {
            return;
        }

        foreach (var carte in _visibles)
        {
            // n counts every window, skipped ones included, so each window keeps the same flicker
            // phase offset (n × 1.9) from frame to frame.
            var n = 0;
            foreach (var v in VitresDe(carte))
            {
                // Windows where Casse.TombeIci holds are not lit, but they still advance n.
                if (Casse.TombeIci(carte, v.X, v.Y, v.Largeur, v.Hauteur))
                {
                    n++;
                    continue;
                }

                // Flicker is ±10% around Lampes × Force, clamped to [0,1]. For example, Lampes 1
                // and Force 0.8 give between 0.72 and 0.88.
                var force = Math.Clamp(e.Lampes * v.Force * (0.9f + 0.1f * MathF.Sin((float)(_t * 0.013) + n * 1.9f)), 0f, 1f);
                var x = carte.X + v.X;
                var y = carte.Y + v.Y;
                // Each pane gets an additive warm glow and then a normal-blend overlay of the same
                // size.
                Carre(x, y, v.Largeur, v.Hauteur, 255, 205, 122, 0.78f * force, GameBlendModes.Add);
                Carre(x, y, v.Largeur, v.Hauteur, 255, 170, VoileH, 0.22f * force, GameBlendModes.None);
                // Le nuage de lumière chaude autour du carreau
                var r = 20f + 16f * _p.Brume + 8f * _p.Pluie;
                // The halo is centred on the pane. Its radius r is 20 in clear weather and grows
                // to 44 with full fog and rain.
                Texture(_texHalo, x + v.Largeur / 2f - r, y + v.Hauteur / 2f - r, r * 2f, r * 2f, 255, 175, 85, (BrumeSurLEau + 0.15f * _p.Brume) * force, GameBlendModes.None);
                n++;
            }

            // Lampadaires, torches, brasiers
            foreach (var lumiere in carte.Lights)
            {
                // The tile index is converted to pixels, the light offset is added, and then half
                // a tile centres it. With 32-pixel tiles, TileX 3 and OffsetX 0 give carte.X +
                // 112.
                var lx = carte.X + lumiere.TileX * Options.Instance.Map.TileWidth + lumiere.OffsetX + Options.Instance.Map.TileWidth / 2f;
                var ly = carte.Y + lumiere.TileY * Options.Instance.Map.TileHeight + lumiere.OffsetY + Options.Instance.Map.TileHeight / 2f;
                // TombeIci takes map-local coordinates, so carte.X and carte.Y are subtracted back
                // out.
                if (Casse.TombeIci(carte, lx - carte.X, ly - carte.Y))
                {
                    continue;
                }

                // The halo half-size grows with fog and never goes below 8. A light of Size 100
                // gives 28 in clear air and 48 in full fog.
                var hm = Math.Max(8f, lumiere.Size * (0.28f + 0.2f * _p.Brume));
                // Alpha scales by Intensity / 255, so an intensity of 255 gives the full value.
                Texture(_texHalo, lx - hm, ly - hm, hm * 2f, hm * 2f, lumiere.Color.R, lumiere.Color.G, lumiere.Color.B, (0.22f + VentY * _p.Brume) * e.Lampes * lumiere.Intensity / 255f, GameBlendModes.None);
            }
        }
    }

    /// <summary>Les moutons au large et l'écume des rives quand l'orage ou le vent forcit.</summary>
    private static void DessinerMer(FloatRect vue)
    {
        var meteo = Zones[_zone];
        if (!meteo.Mer)
        {
            return;
        }

        // Les moutons : quelques traits d'écume qui passent au large
        for (var i = 0; i < _nbMoutons; i++)
        {
            var mouton = Moutons[i];
            // sin(π · Age / Vie) makes each whitecap fade in to 0.75 at mid-life and back to 0 at
            // the end.
            var alpha = MathF.Sin(MathF.PI * mouton.Age / mouton.Vie) * 0.75f;
            var eclairage = _etal.Eclairage;
            // A bright line is drawn, then a second line one pixel down and right that is two
            // pixels shorter (at least 1) and dimmer. Both colours are scaled by the lighting.
            Carre(MathF.Floor(mouton.X), MathF.Floor(mouton.Y), mouton.Longueur, 1f, (int)(246f * eclairage), (int)(250f * eclairage), (int)(255f * eclairage), alpha, GameBlendModes.Add);
            Carre(MathF.Floor(mouton.X) + 1f, MathF.Floor(mouton.Y) + 1f, Math.Max(1, mouton.Longueur - 2), 1f, (int)(230f * eclairage), (int)(240f * eclairage), (int)(250f * eclairage), alpha * 0.55f, GameBlendModes.Add);
        }

        // L'écume des rives
        var force = _p.Orage * 0.9f + _p.Vent * 0.2f;
        // Shore foam appears only when storm and wind are strong enough. Full storm and full wind
        // give a strength of 1.1.
        if (force <= VentY)
        {
            return;
        }

        var t = (float)_t;
        foreach (var visible in _analysesVisibles)
        {
            var carte = visible.Item1;
            var analyse = visible.Item2;
            foreach (var rive in analyse.Rive)
            {
                var x = carte.X + rive.Item1;
                var y = carte.Y + rive.Item2;
                // Shore points more than 6 pixels outside the view are skipped.
                if (!Dedans(x, y, vue, 6f))
                {
                    continue;
                }

                // La crête gonfle et se dégonfle à la houle
                var houle = 0.5f + 0.5f * MathF.Sin(t * 0.0034f + rive.Item5 * 0.6f + x * 0.045f + y * 0.03f);
                // Foam thickness is truncated to whole pixels. At strength 1, swell 1 gives 5.88,
                // which becomes 5 pixels; swell 0 gives 1 pixel.
                var epaisseur = (int)((1f + 3.2f * houle) * force * 1.4f);
                for (var k = 1; k <= epaisseur; k++)
                {
                    // Pixels step along the shore point's direction (Item3, Item4), and alpha
                    // fades with distance. With thickness 5, k = 1 gives 0.6 × 5/6 = 0.5.
                    PtL(x + rive.Item3 * k, y + rive.Item4 * k, 246, 250, 255, 0.6f * (1f - (float)k / (epaisseur + 1)));
                }
            }
        }
    }

    /// <summary>La pluie : rides sur l'eau, éclaboussures, gouttes, rebonds sur l'eau et reflets sur le sol mouillé.</summary>
    private static void DessinerPluie(FloatRect vue)
    {
        // The slope is read once and bends every raindrop streak below.
        var pente = Pente();

        // Les rides sur l'eau
        var i = 0;
        while (i < _nbAnneaux)
        {
            var anneau = Anneaux[i];
            // A ring with negative age has not started yet, so it is skipped.
            if (anneau.Age < 0f) { i++; continue; }
            var avancee = anneau.Age / anneau.Vie;
            // Ease-out growth makes the ring widen fast and then settle. Halfway through its life
            // the radius is 0.6 + 0.75 × RMax.
            var rayon = 0.6f + anneau.RMax * (1f - (1f - avancee) * (1f - avancee));
            var alpha = 0.55f * (1f - avancee) * anneau.Force;
            // The impact dot shows only for the first 60 units of age.
            if (anneau.Age < 60f)
            {
                PtL(anneau.X, anneau.Y, 240, 248, 255, 0.75f * anneau.Force);
            }

            // The point count follows the circumference with a minimum of 4; a radius of 3 gives
            // 15 points. Halving y turns the circle into a flat ellipse.
            var points = Math.Max(4, (int)MathF.Round(rayon * 5f));
            for (var p = 0; p < points; p++)
            {
                var angle = p / (float)points * MathF.PI * 2f;
                PtL(anneau.X + MathF.Cos(angle) * rayon, anneau.Y + MathF.Sin(angle) * rayon * 0.5f, 228, 240, 255, alpha);
            }

            i++;
        }

        // Les éclaboussures, qui s'éteignent avec l'âge
        for (var k = 0; k < _nbEclabs; k++)
        {
            var eclab = Eclabs[k];
            // The stage is age / 60, capped at 3. It picks both the Couronne frame and the base
            // alpha.
            var etape = Math.Min(3, (int)(eclab.Age / 60f));
            float base_;
            switch (etape)
            {
                case 0: base_ = 0.85f; break;
                case 1: base_ = 0.75f; break;
                case 2: base_ = 0.55f; break;
                default: base_ = BrumeSurLEau; break;
            }

            var alpha = base_ * eclab.Force;
            foreach (var point in Couronne[etape])
            {
                // Miroir flips the crown pattern horizontally.
                PtL(eclab.X + point.Item1 * eclab.Miroir, eclab.Y + point.Item2, 230, 238, 248, alpha);
            }
        }

        // Les gouttes : des traînées obliques, plus longues à l'orage
        var eclairage = _etal.Eclairage;
        for (var g = 0; g < _nbGouttes; g++)
        {
            var goutte = Gouttes[g];
            int longueurBase;
            switch (goutte.Couche)
            {
                case 0: longueurBase = 3; break;
                case 1: longueurBase = 5; break;
                default: longueurBase = 8; break;
            }

            // Storms above 0.5 make every streak 2 pixels longer.
            var longueur = longueurBase + (_p.Orage > 0.5f ? 2 : 0);
            if (!Dedans(goutte.X, goutte.Y, vue, longueur + 2))
            {
                continue;
            }

            float opacite;
            switch (goutte.Couche)
            {
                case 0: opacite = BrumeSurLEau; break;
                case 1: opacite = 0.5f; break;
                default: opacite = 0.72f; break;
            }

            // The slanted streak is drawn as vertical runs of 1-pixel columns. Whenever the
            // floored x of the next step changes, the run so far is flushed. With X = 10.0, slope
            // 0.5 and length 3, one pixel goes in column 10 and then two pixels in column 9.
            var debut = 0;
            var colonne = MathF.Floor(goutte.X);
            var y = MathF.Floor(goutte.Y);
            for (var p = 1; p <= longueur; p++)
            {
                var suivante = p < longueur ? MathF.Floor(goutte.X - pente * p) : float.NaN;
                if (p >= longueur || suivante != colonne)
                {
                    // Alpha decreases with the run's position along the streak, so the tail is
                    // fainter than the head.
                    var alpha = opacite * (1f - (debut + p - 1) / 2f / longueur * 0.6f);
                    Carre(colonne, y - (p - 1), 1f, p - debut, (int)(215f * eclairage), (int)(228f * eclairage), (int)(246f * eclairage), alpha, GameBlendModes.Add);

                    debut = p;
                    colonne = suivante;
                }
            }
        }

        // Le rebond des gouttes sur l'eau
        if (_p.Pluie > 0.05f && _analysesVisibles.Count > 0)
        {
            // The bounce count scales with rain and Echelle(). Rain 0.5 gives 65 × Echelle()
            // points per frame.
            var nombre = (int)(_p.Pluie * 130f * Echelle());
            for (var k = 0; k < nombre; k++)
            {
                var visible = _analysesVisibles[Hasard.Next(_analysesVisibles.Count)];
                var carte = visible.Item1;
                var analyse = visible.Item2;
                if (analyse.PointsEau.Length > 0)
                {
                    // PointsEau holds flat indices into a grid of width analyse.L: x is index % L
                    // and y is index / L. Jitter is −3..3 horizontally and −2..2 vertically.
                    var point = analyse.PointsEau[Hasard.Next(analyse.PointsEau.Length)];
                    var x = carte.X + point % analyse.L + Hasard.Next(7) - 3;
                    var py = carte.Y + point / analyse.L + Hasard.Next(5) - 2;
                    if (!Dedans(x, py, vue, 2f))
                    {
                        continue;
                    }

                    PtL(x, py, 225, 238, 250, BrumeNappes);
                }
            }
        }

        // Les reflets du sol mouillé
        if (_mouille > 0.25f && _p.Pluie > 0.05f && _analysesVisibles.Count > 0)
        {
            // Wet-ground glints need wetness above 0.25, with up to 45 × Echelle() per frame and
            // ±4 pixels of jitter.
            var nombre = (int)(_mouille * 45f * Echelle());
            for (var k = 0; k < nombre; k++)
            {
                var visible = _analysesVisibles[Hasard.Next(_analysesVisibles.Count)];
                var carte = visible.Item1;
                var analyse = visible.Item2;
                if (analyse.PointsSol.Length == 0)
                {
                    continue;
                }

                var point = analyse.PointsSol[Hasard.Next(analyse.PointsSol.Length)];
                var x = carte.X + point % analyse.L + Hasard.Next(9) - 4;
                var py = carte.Y + point / analyse.L + Hasard.Next(9) - 4;
                if (!Dedans(x, py, vue, 2f))
                {
                    continue;
                }

                PtL(x, py, 236, 242, 250, 0.32f);
            }
        }
    }

    /// <summary>La neige : tapis, gros flocons, sillage au vent.</summary>
    private static void DessinerFlocons(FloatRect vue)
    {
        // Le tapis de neige posée, qui s'efface avec l'âge
        for (var i = 0; i < _nbPoses; i++) { var pose = Poses[i]; PtL(pose.X, pose.Y, 246, 249, 255, 0.75f * (1f - pose.Age / 1400f)); }

        // Le sillage d'un flocon, plus long par grand vent : il traîne dans le sens du vent
        var trainee = _p.Vent > 0.6f ? (int)MathF.Round((_p.Vent - 0.6f) * 7f) : 0;

        // Flake trails start only above wind 0.6. Wind 1 gives round(2.8) = 3 pixels.
        for (var i = 0; i < _nbFlocons; i++)
        {
            var f = Flocons[i];
            // Off-view flakes are skipped, and far flakes (layer 0) are a single dim dot.
            if (!Dedans(f.X, f.Y, vue, 3f)) { continue; }
            if (f.Couche == 0) { PtL(f.X, f.Y, 225, 232, 245, 0.5f); continue; }
            var big = f.Couche == 2;
            // Relief
            PtL(f.X + 1f, f.Y + 1f, 96, 112, LampadairePiedY, big ? 0.45f : BrumeSurLEau);
            PtL(f.X, f.Y, 250, 252, 255, big ? 0.95f : Douceur);
            // The trail runs right and slightly upward, fading along its length.
            for (var k = 1; k <= trainee; k++) { PtL(f.X + k, f.Y - k * 0.15f, 240, 245, 255, 0.5f * (1f - (float)k / (trainee + 1))); }
            // Large flakes get a four-pixel cross around the core.
            if (big)
            {
                PtL(f.X - 1f, f.Y, 236, 242, 255, 0.45f);
                PtL(f.X + 1f, f.Y, 236, 242, 255, 0.45f);
                PtL(f.X, f.Y - 1f, 236, 242, 255, 0.45f);
                PtL(f.X, f.Y + 1f, 236, 242, 255, 0.45f);
            }
        }
    }

    /// <summary>Le vent : feuilles emportées, grains de sable, tourbillon.</summary>
    private static void DessinerVent(FloatRect vue)
    {
        var temps = (float)_t;

        // Les feuilles emportées : une forme qui alterne entre trois poses
        for (var i = 0; i < _nbFeuilles; i++)
        {
            var f = Feuilles[i];
            // Couleur packs two indices: /3 picks the palette and %3 the shade. For example, 5
            // selects palette 1, shade 2.
            var couleur = CouleursFeuilles[f.Couleur / 3][f.Couleur % 3];
            // The pose changes every 120 time units, Phase staggers the leaves, and % 3 wraps
            // between the three poses.
            var pose = PosesFeuille[(int)(temps / 120f + f.Phase * 3f) % 3];
            foreach (var point in pose)
            {
                PtL(f.X + point.Item1, f.Y + point.Item2, couleur.Item1, couleur.Item2, couleur.Item3, 0.95f);
            }
        }

        // Le sable soulevé, qui suit l'éclairage
        var eclairage = _etal.Eclairage;
        for (var j = 0; j < _nbGrains; j++)
        {
            var k = Grains[j];
            // A grain is a head segment of half its length at full opacity plus a tail at half
            // opacity, nudged down by 8% of the length.
            var n = Math.Max(1, k.Longueur / 2);
            var o = Math.Min(1f, k.A * 1.3f);
            Carre(MathF.Floor(k.X), MathF.Floor(k.Y), n, 1f, (int)(250f * eclairage), (int)(226f * eclairage), (int)(182f * eclairage), o, GameBlendModes.Add);
            Carre(MathF.Floor(k.X) + n, MathF.Floor(k.Y + k.Longueur * 0.08f), k.Longueur - n, 1f, (int)(250f * eclairage), (int)(226f * eclairage), (int)(182f * eclairage), o * 0.5f, GameBlendModes.Add);
        }

        // Le tourbillon : la tache au sol, puis la colonne de poussière
        var tourb = _tourbillon;
        if (tourb != null)
        {
            var avancee = tourb.Age / tourb.Vie;
            // The whirlwind envelope ramps up over the first sixth of its life and down over the
            // last fifth. At 10% of its life it is 0.6.
            var force = Math.Min(1f, Math.Min(avancee * 6f, (1f - avancee) * 5f));
            for (var dy = -2; dy <= 2; dy++)
            {
                for (var dx = -12; dx <= 12; dx++)
                {
                    // Only offsets inside an ellipse with semi-axes 12 and 2.5 are painted, which
                    // forms the ground patch.
                    if (dx / 12f * (dx / 12f) + dy / 2.5f * (dy / 2.5f) >= 1f)
                    {
                        continue;
                    }

                    Pt(tourb.X + dx, tourb.Y + dy, 90, PlafondDuSon, 36, 0.22f * force, GameBlendModes.Add);
                }
            }

            // La colonne qui s'élargit et tournoie en montant, plus mouvante au sommet
            for (var p = 0; p < LampadairePiedY; p++)
            {
                // Height h goes up with p / 150. The radius grows from 2 at the base to 26 at h =
                // 1. A 2.39-radian step per point spreads the points around the column. The column
                // rises 76 pixels per unit of h, and the ellipse is flattened to 0.32 vertically.
                var h = p / 150f;
                var rayon = 2f + 21f * h * h + 3f * h;
                var angle = temps * 0.012f + p * 2.39f;
                var x = tourb.X + MathF.Cos(angle) * rayon + MathF.Sin(temps * 0.003f + h * 4f) * 6f * h;
                var y = tourb.Y - h * 76f + MathF.Sin(angle) * rayon * 0.32f;
                // Points with a positive sine sit lower on the screen, on the front of the column,
                // and are drawn bright; the back half is darker.
                if (MathF.Sin(angle) > 0f)
                {
                    PtL(x, y, 252, 232, 196, (0.85f - 0.45f * h) * force);
                }
                else
                {
                    PtL(x, y, LampadairePiedY, 112, 72, (0.7f - 0.4f * h) * force);
                }
            }
        }
    }

    /// <summary>Les reflets : l'éclat du soleil sur l'eau, le chemin du couchant ou de la lune, les étoiles reflétées, les paillettes de neige et les poussières dans les rais de la forêt.</summary>
    private static void DessinerReflets(FloatRect vue, in Etalonnage e)
    {
        var t = (float)_t;

        // La sensibilité de l'eau au soleil selon la zone
        var sensibilite = _zone switch
        {
            GenreZone.Ile => Douceur,
            GenreZone.Desert => BrumeSurLEau,
            GenreZone.Foret => 0.18f,
            GenreZone.Montagne => 0.2f,
            _ => 0.4f,
        };

        // 1. L'éclat du soleil sur l'eau
        if (e.Soleil > 0.05f)
        {
            // The glint pattern advances one step every 90 time units.
            var pas = (int)(t / 90f);
            foreach (var visible in _analysesVisibles)
            {
                var carte = visible.Item1;
                var analyse = visible.Item2;
                if (analyse.PointsEau.Length == 0)
                {
                    continue;
                }

                for (var i = 0; i < TuilesPourLAuDela; i++)
                {
                    // Each glint's seed stays fixed for four steps, with the i × 3 offset
                    // staggering when glints jump. The map id hash gives each map its own pattern.
                    var graine = (uint)(i * 977 + (pas + i * 3) / 4 * 131 + carte.Id.GetHashCode());
                    var point = analyse.PointsEau[(int)(Alea(ref graine) * analyse.PointsEau.Length)];
                    // Points whose Dist value is below 4 are skipped.
                    if (analyse.Dist[point] < 4)
                    {
                        continue;
                    }

                    var x = carte.X + point % analyse.L;
                    var y = carte.Y + point / analyse.L;
                    if (!Dedans(x, y, vue, 2f))
                    {
                        continue;
                    }

                    // Brightness follows sin over the four steps of the cycle: 0, 0.71, 1, 0.71. A
                    // glint is therefore dark on the step where it moves.
                    var clignote = MathF.Sin((pas + i * 3) % 4 / 4f * MathF.PI) * e.Soleil * sensibilite;
                    Pt(x, y, 255, 250, 235, clignote, GameBlendModes.None);
                    // Bright glints widen to three pixels.
                    if (clignote > 0.5f)
                    {
                        Pt(x - 1f, y, 255, 250, 235, clignote * 0.4f, GameBlendModes.None);
                        Pt(x + 1f, y, 255, 250, 235, clignote * 0.4f, GameBlendModes.None);
                    }
                }
            }
        }

        // 2. Le chemin du soleil couchant ou de la lune sur l'eau
        if (_analysesVisibles.Count > 0 && (e.Coucher > 0.03f || e.NuitClaire > 0.03f))
        {
            var centre = vue.X + vue.Width * 0.5f;
            // Sunset wins when Coucher exceeds 0.75 × NuitClaire; otherwise the path is moonlight.
            var couchant = e.Coucher > e.NuitClaire * 0.75f;
            var force = couchant ? e.Coucher * 0.9f : e.NuitClaire * 0.75f;
            var u = couchant ? 2 : 3;
            var pas = (uint)(t / 150f);
            // Rows start at a multiple of u (2 for sunset, 3 for moon) at or above the view top.
            // This ties the rows to world positions as the view scrolls.
            var y = MathF.Floor(vue.Top / u) * u;
            while (y < vue.Bottom)
            {
                // The seed depends on the row and on a 150-unit time step, so the sparkle pattern
                // shifts in steps.
                var graine = (uint)((int)y * 17) + pas * 29u;
                for (var k = 0; k < 3; k++)
                {
                    // The path widens lower in the view: half-width is 22 + 0.1 × the distance
                    // from the top, so 200 pixels down it is 42.
                    var x = MathF.Round(centre + (Alea(ref graine) - 0.5f) * (22f + (y - vue.Top) * 0.1f) * 2f);
                    var eclat = Alea(ref graine);
                    var longueur = 2 + (int)(Alea(ref graine) * 3f);
                    // All three random values are drawn before the skip test, which keeps the seed
                    // sequence identical whether or not a sparkle is drawn.
                    if (eclat < 0.45f)
                    {
                        continue;
                    }

                    // Sparkles are kept only where the ground under them is water.
                    if (SolEn(x, y) != Meteo.Sol.Eau)
                    {
                        continue;
                    }

                    if (couchant)
                    {
                        Carre(x, y, longueur, 1f, 255, 205, 110, (0.25f + 0.5f * eclat) * force, GameBlendModes.None);
                    }
                    else
                    {
                        Carre(x, y, longueur, 1f, 205, 222, 255, (0.25f + 0.5f * eclat) * force, GameBlendModes.None);
                    }
                }

                y += u;
            }
        }

        // 3. Les étoiles par nuit claire
        if (e.NuitClaire > 0.05f)
        {
            foreach (var visible in _analysesVisibles)
            {
                var carte = visible.Item1;
                var analyse = visible.Item2;
                foreach (var st in analyse.Etoiles)
                {
                    var x = carte.X + st.Item1;
                    var y = carte.Y + st.Item2;
                    if (!Dedans(x, y, vue, 2f))
                    {
                        continue;
                    }

                    // Le scintillement propre à chaque étoile
                    var eclat = (0.45f + 0.55f * MathF.Sin(t * 0.002f * st.Item4 + st.Item3)) * e.NuitClaire * (st.Item5 ? 0.95f : 0.55f);
                    Pt(x, y, 225, 234, 255, eclat, GameBlendModes.None);
                    // Stars flagged in Item5 are brighter and get side and top pixels.
                    if (st.Item5)
                    {
                        Pt(x - 1f, y, 200, 215, 255, eclat * 0.35f, GameBlendModes.None);
                        Pt(x + 1f, y, 200, 215, 255, eclat * 0.35f, GameBlendModes.None);
                        Pt(x, y - 1f, 200, 215, 255, eclat * 0.25f, GameBlendModes.None);
                    }
                }
            }
        }

        // 4. Les paillettes de la neige au soleil ou sous la lune
        if (_zone == GenreZone.Montagne && _enneigement > 0.2f && (e.Soleil > 0.05f || e.NuitClaire > 0.05f))
        {
            // Sparkle strength follows the sun, or moonlight at 70%, scaled by snow cover.
            var force = MathF.Max(e.Soleil, e.NuitClaire * 0.7f) * _enneigement;
            // The threshold rises with snow cover, and points whose Seuil is at or above it are
            // skipped, so heavier snow lets more points sparkle.
            var seuil = (VentY + _enneigement * Douceur) * 254f;
            foreach (var visible in _analysesVisibles)
            {
                var carte = visible.Item1;
                var analyse = visible.Item2;
                if (analyse.PointsSol.Length == 0)
                {
                    continue;
                }

                for (var i = 0; i < 40; i++)
                {
                    // Each of the 40 sparkles is offset by 5 phase units. Its seed changes every 6
                    // phase units, so it moves to a new point each cycle.
                    var phase = t / 110f + i * 5;
                    var graine = (uint)(i * 613 + (int)(phase / 6f) * 97 + carte.Id.GetHashCode());
                    var point = analyse.PointsSol[(int)(Alea(ref graine) * analyse.PointsSol.Length)];
                    if (analyse.Seuil[point] >= seuil)
                    {
                        continue;
                    }

                    var x = carte.X + point % analyse.L;
                    var y = carte.Y + point / analyse.L;
                    if (!Dedans(x, y, vue, 2f))
                    {
                        continue;
                    }

                    // Alpha rises from 0 to the full strength and falls back over each 6-unit
                    // phase period.
                    Pt(x, y, 255, 255, 255, MathF.Sin(phase % 6f / 6f * MathF.PI) * force, GameBlendModes.None);
                }
            }
        }

        // 5. Les poussières dans les rais de lumière de la forêt
        var lr = _zone == GenreZone.Foret ? _p.Rayons * e.Soleil : 0f;
        if (lr > 0.05f)
        {
            for (var i = 0; i < 50; i++)
            {
                var graine = (uint)(i * 7919 + 3);
                // Mote i starts at i/512 of 1.2 view widths, offset 0.1 width to the left.
                var pos = i % 440f / 512f * vue.Width * 1.2f - vue.Width * 0.1f;
                // The vertical position is a fixed random height plus a slow drift, wrapped modulo
                // the view height. Fixed seeds keep the same motes from frame to frame.
                var y = vue.Top + (Alea(ref graine) * vue.Height + t * 0.004f * (0.5f + Alea(ref graine))) % vue.Height;
                // x slides right as y goes down, following the slant of the shafts, with random
                // spread and a small sway.
                var x = vue.X + pos + (y - vue.Top) / vue.Height * vue.Width * 1.2f * 0.55f * 256f / 512f + Alea(ref graine) * 30f + MathF.Sin(t * 0.0007f + i) * 3f;
                Pt(x, y, 255, 244, 205, lr * (0.35f + 0.35f * MathF.Sin(t * 0.003f + i)), GameBlendModes.None);
            }
        }
    }

    /// <summary>Les lucioles : un halo qui scintille à son rythme propre, par beau temps quand les lampes s'allument.</summary>
    private static void DessinerLucioles(in Etalonnage e)
    {
        // Fireflies need lamps lit and fade out with rain, sand, storm or snow.
        var factor = e.Lampes * (1f - _p.Pluie) * (1f - _p.Sable) * (1f - _p.Orage) * (1f - _p.Neige);
        if (factor <= 0.05f || _texHalo == null)
        {
            return;
        }

        var t = (float)_t;
        for (var i = 0; i < _nbLucioles; i++)
        {
            var l = Lucioles[i];
            // Each firefly wanders around (Cx, Cy) with amplitudes Ax and Ay, using different x
            // and y frequencies so the path does not repeat quickly.
            var facteur = l.Cx + MathF.Sin(t * 0.0004f * l.V + l.Ph) * l.Ax;
            var facteurY = l.Cy + MathF.Sin(t * 0.00057f * l.V + l.Ph * 1.7f) * l.Ay;
            // Cubing the clamped sine gives short blinks with long dark stretches, and near-dark
            // fireflies are skipped.
            var luminosite = MathF.Pow(Math.Max(0f, MathF.Sin(t * 0.001f * l.Clig + l.Ph)), 3f) * factor;
            if (luminosite < 0.02f)
            {
                continue;
            }

            // An 18-pixel halo is centred on the firefly, with a bright core pixel on top.
            Texture(_texHalo, facteur - 9f, facteurY - 9f, 18f, 18f, 200, 255, 120, 0.55f * luminosite, GameBlendModes.None);
            Pt(facteur, facteurY, 240, 255, 170, luminosite, GameBlendModes.None);
        }
    }

    /// <summary>L'éclair proche : le tronc, les branches et, au début, son halo.</summary>
    private static void DessinerEclair(FloatRect vue)
    {
        var ec = _eclair;
        // Only nearby lightning is drawn here.
        if (ec == null || ec.Loin)
        {
            return;
        }

        var age = (float)(_t - ec.T0);
        // The bolt is visible only between ages 100 and 340.
        if (age is < 100f or > 340f)
        {
            return;
        }

        // Visibility is full until 150, dimmer until 185, full again until 270, then fades
        // linearly to 0 at 340; age 305 gives 0.5.
        var visibilite = age < 150f ? 1f : age < 185f ? BrumeSurLEau : age < 270f ? 1f : 1f - (age - 270f) / 70f;
        for (var i = 1; i < ec.Tronc.Count; i++)
        {
            // The same visibility is passed by reference to every segment. true marks trunk
            // segments and false marks branch segments.
            TracerSegment(ec.Tronc[i - 1], ec.Tronc[i], true, ref visibilite);
        }

        foreach (var branche in ec.Branches)
        {
            for (var i = 1; i < branche.Count; i++)
            {
                TracerSegment(branche[i - 1], branche[i], false, ref visibilite);
            }
        }

        // The halo is shown only during the first phase, before age 185.
        if (_texHalo != null && age < 185f)
        {
            Texture(_texHalo, ec.X - 22f, ec.Y - 22f, 44f, 44f, 225, 235, 255, 0.42f * visibilite, GameBlendModes.None);
        }
    }
}
