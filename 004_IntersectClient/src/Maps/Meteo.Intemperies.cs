/*
 * Advances the per-frame weather effects: rain drops, snowflakes, wind-blown leaves and sand
 * grains, sea foam, fireflies, footprints and lightning, and fades the ambient sound loops to
 * match. MajParticules first refreshes the visible maps and their analyses, then hands the world
 * viewport and a density scale to each updater; landing particles ask SolEn for the ground and
 * push rings or splashes into shared fixed-size arrays. Each particle kind is an array plus a live
 * count, and removal copies the last live entry into the freed slot, so order is not kept.
 * Lightning timing and shape are derived from hashes of a shared-time slot, while cosmetic draws
 * use the common Hasard generator. EstSable, Flash and the overlay properties expose results and
 * fall back to neutral values when the weather is inactive, uninitialised or failed.
 */
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Utilities;
using Microsoft.Extensions.Logging;


namespace Intersect.Client.Maps;

public static partial class Meteo
{
    /// <summary>
    /// Fait avancer pluie, neige, vent, mer, lucioles et traces de pas.
    /// </summary>
    private static void MajParticules(float dt, MapInstance carte)
    {
        // The visible map list and their analyses must be current before the updaters run, because
        // MajMer, MajLucioles and every SolEn lookup read _visibles and Analyses.
        CartesVisibles();
        foreach (var r in _visibles)
        {
            AnalyseDe(r);
        }
        MenageAnalyses();
        var vue = Core.Graphics.WorldViewport;
        var echelle = Echelle();
        var zone = Zones[_zone];
        // dt arrives in milliseconds; the updaters move things in pixels per second but keep ages
        // in milliseconds (s * 1000). For example, dt = 16 gives s = 0.016.
        var s = dt / 1000f;

        MajPluie(s, vue, echelle);
        MajNeige(s, vue, echelle);
        MajVent(s, vue, echelle, zone);
        MajMer(s, vue, zone);
        MajLucioles(vue, echelle, zone);
        var moi = General.Globals.Me;
        if (moi != null)
        {
            var mx = moi.Origin.X;
            var my = moi.Origin.Y - 1f;
            // Manhattan distance moved since the last frame; anything above 0.2 px counts as
            // walking, so a player standing still leaves no prints and kicks up no water.
            var s2 = Math.Abs(mx - _dernierX) + Math.Abs(my - _dernierY);
            var vient = s2 > 0.2f;
            _dernierX = mx;
            _dernierY = my;
            // The step index changes every 160 ms of _t, which allows at most one print per step.
            // An even step puts the print 3 px left and an odd step 2 px right: _t = 3200 gives
            // step 20, so X - 3.
            var pas = (long)(_t / 160.0);
            if (vient && _enneigement > 0.35f && _zone == GenreZone.Montagne && pas != _pasTrace && _nbTraces < Traces.Length)
            {
                _pasTrace = pas;
                Traces[_nbTraces++] = new Pose { X = mx + (pas % 2 == 0 ? -3f : 2f), Y = my, Age = 0f };
            }
            // Rain hitting the player: the chance per frame is Pluie * 0.5, so Pluie 0.6 gives 30
            // %. The splash appears 38 to 44 px above the origin, within ±7 px horizontally.
            if (_p.Pluie > 0.1f && H01() < _p.Pluie * 0.5f && _nbEclabs < Eclabs.Length)
            {
                Eclabs[_nbEclabs++] = new Eclab
                {
                    X = mx + (H01() - 0.5f) * 14f,
                    Y = moi.Origin.Y - 38f - H01() * 6f,
                    Age = 0f,
                    Miroir = 1,
                    Force = Douceur,
                };
            }
            // Splashes under the feet while walking on wet ground use their own 150 ms step. Age
            // starts at 60, and MajPluie removes splashes past 240 ms, so each one lasts about 180
            // ms.
            var gohan = (long)(_t / 150.0);
            if (vient && _p.Pluie > 0.1f && _mouille > BrumeSurLEau && gohan != _pasGohan && _nbEclabs < Eclabs.Length)
            {
                _pasGohan = gohan;
                Eclabs[_nbEclabs++] = new Eclab
                {
                    X = mx + (gohan % 2 == 0 ? -3f : 3f),
                    Y = my,
                    Age = 60f,
                    Miroir = (sbyte)(gohan % 2 == 0 ? -1 : 1),
                    Force = 0.9f,
                };
            }
        }
        // The loop runs backwards so the swap-remove below never skips an entry. Snow speeds up
        // fading: Neige = 1 ages prints 3.5 times faster, so the 9000 ms limit comes after about
        // 2.57 s.
        for (var i = _nbTraces - 1; i >= 0; i--)
        {
            Traces[i].Age += dt * (1f + _p.Neige * 2.5f);
            if (Traces[i].Age > 9000f)
            {
                Traces[i] = Traces[--_nbTraces];
            }
        }
    }

    /// <summary>
    /// Keeps the number of drops at a target set by rain and storm, moves each drop along the wind
    /// slope, triggers Impact on landing and recycles the drop. It also ages the rings and splashes
    /// that Impact creates.
    /// </summary>
    private static void MajPluie(float s, FloatRect vue, float echelle)
    {
        // Target count is (Pluie * 560 + Orage * 300) * echelle, capped to the array size. Pluie
        // 0.5, Orage 0, echelle 1 gives 280 drops.
        var cible = Math.Min(Gouttes.Length, (int)((_p.Pluie * 560f + _p.Orage * 300f) * echelle));
        var pente = Pente();
        while (_nbGouttes < cible)
        {
            // New drops start at a random point along their fall (depart true), so a sudden rise
            // in rain does not arrive as one flat wave.
            NouvelleGoutte(ref Gouttes[_nbGouttes++], vue, pente, true);
        }
        // When the target drops, the drops beyond it are simply no longer simulated.
        _nbGouttes = Math.Min(_nbGouttes, cible);
        for (var i = 0; i < _nbGouttes; i++)
        {
            ref var g = ref Gouttes[i];
            // Speed grows with rain: a layer 2 drop at Pluie 1 falls 580 * 1.2 = 696 px/s. X moves
            // by the slope for each pixel of Y.
            var bond = g.Vitesse * (0.85f + 0.35f * _p.Pluie) * s;
            g.Y += bond;
            g.X += bond * pente;
            // A landing is reported at YFin, not at the overshot Y. The drop is then reborn a full
            // fall length above a new target.
            if (g.Y >= g.YFin)
            {
                Impact(g.X, g.YFin, g.Couche);
                NouvelleGoutte(ref g, vue, pente, false);
                continue;
            }
            // After the camera moves, drops whose target lies outside the margins are reseeded at
            // a random point along their path.
            if (g.YFin < vue.Top - 40f || g.YFin > vue.Bottom + 60f
                || g.X < vue.Left - 300f || g.X > vue.Right + 300f)
            {
                NouvelleGoutte(ref g, vue, pente, true);
            }
        }
        // Rings expire after their own Vie; splashes expire after a fixed 240 ms.
        for (var i = _nbAnneaux - 1; i >= 0; i--)
        {
            Anneaux[i].Age += s * 1000f;
            if (Anneaux[i].Age > Anneaux[i].Vie)
            {
                Anneaux[i] = Anneaux[--_nbAnneaux];
            }
        }
        for (var i = _nbEclabs - 1; i >= 0; i--)
        {
            Eclabs[i].Age += s * 1000f;
            if (Eclabs[i].Age > 240f)
            {
                Eclabs[i] = Eclabs[--_nbEclabs];
            }
        }
    }

    /// <summary>
    /// Naissance d'une goutte : on tire sa couche, puis son point d'impact, puis son départ
    /// au-dessus de ce point, le long de la pente.
    /// </summary>
    private static void NouvelleGoutte(ref Goutte g, FloatRect vue, float pente, bool depart)
    {
        // The nested draw uses two separate H01 calls: 42 % layer 0, then 0.58 * 0.6 ≈ 34.8 %
        // layer 1, and the remaining ≈ 23.2 % layer 2.
        g.Couche = (byte)(H01() < 0.42f ? 0 : H01() < 0.6f ? 1 : 2);
        // The landing point covers the view plus 16 px, with 8 px of margin on each side
        // horizontally.
        g.YFin = vue.Top + H01() * (vue.Height + 16f);
        var xFin = vue.Left - 8f + H01() * (vue.Width + 16f);
        var longueur = 90f + H01() * 170f;
        // Mid-flight start for depart, otherwise exactly longueur (90 to 260 px) above the landing
        // point.
        g.Y = depart ? g.YFin - H01() * longueur : g.YFin - longueur;
        // on remonte la pente depuis le point d'impact pour situer l'apparition
        g.X = xFin - pente * (g.YFin - g.Y);
        // Farther layers fall more slowly, which gives depth.
        g.Vitesse = g.Couche switch
        {
            0 => 300f,
            1 => 430f,
            _ => 580f,
        };
    }

    /// <summary>
    /// Ce qui se passe quand une goutte touche son fond : flaque, nappe d'eau ou éclaboussure.
    /// </summary>
    private static void Impact(float x, float y, byte couche)
    {
        // Ground outside any analysed map gives no effect. Puddles and open water produce rings,
        // with longer and wider rings on water; any other ground produces a splash with a random
        // mirror. When an array is full, the effect is dropped.
        var sol = SolEn(x, y);
        if (sol == Sol.Hors)
        {
            return;
        }
        if (sol == Sol.Flaque)
        {
            if (_nbAnneaux < Anneaux.Length)
            {
                var i = _nbAnneaux++;
                Anneaux[i] = new Anneau
                {
                    X = x, Y = y, Age = 0f,
                    Vie = 300 + couche * 60,
                    RMax = 1f + couche * Douceur,
                    Force = couche switch { 0 => 0.5f, 1 => 0.75f, _ => 1f },
                };
            }
            return;
        }
        if (sol == Sol.Eau)
        {
            if (_nbAnneaux < Anneaux.Length)
            {
                var i = _nbAnneaux++;
                Anneaux[i] = new Anneau
                {
                    X = x, Y = y, Age = 0f,
                    Vie = 380 + couche * 90,
                    RMax = 1.5f + couche * 1.6f,
                    Force = couche switch { 0 => 0.45f, 1 => 0.7f, _ => 1f },
                };
            }
            return;
        }
        if (_nbEclabs < Eclabs.Length)
        {
            var i = _nbEclabs++;
            Eclabs[i] = new Eclab
            {
                X = x, Y = y, Age = 0f,
                Miroir = (sbyte)(H01() < 0.5f ? -1 : 1),
                Force = couche switch { 0 => 0.45f, 1 => 0.75f, _ => 1f },
            };
        }
    }

    /// <summary>
    /// Same scheme as the rain, for snow: target count, drift with the wind, wrapping at the sides,
    /// and a short-lived mark where a flake lands on earth or in a puddle.
    /// </summary>
    private static void MajNeige(float s, FloatRect vue, float echelle)
    {
        // Wind thickens the snowfall: Neige 0.5 and Vent 0.5 give 325 + 112.5 = 437 flakes at
        // echelle 1.
        var cible = Math.Min(Flocons.Length, (int)((_p.Neige * 650f + _p.Neige * _p.Vent * 450f) * echelle));
        while (_nbFlocons < cible)
        {
            NouveauFlocon(ref Flocons[_nbFlocons++], vue, true);
        }
        _nbFlocons = Math.Min(_nbFlocons, cible);
        // Leftward drift grows steeply with wind: 8 px/s with no wind, 238 px/s at Vent 1.
        var vx = 8f + 230f * MathF.Pow(_p.Vent, 1.6f);
        for (var i = 0; i < _nbFlocons; i++)
        {
            ref var f = ref Flocons[i];
            var netteté = f.Couche switch { 0 => 0.55f, 1 => Douceur, _ => 1f };
            f.Y += f.Vitesse * (1f + _p.Vent * 0.9f) * s;
            // The drift is scaled by layer so farther flakes move less, and a 14 px/s sine sway
            // with a phase per flake is added so flakes do not move in lockstep.
            f.X += (-vx * netteté + MathF.Sin((float)(_t * 0.0023) + f.Phase) * 14f) * s;
            // Flakes leaving one side are shifted by the view width plus PleinSon instead of being
            // reborn, which keeps their density.
            if (f.X < vue.Left - 24f)
            {
                f.X += vue.Width + PleinSon;
            }
            else if (f.X > vue.Right + 400f)
            {
                f.X -= vue.Width + PleinSon;
            }
            if (f.Y >= f.YFin)
            {
                // Seuls les flocons posés dans la largeur de l'écran, sur la terre ou une flaque,
                // laissent une trace.
                if (_nbPoses < Poses.Length && f.X >= vue.Left && f.X < vue.Right)
                {
                    var flaque = SolEn(f.X, f.YFin) is Sol.Terre or Sol.Flaque;
                    if (flaque)
                    {
                        Poses[_nbPoses++] = new Pose { X = f.X, Y = f.YFin, Age = 0f };
                    }
                }
                NouveauFlocon(ref f, vue, false);
            }
            else if (f.YFin < vue.Top - 40f || f.YFin > vue.Bottom + 60f)
            {
                NouveauFlocon(ref f, vue, true);
            }
        }
        // Landing marks fade out after 1400 ms.
        for (var i = _nbPoses - 1; i >= 0; i--)
        {
            Poses[i].Age += s * 1000f;
            if (Poses[i].Age > 1400f)
            {
                Poses[i] = Poses[--_nbPoses];
            }
        }
    }

    private static void NouveauFlocon(ref Flocon f, FloatRect vue, bool depart)
    {
        // The same nested draw as for drops: 45 % layer 0, 0.55 * 0.6 = 33 % layer 1, 22 % layer
        // 2.
        f.Couche = (byte)(H01() < 0.45f ? 0 : H01() < 0.6f ? 1 : 2);
        f.YFin = vue.Top + H01() * (vue.Height + 10f);
        var longueur = 60f + H01() * 150f;
        f.Y = depart ? f.YFin - H01() * longueur : f.YFin - longueur;
        // The spawn band extends 320 * Vent px to the right of the view, because the wind then
        // carries flakes leftwards into view.
        f.X = vue.Left - 20f + H01() * (vue.Width + 40f + 320f * _p.Vent);
        f.Phase = H01() * 6.28f;
        f.Vitesse = f.Couche switch { 0 => 20f, 1 => MargeOmbres, _ => 48f };
    }

    /// <summary>
    /// Moves leaves, blowing sand and the desert dust devil. All of them drift leftwards and are
    /// recycled at the right edge.
    /// </summary>
    private static void MajVent(float s, FloatRect vue, float echelle, Zone zone)
    {
        // Feuilles seulement dans les zones qui en ont, et par vent assez fort.
        var cibleF = zone.Feuilles ? Math.Min(Feuilles.Length, (int)(Math.Max(0f, _p.Vent - 0.4f) * 34f * echelle)) : 0;
        // Forest uses colour indices 3 to 5, other zones 0 to 2.
        var j = _zone == GenreZone.Foret ? 1 : 0;
        while (_nbFeuilles < cibleF)
        {
            Feuilles[_nbFeuilles++] = new Feuille
            {
                X = vue.Right + H01() * vue.Width * 0.5f,
                Y = vue.Top + H01() * vue.Height,
                Phase = H01() * 6.28f,
                Vx = 0.7f + H01() * 0.6f,
                Couleur = (byte)(j * 3 + Hasard.Next(3)),
            };
        }
        _nbFeuilles = Math.Min(_nbFeuilles, cibleF);
        for (var i = 0; i < _nbFeuilles; i++)
        {
            ref var f = ref Feuilles[i];
            // Horizontal speed is (70 + 170 * Vent) px/s, scaled by each leaf's own factor of 0.7
            // to 1.3.
            f.X -= (70f + 170f * _p.Vent) * f.Vx * s;
            f.Y += (MathF.Sin((float)(_t * 0.004) + f.Phase) * 30f + 14f) * s;
            if (f.X < vue.Left - 6f || f.Y > vue.Bottom + 6f || f.X > vue.Right + vue.Width)
            {
                f.X = vue.Right + H01() * 60f;
                f.Y = vue.Top + H01() * vue.Height * 0.9f;
            }
        }
        var desert = _zone == GenreZone.Desert;
        // Grains follow the sand level, plus extra ones from strong desert wind: Sable 0 in a
        // desert at Vent 0.9 gives 0.4 * 50 = 20.
        var cibleG = Math.Min(Grains.Length, (int)((_p.Sable * 320f + (desert ? Math.Max(0f, _p.Vent - 0.5f) * 50f : 0f)) * echelle));
        while (_nbGrains < cibleG)
        {
            Grains[_nbGrains++] = new Grain
            {
                X = vue.Left + H01() * (vue.Width + 60f),
                Y = vue.Top + H01() * vue.Height,
                Longueur = (byte)(2 + Hasard.Next(13)),
                V = 220f + H01() * 320f,
                A = BrumeSurLEau + H01() * 0.5f,
                Phase = H01() * 6.28f,
            };
        }
        _nbGrains = Math.Min(_nbGrains, cibleG);
        for (var i = 0; i < _nbGrains; i++)
        {
            ref var g = ref Grains[i];
            g.X -= g.V * (0.5f + 0.6f * _p.Vent) * s;
            g.Y += (MathF.Sin((float)(_t * 0.003) + g.Phase) * 10f + 6f) * s;
            if (g.X < vue.Left - 14f || g.X > vue.Right + 200f || g.Y > vue.Bottom + 4f || g.Y < vue.Top - 4f)
            {
                g.X = vue.Right + H01() * 40f;
                g.Y = vue.Top + H01() * vue.Height;
            }
        }
        // Trombe de sable : seulement dans le désert, par vent de sable ou forte chaleur.
        if (desert && (_p.Sable > BrumeSurLEau || _p.Chaleur > 0.6f))
        {
            // The spawn chance per frame is s * 1000 / 9000, so on average one dust devil per 9 s
            // of suitable weather; at dt = 16 that is about 0.18 % per frame.
            if (_tourbillon == null && H01() < s * 1000f / 9000f)
            {
                _tourbillon = new Tourbillon
                {
                    X = vue.Right - 40f,
                    Y = vue.Top + vue.Height * (0.55f + H01() * 0.35f),
                    Age = 0f,
                    Vie = 9000f,
                };
            }
        }
        if (_tourbillon != null)
        {
            _tourbillon.Age += s * 1000f;
            _tourbillon.X -= (18f + 26f * _p.Vent) * s;
            _tourbillon.Y += MathF.Sin((float)(_t * 0.001)) * 6f * s;
            // The dust devil ends after 9000 ms, on leaving the desert, or when sand falls below
            // 0.2 and heat below 0.5. Heat must exceed 0.6 to start one, so a small drop does not
            // end it at once.
            if (_tourbillon.Age > _tourbillon.Vie || !desert || (_p.Sable < 0.2f && _p.Chaleur < 0.5f))
            {
                _tourbillon = null;
            }
        }
    }

    /// <summary>
    /// Whitecaps on sea zones: new foam is taken from random water points of the visible maps, then
    /// drifts left and expires.
    /// </summary>
    private static void MajMer(float s, FloatRect vue, Zone zone)
    {
        // Foam strength comes from storm plus wind above 0.5: Orage 0.5 and Vent 0.7 give 0.45 +
        // 0.08 = 0.53.
        var ecume = zone.Mer ? _p.Orage * 0.9f + Math.Max(0f, _p.Vent - 0.5f) * 0.4f : 0f;
        // At most one whitecap is added per frame, up to 90 * ecume * Echelle().
        if (ecume > 0.08f && _nbMoutons < Math.Min(Moutons.Length, 90f * ecume * Echelle()))
        {
            foreach (var carte in _visibles)
            {
                // An analysis counts only if it belongs to this very map instance; one stored
                // under the same Id for another instance is skipped.
                if (Analyses.TryGetValue(carte.Id, out var an) && ReferenceEquals(an.Carte, carte) && an.PointsEau.Length > 0)
                {
                    // One random water point is tried per map. q is a flattened index into a row
                    // width of an.L: L = 512 and q = 1030 give (6, 2).
                    var q = an.PointsEau[Hasard.Next(an.PointsEau.Length)];
                    // Only points whose Dist value exceeds 9 are used.
                    if (an.Dist[q] > 9)
                    {
                        var x = carte.X + q % an.L;
                        var y = carte.Y + q / an.L;
                        if (x >= vue.Left && x < vue.Right && y >= vue.Top && y < vue.Bottom)
                        {
                            Moutons[_nbMoutons++] = new Mouton
                            {
                                X = x, Y = y, Age = 0f,
                                Vie = 900f + H01() * 900f,
                                Longueur = (byte)(3 + Hasard.Next(5)),
                            };
                            break;
                        }
                    }
                }
            }
        }
        // Foam drifts at (6 + 18 * Vent) px/s and lives between 900 and 1800 ms.
        for (var i = _nbMoutons - 1; i >= 0; i--)
        {
            ref var m = ref Moutons[i];
            m.Age += s * 1000f;
            m.X -= (6f + 18f * _p.Vent) * s;
            if (m.Age > m.Vie)
            {
                Moutons[i] = Moutons[--_nbMoutons];
            }
        }
    }

    /// <summary>
    /// Lucioles tirées sur les points d'herbe des cartes visibles, dans le champ de vision.
    /// Tirages purement cosmétiques (pas de seed).
    /// </summary>
    private static void MajLucioles(FloatRect vue, float echelle, Zone zone)
    {
        var cible = Math.Min(Lucioles.Length, (int)(zone.Lucioles * echelle));
        // Fireflies whose centre is more than 40 px outside the view are removed first, so the
        // target is then refilled near the camera.
        for (var i = _nbLucioles - 1; i >= 0; i--)
        {
            ref var l = ref Lucioles[i];
            if (l.Cx < vue.Left - 40f || l.Cx > vue.Right + 40f || l.Cy < vue.Top - 40f || l.Cy > vue.Bottom + 40f)
            {
                Lucioles[i] = Lucioles[--_nbLucioles];
            }
        }
        _nbLucioles = Math.Min(_nbLucioles, cible);
        var essais = 0;
        // At most six attempts per frame, so filling is gradual and stays bounded when no grass is
        // visible.
        while (_nbLucioles < cible && essais++ < 6)
        {
            if (_visibles.Count == 0)
            {
                break;
            }
            var carte = _visibles[Hasard.Next(_visibles.Count)];
            if (Analyses.TryGetValue(carte.Id, out var an) && ReferenceEquals(an.Carte, carte) && an.PointsHerbe.Length > 0)
            {
                var q = an.PointsHerbe[Hasard.Next(an.PointsHerbe.Length)];
                var x = carte.X + q % an.L;
                var y = carte.Y + q / an.L;
                // Rejected points still use up an attempt, because essais is incremented in the
                // loop condition.
                if (x < vue.Left || x > vue.Right || y < vue.Top || y > vue.Bottom)
                {
                    continue;
                }
                // The firefly circles a centre 6 px above the grass point, with radii of 8 to 30
                // px across and 5 to 19 px up and down.
                Lucioles[_nbLucioles++] = new Luciole
                {
                    Cx = x,
                    Cy = y - 6f,
                    Ax = 8f + H01() * 22f,
                    Ay = 5f + H01() * 14f,
                    Ph = H01() * 6.28f,
                    V = 0.5f + H01() * Douceur,
                    Clig = 1.2f + H01() * 2.2f,
                };
            }
        }
    }

    /// <summary>
    /// Le calendrier des éclairs se cale sur l'heure partagée : le même pour tout le monde.
    /// </summary>
    private static void MajOrage(float dt)
    {
        var zone = Zones[_zone];
        // No new strikes at storm levels of 0.35 or less, but the shake, expiry and water rings
        // below still run.
        if (_p.Orage > 0.35f)
        {
            var maintenant = MaintenantPartage;
            // Slot index from shared time in milliseconds; each slot can yield at most one strike.
            var creneau = maintenant / CreneauEclairMs;
            if (creneau != _creneauEclair)
            {
                // The strike time inside the slot is the slot start plus a hashed offset; a
                // negative delay means that moment has not come yet.
                var retard = maintenant - (creneau * CreneauEclairMs + (long)(Graine01(creneau, 1) * 1500f * Douceur));
                if (retard >= 0)
                {
                    // The slot is marked as used even when its strike is skipped, so it is never
                    // tried again.
                    _creneauEclair = creneau;
                    // Un créneau passé de plus de 300 ms est sauté, pas rattrapé.
                    if (retard < 300)
                    {
                        LancerEclair(zone, creneau);
                    }
                }
            }
        }
        // _secousse is set by LancerEclair to the moment the nearby thunder sounds, so the camera
        // shakes with the sound and not the flash.
        if (_secousse > 0d && _t >= _secousse)
        {
            _secousse = 0d;
            Entities.CombatFeedback.StartShake(2f, 380L, 0f, 0f);
        }
        // A strike is forgotten 2200 ms after it starts, after which Flash returns 0.
        if (_eclair != null && _t - _eclair.T0 > 2200.0)
        {
            _eclair = null;
        }
        var e = _eclair;
        // 110 ms after a nearby strike, and only once, a strike on water adds three rings. Their
        // negative starting ages of 0, -140 and -280 ms stagger them.
        if (e != null && !e.Loin && !e.Eclabousse && _t - e.T0 > 110.0)
        {
            e.Eclabousse = true;
            if (e.Eau)
            {
                for (var k = 0; k < 3 && _nbAnneaux < Anneaux.Length; k++)
                {
                    Anneaux[_nbAnneaux++] = new Anneau
                    {
                        X = e.X, Y = e.Y, Age = -k * 140,
                        Vie = 900f, RMax = 9 + k * 5, Force = 1f,
                    };
                }
            }
        }
    }

    /// <summary>
    /// Tire l'éclair d'un créneau : d'abord sur une carte visible, si la zone en a, sinon un éclair
    /// lointain. Les tirages ne dépendent que du créneau et de la carte.
    /// </summary>
    private static void LancerEclair(Zone zone, long creneau)
    {
        // Orage 1 gives 0.242: each visible map then has a 12.1 % chance of a strike on it, and
        // the distant fallback has 0.35 * 0.242 ≈ 8.5 %.
        var probabilite = Math.Min(0.9f, _p.Orage * 0.242f);
        var vue = Core.Graphics.WorldViewport;
        // Size of one map in pixels, used to place candidate points across it.
        var w = Options.Instance.Map.TileWidth * Options.Instance.Map.MapWidth;
        var h = Options.Instance.Map.TileHeight * Options.Instance.Map.MapHeight;
        Eclair? eclair = null;
        if (zone.Eclairs)
        {
            foreach (var carte in _visibles)
            {
                // Each map's chance depends only on the slot and the map Id, so every client picks
                // the same maps.
                if (Graine01(creneau, carte.Id, 2) >= probabilite * 0.5f)
                {
                    continue;
                }
                // Up to 24 candidate points per map, each with its own pair of tags (10 + 2i, 11 +
                // 2i).
                for (var i = 0; i < 24; i++)
                {
                    var x = carte.X + Graine01(creneau, carte.Id, 10 + i * 2) * w;
                    var y = carte.Y + Graine01(creneau, carte.Id, 11 + i * 2) * h;
                    var s = SolEn(x, y);
                    if (s == Sol.Hors)
                    {
                        continue;
                    }
                    // En zone de mer, les douze premiers essais ne retiennent que l'eau.
                    if (zone.Mer && i < 12 && s != Sol.Eau)
                    {
                        continue;
                    }
                    // Hors de l'eau, il faut un sol à ciel ouvert.
                    if (s != Sol.Eau && !DegageEn(x, y))
                    {
                        continue;
                    }
                    eclair = new Eclair
                    {
                        T0 = _t,
                        X = x,
                        Y = y,
                        Loin = !(x >= vue.Left && x < vue.Left + vue.Width && y >= vue.Top && y < vue.Top + vue.Height),
                        Eau = s == Sol.Eau,
                    };
                    break;
                }
                // A strike that is off screen on a visible map is kept, but a later map may still
                // replace it.
                if (eclair != null && !eclair.Loin)
                {
                    break; // un éclair qui tombe à l'écran passe avant tout
                }
            }
        }
        if (eclair == null)
        {
            // With no strike on a map, a distant flash may still occur, placed at mid-height in
            // the view.
            if (Graine01(creneau, 3) >= probabilite * 0.35f)
            {
                return;
            }
            eclair = new Eclair
            {
                T0 = _t,
                X = vue.Left + Graine01(creneau, 4) * vue.Width,
                Y = vue.Top + vue.Height * 0.5f,
                Loin = true,
            };
        }
        _eclair = eclair;
        if (!eclair.Loin)
        {
            // Un générateur propre au créneau : la forme est la même pour tous, et le générateur
            // commun est rendu tel quel.
            var sauve = Hasard;
            Hasard = new Random((int)Melange((ulong)(creneau * 131 + 5)));
            // The bolt is drawn from 1000 px above the impact point.
            GenererEclair(eclair, eclair.Y - 1000f);
            Hasard = sauve;
        }
        // Le tonnerre suit l'éclair, avec plus de retard quand il tombe loin.
        var retard = eclair.Loin ? 900f + Graine01(creneau, 6) * 1100f : 200f + Graine01(creneau, 6) * 450f;
        // Force 0.45 is under MajSons' 0.7 threshold, so distant strikes play the distant thunder
        // sounds.
        Tonnerre(retard, eclair.Loin ? 0.45f : 1f);
        if (!eclair.Loin)
        {
            _secousse = _t + retard;
        }
    }

    /// <summary>
    /// Mélange de bits (splitmix64) : deux entrées voisines donnent des graines sans ressemblance.
    /// </summary>
    private static ulong Melange(ulong x)
    {
        x += 0x9E3779B97F4A7C15UL;
        x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
        x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
        return x ^ (x >> 31);
    }

    /// <summary>Un tirage [0,1) stable pour un éclair et un tag.</summary>
    private static float Graine01(long creneau, int sel) =>
        (Melange((ulong)(creneau * 1_000_003) + (ulong)sel) >> 40) / 16777216f;

    /// <summary>
    /// The variant for one map also mixes in the map Id's hash times 7919. The top 24 bits of the
    /// mixed value are divided by 2^24, giving a value in [0, 1).
    /// </summary>
    private static float Graine01(long creneau, Guid carte, int sel) =>
        (Melange((ulong)(creneau * 1_000_003) + (uint)carte.GetHashCode() * 7919UL + (ulong)sel) >> 40) / 16777216f;

    /// <summary>
    /// The trunk starts up to 35 px to either side of the target and steps down 6 to 16 px at a
    /// time. The pull toward the target is min(1, 12 / d), so at d = 120 it is 0.1 and it becomes
    /// full once d ≤ 12. The last point snaps exactly to the impact.
    /// </summary>
    private static void GenererEclair(Eclair e, float haut)
    {
        var x = e.X + (H01() - 0.5f) * 70f;
        var y = haut - 10f;
        e.Tronc.Add((x, y));
        while (y < e.Y)
        {
            y += 6f + H01() * 10f;
            var d = Math.Max(8f, e.Y - y);
            x += (H01() - 0.5f) * 15f + (e.X - x) * Math.Min(1f, 12f / d);
            if (y >= e.Y)
            {
                y = e.Y;
                x = e.X;
            }
            e.Tronc.Add((x, y));
        }
        // Two or three branches, and only when the trunk has more than five points.
        var nBranches = 2 + Hasard.Next(2);
        for (var nb = 0; nb < nBranches && e.Tronc.Count > 5; nb++)
        {
            // The start index runs from 2 to Count - 3, so no branch leaves from the first two or
            // last two points.
            var depart = e.Tronc[2 + Hasard.Next(e.Tronc.Count - 4)];
            var sens = H01() < 0.5f ? -1f : 1f;
            var bras = new List<(float, float)> { depart };
            var (bx, by) = depart;
            // Each branch has 3 to 6 segments, all on one side and always heading down.
            var n = 3 + Hasard.Next(4);
            for (var i = 0; i < n; i++)
            {
                bx += sens * (3f + H01() * 7f);
                by += 5f + H01() * 7f;
                bras.Add((bx, by));
            }
            e.Branches.Add(bras);
        }
    }

    /// <summary>Le flash de l'instant : sursaut très court, décroissance qui traîne un peu, plus faible pour un éclair lointain.</summary>
    internal static float Flash()
    {
        if (_eclair == null)
        {
            return 0f;
        }
        var a = (float)(_t - _eclair.T0);
        // Brightness is BrumeSurLEau for the first 50 ms, dips to 0.06 until 95 ms, holds 0.95
        // until 210 ms, then decays with a 260 ms time constant. At 470 ms this gives 0.95 * e^-1
        // ≈ 0.35, multiplied by 0.32 for a distant strike.
        var k = a < 50f ? BrumeSurLEau : a < 95f ? 0.06f : a < 210f ? 0.95f : 0.95f * MathF.Exp(-(a - 210f) / 260f);
        return k * (_eclair.Loin ? 0.32f : 1f);
    }

    /// <summary>
    /// Masque par blocs de 4×4 pixels : un bloc compte comme du sable quand assez de ses pixels
    /// le sont (hors eau et pixels transparents).
    /// </summary>
    private static byte[] MasqueSable(byte[] px, byte[] eau, byte[] plat, int L, int H, bool desert)
    {
        const int K = 4;
        // Rounded-up division: a width of 30 px gives 8 columns, with a last column only 2 px
        // wide.
        var w = (L + K - 1) / K;
        var h = (H + K - 1) / K;
        var masque = new byte[w * h];
        for (var cy = 0; cy < h; cy++)
        {
            for (var cx = 0; cx < w; cx++)
            {
                var couverts = 0;
                var total = 0;
                for (var y = cy * K; y < Math.Min(H, (cy + 1) * K); y++)
                {
                    for (var x = cx * K; x < Math.Min(L, (cx + 1) * K); x++)
                    {
                        var i = y * L + x;
                        total++;
                        // Water and transparent pixels count toward the total but can never be
                        // covered, so blocks along a shore are less likely to be marked.
                        if (eau[i] != 0 || px[i * 4 + 3] <= 0)
                        {
                            continue;
                        }
                        var r = px[i * 4];
                        var v = px[i * 4 + 1];
                        var b = px[i * 4 + 2];
                        // A pixel counts as green when its green value exceeds red by more than 8
                        // and blue by more than 20.
                        var vert = v > r + 8 && v > b + 20;
                        // désert : pixel clair, tirant sur le roux, pas vert ; ailleurs : pixel de sol plat
                        if (desert ? !vert && r + v + b > 240 && r >= b + 15 : plat[i] == 1)
                        {
                            couverts++;
                        }
                    }
                }
                // Edge blocks use their smaller total, so a partial block is judged on the pixels
                // it actually has.
                masque[cy * w + cx] = (byte)(total > 0 && couverts * TuilesPourLAuDela >= total * 9 ? 1 : 0);
            }
        }
        return masque;
    }

    /// <summary>Est-ce que le monde sous (x, y) est du sable ?</summary>
    public static bool EstSable(float x, float y)
    {
        // Returns false whenever the weather is inactive, not yet initialised or has failed.
        if (_enPanne || !_actif || !_initialise)
        {
            return false;
        }
        try
        {
            var w = Options.Instance.Map.TileWidth * Options.Instance.Map.MapWidth;
            var h = Options.Instance.Map.TileHeight * Options.Instance.Map.MapHeight;
            foreach (var carte in _visibles)
            {
                if (x < carte.X || y < carte.Y || x >= carte.X + w || y >= carte.Y + h)
                {
                    continue;
                }
                // When the map under the point has no matching analysis or no sand mask, the
                // answer is false at once; no other map is tried.
                if (!Analyses.TryGetValue(carte.Id, out var an) || !ReferenceEquals(an.Carte, carte) || an.Sable.Length == 0)
                {
                    return false;
                }
                const int K = 4;
                var cw = (an.L + K - 1) / K;
                // Block index in the 4×4 mask: with an.L = 512, x 37 and y 10 from the map origin,
                // cw = 128 and t = 2 * 128 + 9 = 265.
                var t = (int)(y - carte.Y) / K * cw + (int)(x - carte.X) / K;
                return t >= 0 && t < an.Sable.Length && an.Sable[t] == 1;
            }
        }
        catch (Exception ex)
        {
            // Any exception puts the weather into failure mode through Panne, and the answer is
            // false.
            Panne(ex);
        }
        return false;
    }

    public static float VentDeSable => _enPanne || !_actif || !_initialise ? 0f : Math.Clamp(_p.Sable, 0f, 1f);

    /// <summary>
    /// Les boucles d'ambiance : chacune vaut zéro hors de sa météo, et son volume suit un fondu lent.
    /// On attend que le volume soit nul un moment avant de lâcher les canaux, qui sont en nombre limité.
    /// </summary>
    private static void MajSons(float dt)
    {
        // Indoors or when inactive, every target is zero, so the loops fade out instead of
        // stopping abruptly.
        var dehors = _zone != GenreZone.Interieur && _actif;
        var e = Calculer(0f);
        var zone = Zones[_zone];
        // The slow sea swell has a period of about 7.85 s.
        var mer = 0.5f + 0.5f * MathF.Sin((float)(_t * 0.0008));
        // The five targets line up with the five maximum volumes below. Each is divided by a
        // reference level and capped at 1: Pluie 0.5 alone gives 0.21 / 0.5 = 0.42, so about 36
        // out of 85 once the fade has settled. The last loop follows the lamp level minus the
        // amount of weather, and is silent in the mountains.
        Span<float> cibles =
        [
            dehors ? Math.Min(1f, (_p.Pluie * 0.42f + _p.Orage * 0.2f) / 0.5f) : 0f,
            dehors ? Math.Min(1f, (0.03f + _p.Vent * _p.Vent * BrumeSurLEau + _p.Sable * 0.22f + _p.Neige * _p.Vent * 0.2f) / 0.45f) : 0f,
            dehors && zone.Mer ? Math.Min(1f, (0.08f + 0.1f * mer) * (1f + _p.Orage * 2.2f + _p.Vent * 0.6f) / 0.5f) : 0f,
            dehors ? Math.Min(1f, _p.Sable * BrumeFilets / BrumeFilets) : 0f,
            dehors ? Math.Clamp(e.Lampes * (1f - (_p.Pluie + _p.Sable + _p.Orage + _p.Neige)), 0f, 1f) * (_zone == GenreZone.Montagne ? 0f : 1f) : 0f,
        ];
        ReadOnlySpan<int> max = [85, 70, 60, 55, 35];
        // Fondu d'environ 0,45 s : les rafales ne hachent pas le son.
        var coef = 1f - MathF.Exp(-dt / 450f);
        for (var i = 0; i < Boucles.Length; i++)
        {
            Niveaux[i] += (cibles[i] - Niveaux[i]) * coef;
            var vol = (int)MathF.Round(Niveaux[i] * max[i]);
            var son = Boucles[i];
            if (vol > 0)
            {
                // The silence timer restarts whenever the loop is audible, so short dips never
                // stop it.
                Silences[i] = 0f;
                if (son == null || !son.Loaded)
                {
                    // Une boucle qui ne se charge pas, ou que l'audio refuse, est arrêtée et oubliée :
                    // on réessaiera au passage suivant.
                    son = new Boucle(NomsBoucles[i]);
                    if (!son.Loaded || !Core.Audio.AjouterSonMeteo(son))
                    {
                        son.Stop();
                        son = null;
                    }
                    Boucles[i] = son;
                }
                if (son != null)
                {
                    son.Volume = vol;
                }
            }
            else if (son != null && son.Loaded)
            {
                // Volume coupé tout de suite, mais la boucle n'est arrêtée qu'après 2,5 s de silence.
                son.Volume = 0;
                // Silence accumulates over frames; a loop that stays at zero for 2500 ms is
                // stopped and its slot freed.
                Silences[i] += dt;
                if (Silences[i] > 2500f)
                {
                    son.Stop();
                    Boucles[i] = null;
                }
            }
        }
        // Tonnerres différés dont l'heure est venue ; on ne les entend que dehors.
        for (var i = Tonnerres.Count - 1; i >= 0; i--)
        {
            if (Tonnerres[i].Item1 <= _t)
            {
                // Strong thunder picks among three nearby sounds, weak thunder among two distant
                // ones.
                var fort = Tonnerres[i].Item2 > 0.7f;
                // Adding 1 or 2 modulo 3 always changes the index, so the same nearby sound never
                // plays twice in a row.
                _dernierTonnerre = (_dernierTonnerre + 1 + Hasard.Next(2)) % 3;
                var nom = fort ? $"meteo_tonnerre_proche_{_dernierTonnerre + 1}" : $"meteo_tonnerre_loin_{_dernierTonnerre % 2 + 1}";
                if (dehors)
                {
                    Core.Audio.AddGameSound(nom, loop: false);
                }
                // Thunder that comes due indoors is removed unheard rather than held back.
                Tonnerres.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Programme un tonnerre après un délai ; six au plus en attente.
    /// </summary>
    private static void Tonnerre(float delaiMs, float force)
    {
        // Once six thunders are waiting, further ones are dropped.
        if (Tonnerres.Count < 6)
        {
            Tonnerres.Add((_t + delaiMs, force));
        }
    }

    /// <summary>
    /// Stops every loop, resets the fade levels so the next start fades in from zero, drops pending
    /// thunder and silences the falling-water sound.
    /// </summary>
    private static void CouperSons()
    {
        for (var i = 0; i < Boucles.Length; i++)
        {
            Boucles[i]?.Stop();
            Boucles[i] = null;
            Niveaux[i] = 0f;
        }
        Tonnerres.Clear();
        CouperSonDesChutes();
    }

    /* ------------- sortie Overlay ------------- */

    /// <summary>Part de lumière des lampes (0 tant que la météo n'est pas prête) ; l'Overlay compose dessous.</summary>
    internal static float LampesActuelles =>
        _enPanne || !_initialise ? 0f : Math.Clamp(_etal.Lampes, 0f, 1f);

    /// <summary>Heure affichée, ramenée dans [0, 24).</summary>
    internal static float HeureActuelle => (Heure % 24f + 24f) % 24f;

    /// <summary>
    /// Les données de ville d'une carte, ou null si la météo est en panne.
    /// </summary>
    internal static DonneesVille? VilleDe(MapInstance carte) => _enPanne ? null : AnalyseDe(carte)?.Ville;
}
