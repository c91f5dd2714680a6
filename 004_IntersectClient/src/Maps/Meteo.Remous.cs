/*
 * Draws the water effects of the weather system: foam along shores, elliptical ripples, splashes,
 * drops, jumping fish, ki wakes and charges on water, and characters sinking into water. The
 * public entry points are called from ki and entity drawing. They record state in the DepartsKi,
 * ChargesEau and Personnages dictionaries, which MajKiEau and MajPersonnages prune by age and the
 * Dessiner methods read each frame. All positions are world pixels: EauMonde tests whether a point
 * is water, and Carre or CarreL draws one additive rectangle. For a character, DebutPersonnage
 * must run before DessinerCouche, DessinerImmerge and FinPersonnage in the same frame, because it
 * returns the immersed line count they take and stamps the record with the current _imageEau.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Framework.Core;
using Color = Intersect.Color;

namespace Intersect.Client.Maps;

public static partial class Meteo
{
    #region Dessin

    /// <summary>
    /// For each shore run in a.Plages, draws a one-pixel foam column stepping inland from the shore
    /// point by (ex, ey), up to rowMax steps. The break below expects runs ordered by shore row,
    /// starting from the index PremierePlage gives for the local top.
    /// </summary>
    private static void DessinerVagues(MapInstance carte, Analyse a, FloatRect vue, float t)
    {
        if (a.Plages.Length == 0)
        {
            return;
        }

        var loc = carte.Y;
        // View bounds become map-local rows with a 10-pixel margin, so waves crossing the view
        // edge still draw.
        var loclocal = (int)(vue.Top - loc) - 10;
        var hautLocal = (int)(vue.Bottom - loc) + 10;
        var first = PremierePlage(a, loclocal);
        for (var i = first; i < a.Plages.Length; i++)
        {
            var (l, rowMax) = a.Plages[i];
            var (riveX, riveY, ex, ey, _) = a.Rive[l];
            if (riveY > hautLocal)
            {
                break;
            }
            var baseX = carte.X + riveX;
            var baseY = (float)(loc + riveY);
            if (baseX < vue.Left - 10f || baseX > vue.Right + 10f)
            {
                continue;
            }
            const float PeriodeMs = 3600f;
            // The double modulo keeps phase in [0, 1) even when the sum is negative, since C# %
            // keeps the sign. Position shifts the phase, so neighbouring runs are out of step.
            // Example: t=1000, baseX=100, baseY=50 gives 1185, so phase is about 0.329.
            var phase = ((t + baseX * 1.4f + baseY * 0.9f) % PeriodeMs + PeriodeMs) % PeriodeMs / PeriodeMs;
            // f eases up through Sortie over the first 30% of the cycle, falls linearly to 0 by
            // 55%, then stays 0. At phase 0.329, f is about 0.883, and fDemi is round(7.95) = 8
            // cells of front.
            var f = phase < 0.3f ? Sortie(phase / 0.3f) : phase < 0.55f ? 1f - (phase - 0.3f) / 0.25f : 0f;
            var fDemi = (int)System.MathF.Round(f * 9f);
            // alphaV stays full while the front advances, then fades linearly to 0 at the end of
            // the cycle.
            var alphaV = phase < 0.30f ? 1f : Math.Clamp(1f - (phase - 0.30f) / 0.70f, 0f, 1f);
            for (var i2 = 1; i2 <= rowMax; i2++)
            {
                var sx = baseX - ex * i2;
                var sy = baseY - ey * i2;
                // Cells up to fDemi form the front: the tip cell is bright white and those behind
                // it are pale blue, losing 0.03 alpha per step. After the rise, cells past the
                // front keep a faint residue that fades with alphaV and with distance from the
                // shore.
                if (i2 <= fDemi)
                {
                    if (i2 == fDemi)
                    {
                        Carre(sx, sy, 1f, 1f, 255, 255, 255, 0.85f, GameBlendModes.Add);
                    }
                    else
                    {
                        Carre(sx, sy, 1f, 1f, 170, 210, 235, 0.45f - 0.03f * i2, GameBlendModes.Add);
                    }
                }
                else if (phase >= 0.3f)
                {
                    Carre(sx, sy, 1f, 1f, 110, 82, RangeeDuPied, 0.22f * alphaV * (1f - i2 / 11f), GameBlendModes.Add);
                }
            }
        }
    }


    /// <summary>
    /// Traces the outline of an ellipse with radii rx and ry as single pixels, skipping points that
    /// are not water. Nothing is drawn when it is nearly transparent or off view.
    /// </summary>
    private static void TracerOnde(float cx, float cy, float rx, float ry, float alpha, FloatRect vue)
    {
        if (alpha <= 0.01f || !Dedans(cx, cy, vue, rx + 4f))
        {
            return;
        }
        // About 1.2 samples per pixel of the larger circumference, with at least 12. For example,
        // rx=10 gives ceil(75.4) = 76 samples.
        var segments = Math.Max(12, (int)System.MathF.Ceiling(MathF.Tau * System.MathF.Max(rx, ry) * 1.2f));
        // Consecutive samples that floor to the same pixel are skipped, so additive blending does
        // not brighten that pixel twice.
        var lastX = int.MinValue;
        var lastY = int.MinValue;
        for (var j = 0; j < segments; j++)
        {
            var a = j / (float)segments * MathF.Tau;
            var px = (int)System.MathF.Floor(cx + System.MathF.Cos(a) * rx);
            var py = (int)System.MathF.Floor(cy + System.MathF.Sin(a) * ry);
            if (px == lastX && py == lastY)
            {
                continue;
            }

            lastX = px;
            lastY = py;
            if (EauMonde(px, py))
            {
                Carre(px, py, 1f, 1f, 235, 248, 255, alpha, GameBlendModes.Add);
            }
        }
    }

    /// <summary>
    /// Floors the position and scales the colour by _etal.Eclairage before an additive draw, so
    /// anything drawn through it follows the scene lighting. For example, Eclairage 0.5 turns white
    /// into (127, 127, 127).
    /// </summary>
    private static void CarreL(float x, float y, float l, float h, int r, int g, int b, float a)
    {
        var e = _etal.Eclairage;
        Carre(MathF.Floor(x), MathF.Floor(y), l, h, (int)(r * e), (int)(g * e), (int)(b * e), a, GameBlendModes.Add);
    }

    /// <summary>
    /// Draws the layer above the water in a fixed order: rays, splashes, drops, jumping fish, then
    /// charge drops, so later items add on top of earlier ones.
    /// </summary>
    private static void DessinerEauDessus(FloatRect vue)
    {
        DessinerRayonsDessus(vue);
        for (var i = 0; i < _nbGerbesEau; i++)
        {
            ref var gerbe = ref GerbesEau[i];
            if (Dedans(gerbe.X, gerbe.Y, vue, 30f))
            {
                DessinerGerbe(gerbe.X, gerbe.Y, gerbe.Age, gerbe.Taille);
            }
        }
        for (var i = 0; i < _nbGouttesEau; i++)
        {
            ref var goutte = ref GouttesEau[i];
            // A drop with a negative Age is skipped. Culling tests the raised position Y - H,
            // which is where the drop is drawn.
            if (goutte.Age < 0f || !Dedans(goutte.X, goutte.Y - goutte.H, vue, 2f))
            {
                continue;
            }
            // A drop raised more than 3 px also gets a faint dark point at its base position.
            if (goutte.H > 3f)
            {
                Pt(goutte.X, goutte.Y, 11, 26, 42, 0.14f, GameBlendModes.Add);
            }
            // Alpha falls with age over 900 ms but is held between 0.35 and 0.95: age 0 gives
            // 0.95, age 450 gives 0.5, and any age of 900 or more gives 0.35.
            var alpha = Math.Clamp(1f - goutte.Age / 900f, 0.35f, 0.95f);
            if (goutte.Claire)
            {
                PtL(goutte.X, goutte.Y - goutte.H, 255, 255, 255, alpha);
            }
            else
            {
                PtL(goutte.X, goutte.Y - goutte.H, 191, 230, 255, alpha);
            }
        }
        foreach (var banc in Bancs.Values)
        {
            foreach (var poisson in banc.Poissons)
            {
                if (poisson.Saut >= 0f)
                {
                    DessinerPoissonQuiSaute(banc.Carte, poisson, vue);
                }
            }
        }
        DessinerGouttesDeCharge(vue);
    }

    /// <summary>
    /// Age picks a stage of 55 ms; from stage 7 (age 385 ms) nothing is drawn. For every colour
    /// layer and every tongue, a column of horizontal strips is drawn, hauteur rows tall, tapering
    /// linearly from larg to zero at the top. Example: larg 3, hauteur 6, row 3 gives t=0.5 and
    /// w=round(1.5)=2, a strip 5 px wide.
    /// </summary>
    private static void DessinerGerbe(float x, float y, float age, float taille)
    {
        var couche = (int)(age / 55f);
        if (couche > 6)
        {
            return;
        }
        var monte = MonteeDeGerbe[couche];
        foreach (var (fr, fg, fb, fa, larg, decal) in CouchesDeGerbe)
        {
            for (var i = 0; i < LanguesDeGerbe.Length; i++)
            {
                var (dx, course) = LanguesDeGerbe[i];
                var hauteur = Math.Max(0, (int)System.MathF.Round(course * taille * monte + decal));
                for (var j = 0; j < hauteur; j++)
                {
                    var t = j / (float)Math.Max(1, hauteur);
                    var w = Math.Max(0, (int)System.MathF.Round(larg * (1f - t)));
                    // On every third row, with the offset varying by tongue, the strip reaches one
                    // pixel further left, which gives the edge a ragged look.
                    var saut = (j + i) % 3 == 1 ? 1 : 0;
                    // Tongues spread out by 8% per stage, so the splash widens as it rises.
                    CarreL(System.MathF.Round(x + dx * (1f + couche * 0.08f)) - w - saut,
                        System.MathF.Round(y) - j,
                        w * 2 + 1 + saut,
                        1f,
                        fr,
                        fg,
                        fb,
                        fa);
                }
            }
        }
    }

    /// <summary>
    /// Moves the fish from departure to arrival by t = Saut/DureeSaut, lifted on a sine arc that
    /// peaks 18 px high at mid-jump. Each pixel of a 19×13 box is rotated into fish space, with u
    /// along the body and v across it, and multiplied by dir so the head faces the direction of
    /// travel. The body is an ellipse with half-axes 5 and 2, and the tail is a wedge from u=-3.5
    /// to -8.
    /// </summary>
    private static void DessinerPoissonQuiSaute(MapInstance carte, Poisson p, FloatRect vue)
    {
        var t = Math.Clamp(p.Saut / DureeSaut, 0f, 1f);
        var wx = carte.X + p.DepartX + (p.ArriveeX - p.DepartX) * t;
        var wy = carte.Y + p.DepartY + (p.ArriveeY - p.DepartY) * t - System.MathF.Sin(MathF.PI * t) * 18f;
        if (!Dedans(wx, wy, vue, 12f))
        {
            return;
        }
        var dir = p.ArriveeX >= p.DepartX ? 1 : -1;
        // The tilt sweeps from -0.9·dir to +0.9·dir radians over the jump, passing through level
        // at the top of the arc.
        var angle = -System.MathF.Cos(MathF.PI * t) * 0.9f * dir;
        var cos = System.MathF.Cos(angle);
        var sin = System.MathF.Sin(angle);
        for (var dy = -6; dy <= 6; dy++)
        {
            for (var dx = -9; dx <= 9; dx++)
            {
                var u = (dx * cos + dy * sin) * dir;
                var v = -dx * sin + dy * cos;
                var corps = u / 5f * (u / 5f) + v / 2f * (v / 2f) <= 1f;
                var queue = u < -3.5f && u > -8f && MathF.Abs(v) <= (-u - 3.5f) * 0.45f;
                if (!corps && !queue)
                {
                    continue;
                }
                // The eye is the body pixels just above the axis near the middle; all other pixels
                // take the body colour.
                var oeil = corps && v < -0.8f && u > -2f && u < 2f;
                if (oeil)
                {
                    PtL(wx + dx, wy + dy, 207, 232, 245);
                }
                else
                {
                    PtL(wx + dx, wy + dy, 47, 95, 126);
                }
            }
        }
    }

    #endregion

    #region Points d'entrée depuis le ki

    /// <summary>
    /// Called each frame for a ki ball over a point. It returns false without drawing when effects
    /// are off or the point is not water. The first sighting stores the start point under the ball
    /// object, and Vu is refreshed on every call so MajKiEau can drop balls unseen for a second. It
    /// then draws a halo, a two-sided wake, and every 240 ms five drops 10 px behind along the
    /// heading.
    /// </summary>
    public static bool KiSurLEau(object boule, float x, float y, float capX, float capY, float force, Color lumiere)
    {
        if (_enPanne || !_actif || !_initialise || !EauMonde(x, y))
        {
            return false;
        }
        try
        {
            var ms = Timing.Global.Milliseconds;
            if (!DepartsKi.TryGetValue(boule, out var dep))
            {
                dep = new DepartKi { X = x, Y = y, ProchainsEmbruns = ms };
                DepartsKi[boule] = dep;
            }
            dep.Vu = ms;
            if (_texHalo != null)
            {
                // The halo brightness varies between 0.85 and 1, with a period of about 377 ms.
                var vie = 0.85f + 0.15f * MathF.Sin(ms / 60f);
                Texture(_texHalo, MathF.Round(x - 16f), MathF.Round(y - 5f), 32f, 10f,
                    lumiere.R, lumiere.G, lumiere.B, 0.75f * force * vie);
                Texture(_texHalo, MathF.Round(x - 6f), MathF.Round(y - 2f), 12f, 4f,
                    255, 250, 225, 0.50f * force * vie);
            }
            // Le sillage suit le chemin parcouru par la boule depuis son arrivée sur l'eau, sur 70 pixels au plus.
            var dxK = x - dep.X;
            var dyK = y - dep.Y;
            var distanceCheminee = MathF.Sqrt(dxK * dxK + dyK * dyK);
            var longueur = Math.Min(70f, distanceCheminee);
            // (nx, ny) is the heading turned a quarter turn. Each side spreads from 1 px at 4 px
            // behind to 5 px at 70 px behind, with vertical offsets shrunk to 0.6. Distances along
            // the heading are in pixels only when (capX, capY) has unit length.
            var nx = -capY;
            var ny = capX;
            for (var cote = -1; cote <= 1; cote += 2)
            {
                for (var dist = 4f; dist <= longueur; dist += 1.0f)
                {
                    // f is scaled on a fixed 70, so a short wake keeps the shape of a long one's
                    // head. At dist 37, f=0.5: the offset is 3 px and alpha is 0.385.
                    var f = (dist - 4f) / (70f - 4f);
                    var remonte = x - capX * dist + nx * cote * (1f + 4f * f);
                    var recul = y - capY * dist + ny * cote * (1f + 4f * f) * 0.6f;
                    if (!EauMonde(remonte, recul))
                    {
                        continue;
                    }
                    Carre(MathF.Floor(remonte), MathF.Floor(recul),
                        1f, 1f, 240, 250, 255, 0.55f * (1f - f * 0.6f), GameBlendModes.Add);
                }
            }
            if (ms >= dep.ProchainsEmbruns)
            {
                dep.ProchainsEmbruns = ms + 240L;
                ProjeterGouttes(x - capX * 10f, y - capY * 10f, 5, 0.60f);
            }
            return true;
        }
        catch (Exception exc)
        {
            // Any exception goes to Panne, and the call reports that nothing was drawn.
            Panne(exc);
            return false;
        }
    }

    /// <summary>
    /// An impact: one splash, drops numbering three quarters of taille, and three rings. With
    /// taille 16 that means 12 drops and rings of 22.4, 28.4 and 34.4, whose last argument is 0,
    /// -220 and -440.
    /// </summary>
    public static bool GerbeDeKi(float x, float y, float taille = 16f)
    {
        if (_enPanne || !_actif || !_initialise || !EauMonde(x, y))
        {
            return false;
        }
        AjouterGerbe(x, y, taille);
        ProjeterGouttes(x, y - 4f, (int)(taille * 0.75f), 1.1f);
        for (var i = 0; i < 3; i++)
        {
            AjouterOnde(x, y, 1100f, taille * 1.4f + i * 6, 1f, -i * 220);
        }
        return true;
    }

    /// <summary>
    /// Only _enPanne blocks this call. A start replaces any record for the entity id with a fresh
    /// random seed. An end sets Fin only while it is still negative, so a second end keeps the
    /// first release time.
    /// </summary>
    public static void ChargeDeKi(Entities.Entity entite, bool commence)
    {
        if (_enPanne)
        {
            return;
        }
        var ms = Timing.Global.Milliseconds;
        if (commence)
        {
            ChargesEau[entite.Id] = new ChargeEau { Entite = entite, Debut = ms, Graine = Hasard.Next(1000000) };
        }
        else if (ChargesEau.TryGetValue(entite.Id, out var c) && c.Fin < 0L)
        {
            c.Fin = ms;
        }
    }

    /// <summary>
    /// Drops every charge record at once.
    /// </summary>
    public static void ChargesEffacees() => ChargesEau.Clear();

    /// <summary>
    /// Keys to remove are gathered first, because a Dictionary cannot be changed while it is
    /// enumerated. Ki starts go after more than 1 s unseen. Charges go once released over 1 s ago,
    /// once their entity is disposed, or 10 minutes after they began; &amp;&amp; binds tighter than
    /// || in that test.
    /// </summary>
    private static void MajKiEau()
    {
        var ms = Timing.Global.Milliseconds;
        _departsOublies.Clear();
        foreach (var (cle, dep) in DepartsKi)
        {
            if (ms - dep.Vu > 1000L)
            {
                _departsOublies.Add(cle);
            }
        }
        foreach (var cle in _departsOublies)
        {
            DepartsKi.Remove(cle);
        }
        _chargesFinies.Clear();
        foreach (var (id, c) in ChargesEau)
        {
            if (c.Fin >= 0L && ms - c.Fin > 1000L || c.Entite.IsDisposed || ms - c.Debut > 600000L)
            {
                _chargesFinies.Add(id);
            }
            else
            {
                // A held charge follows the entity: horizontal centre, 2 px above the bottom of
                // its body. A released charge stays where it was let go.
                if (c.Fin < 0L)
                {
                    var corps = c.Entite.WorldPos;
                    c.X = corps.X + corps.Width / 2f;
                    c.Y = corps.Y + corps.Height - 2f;
                }
                // La charge compte comme sur l'eau si son centre ou un point de l'ellipse autour y touche.
                c.AuBord = EauMonde(c.X, c.Y);
                // Samples 8 points on an ellipse 36 by 15 px, stopping at the first water hit.
                for (var i2 = 0; i2 < 8 && !c.AuBord; i2++)
                {
                    var a = i2 / 8f * MathF.Tau;
                    c.AuBord = EauMonde(c.X + System.MathF.Cos(a) * 36f, c.Y + System.MathF.Sin(a) * 15f);
                }
            }
        }
        foreach (var id in _chargesFinies)
        {
            ChargesEau.Remove(id);
        }
    }


    /// <summary>
    /// Skips charges not at the water or more than 80 px outside the view. A held charge shows four
    /// ripples 330 ms apart in a 1320 ms cycle. Their reach grows by 0.004 px per ms from 34 up to
    /// 54 px, which it hits after 5 s. Vertical radii are 0.42 of the horizontal.
    /// </summary>
    private static void DessinerChargesSurLEau(FloatRect vue)
    {
        var ms = Timing.Global.Milliseconds;
        foreach (var c in ChargesEau.Values)
        {
            if (!c.AuBord || !Dedans(c.X, c.Y, vue, 80f))
            {
                continue;
            }
            // Des ondes minces concentriques tant que la charge dure, puis un
            // voile sombre et une onde qui s'élargit quand le ki est lâché.
            if (c.Fin < 0L)
            {
                var depuis = ms - c.Debut;
                var rayonMax = 34f + System.Math.Min(20f, depuis * 0.004f);
                for (var i = 0; i < 4; i++)
                {
                    var cycle = 1320f;
                    var k = (depuis + i * 330) % cycle / cycle;
                    var r = 3f + rayonMax * Sortie(k);
                    TracerOnde(c.X, c.Y, r, r * 0.42f, 0.45f * 1.1f * (1f - k), vue);
                }
                continue;
            }
            // After release, e = elapsed/900 drives everything until ChargeRelachementMs. The dark
            // ellipse widens quickly through Sortie(min(1, 3e)) while it shrinks and fades; at
            // e=0.5 its half-height is 7.7 px.
            var depuisFin = ms - c.Fin;
            if (depuisFin >= ChargeRelachementMs)
            {
                continue;
            }
            var e = depuisFin / 900f;
            var clignote = Sortie(System.Math.Min(1f, e * 3f));
            var a = 26f * clignote * (1f - e * 0.6f);
            var h = 11f * (1f - e * 0.6f);
            for (var dy = -(int)h; dy <= (int)h; dy++)
            {
                for (var dx = -(int)a; dx <= (int)a; dx++)
                {
                    // A half-width under one pixel skips the ellipse, which also keeps dx/a from
                    // being 0/0 at the moment of release.
                    if (a < 1f || dx / a * (dx / a) + dy / h * (dy / h) > 1f)
                    {
                        continue;
                    }
                    var px = c.X + dx;
                    var py = c.Y + dy;
                    if (EauMonde(px, py))
                    {
                        Carre(px, py, 1f, 1f, 10, 40, VoileH, 0.35f * (1f - e), GameBlendModes.Add);
                    }
                }
            }
            // Three rings one pixel apart expand to a radius of 66 as e reaches 1.
            var r2 = 6f + 60f * Sortie(e);
            for (var k = -1; k <= 1; k++)
            {
                TracerOnde(c.X, c.Y, r2 + k, (r2 + k) * 0.42f, 0.9f * (1f - e), vue);
            }
        }
    }

    /// <summary>
    /// Draws 30 drops per charge at the water. Their angle, distance, delay, height and bob offset
    /// are drawn from Alea, seeded with Graine on every frame, so each drop repeats the same values
    /// without storage. All five draws happen before any continue, and keeping that order keeps
    /// later drops unchanged.
    /// </summary>
    private static void DessinerGouttesDeCharge(FloatRect vue)
    {
        var ms = Timing.Global.Milliseconds;
        var s = (float)_t;
        foreach (var c in ChargesEau.Values)
        {
            if (!c.AuBord || !Dedans(c.X, c.Y, vue, 80f))
            {
                continue;
            }
            var tient = c.Fin < 0L;
            var depuisFin = tient ? -1L : ms - c.Fin;
            if (!tient && depuisFin >= 700L)
            {
                continue;
            }
            var g = (uint)c.Graine;
            for (var i = 0; i < 30; i++)
            {
                var angle = Alea(ref g) * MathF.Tau;
                var dist = 10f + Alea(ref g) * 26f;
                var depart = Alea(ref g) * 1600f;
                var monteeMax = 10f + Alea(ref g) * 24f;
                var amp = Alea(ref g) * 6f;
                var px = c.X + MathF.Cos(angle) * dist;
                var py = c.Y + MathF.Sin(angle) * dist * 0.42f;
                if (!EauMonde(px, py))
                {
                    continue;
                }
                float mont;
                float recul = 0f;
                // While held, a drop appears after its delay of up to 1600 ms, rises to monteeMax
                // over 900 ms and bobs ±1.5 px. After release it falls as 1 - t² over 700 ms while
                // being pushed out up to 18 px, and is hidden once below zero. At t=0.5, the
                // height is 0.75·monteeMax - 1.
                if (tient)
                {
                    var depuisDebut = ms - c.Debut - depart;
                    if (depuisDebut < 0f)
                    {
                        continue;
                    }
                    mont = monteeMax * Sortie(System.Math.Min(1f, depuisDebut / 900f)) + System.MathF.Sin(s * 0.006f + amp) * 1.5f;
                }
                else
                {
                    var t = depuisFin / 700f;
                    mont = monteeMax * (1f - t * t) - t * 2f;
                    if (mont < 0f)
                    {
                        continue;
                    }
                    recul = t * 18f;
                }
                // Every fifth drop is 2 px tall and every fourth is pure white.
                var large = i % 5 == 0 ? 2 : 1;
                var cote = px + System.MathF.Cos(angle) * recul;
                if (i % 4 == 0)
                {
                    CarreL(cote, py - mont, 1f, large, 255, 255, 255, 0.95f);
                }
                else
                {
                    CarreL(cote, py - mont, 1f, large, 190, 230, 255, 0.9f);
                }
            }
            // Au relâchement, une couronne de petites gerbes autour de la charge.
            if (!tient && depuisFin < 600L)
            {
                for (var i = 0; i < 8; i++)
                {
                    var a = i / 8f * MathF.Tau;
                    var d = 10f + PleinSon * Sortie(depuisFin / 600f);
                    var gx = c.X + System.MathF.Cos(a) * d;
                    var gy = c.Y + System.MathF.Sin(a) * d * 0.42f;
                    if (EauMonde(gx, gy))
                    {
                        DessinerGerbe(gx, gy, depuisFin, 8f);
                    }
                }
            }
        }
    }

    #endregion

    #region Personnages

    /// <summary>
    /// Combien de lignes du corps doivent être coupées : 0 si le personnage
    /// n'est pas dans l'eau.
    /// </summary>
    public static int DebutPersonnage(Entities.Entity entite, FloatRect corps)
    {
        // Interior zones and bodies shorter than 8 px never sink.
        if (_enPanne || !_actif || !_initialise || _zone == GenreZone.Interieur ||
            corps.Height < 8f)
        {
            return 0;
        }
        try
        {
            var ms = Timing.Global.Milliseconds;
            // The first sighting creates a record at the feet, so the first movement delta is
            // zero.
            if (!Personnages.TryGetValue(entite, out var p))
            {
                p = new Personnage { PiedsX = corps.X + corps.Width / 2f, PiedsY = corps.Y + corps.Height, Vu = ms };
                Personnages[entite] = p;
            }
            var px = corps.X + corps.Width / 2f;
            var py = corps.Y + corps.Height;
            var dx = px - p.PiedsX;
            var dy = py - p.PiedsY;
            var n = MathF.Sqrt(dx * dx + dy * dy);
            // Direction and the move time change only for steps between 0.3 and 24 px; smaller or
            // larger jumps leave them as they were.
            if (n > 0.3f && n < 24f)
            {
                p.DirX = dx / n;
                p.DirY = dy / n;
                p.BougeA = ms;
            }
            // Clamping the frame gap to 200 ms keeps a long pause from making the immersion jump.
            var dMs = Math.Clamp(ms - p.Vu, 0L, 200L);
            p.Vu = ms;
            p.PiedsX = px;
            p.PiedsY = py;
            // Stamping the frame number and clearing the layer count lets RetenirCouche collect
            // this frame's layers from scratch.
            p.Image = _imageEau;
            p.NbCouches = 0;
            var cible = 0f;
            var carte = AnalyseEn(px, py - 2f, out var mapCourante);
            if (carte != null && mapCourante != null)
            {
                // Row-major index into the map analysis, taken for the pixel 2 px above the feet,
                // relative to the map origin.
                var ci = ((int)(py - 2f - mapCourante.Y)) * carte.L + (int)(px - mapCourante.X);
                if (carte.Eau[ci] == 1)
                {
                    // Depth is 2 plus half the Dist value, held between 2 and 11 lines; for
                    // example, Dist 6 gives 5 lines.
                    cible = Math.Clamp(2f + carte.Dist[ci] * 0.5f, 2f, 11f);
                }
            }
            // Exponential easing with a time constant of 90 ms. At 16 ms, about 16% of the gap is
            // closed, and when the target is dry and below 0.6 the value snaps to zero.
            var montee = 1f - MathF.Exp(-dMs / 90f);
            p.Immersion += (cible - p.Immersion) * montee;
            if (cible == 0f && p.Immersion < 0.6f)
            {
                p.Immersion = 0f;
            }
            p.LignesImmergees = (int)MathF.Round(p.Immersion);
            p.PresDeLEau = p.LignesImmergees > 0;
            // Not yet immersed still counts as near water when any of six rows, 8 px apart below
            // the feet, is water at the feet or 8 px to either side.
            for (var i = 0; i < 6 && !p.PresDeLEau; i++)
            {
                var y = py + 2f + i * 8;
                p.PresDeLEau = EauMonde(px, y) || EauMonde(px - 8f, y) || EauMonde(px + 8f, y);
            }
            return p.LignesImmergees;
        }
        catch (Exception exc)
        {
            Panne(exc);
            return 0;
        }
    }

    /// <summary>
    /// Retient les couches dessinées pour le personnage pendant l'image
    /// courante, tant qu'il est près de l'eau.
    /// </summary>
    public static void RetenirCouche(
        Entities.Entity entite,
        IGameTexture texture,
        FloatRect source,
        FloatRect destination,
        Color couleur)
    {
        // Layers are kept only while the record carries this frame's stamp from DebutPersonnage
        // and is near water. The ninth and later layers of a frame are dropped, and only the
        // colour alpha is stored.
        if (_enPanne || !Personnages.TryGetValue(entite, out var p) ||
            p.Image != _imageEau || !p.PresDeLEau || p.NbCouches >= 8)
        {
            return;
        }
        p.Couches[p.NbCouches++] = (texture, source, destination, couleur.A);
    }

    /// <summary>
    /// Dessine une couche du personnage : sa partie sèche comme d'ordinaire,
    /// puis la partie immergée teintée.
    /// </summary>
    public static void DessinerCouche(
        Entities.Entity entite,
        IGameTexture texture,
        FloatRect source,
        FloatRect destination,
        Color couleur,
        int immersion)
    {
        if (immersion <= 0 || _enPanne)
        {
            Core.Graphics.DrawGameTexture(texture, source, destination, couleur, null, GameBlendModes.None);
        }
        else
        {
            // The top rows are drawn as usual, scaled by facteur, and the bottom rows are handed
            // to DessinerImmerge. Example: source 32 rows, immersion 5, destination 64 px tall
            // gives 27 dry rows drawn as 54 px. When immersion covers the whole height, the dry
            // draw is skipped.
            var lignes = Math.Min(immersion, (int)source.Height);
            var facteur = destination.Height / source.Height;
            var seche = source.Height - lignes;
            if (seche > 0f)
            {
                Core.Graphics.DrawGameTexture(
                    texture,
                    new FloatRect(source.X, source.Y, source.Width, seche),
                    new FloatRect(destination.X, destination.Y, destination.Width, seche * facteur),
                    couleur,
                    null,
                    GameBlendModes.None);
            }
            DessinerImmerge(texture, source, destination, couleur, immersion);
        }
        RetenirCouche(entite, texture, source, destination, couleur);
    }

    public static void DessinerImmerge(
        IGameTexture texture,
        FloatRect source,
        FloatRect destination,
        Color couleur,
        int immersion)
    {
        if (immersion <= 0 || _enPanne || source.Height < 1f)
        {
            return;
        }
        // Redraws the bottom rows additively in a blue tint, placed flush with the bottom of the
        // destination. The first colour component is 45% of the layer's alpha.
        var lignes = Math.Min(immersion, (int)source.Height);
        var facteur = destination.Height / source.Height;
        Core.Graphics.DrawGameTexture(
            texture,
            new FloatRect(source.X, source.Y + source.Height - lignes, source.Width, lignes),
            new FloatRect(
                destination.X,
                destination.Y + destination.Height - lignes * facteur,
                destination.Width,
                lignes * facteur),
            new Color((int)(0.45f * couleur.A), 150, 200, 235),
            null,
            GameBlendModes.Add);
    }

    /// <summary>
    /// Two foam lines at the waterline, 16 and 20 px wide, sway one pixel in opposite directions,
    /// with the sway phase shifted by the body's X. Strength is immersion/4, held between 0.4 and
    /// 1; immersion 2 gives 0.5.
    /// </summary>
    public static void FinPersonnage(Entities.Entity entite, FloatRect corps, int immersion)
    {
        if (immersion <= 0 || _enPanne)
        {
            return;
        }
        var px = corps.X + corps.Width / 2f;
        var sy = corps.Y + corps.Height - immersion;
        var bob = MathF.Round(MathF.Sin((float)_t * 0.01f + corps.X * 0.1f));
        var f = Math.Clamp(immersion / 4f, 0.4f, 1f);
        Carre(MathF.Round(px - 8f + bob), sy, 16f, 1f, 245, 252, 255, 0.85f * f, GameBlendModes.Add);
        Carre(MathF.Round(px - 10f - bob), sy + 1f, 20f, 1f, 245, 252, 255, 0.45f * f, GameBlendModes.Add);
    }

    private static void MajPersonnages()
    {
        // Advancing the frame counter makes every record's stamp stale until DebutPersonnage runs
        // again for that entity.
        _imageEau++;
        var ms = Timing.Global.Milliseconds;
        _personnagesPartis.Clear();
        foreach (var (e, p) in Personnages)
        {
            // Records unseen for 2 s are dropped. A character at least 2 lines deep that moved
            // within 150 ms throws three drops every 180 ms, 4 px behind its feet.
            if (ms - p.Vu > 2000L)
            {
                _personnagesPartis.Add(e);
            }
            else if (p.LignesImmergees >= 2 && ms - p.BougeA < 150L && ms >= p.ProchainesGouttes)
            {
                p.ProchainesGouttes = ms + 180L;
                ProjeterGouttes(p.PiedsX - p.DirX * 4f, p.PiedsY - p.LignesImmergees, 3, 0.5f);
            }
        }
        foreach (var e in _personnagesPartis)
        {
            Personnages.Remove(e);
        }
    }

    private static void DessinerSillages(FloatRect vue)
    {
        var ms = Timing.Global.Milliseconds;
        foreach (var p in Personnages.Values)
        {
            // Skips shallow characters, records not stamped within the last two frames, and feet
            // more than 60 px outside the view.
            if (p.LignesImmergees < 2 || p.Image < _imageEau - 2L || !Dedans(p.PiedsX, p.PiedsY, vue, 60f))
            {
                continue;
            }
            // The waterline sits one pixel below the top of the submerged rows.
            var waterY = p.PiedsY - p.LignesImmergees + 1f;
            // A moving character trails a two-sided wake from 6 px behind, plus a quick ring every
            // 320 ms. A still one shows two rings offset by 700 ms in a 1400 ms cycle, growing to
            // a radius of 15.
            if (ms - p.BougeA < 150L)
            {
                var ex = -p.DirY;
                var ey = p.DirX;
                for (var cote = -1; cote <= 1; cote += 2)
                {
                    for (var d = 6; d <= LampadaireGlobeY; d++)
                    {
                        var f = (d - 6) / 36f;
                        var wx = p.PiedsX - p.DirX * d + ex * cote * (1f + 5f * f);
                        var wy = waterY - p.DirY * d * 0.7f + ey * cote * (1f + 5f * f) * 0.6f;
                        if (!EauMonde(wx, wy))
                        {
                            continue;
                        }
                        Carre(MathF.Floor(wx), MathF.Floor(wy), 1f, 1f, 240, 250, 255, 0.5f * (1f - f * 0.7f), GameBlendModes.Add);
                    }
                }
                var aa = ms % 320L / 320f;
                var ra = 3f + 7f * Sortie(aa);
                TracerOnde(p.PiedsX, waterY, ra, ra * 0.42f, 0.44f * (1f - aa), vue);
            }
            else
            {
                for (var k = 0; k < 2; k++)
                {
                    var t = (ms + k * 700) % 1400L / 1400f;
                    var r = 3f + 12f * Sortie(t);
                    TracerOnde(p.PiedsX, waterY, r, r * 0.42f, 0.35f * 1.1f * (1f - t), vue);
                }
            }
        }
    }

    #endregion
}
