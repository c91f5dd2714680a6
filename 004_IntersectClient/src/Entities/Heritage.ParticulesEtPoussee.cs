/*
 * Plays a ground-wave technique at a given time and keeps the short-lived state several combat
 * visuals share. Onde.JouerALHeure checks options and sprite availability before drawing anything.
 * It then lays a furrow, spawns tongue strips, bursts a dust spray, plays a sound, gives the local
 * player impact feedback and registers a pending number. Particules keeps grains in a fixed static
 * array and computes their paths from launch time: Lancer appends, FaireDeLaPlace evicts the
 * oldest, Balayer compacts expired entries, and the two drawing passes paint landed and airborne
 * grains separately. Poussee bounds pushes against collisions, starts predicted pushes and tracks
 * pushed targets by id until Suivre, Reprise or Oublier drop them. Rang reacts to packets for the
 * local player, and Rayon keeps a bounded per-shooter record of beam charges.
 */
using System;
using System.Collections.Generic;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    internal static partial class Onde
    {
        /// <summary>
        /// Tint passed to every tongue strip. The first Color constructor argument is alpha, as
        /// Palie's rebuild shows, so this tint is opaque.
        /// </summary>
        internal static readonly Color TeinteDesLangues = new(255, 255, 204, 150);
        /// <summary>
        /// Spray settings read field by field in JouerALHeure's Lancer call: grains spread 1.2 rad
        /// around the axis at speeds of 70 to 190, with gravity 120 and a 300 ms base life. They
        /// are drawn as dashes.
        /// </summary>
        internal static readonly Heritage.Coups.Jet JetDesGrains = new(
            Ouvert: 1.2f, VMin: 70f, VMax: 190f, Gravite: 120f, VieMs: 300, Tirets: true);

        /// <summary>
        /// Returns false before drawing anything when the caster or packet is null, when any
        /// required option is off, or when the tongue strip or its sheet is missing. On false no
        /// effect is half-played; on true every effect below has been started at the same
        /// `maintenant`.
        /// </summary>
        internal static bool JouerALHeure(Entity lanceur, Intersect.Network.Packets.Server.EchangePacket paquet, long maintenant)
        {
            var options = Options.Instance.Combat.Heritage;
            var vus = options.TechniquesVu;
            if (lanceur == null || paquet == null || !vus.Actif || !vus.OndeRefaite || !options.Allure.Actif)
            {
                return false;
            }

            // The packet value is read as a direction and turned into a unit axis. A non-zero
            // horizontal component selects the horizontal tongue strip, and a purely vertical axis
            // selects the "_v" strip.
            var (ox, oy) = AxeDe((Intersect.Enums.Direction)paquet.Valeur);
            var bande = ox != 0 ? "onde_langue" : "onde_langue_v";
            // The strip must resolve and have a loaded sheet. Otherwise the method returns before
            // the furrow, dust or sound are started.
            if (!Bandes.Trouver(bande, out var une) || Bandes.Planche(in une) == null)
            {
                return false;
            }

            var pieds = lanceur.Origin;
            // The crack's tip and base come from the caster's feet and axis. The same four values
            // feed both the furrow and Langues, so the tongues are placed along the furrow they
            // accompany.
            var (pointeX, pointeY, baseX, baseY) = Fissure(pieds.X, pieds.Y, ox, oy);
            Heritage.Sol.Sillon(pointeX, pointeY, baseX, baseY, OuvreMs, options.Allure.SillonVieMs, false, maintenant);

            // Each tongue carries its own position, horizontal facing and delay. Because all are
            // spawned with the same `maintenant`, the delays alone stagger them.
            foreach (var (x, y, sensX, retard) in Langues(pointeX, pointeY, baseX, baseY, ox, oy))
            {
                Heritage.Effets.Bande(bande, x, y, sensX, 0f, CoucheDEffet.Sol, EchelleDesLangues, Guid.Empty, retard, maintenant, TeinteDesLangues);
            }

            // Five grains start GrainsDevantPx ahead on the axis and 8 px along its vertical part,
            // aimed at atan2(oy, ox); for axis (1, 0) they spread over roughly −0.6 to +0.6 rad. A
            // NaN ground line means no grain lands, so every grain fades in the air and the zero
            // resteMs and null outline go unused.
            Heritage.Particules.Lancer(pieds.X + (ox * GrainsDevantPx), pieds.Y + (oy * 8f), 5, MathF.Atan2(oy, ox), JetDesGrains.Ouvert, JetDesGrains.VMin, JetDesGrains.VMax, JetDesGrains.Gravite, JetDesGrains.VieMs, Heritage.Coups.Poussiere(pieds.X, pieds.Y), JetDesGrains.Tirets, float.NaN, 0, null, Intersect.Client.General.Globals.Random, maintenant);
            Core.Sounds.CombatAudio.Play("strongcoup.wav", lanceur, 0.05f);
            // Impact feedback is given only when the caster is the local player's own entity,
            // compared by reference.
            if (ReferenceEquals(lanceur, Intersect.Client.General.Globals.Me))
            {
                CombatFeedback.ImpactHeritage(ArretMs, 4.0f, SecousseMs, ox, oy, maintenant);
            }

            Heritage.Chiffres.Attendre(lanceur.Id, Guid.Empty, vus.ChiffreKiaiPt, Heritage.Chiffres.Casse, ChiffreAttenduMs, maintenant);
            return true;
        }

        /// <summary>Une langue de l'onde, avec son retard propre.</summary>
        internal readonly record struct Langue(float X, float Y, float SensX, int RetardMs);

        private static readonly float[] Levres = [-1f, 1f];
    }

    /// <summary>
    /// Grains live in one preallocated array, and their positions are computed from birth time
    /// rather than stepped each frame. Drawing is split into two passes: DessinerPoses paints
    /// landed grains and compacts the pool, while DessinerEnLAir paints airborne grains without
    /// removing any.
    /// </summary>
    internal static class Particules
    {
        /// <summary>
        /// Pool capacity, which also caps how many grains one Lancer call may add.
        /// </summary>
        internal const int GrainsMax = 300;
        /// <summary>
        /// Square grains are 2 px, or 3 px with probability PartDeGros.
        /// </summary>
        internal const int CarrePx = 2;
        internal const int GrosCarrePx = 3;
        internal const float PartDeGros = 0.35f;
        /// <summary>
        /// Dash grains are 3 to 5 px wide inclusive and TiretEpaisPx tall.
        /// </summary>
        internal const int TiretMinPx = 3;
        internal const int TiretMaxPx = 5;
        internal const int TiretEpaisPx = 2;
        /// <summary>
        /// Each grain gets a random extra life in [0, 180) ms on top of the requested life.
        /// </summary>
        internal const int VieEnPlusMs = 180;
        /// <summary>
        /// Landing height is jittered by adding [0, 4) px to the given ground line.
        /// </summary>
        internal const float SolEcartPx = 4f;
        /// <summary>
        /// Fraction of the fade progress after which opacity starts dropping; see Etat.
        /// </summary>
        internal const float PalitDes = 0.7f;
        /// <summary>
        /// Sentinel for PoseMs meaning the grain never lands. Age reaches FinMs first, so the
        /// landed branch is never taken.
        /// </summary>
        internal const int Jamais = int.MaxValue;

        /// <summary>
        /// Ground palettes; TonsDuSol picks between this one and Herbe from the map's ground at a
        /// point.
        /// </summary>
        internal static readonly Color[] Sable =
        [
            new(255, 80, 50, 36),
            new(255, 122, 76, 55),
            new(255, 190, 119, 86),
            new(255, 217, 176, 157),
            new(255, 237, 217, 208),
        ];

        internal static readonly Color[] Herbe =
        [
            new(255, 54, 45, 11),
            new(255, 84, 70, 17),
            new(255, 120, 100, 24),
            new(255, 161, 147, 93),
        ];

        /// <summary>
        /// Per-grain launch state, stored by value in the pool. Times are ms offsets from Ne,
        /// PoseX/PoseY hold the landing point, Large/Haut give the drawn size in px, and Cerne is
        /// an optional outline colour.
        /// </summary>
        internal struct Grain
        {
            public float X;
            public float Y;
            public float Vx;
            public float Vy;
            public float Gravite;
            /// <summary>
            /// Birth time in the same ms clock as `maintenant`; Etat divides the age by 1000 to get
            /// seconds for the motion terms.
            /// </summary>
            public long Ne;
            /// <summary>
            /// Landing offset from birth in ms, or Jamais.
            /// </summary>
            public int PoseMs;
            /// <summary>
            /// End offset from birth in ms; once age reaches it the grain is dead and the next
            /// sweep removes it.
            /// </summary>
            public int FinMs;
            public float PoseX;
            public float PoseY;
            public byte Large;
            public byte Haut;
            public Color Ton;
            public Color Cerne;
        }

        /// <summary>
        /// Live grains occupy indices [0, _nombre) in launch order. Eviction shifts from the front
        /// and compaction keeps order, so index 0 is the oldest; slots past _nombre are kept
        /// cleared.
        /// </summary>
        private static readonly Grain[] LesGrains = new Grain[GrainsMax];
        /// <summary>
        /// Source rectangle covering the renderer's 1×1 white texture, which is stretched to each
        /// grain's size.
        /// </summary>
        private static readonly Intersect.Client.Framework.GenericClasses.FloatRect UnPixel = new(0, 0, 1, 1);
        private static int _nombre;

        /// <summary>Les grains en vie, figés compris.</summary>
        internal static int Nombre => _nombre;

        /// <summary>
        /// Read-only view of the occupied slots, including grains that are past their end but not
        /// yet swept.
        /// </summary>
        internal static ReadOnlySpan<Grain> Grains => _nombre > 0 ? LesGrains.AsSpan(0, _nombre) : [];

        internal static Color[] TonsDuSol(float x, float y) => Intersect.Client.Maps.Meteo.EstHerbe(x, y) ? Herbe : Sable;

        /// <summary>
        /// Returns the number of grains actually added: 0 for a non-positive count or an empty
        /// palette, otherwise the count capped at GrainsMax. Each grain gets a random heading
        /// within ±ouvert/2 of `axe`, a speed in [vMin, vMax) and a life of max(1, vieMs) plus [0,
        /// 180) ms. For vieMs 300 the life lies between 300 and 479 ms.
        /// </summary>
        internal static int Lancer(float x, float y, int nombre, float axe, float ouvert, float vMin, float vMax, float gravite, int vieMs, Color[] tons, bool tirets, float solY, int resteMs, Color cerne, Random hasard, long maintenant)
        {
            if (nombre <= 0 || tons == null || tons.Length <= 0)
            {
                return 0;
            }

            // FaireDeLaPlace guarantees room for `nombre` more grains, so the `_nombre++` writes
            // below stay inside the array.
            nombre = Math.Min(nombre, GrainsMax);
            FaireDeLaPlace(nombre, maintenant);
            for (var i = 0; i < nombre; i++)
            {
                // With ouvert 1.2 and a random value of 0.9, the heading is axe + 0.4 × 1.2 = axe
                // + 0.48 rad.
                var direction = axe + ((float)hasard.NextDouble() - 0.5f) * ouvert;
                var vitesse = vMin + ((float)hasard.NextDouble() * (vMax - vMin));
                // A zero or negative vieMs still gives at least 1 ms, so FinMs is never zero.
                var vie = Math.Max(1, vieMs) + (int)(hasard.NextDouble() * VieEnPlusMs);
                // The slot is overwritten in place through a ref, and the size fields below are
                // filled after the initializer.
                ref var grain = ref LesGrains[_nombre++];
                grain = new Grain
                {
                    X = x,
                    Y = y,
                    Vx = MathF.Cos(direction) * vitesse,
                    Vy = MathF.Sin(direction) * vitesse,
                    Gravite = gravite,
                    Ne = maintenant,
                    PoseMs = Jamais,
                    FinMs = vie,
                    Ton = tons[hasard.Next(tons.Length)],
                    Cerne = cerne,
                };
                if (tirets)
                {
                    grain.Large = (byte)hasard.Next(TiretMinPx, TiretMaxPx + 1);
                    grain.Haut = TiretEpaisPx;
                }
                else
                {
                    // Squares are 3 px with probability 0.35 and 2 px otherwise, with equal width
                    // and height.
                    grain.Large = grain.Haut = (byte)(hasard.NextDouble() < PartDeGros ? GrosCarrePx : CarrePx);
                }

                // Si le grain atteint le sol avant de s'éteindre il y est posé, y compris en X;
                // sinon il finit en l'air.
                if (!float.IsNaN(solY))
                {
                    // A landing height is drawn once per grain, so grains from one burst settle at
                    // slightly different heights.
                    var hauteur = solY + (float)(hasard.NextDouble() * SolEcartPx);
                    var heure = HeureDePose(y, grain.Vy, gravite, hauteur);
                    // Landing is recorded only when contact happens before the grain's life ends.
                    // HeureDePose returns seconds, hence the ×1000 conversion to ms.
                    if (!float.IsNaN(heure) && heure * 1000f < vie)
                    {
                        grain.PoseMs = (int)(heure * 1000f);
                        grain.PoseX = x + (grain.Vx * heure);
                        grain.PoseY = hauteur;
                        // With resteMs > 0 the grain lingers resteMs after landing, which may run
                        // past its flight life: landing at 200 ms with resteMs 400 ends at 600 ms.
                        // Otherwise it keeps its original end.
                        grain.FinMs = resteMs > 0 ? grain.PoseMs + resteMs : vie;
                    }
                }
            }

            return nombre;
        }

        /// <summary>
        ///     L'heure à partir de l'origine où la trajectoire coupe le sol, ou NaN quand elle
        ///     ne le coupe jamais.
        /// </summary>
        internal static float HeureDePose(float y, float vy, float gravite, float solY)
        {
            // Solves y + vy·t + ½·g·t² = solY for the later root t, in seconds, clamped at 0 when
            // contact is already behind. Larger y lies further along positive gravity.
            if (float.IsNaN(solY))
            {
                return float.NaN;
            }

            // The gap is negative when the start is on the lower-y side of the ground line.
            var ecart = y - solY;
            // With no gravity the motion is linear, and only a positive vy reaches the line.
            if (gravite == 0f)
            {
                return vy > 0f ? MathF.Max(0f, -ecart / vy) : float.NaN;
            }

            // Negative gravity with a non-positive vy accelerates away from the line, so there is
            // no crossing.
            if (gravite < 0f && vy <= 0f)
            {
                return float.NaN;
            }

            // Discriminant of ½g·t² + vy·t + gap = 0. For example, y 0, vy 0, g 120 and solY 60
            // give 0 + 2·120·60 = 14400.
            var determ = (vy * vy) - (2f * gravite * ecart);
            // No real root: with positive gravity this means the start lies past the line, so the
            // apex time −vy/g (clamped at 0) is returned; with negative gravity the line is never
            // reached.
            if (determ < 0f)
            {
                return gravite > 0f ? MathF.Max(0f, -vy / gravite) : float.NaN;
            }

            // Continuing the example: (0 + 120) / 120 = 1 s, and ½·120·1² = 60 checks out.
            return MathF.Max(0f, (-vy + MathF.Sqrt(determ)) / gravite);
        }

        /// <summary>
        ///     L'état d'un grain à <paramref name="maintenant"/>: faux passé sa fin. Un grain
        ///     figé n'en bouge plus.
        /// </summary>
        internal static bool Etat(in Grain grain, long maintenant, out float x, out float y, out bool pose, out float opacite)
        {
            // Returns false once the age reaches FinMs, with every output zeroed. A birth time in
            // the future is treated as age 0. Otherwise it yields the position, whether the grain
            // has landed, and its opacity.
            var age = Math.Max(0, maintenant - grain.Ne);
            if (age >= grain.FinMs)
            {
                x = y = opacite = 0f;
                pose = false;
                return false;
            }

            float declin;
            // A landed grain stays fixed at its landing point, and its fade runs from landing to
            // end.
            if (age >= grain.PoseMs)
            {
                pose = true;
                x = grain.PoseX;
                y = grain.PoseY;
                // The divisor is positive for grains from Lancer, because landing is set only
                // before the flight life ends and resteMs is then positive.
                declin = (float)(age - grain.PoseMs) / (grain.FinMs - grain.PoseMs);
            }
            else
            {
                pose = false;
                var s = age / 1000f;
                x = grain.X + (grain.Vx * s);
                y = grain.Y + (grain.Vy * s) + (0.5f * grain.Gravite * s * s);
                // A grain that will land stays fully opaque in flight. One that never lands fades
                // over its whole life: at 240 of 300 ms the fade progress is 0.8, and opacity
                // becomes (1 − 0.8) / 0.3 ≈ 0.67.
                declin = grain.PoseMs == Jamais ? (float)age / grain.FinMs : 0f;
            }

            // Plat jusqu'aux 70 % de la vie, fondu entre 70 et 100 %.
            opacite = declin > PalitDes ? Math.Clamp((1f - declin) / (1f - PalitDes), 0f, 1f) : 1f;
            return true;
        }

        /// <summary>
        /// Acts only when the incoming grains would overflow. It first sweeps out dead grains, then
        /// drops just enough of the oldest ones. Example: 295 live, 10 incoming, 293 left after the
        /// sweep, so 3 are dropped and 290 remain before the 10 are added.
        /// </summary>
        private static void FaireDeLaPlace(int nombre, long maintenant)
        {
            if (_nombre + nombre <= GrainsMax)
            {
                return;
            }

            Balayer(maintenant, false);
            var depasse = _nombre + nombre - GrainsMax;
            if (depasse <= 0)
            {
                return;
            }

            // Shifting everything left by the overflow keeps launch order.
            Array.Copy(LesGrains, depasse, LesGrains, 0, _nombre - depasse);
            // Clearing the vacated tail keeps every slot past _nombre zeroed, matching what
            // Balayer and Oublier leave.
            Array.Clear(LesGrains, _nombre - depasse, depasse);
            _nombre -= depasse;
        }

        /// <summary>
        /// Compacts the pool in one pass, keeping the survivors in order. When asked, it paints
        /// landed survivors at the same time, so drawing landed grains and freeing dead ones cost a
        /// single loop.
        /// </summary>
        private static void Balayer(long maintenant, bool dessinerLesPoses)
        {
            var durent = 0;
            for (var i = 0; i < _nombre; i++)
            {
                ref var grain = ref LesGrains[i];
                if (!Etat(grain, maintenant, out var x, out var y, out var pose, out var opacite))
                {
                    continue;
                }

                if (pose && dessinerLesPoses)
                {
                    Peindre(in grain, x, y, opacite);
                }

                // `durent` never passes `i`, so copying down only overwrites slots already
                // visited.
                if (durent != i)
                {
                    LesGrains[durent] = grain;
                }

                durent++;
            }

            Array.Clear(LesGrains, durent, _nombre - durent);
            _nombre = durent;
        }

        /// <summary>
        /// Drops every grain at once, regardless of age.
        /// </summary>
        internal static void Oublier()
        {
            Array.Clear(LesGrains, 0, _nombre);
            _nombre = 0;
        }

        /// <summary>
        /// Painting landed grains also removes dead ones. DessinerEnLAir removes nothing, so dead
        /// grains stay in the pool until this call or an overflowing Lancer.
        /// </summary>
        internal static void DessinerPoses(long maintenant) => Balayer(maintenant, true);

        /// <summary>
        /// A read-only pass that paints only live airborne grains.
        /// </summary>
        internal static void DessinerEnLAir(long maintenant)
        {
            for (var i = 0; i < _nombre; i++)
            {
                ref var grain = ref LesGrains[i];
                if (Etat(in grain, maintenant, out var x, out var y, out var pose, out var opacite) && !pose)
                {
                    Peindre(in grain, x, y, opacite);
                }
            }
        }

        private static void Peindre(in Grain grain, float x, float y, float opacite)
        {
            // Positions are rounded to whole pixels before drawing.
            var px = MathF.Round(x);
            var py = MathF.Round(y);
            var blanc = Intersect.Client.Core.Graphics.Renderer?.WhitePixel;
            // The outline is drawn first as a rectangle 1 px larger on every side, so the fill
            // drawn next leaves only a 1 px border showing.
            if (grain.Cerne is { } c)
            {
                Effets.Peindre(blanc, UnPixel, new Intersect.Client.Framework.GenericClasses.FloatRect(px - 1, py - 1, grain.Large + 2f, grain.Haut + 2f), Palie(c, opacite), 0f);
            }

            Effets.Peindre(blanc, UnPixel, new Intersect.Client.Framework.GenericClasses.FloatRect(px, py, grain.Large, grain.Haut), Palie(grain.Ton, opacite), 0f);
        }

        /// <summary>
        /// Scales only alpha and returns the colour object unchanged at full opacity. Alpha is the
        /// first constructor argument.
        /// </summary>
        private static Color Palie(Color ton, float opacite) => opacite >= 1f ? ton : new Color((int)(ton.A * opacite), ton.R, ton.G, ton.B);
    }

    /// <summary>
    /// Borner moves a point along a push through the collision routine, and Predire uses it to
    /// start local pushes on targets, recording their ids. Suivre advances the tracked pushes each
    /// frame and forgets finished or vanished ones. Decalage is the eased offset a push applies.
    /// </summary>
    internal static class Poussee
    {
        /// <summary>
        /// MonteeMs is the default rise duration, also used when a move has no recoil time.
        /// RetraitMs is the duration of the return to zero.
        /// </summary>
        internal const float MonteeMs = 80f;
        internal const float RetraitMs = 120f;

        /// <summary>
        /// Largest step passed to the collision routine in one try.
        /// </summary>
        private const float PasDeGlissade = 4f;
        /// <summary>
        /// 0.5 px tolerance for judging a step unobstructed. Predire also treats it as the smallest
        /// meaningful distance.
        /// </summary>
        private const float JeuDuPremierContact = 0.5f;
        /// <summary>
        /// In sliding mode, a step that gains less than 20 % of its requested length ends the push.
        /// </summary>
        private const float AvanceMinDHier = 0.2f;
        /// <summary>
        /// Partial steps tried, in order, when a first-contact step is blocked.
        /// </summary>
        private static readonly float[] PasDAffinage = [2f, 1f];
        /// <summary>
        /// Ids of targets with a push started here; Predire's Contains check keeps them unique.
        /// </summary>
        private static readonly List<Guid> Suivies = new(4);

        /// <summary>
        /// Moves the point up to `distance` along (sensX, sensY) in steps of at most 4 px. In
        /// sliding mode it accepts whatever the collider returns, counts the distance actually
        /// moved and stops once progress stalls. In first-contact mode it accepts only fully
        /// unobstructed steps and stops at the first blocked step.
        /// </summary>
        internal static (float x, float y) Borner(float x, float y, float sensX, float sensY, float distance, float rayon, int largeurCase, int hauteurCase, Intersect.Framework.Core.Entities.CorpsLibre.EstBloquee murs, Intersect.Framework.Core.Entities.CorpsLibre.LignesDeLaCase lignes, bool premierContact = false)
        {
            for (float poussee = 0; poussee < distance;)
            {
                var pas = Math.Min(PasDeGlissade, distance - poussee);
                var (renduX, renduY) = Essayer(x, y, sensX, sensY, pas, rayon, largeurCase, hauteurCase, murs, lignes);
                if (premierContact)
                {
                    // Example: with distance 10 and a wall 9 px away, two 4 px steps pass and the
                    // remaining 2 px step is blocked. The 2 px refinement is skipped because it is
                    // not smaller than the remainder, and the 1 px one is tried and accepted.
                    if (!EstLibre(x, y, sensX, sensY, pas, renduX, renduY))
                    {
                        var reste = pas;
                        foreach (var essai in PasDAffinage)
                        {
                            if (essai >= reste)
                            {
                                continue;
                            }
                            var (bonX, bonY) = Essayer(x, y, sensX, sensY, essai, rayon, largeurCase, hauteurCase, murs, lignes);
                            if (EstLibre(x, y, sensX, sensY, essai, bonX, bonY))
                            {
                                x = bonX;
                                y = bonY;
                                reste -= essai;
                            }
                        }

                        // The push ends after refinement whether or not a partial step fitted.
                        break;
                    }

                    x = renduX;
                    y = renduY;
                    poussee += pas;
                    continue;
                }

                // The collider may slide the point along a wall, so progress is measured as the
                // actual distance moved.
                var retrait = MathF.Sqrt(((renduX - x) * (renduX - x)) + ((renduY - y) * (renduY - y)));
                // For a 4 px step, less than 0.8 px of movement stops the push.
                if (retrait < pas * AvanceMinDHier)
                {
                    break;
                }

                x = renduX;
                y = renduY;
                poussee += retrait;
            }

            return (x, y);
        }

        /// <summary>
        /// The collision test is made at a point 6 px below the given y, and the result is shifted
        /// back up.
        /// </summary>
        private static (float X, float Y) Essayer(float x, float y, float sensX, float sensY, float pas, float rayon, int largeurCase, int hauteurCase, Intersect.Framework.Core.Entities.CorpsLibre.EstBloquee murs, Intersect.Framework.Core.Entities.CorpsLibre.LignesDeLaCase lignes)
        {
            var (renduX, renduY) = Intersect.Framework.Core.Entities.CorpsLibre.Deplacer(x, y + 6f, sensX * pas, sensY * pas, largeurCase, hauteurCase, murs, rayon, 0f, null, lignes);
            return (renduX, renduY - 6f);
        }

        /// <summary>
        /// True when the collider's result lies within 0.5 px of the unobstructed target point.
        /// </summary>
        private static bool EstLibre(float x, float y, float sensX, float sensY, float pas, float renduX, float renduY)
        {
            var ecartX = renduX - (x + (sensX * pas));
            var ecartY = renduY - (y + (sensY * pas));
            return (ecartX * ecartX) + (ecartY * ecartY) < JeuDuPremierContact * JeuDuPremierContact;
        }

        /// <summary>
        /// Scales the longer of the recoil and push times by the fraction of the recoil actually
        /// achieved, and uses MonteeMs when there is no recoil time. Example: 150 and 200 ms with
        /// 30 of 60 px achieved give 200 × 0.5 = 100 ms.
        /// </summary>
        internal static float Duree(int reculMs, int pousseeMs, float parcouru, float longueur)
        {
            if (reculMs <= 0)
            {
                return MonteeMs;
            }

            var duree = Math.Max(reculMs, pousseeMs);
            return longueur > 0 ? duree * Math.Clamp(parcouru / longueur, 0f, 1f) : duree;
        }

        internal static int EnCours => Suivies.Count;

        /// <summary>
        /// The target must not be null, since its fields are read directly; the decision itself is
        /// left to the shared rule.
        /// </summary>
        internal static bool PeutPousser(Entity cible)
        {
            return Intersect.Framework.Core.Entities.HeritageRegles.PeutEtrePoussee(
                cible.EstMonstreAuPixel,
                !cible.IsDying && !cible.IsDisposed,
                Echanges.EstLourd(cible) || cible.MassiveSousLesCoups,
                cible.IsBlocking,
                !cible.ReculeSousLesCoups,
                !cible.ReculeSousLesCoups);
        }

        /// <summary>
        /// Starts a local push on `cible` for the given hit and returns true only then. It refuses
        /// disabled moves, the player itself, anchored targets, dashing or moving targets, and
        /// targets with no world position.
        /// </summary>
        internal static bool Predire(Player moi, Entity cible, Intersect.Framework.Core.Entities.CoupHeritage coup)
        {
            var table = Intersect.Framework.Core.Entities.HeritageRegles.Table(coup);
            if (!Intersect.Framework.Core.Entities.HeritageRegles.Actif || !table.PousseePredite || table.ReculPx <= 0 || ReferenceEquals(cible, moi))
            {
                return false;
            }

            if (Heritage.Actif && Heritage.Riposte.Tenace(cible))
            {
                return false;
            }

            if (cible.Dashing != null || cible.DashQueue.Count > 0 || (!cible.EstPiloteLibrement && (cible.IsMoving || cible.SeRecentre)))
            {
                return false;
            }

            if (!PeutPousser(cible) || !moi.PositionMonde(out var mx, out var my) || !cible.PositionMonde(out var x, out var y))
            {
                return false;
            }

            var dx = x - mx;
            var dy = y - my;
            var longueur = MathF.Sqrt((dx * dx) + (dy * dy));
            // When the two positions nearly coincide, the direction comes from the player's facing
            // instead of normalising an almost zero vector.
            if (longueur <= JeuDuPremierContact)
            {
                (dx, dy) = Intersect.Framework.Core.Entities.CorpsACorps.Vecteur(moi.DirectionFacing);
            }
            else
            {
                dx /= longueur;
                dy /= longueur;
            }

            var (reculX, reculY, reculTotal) = Intersect.Framework.Core.Entities.HeritageRegles.Recul(coup, dx, dy, false);
            if (reculTotal <= 0)
            {
                return false;
            }

            // The push is cut short by collisions, so (sensX, sensY) is the displacement actually
            // available.
            var (renduX, renduY) = moi.BornerUnePousseeHeritage(cible, x, y, reculX, reculY, reculTotal);
            var sensX = renduX - x;
            var sensY = renduY - y;
            var enclenche = MathF.Sqrt((sensX * sensX) + (sensY * sensY));
            // Pushes that would move the target less than 0.5 px are dropped.
            if (enclenche < JeuDuPremierContact)
            {
                return false;
            }

            // The duration shrinks with the share of the recoil that fits: half the recoil gives
            // half the time.
            cible.CommencerUnePousseeHeritage(sensX, sensY, DeplacementLibre.MaintenantLocal, Duree(table.ReculMs, Options.Instance.Combat.Heritage.PousseeMs, enclenche, reculTotal));
            if (!Suivies.Contains(cible.Id))
            {
                Suivies.Add(cible.Id);
            }

            return true;
        }

        internal static void Suivre(Player moi)
        {
            if (Suivies.Count == 0)
            {
                return;
            }

            // The frame time is clamped to 0 to 50 ms, so one long frame cannot jump a push
            // forward.
            var ecoule = Math.Clamp(moi.elapsedtime, 0f, 50f);
            var maintenant = DeplacementLibre.MaintenantLocal;
            var attendue = Options.Instance.Combat.Heritage.PousseeAttenteMs;
            // Iterating backwards lets RemoveAt run without skipping entries.
            for (var i = Suivies.Count - 1; i >= 0; i--)
            {
                // An id is dropped when its entity is gone or disposed, or when advancing its push
                // returns false.
                if (!Intersect.Client.General.Globals.Entities.TryGetValue(Suivies[i], out var entite) ||
                    entite == null || entite.IsDisposed ||
                    !entite.AvancerLaPousseeHeritage(ecoule, maintenant, attendue))
                {
                    Suivies.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Acts only on tracked ids whose entity still exists. The id stays in Suivies; Suivre,
        /// Reprise or Oublier remove it.
        /// </summary>
        internal static void Retirer(Guid cibleId)
        {
            if (!Suivies.Contains(cibleId) || !Intersect.Client.General.Globals.Entities.TryGetValue(cibleId, out var entite) || entite == null)
            {
                return;
            }

            entite.RetirerLaPousseeHeritage();
        }

        internal static void Reprise(Intersect.Client.Entities.Entity entite)
        {
            if (!Intersect.Framework.Core.Entities.HeritageRegles.Actif)
            {
                return;
            }

            // A heavy-hit dash next in the queue flags the entity as recoiling, and as massive
            // when that hit carries the Up feature bit.
            if (entite.DashQueue.TryPeek(out var suivant) && suivant.Nature == Intersect.Network.Packets.Server.NatureDeGlissade.LeCoupLourd)
            {
                entite.ReculeSousLesCoups = true;
                entite.MassiveSousLesCoups = (suivant.FormeHeritage & Intersect.Network.Packets.Server.FeaturesDuCoupLourd.Up) != 0;
            }

            // Any running push is discarded and untracked, so the server's movement takes over.
            if (entite.PousseeHeritageEnCours)
            {
                entite.OublierLaPousseeHeritage();
                Suivies.Remove(entite.Id);
            }
        }

        /// <summary>
        /// Returns true while a current or queued heavy-hit dash has not yet ended at the given
        /// server time (the end time itself is included), so that position update is ignored.
        /// Otherwise it lets the entity reconcile its pushed positions and returns false.
        /// </summary>
        internal static bool IgnoreLaPosition(Intersect.Client.Entities.Entity entite, long tempsServeur)
        {
            if (!Intersect.Framework.Core.Entities.HeritageRegles.Actif)
            {
                return false;
            }

            var bout = entite.Dashing;
            if (bout != null && bout.Nature == Intersect.Network.Packets.Server.NatureDeGlissade.LeCoupLourd && tempsServeur <= bout.FinAuServeur)
            {
                return true;
            }

            foreach (var glissade in entite.DashQueue)
            {
                if (glissade.Nature == Intersect.Network.Packets.Server.NatureDeGlissade.LeCoupLourd && tempsServeur <= glissade.FinAuServeur)
                {
                    return true;
                }
            }

            entite.ReprendreSesPositionsSousLaPousseeHeritage(tempsServeur);
            return false;
        }

        /// <summary>
        /// Cancels the push on every tracked entity that still exists, then empties the list.
        /// </summary>
        internal static void Oublier()
        {
            foreach (var cibleId in Suivies)
            {
                if (Intersect.Client.General.Globals.Entities.TryGetValue(cibleId, out var entite) && entite != null)
                {
                    entite.OublierLaPousseeHeritage();
                }
            }

            Suivies.Clear();
        }

        /// <summary>
        /// A mutable struct: its methods change it in place, so it must be held in a field or by
        /// ref, because a copy would not see the changes. Valeur moves from the start offset toward
        /// the target with a quadratic ease-out.
        /// </summary>
        internal struct Decalage
        {
            public bool EnCours { get; private set; }

            public bool EnRetrait { get; private set; }

            /// <summary>
            /// Becomes true once a retreat has run its full duration; EnCours stays true
            /// afterwards.
            /// </summary>
            public readonly bool Resorbee => EnRetrait && _age >= _duree;

            private float _deX;
            private float _deY;
            private float _versX;
            private float _versY;
            private float _age;
            private float _duree;

            public readonly (float x, float y) Valeur
            {
                get
                {
                    if (!EnCours)
                    {
                        return (0f, 0f);
                    }

                    // A zero duration makes the offset jump straight to its target.
                    var t = _duree <= 0 ? 1f : Math.Clamp(_age / _duree, 0f, 1f);
                    // Ease-out 1 − (1 − t)²: halfway through, t 0.5 gives 75 % of the distance.
                    var avance = 1f - ((1f - t) * (1f - t));
                    return (_deX + ((_versX - _deX) * avance), _deY + ((_versY - _deY) * avance));
                }
            }

            /// <summary>
            /// Starts from the current offset and targets the current offset plus (x, y), so pushes
            /// stack: mid-rise at 3 px, a push of 10 aims at 13. A negative duration becomes 0,
            /// which means instant.
            /// </summary>
            public void Pousser(float x, float y, float dureeMs = MonteeMs)
            {
                var (valeurX, valeurY) = Valeur;
                _deX = valeurX;
                _deY = valeurY;
                _versX = valeurX + x;
                _versY = valeurY + y;
                _age = 0;
                _duree = MathF.Max(0, dureeMs);
                EnCours = true;
                EnRetrait = false;
            }

            /// <summary>
            /// Ignored when idle or already retreating. Otherwise it returns from the current
            /// offset to zero over RetraitMs.
            /// </summary>
            public void Retirer()
            {
                if (!EnCours || EnRetrait)
                {
                    return;
                }

                var (valeurX, valeurY) = Valeur;
                _deX = valeurX;
                _deY = valeurY;
                _versX = 0;
                _versY = 0;
                _age = 0;
                _duree = RetraitMs;
                EnRetrait = true;
            }

            /// <summary>
            /// The age never exceeds the duration, and a negative elapsed time adds nothing.
            /// </summary>
            public void Avancer(float ecoule)
            {
                if (EnCours)
                {
                    _age = MathF.Min(_duree, _age + MathF.Max(0, ecoule));
                }
            }
        }
    }

    /// <summary>
    /// Each handler calls GarderLeRangHeritage only when the event concerns the local player's
    /// entity: a Perfect or Escape vanish, a BreakLine guard, or a FlatChargeHit slide.
    /// </summary>
    internal static class Rang
    {
        internal static void SurEsquive(Intersect.Network.Packets.Server.VanishPacket paquet)
        {
            var moi = Intersect.Client.General.Globals.Me;
            if (moi == null || paquet.EntityId != moi.Id || paquet.Event is not (Intersect.Network.Packets.Server.VanishEvent.Perfect or Intersect.Network.Packets.Server.VanishEvent.Escape))
            {
                return;
            }

            moi.GarderLeRangHeritage();
        }

        internal static void SurGarde(Intersect.Network.Packets.Server.GuardPacket paquet)
        {
            var moi = Intersect.Client.General.Globals.Me;
            if (moi == null || paquet.EntityId != moi.Id || paquet.Event != Intersect.Network.Packets.Server.GuardEvent.BreakLine)
            {
                return;
            }

            moi.GarderLeRangHeritage();
        }

        internal static void SurGlissade(Intersect.Client.Entities.Entity entite, Intersect.Network.Packets.Server.NatureDeGlissade nature)
        {
            if (nature != Intersect.Network.Packets.Server.NatureDeGlissade.FlatChargeHit || Intersect.Client.General.Globals.Me is not { } moi || !ReferenceEquals(entite, moi))
            {
                return;
            }

            moi.GarderLeRangHeritage();
        }
    }

    internal static partial class Rayon
    {
        /// <summary>
        /// Capacity of the charge records; SuivreLaCharge drops the oldest once it is reached.
        /// </summary>
        internal const int ChargesMax = 16;
        internal const int TirsMax = 16;
        internal const int ArretsMax = 32;
        internal const int TalonsVieMs = 5000;
        internal const float SecousseDuTirPx = 3f;
        internal const int SecousseDuTirMs = 200;
        internal const int CloueApresArretMs = 3000;
        internal const float TeteSurLaCiblePx = 2f;

        internal const int GrainsToutesLesMs = 110;

        internal const int Grains = 5;

        internal const float LezardesAuDessusDesPiedsPx = 18f;
        internal const float LezardesVersLeMurPx = 6f;

        /// <summary>
        /// Number of occupied records, packed from index 0 in insertion order.
        /// </summary>
        private static int _charges;
        private static int _tirs;
        private static int _arrets;

        /// <summary>
        /// True only when the setting is on and the phase is FlyingUp.
        /// </summary>
        internal static bool XAnnule(bool reglage, Intersect.Config.BeamPhase phase) => reglage && phase == Intersect.Config.BeamPhase.FlyingUp;

        internal static bool XAnnuleLaCharge(Entity tireur) => XAnnule(Options.Instance.Combat.Heritage.Techniques.RayonXAnnule, KiBeam.PhaseOf(tireur));

        /// <summary>Vrai quand le rayon recule sa cible à l'impact.</summary>
        internal static bool SansReculDessine => Options.Instance.Combat.Heritage.Techniques.RayonReculPx > 0;

        /// <summary>
        /// Picks the configured thickness for the tier: tier 0 or below uses the first value, tier
        /// 1 the second and higher tiers the third. A zero or negative configured value, or
        /// disabled options, returns dAujourdhui.
        /// </summary>
        internal static float Epaisseur(int palier, float dAujourdhui)
        {
            var options = Options.Instance.Combat.Heritage.TechniquesVu;
            if (!options.Actif)
            {
                return dAujourdhui;
            }

            var vue = palier <= 0 ? options.RayonEpaisseur1Px : palier == 1 ? options.RayonEpaisseur2Px : options.RayonEpaisseur3Px;
            return vue > 0 ? vue : dAujourdhui;
        }

        internal static Color? Cerne
        {
            get
            {
                var options = Options.Instance.Combat.Heritage.TechniquesVu;
                // Null when the options are missing, inactive or RayonCerneDixiemes is not
                // positive; Nuit otherwise.
                return options is not { Actif: true, RayonCerneDixiemes: > 0 } ? null : Nuit;
            }
        }

        /// <summary>
        /// True only when the crown is wanted and every base and top strip in Couronnes is loaded.
        /// </summary>
        internal static bool SansAnneau => CouronneVoulue && CouronnesPretes();

        private static bool Suivi
        {
            get
            {
                var options = Options.Instance.Combat.Heritage;
                return options.TechniquesVu.Actif && options.Allure.Actif;
            }
        }

        private static bool CouronneVoulue => Suivi && Options.Instance.Combat.Heritage.TechniquesVu.ChargeCouronne;

        private static bool CouronnesPretes()
        {
            // An empty Couronnes counts as ready.
            foreach (var (@base, top) in Couronnes)
            {
                if (!Prete(@base) || !Prete(top))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool Prete(string nom) => Bandes.Trouver(nom, out var bande) && Bandes.Planche(in bande) != null;

        internal static int Charges => _charges;

        /// <summary>
        /// The charge time is mapped to a tier clamped to Couronnes' range. An existing record for
        /// the shooter is updated in place; otherwise one is appended. At 16 records, index 0 (the
        /// oldest) is shifted out first, leaving 15 before the append.
        /// </summary>
        internal static void SuivreLaCharge(Entity tireur, long chargeMs)
        {
            if (tireur == null || !Suivi)
            {
                return;
            }

            var palier = Math.Clamp(Options.Instance.Beam.LevelFor(chargeMs), 0, Couronnes.Length - 1);
            for (var c = 0; c < _charges; c++)
            {
                if (LesCharges[c].Tireur != tireur.Id)
                {
                    continue;
                }

                LesCharges[c].Palier = palier;
                LesCharges[c].Vue = true;
                return;
            }

            if (_charges == ChargesMax)
            {
                // Plein: la plus ancienne part.
                Array.Copy(LesCharges, 1, LesCharges, 0, --_charges);
            }

            LesCharges[_charges++] = new Charge { Tireur = tireur.Id, Palier = palier, Vue = true };
        }

        /// <summary>
        /// Linear search returning the record index, or −1 when the shooter has none.
        /// </summary>
        private static int LaChargeDe(Guid tireur)
        {
            for (var c = 0; c < _charges; c++)
            {
                if (LesCharges[c].Tireur == tireur)
                {
                    return c;
                }
            }

            return -1;
        }

        /// <summary>Vrai quand la charge du tireur a été lue.</summary>
        internal static bool ChargeVue(Guid tireur)
        {
            // With no records the search is skipped and the answer is false.
            if (_charges == 0)
            {
                return false;
            }

            var i = LaChargeDe(tireur);
            return i >= 0 && LesCharges[i].Vue;
        }
    }
}
