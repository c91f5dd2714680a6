/*
 * Plays a 35-second scripted scene, started and stopped by a slash command, on one shared static
 * clock. Each of the four public draw methods first calls Avancer, either directly or through
 * PretMonde. Avancer moves the clock on at most once per millisecond tick, spawns and ages
 * particles, shock rings, explosions and craters, and sets this frame's pose fields for two sprite
 * fighters and a capsule. The draw methods only read that state. DrawSol, DrawVoile and DrawMonde
 * draw in world coordinates, while Draw paints a 320-wide screen overlay. The scene switches
 * itself off once the clock reaches Duree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Events;

namespace Intersect.Client.Interface.Game
{
    /// <summary>
    /// Scène locale lancée par <c>/namek</c> : un affrontement entre deux personnages
    /// sur une planète qui s'effondre, puis le départ en capsule et l'explosion finale.
    /// </summary>
    public static class NamekFinal
    {
        /// <summary>
        /// Total length of the scene in seconds. Avancer clears _actif once _t reaches it, and
        /// every effect that ramps over the scene divides by it.
        /// </summary>
        private const float Duree = 35f;

        private const int Droite = 2;
        private const int Gauche = 1;
        /// <summary>
        /// Half the distance between the two fighters at rest: the _g fighter idles at -Ecart and
        /// the _f fighter at +Ecart, both relative to the anchor _ax.
        /// </summary>
        private const float Ecart = 140f;
        /// <summary>
        /// Sets how far above the player's origin the anchor is placed. Sprite also reuses it as
        /// the height of the 32-wide source and destination rectangles.
        /// </summary>
        private const float Recul = 48f;

        // Position de la capsule par rapport au point d'ancrage.
        private const float CapsuleX = 260f;
        /// <summary>
        /// Vertical offset of the capsule's base below the anchor. It is also the distance Capsule
        /// draws upward from the feet point, so the 35-row pixel map ends at that point.
        /// </summary>
        private const float CapsuleSol = 34f;

        private const float TVaincu = 19.5f;    // Freezer est vaincu
        private const float TFuite = 21.5f;     // Goku s'envole vers la capsule
        private const float TCapsule = 25f;     // Goku monte dans la capsule
        private const float TDecollage = 28.5f; // décollage vertical de la capsule
        private const float TExplosion = 31.5f; // la planète éclate

        /// <summary>
        /// Read by every draw entry point. Commande sets it, and Avancer clears it when the clock
        /// reaches Duree.
        /// </summary>
        private static bool _actif;
        /// <summary>
        /// Scene time in seconds, from 0 at Recommencer. Every phase branch, timer and Passe test
        /// compares against it.
        /// </summary>
        private static float _t;
        /// <summary>
        /// Length of the current tick in seconds, at most 0.05. Chance and Passe both read it, so
        /// they only make sense after Avancer has set it for the frame.
        /// </summary>
        private static float _dt;
        /// <summary>
        /// World-space anchor taken from the player when the scene starts. Fighter, capsule and
        /// crack positions are offsets from this point.
        /// </summary>
        private static float _ax;
        private static float _ay;
        /// <summary>
        /// Strength of the full-screen white flash. Events raise it with MathF.Max, so a weaker
        /// event never lowers a brighter flash, and Avancer fades it by a factor of 0.01 per
        /// second.
        /// </summary>
        private static float _flash;

        // La dernière foudre, affichée 0,2 s.
        private static List<(float X, float Y)> _eclair;
        private static float _eclairAge;

        /// <summary>
        /// Absolute scene times at which the next geyser, meteor, bolt, beam shot, punch impact and
        /// engine hiccup are due. Each is reset in Recommencer and pushed forward after it fires.
        /// </summary>
        private static float _prochainGeyser;
        private static float _prochainMeteore;
        private static float _prochainEclair;
        private static float _prochainTir;
        private static float _prochainImpact;
        private static float _prochainHoquet;
        /// <summary>
        /// Until this time the engine shows its short 9-pixel puff during the hiccups in the
        /// boarding phase.
        /// </summary>
        private static float _hoquetFin;
        /// <summary>
        /// Where the _g fighter reappears after each beam shot in the teleport phase. _telX is an x
        /// offset from the anchor and _telY is added to the hover height.
        /// </summary>
        private static float _telX;
        private static float _telY;

        /// <summary>
        /// Sprite sheet columns for the current frame. They are reset from the 16-step cycle every
        /// tick and then overridden by the active phase.
        /// </summary>
        private static int _gCol;
        private static int _fCol;

        /// <summary>
        /// Per-frame state of the two fighters. _gx and _fx are x offsets from the anchor, and the
        /// Haut fields are hover heights in pixels above the feet line.
        /// </summary>
        private static float _gx;
        private static float _fx;
        private static float _gHaut;
        private static float _fHaut;
        /// <summary>
        /// Downward ground offset for the _g fighter. It grows to 36 while flying to the capsule so
        /// its feet and shadow drop to the capsule's level.
        /// </summary>
        private static float _gSol;
        private static bool _traineeG;
        private static bool _traineeF;
        private static bool _gDerriere;    // Goku passe derrière la capsule
        /// <summary>
        /// X offset from the anchor of the point where the beam meets the energy ball. _chocY is
        /// its absolute y.
        /// </summary>
        private static float _choc;
        private static float _chocY;
        /// <summary>
        /// Height of the capsule above its pad. A value of 9000 or more hides the capsule, and a
        /// value of 200 or more hides its shadow.
        /// </summary>
        private static float _capHaut;     // hauteur de la capsule
        /// <summary>
        /// Current length of the engine jet in pixels. Jet draws nothing below 2.
        /// </summary>
        private static float _capJet;
        /// <summary>
        /// Horizontal jitter of the capsule, in whole pixels (-1, 0 or 1).
        /// </summary>
        private static float _capTremble;
        /// <summary>
        /// Window glow strength from 0 to 1, passed to Capsule.
        /// </summary>
        private static float _capHublot;

        /// <summary>
        /// Drawing transform shared by Fill and everything built on it. Monde sets offset 0 and
        /// scale 1 for world drawing, and Draw sets the view origin and the 320-canvas scale.
        /// </summary>
        private static IGameTexture _pixel;
        private static float _ox;
        private static float _oy;
        /// <summary>
        /// Caption font, looked up once in Draw and then kept.
        /// </summary>
        private static IFont _texte;

        public static bool Actif => _actif;

        /// <summary>Démarre ou arrête la scène.</summary>
        public static bool Commande(string texte)
        {
            // Trimming and lowercasing make the match tolerant of case and surrounding spaces. Any
            // other text returns false and leaves the scene untouched.
            var c = texte.Trim().ToLowerInvariant();
            if (c != "/namek" && c != "/namek stop")
            {
                return false;
            }

            var moi = Globals.Me;
            // Both commands need a local player whose AccessLevel is not Access.None. Otherwise
            // they are refused with false, even "/namek stop".
            if (moi == default(Player) || moi.AccessLevel == Access.None)
            {
                return false;
            }

            // Stopping only clears the flag. All particles and timers stay as they are until the
            // next start resets them.
            if (c == "/namek stop")
            {
                _actif = false;
                return true;
            }

            // The anchor sits at the player's origin, Recul pixels higher, and stays fixed for the
            // whole run even if the player moves.
            _ax = moi.Origin.X;
            _ay = moi.Origin.Y - Recul;
            Recommencer();
            _actif = true;
            // Setting -1 makes the first Avancer call use a zero time step, so the run does not
            // start with one large jump.
            _dernier = -1;
            return true;
        }

        /// <summary>
        /// Puts the clock, every effect list, the sound memory and all event timers back to their
        /// opening values, then rebuilds the ground cracks. The starting timer values set the
        /// choreography: for example, shots begin at 7.8 s, engine hiccups at 25.8 s, and the first
        /// teleport spot is -Ecart.
        /// </summary>
        private static void Recommencer()
        {
            _t = 0f;
            Parts.Clear();
            Ondes.Clear();
            Explosions.Clear();
            Crateres.Clear();
            Fissures.Clear();
            _flash = 0f;
            _eclair = null;
            _prochainGeyser = 0f;
            _prochainMeteore = 0.5f;
            _prochainEclair = 1.5f;
            _prochainTir = 7.8f;
            _prochainImpact = 0f;
            // 25.8 s is when the boarding phase's Phase(TCapsule, 25.8f) reaches 1, so hiccups
            // start just as the fighter has vanished.
            _prochainHoquet = 25.8f;
            _hoquetFin = 0f;
            _telX = -140f;
            _telY = 0f;
            SonsJoues.Clear();

            // The fixed seed 11 makes the 26 cracks come out with the same shapes on every run,
            // placed relative to the new anchor.
            var h = new Random(11);
            for (var i = 0; i < 26; i++)
            {
                var fissure = new List<(float X, float Y)>();
                // The crack start lies within 360 px left or right of the anchor and from 170 px
                // above to 250 px below it.
                var x = _ax - 360 + h.Next(720);
                var y = _ay - 170 + h.Next(420);
                fissure.Add((x, y));
                // Each crack has its start point plus 4 to 9 steps, so 5 to 10 points in all.
                for (var j = 4 + h.Next(6); j > 0; j--)
                {
                    // Only the random part is multiplied by the sign, so an x step ranges from -11
                    // to 27 and a y step from -7 to 19. Cracks therefore drift mostly right and
                    // down.
                    x += 8 + h.Next(20) * (h.NextDouble() < 0.5 ? 1 : -1);
                    y += 6 + h.Next(14) * (h.NextDouble() < 0.5 ? 1 : -1);
                    fissure.Add((x, y));
                }

                // The second value is a random phase from 0 to 6 that DrawSol adds to the sine of
                // the glow, so the cracks do not pulse in step.
                Fissures.Add((fissure, (float)h.NextDouble() * 6f));
            }
        }

        // ─── Effets ────────────────────────────────────────────────────────

        private static float Entre(float a, float b) => a + (float)Hasard.NextDouble() * (b - a);

        // Chance par seconde, proportionnelle au temps écoulé depuis la frame précédente.
        private static bool Chance(float parSeconde) => Hasard.NextDouble() < parSeconde * _dt;

        /// <summary>
        /// True only on the one tick whose interval (_t - _dt, _t] contains the instant. This fires
        /// one-shot events exactly once, however large the time step is.
        /// </summary>
        private static bool Passe(float instant) => _t >= instant && _t - _dt < instant;

        /// <summary>Progression 0..1 lissée d'un geste.</summary>
        private static float Lisse(float k) => k * k * (3 - 2 * k);

        /// <summary>Bruit pseudo-aléatoire reproductible.</summary>
        private static float Bruit(float x, float y)
        {
            // Takes the fractional part of a large scaled sine, giving a value from 0 to 1 that
            // depends only on its inputs. Columns use it for stable jagged edges.
            var v = MathF.Sin(x * 12.9898f + y * 78.233f) * 43758.5453f;
            return v - MathF.Floor(v);
        }

        /// <summary>Progression d'un plan (0 au départ, 1 à son terme, saturée).</summary>
        private static float Phase(float a, float b) => Math.Clamp((_t - a) / (b - a), 0f, 1f);

        /// <summary>
        /// The float alpha is turned into 0 to 255 and clamped, and goes first in the Color
        /// constructor call, before red, green and blue. For example, a = 0.5 gives 127.
        /// </summary>
        private static Color Rgb(int r, int g, int b, float a = 1f) =>
            new((int)Math.Clamp(a * 255f, 0, 255), r, g, b);

        /// <summary>Un 0xRRGGBB, l'alpha à part.</summary>
        private static Color Hex(uint rgb, float a = 1f) =>
            Rgb((int)(rgb >> 16) & 255, (int)(rgb >> 8) & 255, (int)rgb & 255, a);

        /// <summary>
        /// The world-space rectangle currently visible. Random spawn points and the view-wide
        /// effects are placed within it.
        /// </summary>
        private static FloatRect Vue => Intersect.Client.Core.Graphics.WorldViewport;

        private static void Ajouter(Particule p)
        {
            // Caps live particles at 1400. Any particle beyond that is dropped without notice, so
            // heavy late phases can lose sparks or lava.
            if (Parts.Count < 1400)
            {
                Parts.Add(p);
            }
        }

        private static (float x, float y) SolAuHasard()
        {
            var vue = Vue;
            // X spans the full view width. Y avoids the top fifth, so ground effects land in the
            // lower 80 percent.
            return (Entre(vue.X, vue.X + vue.Width), Entre(vue.Y + vue.Height * 0.2f, vue.Y + vue.Height));
        }

        /// <summary>
        /// Throws n lava drops upward with gravity 180. Each drop's SolY is near the start height,
        /// and the particle loop removes the drop once it falls back past that line.
        /// </summary>
        private static void Eclaboussure(float x, float y, int n, float force)
        {
            for (var i = 0; i < n; i++)
            {
                Ajouter(new Particule
                {
                    Type = "lave",
                    X = x,
                    Y = y,
                    SolY = y + Entre(-4f, 6f),
                    Vx = Entre(-40f, 40f) * force,
                    Vy = Entre(-120f, -50f) * force,
                    Vie = Entre(0.6f, 1.3f),
                    G = 180f,
                });
            }
        }

        /// <summary>
        /// Sparks fly out in random directions at 40 to 150 px/s with no gravity, and last 0.15 to
        /// 0.45 s.
        /// </summary>
        private static void Etincelles(float x, float y, int n, Color c)
        {
            for (var i = 0; i < n; i++)
            {
                var angle = Entre(0f, MathF.PI * 2f);
                var v = Entre(40f, 150f);
                Ajouter(new Particule
                {
                    Type = "etincelle",
                    X = x,
                    Y = y,
                    Vx = MathF.Cos(angle) * v,
                    Vy = MathF.Sin(angle) * v,
                    Vie = Entre(0.15f, 0.45f),
                    G = 0f,
                    C = c,
                });
            }
        }

        /// <summary>Une colonne de lave, avec son cratère.</summary>
        private static void Colonne(float x, float y, float hMax)
        {
            // The column itself does not move. DrawMonde and the particle loop compute its rising
            // and falling height from Age/Vie and Hmax.
            Ajouter(new Particule
            {
                Type = "colonne",
                X = x,
                Y = y,
                Vie = Entre(1.2f, 2.2f),
                Largeur = Entre(10f, 22f),
                Hmax = hMax,
            });
            // Every column also leaves a small crater at its base.
            Crateres.Add(new Cratere { X = x, Y = y, R = 10f });
        }

        /// <summary>
        /// Forwards to the combat screen shake. The duration is in milliseconds, and the two
        /// trailing zeros are passed as they stand.
        /// </summary>
        private static void Tremble(float force, long ms) =>
            Intersect.Client.Entities.CombatFeedback.StartShake(force, ms, 0, 0);

        /// <summary>Explosion + tremblement.</summary>
        private static void Explosion(float x, float y, float r, float duree)
        {
            Explosions.Add(new Explo { X = x, Y = y, R = r, Duree = duree });
            // Shake strength grows with the radius and is capped at 6, and the duration is 180 ms
            // plus 4 ms per pixel of radius. For example, r = 40 gives strength 5 for 340 ms.
            Tremble(MathF.Min(6f, r / 8f), (long)(180f + r * 4f));
        }

        /// <summary>Joue un son de carte à la position du joueur, au plus une fois par quart de seconde.</summary>
        private static void Son(string nom)
        {
            // The key joins the name with the current quarter-second index, such as
            // "ki_impact.wav17" at t = 4.3. A sound requested every frame therefore plays at most
            // once per quarter second. The set only empties in Recommencer.
            if (!SonsJoues.Add(nom + (int)(_t * 4)))
            {
                return;
            }

            var moi = Globals.Me;
            if (moi == default(Player))
            {
                return;
            }

            // The sound plays only if the content manager knows its name without the extension. It
            // is attached to the player at their map position.
            if (Globals.ContentManager.GetSound(Path.GetFileNameWithoutExtension(nom)) != null)
            {
                Core.Audio.AddMapSound(nom, moi.X, moi.Y, moi.MapId, false, 0, 30, moi);
            }
        }

        /// <summary>
        /// Switches Fill to world coordinates, with no offset and scale 1. It must run before any
        /// world drawing because Draw changes _ox, _oy and _s for the screen overlay.
        /// </summary>
        private static void Monde(GameRenderer renderer)
        {
            _pixel = renderer.WhitePixel;
            _ox = 0f;
            _oy = 0f;
            _s = 1f;
        }

        private static void Fill(float x, float y, float w, float h, Color c, bool add = false)
        {
            // Draws nothing without the white pixel texture, for a size of zero or less, or for a
            // fully transparent colour.
            if (_pixel == default(IGameTexture) || w <= 0 || h <= 0 || c.A <= 0)
            {
                return;
            }

            // Stretches one white pixel over the rectangle. The position is rounded and the size
            // rounded up after the _ox/_oy/_s transform, so adjacent rows meet without gaps.
            Intersect.Client.Core.Graphics.DrawGameTexture(
                _pixel, new FloatRect(0, 0, 1, 1),
                new FloatRect(MathF.Round(_ox + x * _s), MathF.Round(_oy + y * _s), MathF.Ceiling(w * _s), MathF.Ceiling(h * _s)),
                c, null, add ? GameBlendModes.Add : GameBlendModes.None, null, 0f, false
            );
        }

        /// <summary>Un triangle plein, pointe en (xp, yp), base en y de xa à xb.</summary>
        private static void Triangle(float xa, float y, float xp, float yp, float xb, Color c, bool add)
        {
            // The apex is above the base. A triangle under 1 px tall draws nothing.
            var haut = y - yp;
            if (haut < 1f)
            {
                return;
            }

            // Drawn as 2-px horizontal strips from the apex downward. Each strip's edges are
            // interpolated toward xa and xb, with a width of at least 1.
            for (float d = 0f; d < haut; d += 2f)
            {
                var k = d / haut;
                var x0 = xp + (xa - xp) * k;
                var x1 = xp + (xb - xp) * k;
                Fill(MathF.Min(x0, x1), yp + d, MathF.Max(1f, MathF.Abs(x1 - x0)), 2f, c, add);
            }
        }

        /// <summary>Un disque plein ; <paramref name="aplatir"/> l'aplatit en ellipse.</summary>
        private static void Disque(float cx, float cy, float r, Color c, bool add, float aplatir = 1f)
        {
            // demi is the vertical half-height. For example, r = 10 with aplatir 0.5 gives demi 5,
            // so strips sit at -5, -3, …, 5 and the widest one, at o = 0, is 20 px across.
            var demi = MathF.Max(1f, r * aplatir);
            for (float o = -demi; o <= demi; o += 2f)
            {
                // Half-width of the ellipse at vertical offset o. The Max keeps the square root
                // off negative values at the edges.
                var l = r * MathF.Sqrt(MathF.Max(0f, 1f - (o * o) / (demi * demi)));
                Fill(cx - l, cy + o, l * 2f, 2f, c, add);
            }
        }

        /// <summary>Un trait épais (pour les foudres et les rayons).</summary>
        private static void Trait(float x1, float y1, float x2, float y2, float epaisseur, Color c, bool add)
        {
            // Steps along the longer axis and stamps a square of side max(2, epaisseur) every 2
            // px. A zero-length line stamps one square at the start point.
            var pas = (int)MathF.Max(MathF.Abs(x2 - x1), MathF.Abs(y2 - y1));
            for (var i = 0; i <= pas; i += 2)
            {
                var k = pas == 0 ? 0f : (float)i / pas;
                Fill(
                    x1 + (x2 - x1) * k - epaisseur / 2, y1 + (y2 - y1) * k - epaisseur / 2,
                    MathF.Max(2f, epaisseur), MathF.Max(2f, epaisseur), c, add
                );
            }
        }

        // ─── Les sprites du jeu ────────────────────────────────────────────

        /// <summary>Un cadre 32×48 du jeu, ses pieds au point (x, pieds).</summary>
        private static void Sprite(string planche, int col, int row, float x, float pieds, float alpha = 1f)
        {
            // A fully transparent frame or a texture not found in the content manager draws
            // nothing.
            if (alpha <= 0f)
            {
                return;
            }

            var tex = Globals.ContentManager.GetTexture(TextureType.Entity, planche);
            if (tex == default(IGameTexture))
            {
                return;
            }

            // The source cell is column col at 32 px and row row at 48 px. The destination is
            // centred on x with its top 46 px above the feet point.
            Intersect.Client.Core.Graphics.DrawGameTexture(
                tex, new FloatRect(col * 32f, row * 48f, 32f, Recul),
                new FloatRect(MathF.Round(x - 16f), MathF.Round(pieds - 46f), 32f, Recul),
                Rgb(255, 255, 255, alpha), null, GameBlendModes.None, null, 0f, false
            );
        }

        /// <summary>Une aura de flammes en triangles.</summary>
        private static void Aura(float x, float pieds, uint[] couleurs, float force, float alpha = 1f)
        {
            // Thirteen narrow flame triangles spread over 20 px. k runs from -0.5 to 0.5 across
            // them, so the middle flames are tallest and most opaque.
            for (var i = 0; i < 13; i++)
            {
                var k = i / 12f - 0.5f;
                var base_ = x + k * 20f;
                // Height is 22 + 16·force, scaled by the centre weighting (at least 0.25) and by a
                // per-flame flicker between 0.55 and 1.
                var haut = (22f + 16f * force) * MathF.Max(0.25f, 1f - MathF.Abs(k) * 1.3f) *
                           (0.55f + 0.45f * MathF.Abs(MathF.Sin(_t * 11f + i * 2.3f)));
                var pointe = base_ + k * 7f + MathF.Sin(_t * 9f + i) * 2f;
                // Opacity rises with force but is capped at 0.85 before multiplying by alpha.
                // Colours cycle through the given list.
                var c = MathF.Min(0.85f, (0.3f + 0.2f * force) * (1.1f - MathF.Abs(k))) * alpha;
                Triangle(base_ - 1.6f, pieds + 1f, pointe, pieds - haut, base_ + 1.6f,
                    Hex(couleurs[i % couleurs.Length], c), true);
            }
        }

        /// <summary>Une rangée de flammes : deux triangles superposés par pas.</summary>
        private static void Flammes(float x0, float x1, float y0, float pas, float hMax, float alpha)
        {
            if (hMax < 1f)
            {
                return;
            }

            // Starts one step before x0 and ends one step after x1, so the row covers the whole
            // span.
            for (var x = x0 - pas; x < x1 + pas; x += pas)
            {
                // Each flame's height is 30 to 100 percent of hMax, driven by two sines of time
                // and x. An outer triangle 1.5 steps wide is drawn under a shorter inner one 0.6
                // steps wide.
                var haut = hMax * (0.3f + 0.7f *
                    MathF.Abs(MathF.Sin(_t * 6f + x * 0.37f) * MathF.Cos(_t * 4.3f + x * 0.11f)));
                var point = x + MathF.Sin(_t * 8f + x) * 2f;
                Triangle(x - pas * 0.75f, y0, point, y0 - haut, x + pas * 0.75f, Hex(0xff4a10, alpha), true);
                Triangle(x - pas * 0.30f, y0, point, y0 - haut * 0.55f, x + pas * 0.30f, Hex(0xffc23a, alpha * 0.9f), true);
            }
        }

        /// <summary>Une boule d'énergie en disques concentriques.</summary>
        private static void Boule(float x, float y, float r, uint[] couleurs)
        {
            // The largest disc is drawn first and each following one is smaller and more opaque.
            // For example, r = 16 with four colours gives radii of about 16, 12, 8 and 4, and
            // alphas of 0.5, 0.62, 0.74 and 0.86.
            for (var i = 0; i < couleurs.Length; i++)
            {
                var d = r * (1f - (float)i / couleurs.Length) + MathF.Sin(_t * 20f + i) * 0.8f;
                Disque(x, y, MathF.Max(1f, d), Hex(couleurs[i], 0.5f + i * 0.12f), true, 1f);
            }
        }

        // ─── La capsule, dessinée pixel par pixel ──────────────────────────

        private static readonly string[] CapsulePixels =
        {
            "............ooooo.............",
            ".........ooollllmooo..........",
            ".......oolllllllllmmoo........",
            "......olwwlllllllllmmmo.......",
            ".....owwwwwwlllllllmmmdo......",
            "....owwwwwwwwllllolmmmmdo.....",
            "...owwwwwwwwwlooooooommddo....",
            "..olwwwwwwwwloohhhhvoomddeo...",
            "..olwwwwwwwlohhhhhvvvvoddeo...",
            ".ollwwwwwwloohhkkvvvvvoodeeo..",
            ".ollwwwwwllohhhkvvvvvvgodeeo..",
            ".olllwwllllohhhvvvvvvggodeeo..",
            "ollllllllllohhvvvvvvgggoeeeeo.",
            "ollllllllllohvvvvvvggggoeeeeo.",
            "olllllllllloovvvvvggggooeeeeo.",
            "omlllllllllmovvvvgggggoeeeeeo.",
            "ommlllllmmmmmoovggggooeeeeeeo.",
            ".ommmmmmmmmmmmoooooooeeeeeeo..",
            ".ommmmmmmmmmmmmddoddeeeeeeeo..",
            ".orrrrrrrrrrrrrrrqqqqqqqqqqo..",
            "..orrrrrrrrrrrrqqqqqqqqqqqo...",
            "..odddmdddddddddeeeeeeeeeeo...",
            "...odddddddddddeeeeeeeeeeo....",
            "....odddddddeeeeeeeeeeeebno...",
            "....obeeeeeeeeeeeeeeeeeobno...",
            "....obneeeeeeeeeeeeeeeoobno...",
            "....obnooeeeeeeeeeeeoo.obno...",
            "....obno.oooeeeeeooo...obno...",
            "....obno....oobno......obno...",
            "....obno.....obno......obno...",
            "....obno.....obno......obno...",
            "...obbnno....obno.....obbnno..",
            "...obbnno...obbnno....obbnno..",
            "....oooo....obbnno.....oooo...",
            ".............oooo.............",
        };

        /// <summary>
        /// Colour for each letter of the pixel map. An unlisted letter falls back to the default
        /// case, and '.' is skipped before this is called.
        /// </summary>
        private static uint CouleurCapsule(char c) => c switch
        {
            'o' => 0x23202Eu,
            'e' => 0x4A4E62u,
            'd' => 0x767C92u,
            'm' => 0xAEB4C6u,
            'l' => 0xDCE0EAu,
            'w' => 0xFAFBFFu,
            'q' => 0x5A1018u,
            'r' => 0x9A1E28u,
            'g' => 0x2A0C3Eu,
            'v' => 0x5E1E80u,
            'h' => 0x9A48C0u,
            'k' => 0xF2D8FFu,
            'b' => 0x3A3A4Cu,
            _ => 0x6A6C80u,
        };

        /// <summary>La capsule, pieds à <paramref name="pieds"/> ;
        /// <paramref name="hublot"/> allume le hublot.</summary>
        private static void Capsule(float x, float pieds, float hublot)
        {
            // The rows are 30 characters wide, so starting 15 px left of x centres the map.
            var gauche = MathF.Round(x - 15f);
            var dessus = MathF.Round(pieds - CapsuleSol);
            for (var ligne = 0; ligne < CapsulePixels.Length; ligne++)
            {
                var rangee = CapsulePixels[ligne];
                var i = 0;
                // Run-length drawing: a run of the same character becomes one 1-px-high Fill
                // instead of one Fill per pixel.
                while (i < rangee.Length)
                {
                    var c = rangee[i];
                    var e = i + 1;
                    while (e < rangee.Length && rangee[e] == c)
                    {
                        e++;
                    }

                    if (c != '.')
                    {
                        Fill(gauche + i, dessus + ligne, e - i, 1f, Hex(CouleurCapsule(c)));
                        // When the window glow is on, the three window letters get an extra
                        // additive blue layer scaled by the glow strength.
                        if (hublot > 0f && (c == 'g' || c == 'h' || c == 'v'))
                        {
                            Fill(gauche + i, dessus + ligne, e - i, 1f, Hex(0x60c0ff, 0.45f * hublot), true);
                        }
                    }

                    i = e;
                }
            }
        }

        /// <summary>Le souffle du réacteur : chaud au cœur, il s'affine en s'éteignant.</summary>
        private static void Jet(float x, float y, float longueur)
        {
            // Grows downward from y in 2-px rows. The width tapers from 12 toward 3 px with a fast
            // flicker, and all layers fade out toward the tip.
            if (longueur < 2f)
            {
                return;
            }

            for (float k = 0f; k < longueur; k += 2f)
            {
                var p = k / longueur;
                var w = (12f - 9f * p) * (0.8f + 0.2f * MathF.Sin(_t * 50f + k));
                Fill(x - w / 2f, y + k, w, 2f, Hex(0xff5a14, 0.7f * (1f - p)), true);
                Fill(x - w / 4f, y + k, w / 2f, 2f, Hex(0xffc24a, 0.9f * (1f - p)), true);
                // The brightest core covers only the first 45 percent of the length, fading from
                // full strength to 10 percent there.
                if (p < 0.45f)
                {
                    Fill(x - w / 8f, y + k, MathF.Max(2f, w / 4f), 2f, Hex(0xfff6d0, 1f - p * 2f), true);
                }
            }
        }

        // ─── Avancement ────────────────────────────────────────────────────

        private static void Avancer()
        {
            // Avancer runs from all four draw calls each frame. Returning while the millisecond
            // clock has not moved keeps the scene from advancing several times in one frame.
            var maintenant = Timing.Global.Milliseconds;
            if (_dernier == maintenant)
            {
                return;
            }

            // The time step is clamped to 0 to 50 ms, so a stalled frame makes the scene skip at
            // most 0.05 s.
            var dt = _dernier < 0 ? 0f : Math.Clamp((maintenant - _dernier) / 1000f, 0f, 0.05f);
            _dernier = maintenant;
            _dt = dt;
            _t += dt;
            if (_t >= Duree)
            {
                _actif = false;
                return;
            }

            // L'intensité monte le long de la scène.
            var force = MathF.Min(1f, 0.35f + _t / Duree);
            var vue = Vue;

            // ─── Le monde qui s'effondre ───
            if (_t >= _prochainGeyser)
            {
                var (gx, gy) = SolAuHasard();
                Eclaboussure(gx, gy, (int)(10 + 20 * force), 0.8f + force * 0.7f);
                // Geysers come more often as force rises. The wait is (0.15 to 0.6) × (1.3 -
                // force), for example 0.09 to 0.36 s once force is 1.
                _prochainGeyser = _t + Entre(0.15f, 0.6f) * (1.3f - force);
            }

            if (_t >= _prochainMeteore)
            {
                var (mx, my) = SolAuHasard();
                var dx = Entre(40f, 90f);
                var vy = Entre(160f, 240f);
                // ent is the time the meteor needs to fall from just above the view to its ground
                // point. For example, 300 px at 200 px/s gives 1.5 s. It starts dx·ent to the left
                // so it lands exactly at (mx, my).
                var ent = (my - (vue.Y - 30f)) / vy;
                Ajouter(new Particule
                {
                    Type = "meteore",
                    X = mx - dx * ent,
                    Y = vue.Y - 30f,
                    Vx = dx,
                    Vy = vy,
                    SolY = my,
                    Vie = ent + 0.1f,
                });
                _prochainMeteore = _t + Entre(0.3f, 1f) * (1.4f - force);
            }

            if (_t >= _prochainEclair)
            {
                var (ex, ey) = SolAuHasard();
                var pts = new List<(float X, float Y)>();
                var x = ex + Entre(-60f, 60f);
                // Builds a jagged path from the top of the view. Each step jitters sideways and
                // pulls 15 percent toward the strike x, and the exact strike point is added last.
                for (var y = vue.Y - 10f; y < ey; y += Entre(10f, 22f))
                {
                    pts.Add((x, y));
                    x += Entre(-14f, 14f) + (ex - x) * 0.15f;
                }

                pts.Add((ex, ey));
                _eclair = pts;
                _eclairAge = 0f;
                _flash = MathF.Max(_flash, 0.22f);
                Crateres.Add(new Cratere { X = ex, Y = ey, R = 6f });
                Son(Hasard.NextDouble() < 0.5 ? "meteo_tonnerre_proche_1.wav" : "eclair.wav");
                _prochainEclair = _t + Entre(1.2f, 3.2f);
            }

            // Colonnes de lave, plus fréquentes au fil de la scène.
            var intensiteLave = _t >= TExplosion ? 6f : _t >= TCapsule ? 3.5f : _t >= TVaincu ? 2.5f : _t >= 15f ? 0.8f : _t >= 7f ? 0.25f : 0f;
            if (Chance(intensiteLave))
            {
                var (cx, cy) = SolAuHasard();
                Colonne(cx, cy, Entre(60f, _t >= TVaincu ? 220 : 130));
                Tremble(2f, 260);
            }

            // Truncating dt·70 plus a random fraction spawns 70 embers per second on average. For
            // example, dt = 0.016 gives 1 or 2 embers this tick.
            for (var n = (int)(dt * 70f + Hasard.NextDouble()); n > 0; n--)
            {
                Ajouter(new Particule
                {
                    Type = "braise",
                    X = Entre(vue.X, vue.X + vue.Width),
                    Y = vue.Y + vue.Height + 2f,
                    Vx = Entre(-8f, 8f),
                    Vy = Entre(-60f, -20f),
                    Vie = Entre(3f, 6f),
                    G = 0f,
                });
            }

            if (Chance(20f))
            {
                var (fx, fy) = SolAuHasard();
                Ajouter(new Particule
                {
                    Type = "fumee",
                    X = fx,
                    Y = fy,
                    Vx = Entre(-6f, 6f),
                    Vy = Entre(-16f, -6f),
                    Vie = Entre(3f, 5f),
                    G = 0f,
                    R = Entre(10f, 22f),
                });
            }

            // ─── L'affrontement ───
            var cycle = (int)(_t * 8f) % 16;
            var repose = 10f + MathF.Sin(_t * 2.2f) * 3f;

            _gx = -Ecart;
            _fx = Ecart;
            _gHaut = repose;
            _fHaut = repose + 2f;
            _gSol = 0f;
            _gAlpha = 1f;
            _gDerriere = false;
            _traineeG = false;
            _traineeF = false;
            _auraG = 0.5f;
            _auraF = 0.35f;
            _fVisible = true;
            _bouleR = -1f;
            _capHaut = 0f;
            _capJet = 0f;
            _capTremble = 0;
            _capHublot = 0f;
            _gAnim = "Goku_ssj1_idle";
            _gCol = cycle;
            _gRow = 2;
            _fAnim = "Freezer_idle";
            _fCol = cycle;
            _fRow = 1;

            if (_t < 3f)
            {
                // Les deux personnages attendent.
            }
            else if (_t < 4.2f)
            {
                // Les deux personnages s'élancent l'un vers l'autre.
                var k = Lisse(Phase(3f, 4.2f));
                // Each fighter covers 126 of its 140 px, ending at ±14, which is where the punch
                // exchange below places them.
                _gx = -Ecart + 126f * k;
                _gHaut = repose + MathF.Sin(k * MathF.PI) * 16f;
                _gAnim = "Goku_ssj1_vol";
                _gCol = 4 + (int)(_t * 12) % 4;
                _gRow = 2;
                _traineeG = true;
                _fx = Ecart - 126f * k;
                _fHaut = repose + MathF.Sin(k * MathF.PI) * 12f;
                _fAnim = "Freezer_attack1";
                _fCol = 0;
                _fRow = 1;
                _traineeF = true;
                _auraG = 0.8f;
                // Called every tick of this branch, so with the quarter-second guard in Son it
                // plays about every 0.25 s while they rush.
                Son("ki_depart.wav");
            }
            else if (_t < 7f)
            {
                // Échange de coups au centre, un impact toutes les 0,11 s.
                _gx = -14f + MathF.Sin(_t * 11f) * 2f;
                _fx = 14f + MathF.Sin(_t * 11f + 1f) * 2f;
                _gHaut = 18f;
                _fHaut = 18f;
                // Counts 0.11-s punch steps since 4.2 s. The attack pose switches every 4 steps,
                // and the right fighter's column runs 2 steps behind the left one's.
                var n = (int)((_t - 4.2f) / 0.11f);
                var pose = n % 8 < 4 ? "Goku_ssj1_attack1" : "Goku_ssj1_attack2";
                var colA = n % 4;
                _gAnim = pose;
                _gCol = colA;
                _gRow = 2;

                var colF = (n + 2) % 4;
                _fAnim = "Freezer_attack2";
                _fCol = colF;
                _fRow = 1;
                _auraG = 0.9f;
                _auraF = 0.6f;

                if (_t >= _prochainImpact)
                {
                    // Sparks appear on the anchor's vertical line at about torso height, 44 px
                    // above the feet line with ±6 jitter.
                    var ly = _ay - 18f - 26f + Entre(-6f, 6f);
                    Etincelles(_ax, ly, 12, Hasard.NextDouble() < 0.5 ? Hex(0xfff3b0) : Hex(0xe0a4ff));
                    if (Hasard.NextDouble() < 0.35)
                    {
                        Ondes.Add(new Onde { X = _ax, Y = _ay, Rmax = 40f, Duree = 0.35f, C = Hex(0xfff0d0) });
                    }

                    Tremble(1.5f, 120);
                    _prochainImpact = _t + 0.11f;
                    Son("ki_impact.wav");
                }
            }
            else if (_t < 7.6f)
            {
                // Le choc : flash blanc, les deux reculent.
                var k = Lisse(Phase(7f, 7.6f));
                // The clash flash, ring, explosion and crater fire once, on the tick that crosses
                // 7 s. Over the next 0.6 s both fighters slide back to ±140.
                if (Passe(7f))
                {
                    Ondes.Add(new Onde { X = _ax, Y = _ay, Rmax = 180f, Duree = 0.7f, C = Color.White });
                    Explosion(_ax, _ay - 44f, 40f, 0.5f);
                    _flash = MathF.Max(_flash, 0.55f);
                    Etincelles(_ax, _ay - 44f, 50, Hex(0xfff3b0));
                    Crateres.Add(new Cratere { X = _ax, Y = _ay, R = 26f });
                    Son("ki_fatal.wav");
                }

                _gx = -14f - 126f * k;
                _fx = 14f + 126f * k;
                _gHaut = 18f - 8f * k;
                _fHaut = 18f - 6f * k;
                _gAnim = "Goku_ssj1_block";
                _gCol = 0;
                _gRow = 2;
                _fAnim = "Freezer_block";
                _fCol = 0;
                _fRow = 1;
            }
            else if (_t < 11f)
            {
                // Freezer tire, Goku se téléporte.
                _fAnim = "Freezer_spell";
                _fCol = 0;
                _fRow = 1;
                _auraF = 0.55f;
                // The _g fighter stands at the teleport spot chosen after the previous shot. The
                // first spot is -Ecart from Recommencer.
                _gx = _telX;
                _gHaut = repose + _telY;
                _auraG = 0.6f;

                if (_t >= _prochainTir)
                {
                    // The beam targets the position held before this shot, which is where the
                    // ghost afterimage is left. Only then is a new spot picked from four fixed
                    // offsets.
                    var tx = _ax + _gx;
                    var ty = _ay - _gHaut - 26f;
                    Ajouter(new Particule
                    {
                        Type = "rayonMortel",
                        X = _ax + _fx - 14f,
                        Y = _ay - _fHaut - 28f,
                        X2 = tx,
                        Y2 = ty,
                        Vie = 0.14f,
                    });
                    Explosion(tx, _ay - 4f, 18f, 0.45f);
                    Eclaboussure(tx, _ay, 16, 1f);
                    Crateres.Add(new Cratere { X = tx, Y = _ay, R = 12f });
                    // Ghost y is ty + 26, the feet line, because Sprite takes the feet point.
                    Ajouter(new Particule { Type = "fantome", X = tx, Y = ty + 26f, Vie = 0.25f, G = 0f, Anim = _gAnim, Col = _gCol, Row = _gRow });
                    _telX = -Ecart + new float[] { -60f, 0f, 40f, -30f }[Hasard.Next(4)];
                    _telY = new float[] { 18f, 0f, 10f, -4f }[Hasard.Next(4)];
                    _prochainTir = _t + 0.42f;
                    Son("ki_impact.wav");
                }
            }
            else if (_t < 15f)
            {
                // Les deux chargent leur énergie ; la boule de Freezer grossit.
                var k = Phase(11f, 15f);
                var co = (int)(_t * 10f) % 4;
                _gAnim = "Goku_ssj1_ki";
                _gCol = co;
                _gRow = 2;
                // As the charge progresses, the _g aura grows from 0.8 to 2.4, the _f aura from
                // 0.4 to 1.1, and the ball radius from 3 to 23.
                _auraG = 0.8f + k * 1.6f;
                _gHaut = 6f;
                var cf = (int)(_t * 8f) % 4;
                _fAnim = "Freezer_ki";
                _fCol = cf;
                _fRow = 1;
                _auraF = 0.4f + k * 0.7f;
                _bouleR = 3f + k * 20f;
                if (Chance(24f))
                {
                    Ajouter(new Particule
                    {
                        Type = "debris",
                        X = _ax + _gx + Entre(-40f, 40f),
                        Y = _ay + Entre(-10f, 10f),
                        Vx = Entre(-4f, 4f),
                        Vy = Entre(-50f, -25f),
                        Vie = 2.5f,
                        G = 0f,
                    });
                }

                Tremble(0.8f + k * 2f, 200);
                Son("ssj_montee.wav");
                if (_t > 12.5f)
                {
                    Son("kamehameha_charge.wav");
                }
            }
            else if (_t < TVaincu)
            {
                // Le rayon de Goku contre la boule de Freezer, qui finit repoussée sur lui.
                var k = Phase(15f, TVaincu);
                _gAnim = "Goku_ssj1_spell";
                _gCol = 0;
                _gRow = 2;
                _auraG = 2.3f;
                _gHaut = 8f;
                _fAnim = "Freezer_spell";
                _fCol = 0;
                _fRow = 1;
                _auraF = 1.1f;
                _fHaut = 8f;

                // Le point de choc oscille, puis rejoint Freezer.
                var choc = 20f + MathF.Sin(_t * 5f) * 16f - MathF.Sin(k * MathF.PI) * 30f;
                if (k > 0.8f)
                {
                    // Over the last 20 percent it eases toward 10 px short of the _f fighter. For
                    // example, k = 0.9 gives Lisse(0.5) = 0.5, halfway there.
                    choc += (_fx - 10f - choc) * Lisse((k - 0.8f) / 0.2f);
                }

                _choc = choc;
                // 27 px above the _g fighter's hovering feet, so the beam leaves at torso height.
                _chocY = _ay - _gHaut - 27f;
                if (Chance(40f))
                {
                    Etincelles(_ax + choc, _chocY, 4, Hasard.NextDouble() < 0.5 ? Hex(0xbfe8ff) : Hex(0xffb070));
                }

                Tremble(1.5f + k * 3.5f, 160);
                if (Chance(15f))
                {
                    var (vx, vy) = SolAuHasard();
                    Eclaboussure(vx, vy, 14, 1.4f);
                }

                Son("kamehameha_ha.wav");
            }
            else if (_t < TFuite)
            {
                // Freezer est vaincu dans une grande explosion.
                var k = Phase(TVaincu, TFuite);
                // The large explosion, white flash at full strength, wide ring and big crater fire
                // once, on the tick that crosses TVaincu.
                if (Passe(TVaincu))
                {
                    Explosion(_ax + _fx, _ay - _fHaut - 26f, 110f, 2.4f);
                    _flash = MathF.Max(_flash, 1f);
                    Ondes.Add(new Onde { X = _ax + _fx, Y = _ay, Rmax = 320f, Duree = 1.4f, C = Color.White });
                    Crateres.Add(new Cratere { X = _ax + _fx, Y = _ay, R = 44f });
                    Son("ki_fatal.wav");
                }

                var banque = (int)(_t * 6f) % 16;
                _gAnim = "Goku_ssj1_idle";
                _gCol = banque;
                _gRow = 2;
                _auraG = 1.2f - k;
                _gHaut = repose * (1f - Lisse(k));
                // The defeated fighter stays drawn for 0.4 s after the blast starts, then
                // disappears.
                _fVisible = _t < 19.9f;
                _fAnim = "Freezer_block";
                _fCol = 0;
                _fRow = 1;

                Tremble(4f * (1f - k) + 1.5f, 200);
                if (Chance(36f))
                {
                    var (bx, by) = SolAuHasard();
                    Eclaboussure(bx, by, 22, 1.8f);
                }
            }
            else if (_t < TCapsule)
            {
                // Goku s'envole vers la capsule pendant que la lave jaillit derrière lui.
                var k = Phase(TFuite, TCapsule);
                var dest = 238f;
                _fVisible = false;
                // Flies from -140 to 238 px with smoothstep easing. Over the same motion the
                // ground offset drops to 36 px, the capsule's pad level.
                _gx = -Ecart + (dest + Ecart) * Lisse(k);
                _gSol = 36f * Lisse(k);
                // Three bouncing arcs up to 14 px above the 14-px base hover. They fade to no
                // bounce in the last 15 percent so the landing is smooth.
                _gHaut = 14f + 14f * MathF.Abs(MathF.Sin(k * MathF.PI * 3f)) * (1f - Lisse(MathF.Max(0f, (k - 0.85f) / 0.15f)));
                var banque = 4 + (int)(_t * 12) % 4;
                _gAnim = "Goku_ssj1_vol";
                _gCol = banque;
                _gRow = 2;
                _traineeG = k < 0.9f;
                _auraG = 0.9f;
                // Each instant fires once via Passe and raises a column 70 px ahead of the
                // fighter.
                foreach (var instant in new[] { 22.3f, 23.2f, 24.1f })
                {
                    if (Passe(instant))
                    {
                        Colonne(_ax + _gx + 70f, _ay + _gSol + Entre(-6f, 10f), Entre(90f, 150f));
                        Tremble(3f, 280);
                    }
                }

                Tremble(2f, 200);
                if (Chance(30f))
                {
                    var (gx, gy) = SolAuHasard();
                    Eclaboussure(gx, gy, 22, 1.8f);
                }

                if (Passe(TFuite))
                {
                    Son("ki_depart.wav");
                }
            }
            else if (_t < TDecollage)
            {
                // Goku passe derrière la capsule et y monte ; le réacteur a des ratés.
                var k = Phase(TCapsule, 25.8f);
                _fVisible = false;
                _gDerriere = true;
                _gx = 238f + 22f * Lisse(k);
                _gSol = 36f - 12f * Lisse(k);
                _gHaut = 4f * (1f - k);
                _gAlpha = 1f - Lisse(k);
                _auraG = 0f;
                _gAnim = "Goku_ssj1_idle";
                _gCol = 0;
                _gRow = 2;

                // The window lights only after the fighter is gone, flickering between full and
                // 0.35. The capsule starts shaking from 26 s.
                _capHublot = _t < 25.8f ? 0f : (MathF.Sin(_t * 14f) > -0.2f ? 1f : 0.35f);
                _capTremble = _t > 26f ? (MathF.Sin(_t * 70f) > 0f ? 1 : -1) : 0;
                // Ratés du réacteur, puis le souffle monte juste avant le décollage.
                if (_t >= _prochainHoquet)
                {
                    _hoquetFin = _t + 0.12f;
                    for (var n = 0; n < 4; n++)
                    {
                        Ajouter(new Particule
                        {
                            Type = "vapeur",
                            X = _ax + CapsuleX + Entre(-10f, 10f),
                            Y = _ay + CapsuleSol - 4f,
                            Vx = Entre(-30f, 30f),
                            Vy = Entre(-20f, -5f),
                            Vie = Entre(0.6f, 1.1f),
                            G = 0f,
                            R = Entre(3f, 6f),
                        });
                    }

                    Etincelles(_ax + CapsuleX, _ay + CapsuleSol - 6f, 6, Hex(0xffd070));
                    Tremble(1.5f, 120);
                    _prochainHoquet = _t + Entre(0.35f, 0.7f);
                }
                // The engine shows its short puff during each 0.12-s hiccup. From 27.9 s a steady
                // jet grows from 6 to 14 px until lift-off, and the larger of the two is kept.
                _capJet = _t < _hoquetFin ? 9f : 0f;
                _capJet = MathF.Max(_capJet, _t > 27.9f ? 6f + 8f * Phase(27.9f, TDecollage) : 0f);
                if (Chance(30f))
                {
                    var (gx, gy) = SolAuHasard();
                    Eclaboussure(gx, gy, 22, 2f);
                }
            }
            else if (_t < TExplosion)
            {
                // Décollage vertical de la capsule, de plus en plus rapide.
                var k = Phase(TDecollage, TExplosion);
                _fVisible = false;
                _gAlpha = 0f;
                _auraG = 0f;
                _capHublot = 1f;
                // Height grows as k^2.2, so the climb accelerates. For example, k = 0.5 gives
                // about 104 px and k = 1 gives 480 px.
                _capHaut = 480f * MathF.Pow(k, 2.2f);
                // The jet grows from 22 to 52 px during the first third of the climb. The capsule
                // only shakes during the first 20 percent.
                _capJet = 22f + 30f * MathF.Min(1f, k * 3f);
                _capTremble = k < 0.2f ? (MathF.Sin(_t * 70f) > 0f ? 1 : -1) : 0;

                if (Passe(TDecollage))
                {
                    Ondes.Add(new Onde { X = _ax + CapsuleX, Y = _ay + CapsuleSol, Rmax = 90f, Duree = 0.8f, C = Hex(0xffe0b0) });
                    for (var n = 0; n < 14; n++)
                    {
                        Ajouter(new Particule
                        {
                            Type = "vapeur",
                            X = _ax + CapsuleX + Entre(-14f, 14f),
                            Y = _ay + CapsuleSol - 2f,
                            Vx = Entre(-70f, 70f),
                            Vy = Entre(-25f, 5f),
                            Vie = Entre(0.8f, 1.5f),
                            G = 0f,
                            R = Entre(4f, 8f),
                        });
                    }

                    _flash = MathF.Max(_flash, 0.35f);
                    Son("ki_depart.wav");
                    Tremble(5f, 400);
                }

                Tremble(3.5f * (1f - k) + 1.5f, 200);
                if (Chance(40f))
                {
                    var (gx, gy) = SolAuHasard();
                    Eclaboussure(gx, gy, 24, 2.2f);
                }
            }
            else
            {
                // La planète explose.
                var k = Phase(TExplosion, Duree);
                _fVisible = false;
                _gAlpha = 0f;
                _auraG = 0f;
                // 9999 hides the capsule and its shadow for the rest of the scene.
                _capHaut = 9999f;
                Tremble(3.5f + k * 3f, 200);
                if (Chance(60f))
                {
                    var (gx, gy) = SolAuHasard();
                    Eclaboussure(gx, gy, 28, 2.4f);
                }

                if (Chance(9f))
                {
                    var (ex, ey) = SolAuHasard();
                    Explosion(ex, ey, Entre(30f, 90f), 1.1f);
                    Crateres.Add(new Cratere { X = ex, Y = ey, R = 24f });
                    _flash = MathF.Max(_flash, 0.25f);
                }

                if (Passe(TExplosion))
                {
                    Son("ki_fatal.wav");
                }

                // Requested every tick, so it repeats once per quarter second through the final
                // phase.
                Son("ssj_cri.wav");
            }

            // ─── Avancement des particules ───
            for (var i = Parts.Count - 1; i >= 0; i--)
            {
                var p = Parts[i];
                p.Age += dt;
                p.X += p.Vx * dt;
                p.Y += p.Vy * dt;
                // Position uses the old velocity before gravity is applied, so G only shows from
                // the next tick.
                p.Vy += p.G * dt;
                if (p.Type == "meteore" && p.Y >= p.SolY)
                {
                    // On landing, the meteor's age is set to its lifetime so the check below
                    // removes it this same pass, after its explosion, splash and crater are added.
                    p.Age = p.Vie;
                    Explosion(p.X, p.Y, 16f, 0.55f);
                    Eclaboussure(p.X, p.Y, 14, 1.1f);
                    Crateres.Add(new Cratere { X = p.X, Y = p.Y, R = 10f });
                }

                if (p.Type == "lave" && p.Vy > 0 && p.Y > p.SolY)
                {
                    p.Age = p.Vie; // posée : on la supprime.
                }

                // Columns spray lava only during the first 60 percent of their life. Drops start
                // from the current top, computed with the same formula DrawMonde uses.
                if (p.Type == "colonne" && p.Age < p.Vie * 0.6f && Chance(36f))
                {
                    // Projections de lave depuis le haut de la colonne.
                    var haut = p.Hmax * MathF.Pow(MathF.Sin(MathF.PI * p.Age / p.Vie), 0.7f);
                    Ajouter(new Particule
                    {
                        Type = "lave",
                        X = p.X + Entre(-5f, 5f),
                        Y = p.Y - haut,
                        SolY = p.Y + Entre(-6f, 10f),
                        Vx = Entre(-60f, 60f),
                        Vy = Entre(-60f, 10f),
                        Vie = Entre(0.8f, 1.4f),
                        G = 180f,
                    });
                }

                if (p.Age >= p.Vie)
                {
                    Parts.RemoveAt(i);
                }
            }

            foreach (var o in Ondes)
            {
                o.Age += dt;
            }

            Ondes.RemoveAll(o => o.Age >= o.Duree);
            foreach (var e in Explosions)
            {
                e.Age += dt;
            }

            Explosions.RemoveAll(e => e.Age >= e.Duree);
            foreach (var c in Crateres)
            {
                c.Age += dt;
            }

            // Only the 90 newest craters are kept, by dropping the oldest from the front of the
            // list.
            if (Crateres.Count > 90)
            {
                Crateres.RemoveRange(0, Crateres.Count - 90);
            }

            // Multiplying by 0.01^dt leaves 1 percent of the flash after one second. For example,
            // 0.55 falls to about 0.17 in 0.25 s.
            _flash *= MathF.Pow(0.01f, dt);
            if (_eclair != null)
            {
                _eclairAge += dt;
                if (_eclairAge > 0.2f)
                {
                    _eclair = null;
                }
            }
        }

        /// <summary>
        /// Shared gate for the world draw methods: inactive, missing renderer or missing player
        /// draws nothing. After advancing, it checks again because Avancer may have just ended the
        /// scene.
        /// </summary>
        private static bool PretMonde()
        {
            var renderer = Intersect.Client.Core.Graphics.Renderer;
            if (!_actif || renderer == null || Globals.Me == null)
            {
                return false;
            }

            Avancer();
            if (!_actif)
            {
                return false;
            }

            Monde(renderer);
            return true;
        }

        /// <summary>Le sol : fissures, cratères et ombres.</summary>
        public static void DrawSol()
        {
            if (!PretMonde())
            {
                return;
            }

            var force = MathF.Min(1f, 0.35f + _t / Duree);
            // Zero until the defeat, then grows to 1 by the end of the scene. It widens and
            // brightens the cracks.
            var fin = _t >= TVaincu ? Phase(TVaincu, Duree) : 0f;
            // Les fissures s'allument pendant les premières secondes.
            var leve = Lisse(Phase(0f, 2.5f));
            // Each crack segment is drawn three times: a dark normal-blended base, then an
            // additive orange glow, then a thin additive bright core.
            foreach (var (pts, jeton) in Fissures)
            {
                var rouge = (0.55f + 0.45f * MathF.Sin(_t * 3f + jeton) * force) * leve;
                for (var i = 1; i < pts.Count; i++)
                {
                    var (ax, ay) = pts[i - 1];
                    var (bx, by) = pts[i];
                    Trait(ax, ay, bx, by, 4f + fin * 10f, Hex(0x3a0a04, 0.55f * leve), false);
                    Trait(ax, ay, bx, by, 3f + fin * 7f, Hex(0xff3a0a, 0.35f * rouge + fin * 0.3f), true);
                    Trait(ax, ay, bx, by, 1f + fin * 3f, Hex(0xffb02a, 0.9f * rouge), true);
                }
            }

            // Cratères : un creux sombre, un brasier au centre qui s'éteint peu à peu.
            foreach (var c in Crateres)
            {
                // Crater glow fades over 8 seconds but never below 25 percent.
                var intens = MathF.Max(0.25f, 1f - c.Age / 8f);
                Disque(c.X, c.Y, c.R, Hex(0x1a0806, 0.7f), false, 0.5f);
                Disque(c.X, c.Y, c.R * 0.7f, Hex(0xff4a10, 0.55f * intens), true, 0.5f);
                Disque(c.X, c.Y, c.R * 0.35f, Hex(0xffd24a, 0.6f * intens * (0.7f + 0.3f * MathF.Sin(_t * 9f + c.X))), true, 0.5f);
            }

            // Ombres des personnages.
            if (_gAlpha > 0f)
            {
                // The shadow shrinks as the fighter rises, 0.15 px per pixel of height, to no less
                // than 6 px. It follows the ground offset and fades with the fighter.
                Disque(_ax + _gx, _ay + _gSol + 2f, MathF.Max(6f, 12f - _gHaut * 0.15f), Rgb(0, 0, 0, 0.35f * _gAlpha), false, 0.35f);
            }

            if (_fVisible)
            {
                Disque(_ax + _fx, _ay + 2f, MathF.Max(6f, 12f - _fHaut * 0.15f), Rgb(0, 0, 0, 0.35f), false, 0.35f);
            }

            // Ombre de la capsule, qui s'efface quand elle monte.
            if (_capHaut < 200f)
            {
                // Fades linearly from 0.4 opacity on the pad to nothing at 200 px of height.
                Disque(_ax + CapsuleX, _ay + CapsuleSol, MathF.Max(4f, 16f - _capHaut * 0.06f),
                    Rgb(0, 0, 0, 0.4f * (1f - _capHaut / 200f)), false, 0.3f);
            }
        }

        /// <summary>Voile rouge sur la vue du monde.</summary>
        public static void DrawVoile()
        {
            if (!PretMonde())
            {
                return;
            }

            var vue = Vue;
            // Le voile apparaît en douceur au début de la scène.
            var apparition = Lisse(Phase(0f, 3f));
            var force = MathF.Min(1f, 0.35f + _t / Duree);
            Fill(vue.X, vue.Y, vue.Width, vue.Height, Rgb(0x3c, 0x06, 0x00, (0.18f + 0.22f * force) * apparition));
            Fill(vue.X, vue.Y, vue.Width, vue.Height,
                Rgb(0xff, 0x50, 0x0c, (0.06f + 0.08f * force + 0.03f * MathF.Sin(_t * 2.5f)) * apparition), true);
            // Dégradé sombre en haut et en bas.
            for (var i = 0; i < 8; i++)
            {
                // Eight 6-px bands at each edge, with opacity falling from 0.08 at the edge to
                // 0.01 toward the centre.
                var a = 0.08f * (8 - i) / 8f * apparition;
                Fill(vue.X, vue.Y + i * 6, vue.Width, 6, Rgb(0x0a, 0x00, 0x00, a));
                Fill(vue.X, vue.Y + vue.Height - (i + 1) * 6, vue.Width, 6, Rgb(0x28, 0x04, 0x00, a));
            }
        }

        /// <summary>Personnages, capsule et effets dans le monde.</summary>
        public static void DrawMonde()
        {
            if (!PretMonde())
            {
                return;
            }

            var vue = Vue;

            // Fumée, sous les flammes.
            foreach (var p in Parts)
            {
                if (p.Type == "fumee")
                {
                    var k = p.Age / p.Vie;
                    Disque(p.X, p.Y, p.R * (1f + k), Hex(0x140808, 0.30f * (1f - k)), false);
                }
            }

            // Les colonnes de flammes se dessinent en créneaux de pixels.
            foreach (var p in Parts)
            {
                if (p.Type != "colonne")
                {
                    continue;
                }

                var k = p.Age / p.Vie;
                // Rises and falls as a sine over the column's life, with the 0.7 power flattening
                // the peak.
                var haut = p.Hmax * MathF.Pow(MathF.Sin(MathF.PI * MathF.Min(1f, k)), 0.7f);
                for (float o = 0; o < haut; o += 3f)
                {
                    // Built from 3-px bands whose width is noise-driven, changing 18 times a
                    // second. The bands narrow by up to 35 percent toward the top, and the top 10
                    // px use a brighter colour.
                    var l = p.Largeur * (0.55f + 0.45f * Bruit(MathF.Floor(o / 3f), MathF.Floor(p.Age * 18f) + p.X)) *
                            (1f - 0.35f * o / MathF.Max(1f, haut));
                    Fill(p.X - l / 2, p.Y - o - 3f, l, 3f, o > haut - 10f ? Hex(0xffe89a, 0.75f) : Hex(0xff5a14, 0.75f), true);
                    Fill(p.X - l / 5f, p.Y - o - 3f, MathF.Max(2f, l * 0.4f), 3f, Hex(0xffd24a, 0.9f), true);
                }
            }

            // ─── Freezer, son aura et sa boule ───
            var fx = _ax + _fx;
            var fy = _ay - _fHaut;
            if (_fVisible)
            {
                Aura(fx, fy, [
                    0xb36cff, 0x7a2cd8, 0xe0b0ff,
                ], _auraF);
                if (_traineeF)
                {
                    // Three afterimages 8, 16 and 24 px to the right, with alphas 0.36, 0.24 and
                    // 0.12, the faintest drawn first.
                    for (var i = 3; i >= 1; i--)
                    {
                        Sprite(_fAnim + ".png", _fCol, _fRow, fx + i * 8, fy, 0.12f * (4 - i));
                    }
                }

                Sprite(_fAnim + ".png", _fCol, _fRow, fx, fy);
                if (_bouleR > 0f)
                {
                    // The ball floats above the head and rises further as it grows, 62 px plus 40
                    // percent of its radius.
                    Boule(fx, fy - 62f - _bouleR * 0.4f, _bouleR, [0x7a0a18, 0xe0301a, 0xff8a2a, 0xffe0a0]);
                }
            }

            // Quand il monte dans la capsule, Goku passe derrière elle ; sinon il est devant.
            if (_gDerriere)
            {
                DessinerGoku();
            }

            // La capsule : souffle puis décollage.
            if (_capHaut < 9000f)
            {
                var cx = _ax + CapsuleX + _capTremble;
                var cy = _ay + CapsuleSol - _capHaut;
                Jet(cx, cy - 7f, _capJet * (0.8f + 0.2f * MathF.Sin(_t * 40f)));
                Capsule(cx, cy, _capHublot);
            }

            if (!_gDerriere)
            {
                DessinerGoku();
            }

            // ─── Le rayon de Goku et la boule de Freezer ───
            if (_t >= 15f && _t < TVaincu)
            {
                var k = Phase(15f, TVaincu);
                var gx = _ax + _gx;
                var dr = _ax + _choc;

                // Le faisceau : corps bleu et cœur clair qui ondule.
                for (float x = gx + 14f; x < dr; x += 2f)
                {
                    var r = 5f + k * 4f + MathF.Sin(x * 0.35f - _t * 40f) * 1.6f + (float)(Hasard.NextDouble() - 0.5) * 1.6f;
                    Fill(x, _chocY - r, 2f, r * 2f, Hex(0x48b8ff, 0.55f), true);
                    Fill(x, _chocY - r * 0.45f, 2f, r * 0.9f, Hex(0xf4ffff, 0.9f), true);
                }

                // La traînée entre la boule et Freezer.
                if (dr + 28f < fx - 14f)
                {
                    Trait(dr + 26f, _chocY, fx - 14f, fy - 28f, 3f, Hex(0xe0301a, 0.5f), true);
                }

                Boule(dr + 12f, _chocY, 16f + MathF.Sin(_t * 30f) * 1.5f, [0x5a0a20, 0xe0301a, 0xff8a2a, 0xfff0c0]);
            }

            // ─── Particules ───
            foreach (var p in Parts)
            {
                var k = p.Age / p.Vie;
                // Smoke and columns were drawn earlier and have no case here. Any other type also
                // draws nothing in this pass.
                switch (p.Type)
                {
                    case "lave":
                        Fill(p.X, p.Y, 2f, 2f, Hex(k < 0.3f ? 0xfff0a0u : k < 0.6f ? 0xffa01au : k < 0.85f ? 0xe0400cu : 0x4a0e08u), false);
                        break;
                    case "braise":
                        // Each ember is skipped on about 15 percent of frames, which makes it
                        // twinkle.
                        if (Hasard.NextDouble() < 0.85)
                        {
                            Fill(p.X + MathF.Sin(p.Age * 5f) * 3f, p.Y, 2f, 2f, Hex(k < 0.5f ? 0xffcf6au : 0xff5a14u), false);
                        }

                        break;
                    case "vapeur":
                        Disque(p.X, p.Y, p.R * (1f + k * 1.5f), Hex(0xb8b4b0, 0.45f * (1f - k)), false);
                        break;
                    case "etincelle":
                        // The tail points backward along the velocity, as far as the spark travels
                        // in 0.03 s.
                        Trait(p.X, p.Y, p.X - p.Vx * 0.03f, p.Y - p.Vy * 0.03f, 1f, Rgb(p.C.R, p.C.G, p.C.B, 1f - k), false);
                        break;
                    case "debris":
                        Fill(p.X, p.Y, 3f, 2f, Hex(0x2a1614));
                        Fill(p.X, p.Y + 2f, 3f, 1f, Hex(0xff7a2a));
                        break;
                    case "meteore":
                        Trait(p.X, p.Y, p.X - p.Vx * 0.2f, p.Y - p.Vy * 0.2f, 4f, Hex(0xff6a1a, 0.5f), true);
                        Trait(p.X, p.Y, p.X - p.Vx * 0.09f, p.Y - p.Vy * 0.09f, 2f, Hex(0xffe07a, 1f), true);
                        Fill(p.X - 2f, p.Y - 2f, 4, 4, Hex(0xfff6d0), false);
                        break;
                    case "rayonMortel":
                        Trait(p.X, p.Y, p.X2, p.Y2, 4f, Hex(0xff5ad8, 0.55f), true);
                        Trait(p.X, p.Y, p.X2, p.Y2, 2f, Hex(0xfff0ff), true);
                        break;
                    case "fantome":
                        Sprite(p.Anim + ".png", p.Col, p.Row, p.X, p.Y, 0.5f * (1f - k));
                        break;
                }
            }

            foreach (var o in Ondes)
            {
                var k = o.Age / o.Duree;
                var r = o.Rmax * Lisse(k);
                // A ring of dots at 0.05-rad steps, about 126 points, squashed to 45 percent
                // height so it lies flat on the ground. Its radius eases out to Rmax.
                for (var a = 0f; a < MathF.PI * 2; a += 0.05f)
                {
                    Fill(o.X + MathF.Cos(a) * r, o.Y + MathF.Sin(a) * r * 0.45f, 2f, 2f, Rgb(o.C.R, o.C.G, o.C.B, (1 - k) * 0.8f), false);
                }
            }

            foreach (var e in Explosions)
            {
                var k = e.Age / e.Duree;
                // Starts at 30 percent of R and reaches full size at k ≈ 0.45 (1/2.2), while all
                // four layers fade together.
                var r2 = e.R * (0.3f + 0.7f * Lisse(MathF.Min(1f, k * 2.2f)));
                Disque(e.X, e.Y, r2, Hex(0x8a1006, 0.5f * (1f - k)), true, 0.8f);
                Disque(e.X, e.Y, r2 * 0.78f, Hex(0xff5a14, 0.6f * (1f - k)), true, 0.8f);
                Disque(e.X, e.Y, r2 * 0.55f, Hex(0xffc24a, 0.8f * (1f - k)), true, 0.8f);
                Disque(e.X, e.Y, r2 * 0.3f, Hex(0xfff8e0, 0.9f * (1f - k)), true, 0.8f);
            }

            if (_eclair != null)
            {
                for (var i = 1; i < _eclair.Count; i++)
                {
                    Trait(_eclair[i - 1].X, _eclair[i - 1].Y, _eclair[i].X, _eclair[i].Y, 3f, Hex(0xb070ff, 0.5f), true);
                    Trait(_eclair[i - 1].X, _eclair[i - 1].Y, _eclair[i].X, _eclair[i].Y, 1f, Hex(0xfff0ff), true);
                }
            }

            // Flammes au bas de la vue, de plus en plus hautes.
            if (_t >= TVaincu)
            {
                var k = Phase(TVaincu, Duree);
                // Flames along the bottom of the view grow from 20 to 110 px between the defeat
                // and the end.
                Flammes(vue.X, vue.X + vue.Width, vue.Y + vue.Height + 2f, 10f, 20f + 90f * k, 0.6f);
            }
        }

        /// <summary>
        /// Default poses and effect values for both fighters. Avancer writes them again at the
        /// start of every tick.
        /// </summary>
        private static string _gAnim = "Goku_ssj1_idle";
        private static string _fAnim = "Freezer_idle";
        private static int _gRow = 2;
        private static int _fRow = 1;
        private static float _gAlpha = 1f;
        private static float _auraG = 0.5f;
        private static float _auraF = 0.35f;
        private static bool _fVisible = true;
        private static float _bouleR = -1f;

        /// <summary>Goku à sa place courante, avec son aura et sa traînée.</summary>
        private static void DessinerGoku()
        {
            if (_gAlpha <= 0f)
            {
                return;
            }

            var gx = _ax + _gx;
            var gy = _ay + _gSol - _gHaut;
            if (_auraG > 0f)
            {
                Aura(gx, gy, [
                    0xffe27a, 0xffb02a, 0xfff6c0,
                ], _auraG, _gAlpha);
            }

            if (_traineeG)
            {
                // Three afterimages 8, 16 and 24 px to the left, mirroring the _f trail, with
                // alphas 0.36, 0.24 and 0.12 times _gAlpha.
                for (var i = 3; i >= 1; i--)
                {
                    Sprite(_gAnim + ".png", _gCol, _gRow, gx - i * 8, gy, 0.12f * (4 - i) * _gAlpha);
                }
            }

            Sprite(_gAnim + ".png", _gCol, _gRow, gx, gy, _gAlpha);
        }

        /// <summary>Surcouche écran sur un canvas de 320 de large : flash, embrasement,
        /// bandes de cadrage et légende.</summary>
        public static void Draw()
        {
            var renderer = Intersect.Client.Core.Graphics.Renderer;
            if (!_actif || renderer == null)
            {
                return;
            }

            Avancer();
            if (!_actif)
            {
                return;
            }

            _pixel = renderer.WhitePixel;
            var vue = Intersect.Client.Core.Graphics.CurrentView;
            // Scale is kept at 0.1 or more so the division cannot blow up.
            var echelle = MathF.Max(0.1f, renderer.Scale);
            float w = renderer.ScreenWidth / echelle;
            float h = renderer.ScreenHeight / echelle;
            // One virtual unit is _s screen pixels. For example, a 1280×720 screen at scale 1
            // gives _s = 4 and a canvas height ch of 180 units.
            _s = w / 320f;
            _ox = vue.X;
            _oy = vue.Y;
            var ch = h / _s;

            if (_flash > 0.01f)
            {
                Fill(0, 0, 320f, ch, Rgb(0xff, 0xf8, 0xe6, MathF.Min(1f, _flash)));
            }

            // L'embrasement monte du bas de l'écran.
            var f = 32.4f;
            if (_t > f)
            {
                var k = Lisse(MathF.Min(1f, (_t - f) / 2.2f));
                var y0 = ch - k * (ch + 30f);
                Fill(0, y0, 320f, ch - y0, Rgb(0xc8, 0x30, 0x0a, 0.85f));
                Flammes(0, 320f, y0 + 1f, 10f, 36f, 0.9f);
                Flammes(0, 320f, y0 + 1f, 5f, 18f, 0.9f);
            }

            // Bandes noires de cadrage.
            var erre = 24f * Lisse(Phase(0f, 0.8f));
            Fill(0, 0, 320f, erre, Rgb(0, 0, 0, 0.92f));
            Fill(0, ch - erre, 320f, erre, Rgb(0, 0, 0, 0.92f));

            // Le voile tombe seulement après l'explosion finale.
            if (_t > 34.2f)
            {
                Fill(0, 0, 320f, ch, Rgb(0xff, 0xf4, 0xe4, MathF.Min(1f, (_t - 34.2f) / 0.8f)));
            }

            // La légende, posée dans la bande du bas.
            if (_texte == null)
            {
                // Tries three font names in order. If none is found the lookup is repeated next
                // frame, and the overlay is drawn without a caption.
                _texte = Globals.ContentManager.GetFont("chakrapetchmedium") ??
                    Globals.ContentManager.GetFont("chakrapetch") ?? Globals.ContentManager.GetFont("rajdhanibold");
            }

            if (_texte == null)
            {
                return;
            }

            // The caption is chosen by the same time thresholds that bound the phases in Avancer.
            string ligne = _t >= TExplosion ? Strings.Cinematique.NamekExplosion
                : _t >= TDecollage ? Strings.Cinematique.NamekDecollage
                : _t >= TCapsule ? Strings.Cinematique.NamekCapsule
                : _t >= TFuite ? Strings.Cinematique.NamekFuite
                : _t >= TVaincu ? Strings.Cinematique.NamekVaincu
                : _t >= 15f ? Strings.Cinematique.NamekLegende5
                : _t >= 11f ? Strings.Cinematique.NamekLegende4
                : _t >= 7.6f ? Strings.Cinematique.NamekLegende3
                : _t >= 3f ? Strings.Cinematique.NamekLegende2
                : Strings.Cinematique.NamekLegende1;
            var rectEcran = new FloatRect(0f, 0f, renderer.ScreenWidth, renderer.ScreenHeight);
            // Equals 4·_s points, but at least 9. For example, _s = 4 gives 16.
            var taille = (int)MathF.Max(9f, 10f * _s / 4f * 1.6f);
            var mesure = renderer.MeasureText(ligne, _texte, taille, 1);
            // Centred on virtual x 160, with the caption top 17 units above the bottom edge,
            // inside the lower band. A darker copy is drawn 1 px down and right first as a shadow.
            float px = MathF.Round(160f * _s - mesure.X / 2f);
            float py = MathF.Round((ch - 17f) * _s);
            renderer.DrawString(ligne, _texte, taille, px + 1, py + 1, 1, new Color(200, 0, 0, 0), true, null, rectEcran);
            renderer.DrawString(ligne, _texte, taille, px, py, 1, Color.White, true, null, rectEcran);
        }

        /// <summary>
        /// Millisecond clock value at the last advance, or -1 before the first tick.
        /// </summary>
        private static long _dernier = -1;
        /// <summary>
        /// Shared unseeded generator for all per-run randomness. Only the cracks use their own
        /// seeded generator.
        /// </summary>
        private static readonly System.Random Hasard = new();
        private static readonly List<Particule> Parts = new();
        private static readonly List<Onde> Ondes = new();
        private static readonly List<Explo> Explosions = new();
        private static readonly List<Cratere> Crateres = new();
        /// <summary>
        /// Ground cracks as polylines, each with its random glow phase. They are built once per
        /// start in Recommencer.
        /// </summary>
        private static readonly List<(List<(float X, float Y)> Points, float Jeton)> Fissures = new();
        /// <summary>
        /// Keys are a sound name plus a quarter-second index, used by Son to play each sound at
        /// most once per bucket.
        /// </summary>
        private static readonly HashSet<string> SonsJoues = new();
        /// <summary>
        /// Fill's scale: 1 for world drawing, or the virtual-unit size in screen pixels during
        /// Draw.
        /// </summary>
        private static float _s = 1f;

        /// <summary>
        /// One record type for every particle. Type selects which fields matter: SolY for lava and
        /// meteors, X2/Y2 for beams, Largeur/Hmax for columns, R for smoke and steam, Anim/Col/Row
        /// for ghosts.
        /// </summary>
        private sealed class Particule
        {
            public string Type = "";
            public float X;
            public float Y;
            public float Vx;
            public float Vy;
            public float Vie;
            public float Age;
            public float G;
            public float R;
            public Color C = Color.White;
            public float X2;
            public float Y2;
            public float Largeur;
            public float Hmax;
            public float SolY;

            public string Anim = "";

            public int Col;

            public int Row;
        }

        /// <summary>
        /// An expanding ground ring, removed once Age reaches Duree.
        /// </summary>
        private sealed class Onde
        {
            public float X;
            public float Y;
            public float Rmax;
            public float Duree;
            public float Age;
            public Color C = Color.White;
        }

        /// <summary>
        /// A layered fireball whose radius grows and fades over Duree.
        /// </summary>
        private sealed class Explo
        {
            public float X;
            public float Y;
            public float R;
            public float Duree;
            public float Age;
        }

        /// <summary>
        /// A ground scorch mark. Its Age only dims the glow in DrawSol, and only the newest 90 are
        /// kept.
        /// </summary>
        private sealed class Cratere
        {
            public float X;
            public float Y;
            public float R;
            public float Age;
        }
    }
}
