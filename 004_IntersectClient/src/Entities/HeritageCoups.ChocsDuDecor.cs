/*
 * Turns stops against scenery (trees, boulders, cliffs, small objects, walls) into client-side
 * effects: a band sprite, thrown grains, falling leaves or rubble, damage numbers, a white tint on
 * the body, a light flash, hit-stop, camera shake and a sound. Stops come in through SurGlissade,
 * which dates them at the end of a dash, or through SurArret, which dates them now. Both go
 * through Noter into the bounded ChocsDus queue. JouerLesChocsDus is meant to be called each
 * frame: it drops stops whose entity is gone, plays those that are due through Jouer, then
 * advances the delayed Suites that Jouer fills for cliff rubble and tree leaves. Both lists are
 * static and shared, and Oublier empties them.
 */
using System;
using System.Collections.Generic;
using Intersect.Client.Core;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.General;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    /// <summary>
    /// Ce que la maison a trouvé pour voir un coup chaque frappe.
    /// </summary>
    internal static partial class Coups
    {
        private enum Genre : byte
        {
            Bouffee,
            Image,
        }

        internal enum Repere : byte
        {
            Contact,
            Dos,
            PiedsDeLaCible,
            PiedsDeLAttaquant,
        }

        internal enum Suivi : byte
        {
            Personne,
            LaCible,
            LAttaquant,
        }

        private struct PlusTard
        {
            public long A;
            public Genre Genre;
            public Guid Corps;
            public float EcartX;
            public float EcartY;
            public float Axe;
            public int Nombre;
            public Jet Jet;
            public int VieMs;
            public float Force;
            public float EcartMin;
            public Color Couleur;
        }

        internal readonly partial record struct Jet;

        internal readonly record struct Dessin(
            string Bande,
            Repere Repere,
            float LeLongDuCoup,
            float VersLeBas,
            CoucheDEffet Couche,
            Suivi Suit
        );
    }

    internal static partial class Decor
    {
        /// <summary>
        /// Capacity of ChocsDus; Noter drops the oldest entry to stay within it, so a 33rd pending
        /// stop evicts the first.
        /// </summary>
        internal const int DusMax = 32;

        /// <summary>
        /// A stop or a suite lot still plays only if it is at most this many milliseconds past its
        /// time; anything later is discarded without being shown.
        /// </summary>
        internal const int PerimeMs = 2000;

        /// <summary>
        /// Used by EstPerdu: a dying entity loses its dash stop only if it began dying more than 80
        /// ms before the dash's server end time.
        /// </summary>
        internal const int MortEnVolToleranceMs = 80;

        /// <summary>
        /// Minimum vector length, in pixels, that Unitaire accepts as a direction.
        /// </summary>
        private const float SensMinPx = 0.5f;

        /// <summary>
        /// The stop origin is raised this far above the feet point returned by Pieds.
        /// </summary>
        private const float HauteurDuChocPx = 16f;

        /// <summary>
        /// Blanchir uses the smaller of this and BlancAffichableMs, so with the current values the
        /// white tint lasts 130 ms.
        /// </summary>
        internal const int BlancMs = 130;

        internal const int BlancAffichableMs = 130;

        internal const int EcraseMs = 160;

        /// <summary>
        /// Upper bound that Arret applies to the configured hit-stop durations.
        /// </summary>
        internal const int ArretMaxMs = 400;

        /// <summary>
        /// Secousse clamps the configured shake to this many pixels, and Jouer caps the shake
        /// duration at SecousseMaxMs.
        /// </summary>
        internal const float SecousseMaxPx = 12f;
        internal const int SecousseMaxMs = 1_000;

        /// <summary>
        /// Fixed shake amplitude for Petit and Mur, which have no configured value.
        /// </summary>
        private const float SecoussePetitPx = 3f;
        private const string BandeEcorce = "mur_ecorce";
        private const string BandePierre = "mur_pierre";
        private const string BandeRoche = "mur_roche";

        /// <summary>
        /// Draw scale passed to Effets.Bande for the cliff band; every other material uses 1.
        /// </summary>
        private const float EchelleFalaise = 1.5f;

        /// <summary>
        /// Grain counts of the first burst for each material; Mur uses EclatsCorps.
        /// </summary>
        private const int EclatsArbre = 14;
        private const int EclatsRocher = 14;
        private const int EclatsFalaise = 22;
        private const int EclatsPetit = 8;
        private const int EclatsCorps = 6;
        /// <summary>
        /// Rubble totals; for cliffs this total is split across the Volees lots.
        /// </summary>
        private const int GravatsRocher = 14;
        private const int GravatsFalaise = 22;

        /// <summary>
        /// Spread, speed range, gravity, flight time and ground offset of the first burst, passed
        /// in that order to Effets.Grains.
        /// </summary>
        private const float EclatsOuvert = 2.6f;

        private const float EclatsVMin = 50f;
        private const float EclatsVMax = 170f;
        private const float EclatsGravite = 420f;
        private const int EclatsVolMs = 700;
        private const float EclatsSolPx = 3f;

        /// <summary>
        /// Rubble at the foot of a boulder starts 8 px back along the stop direction and 6 px above
        /// the feet.
        /// </summary>
        private const float GravatsReculPx = 8f;
        private const float GravatsHautPx = 6f;
        private const float GravatsOuvert = 2.2f;
        private const float GravatsVMin = 20f;
        private const float GravatsVMax = 70f;
        private const float GravatsGravite = 480f;
        private const int GravatsVolMs = 500;
        private const float GravatsSolPx = 5f;

        /// <summary>
        /// Cliff rubble falls in three lots: the first 120 ms after the stop, then one every 110
        /// ms, from a region 50 px wide lying 44 to 74 px above the feet.
        /// </summary>
        private const int Volees = 3;
        private const int VoleeDebutMs = 120;
        private const int VoleePasMs = 110;
        private const float VoleeLargePx = 50f;
        private const float VoleeHautPx = 44f;
        private const float VoleeEpaisPx = 30f;
        private const float VoleeOuvert = 0.8f;
        private const float VoleeVMin = 10f;
        private const float VoleeVMax = 50f;
        private const float VoleeGravite = 480f;
        private const int VoleeVolMs = 700;
        private const float VoleeSolPx = 6f;

        /// <summary>Le même plafond que le vent (RS.92).</summary>
        internal const int FeuillesMax = 48;

        /// <summary>
        /// ForceDesFeuilles divides the leaf count plus one half by this value, so 24 leaves give
        /// 24.5 / 24 ≈ 1.02 and the 48-leaf cap gives about 2.02.
        /// </summary>
        private const float FeuillesParForceDuVent = 24f;
        internal const float CimeBalancePx = 6f;

        /// <summary>
        /// Combien il faut de <see cref="Intersect.Client.Maps.Vent.Secouer"/> pour que le prochain
        /// loupe la porte : un demi-battement de plus que ce que le corps balance déjà, pour qu'il
        /// ne reparte pas d'où retombe le précédent.
        /// </summary>
        internal static float ForceDesFeuilles(int feuilles) => (feuilles + 0.5f) / FeuillesParForceDuVent;

        /// <summary>
        /// Ce qu'il faut de pousse pour qu'un battement suive le corps où il va. Dans les mêmes 6 px de
        /// balance que chez le souffle filmé.
        /// </summary>
        internal static float PousseeDeLaCime(float force)
        {
            // A force that is zero, negative, NaN or infinite falls back to a push of 1; the
            // negated comparison also catches NaN, which fails every comparison.
            if (!(force > 0f) || !float.IsFinite(force))
            {
                return 1f;
            }

            // Dividing by the force keeps the sway at CimeBalancePx: force 1 gives 6 / 3.45 ≈
            // 1.74, and force 2.02 gives about 0.86.
            return CimeBalancePx / (BalanceParForceDuVentPx * force);
        }

        /// <summary>
        /// Sway in pixels per unit of wind force; PousseeDeLaCime divides by it.
        /// </summary>
        internal const float BalanceParForceDuVentPx = 3.45f;

        /// <summary>
        /// Offsets of the point handed to Vent.Secouer and of the leaf area used when the wind does
        /// not take the shake: 16 px beyond the body radius and 56 px up, 48 px wide and 28 px
        /// deep.
        /// </summary>
        private const float SecouerAuDelaPx = 8f;
        private const float SecouerHautPx = 8f;
        private const float CimeAuDelaPx = 16f;
        private const float CimeHautPx = 56f;
        private const float CimeLargePx = 48f;
        private const float CimeEpaisPx = 28f;
        /// <summary>
        /// Leaf grains fall slowly for 1.7 s, land 2 to 16 px below the feet and stay for 4 s.
        /// </summary>
        private const float FeuilleOuvert = 2f;
        private const float FeuilleVMin = 10f;
        private const float FeuilleVMax = 24f;
        private const float FeuilleGravite = 110f;
        private const int FeuilleVolMs = 1_700;
        private const float FeuilleSolPx = 2f;
        private const float FeuilleSolLargePx = 14f;
        private const int FeuilleResteMs = 4_000;

        /// <summary>
        /// Capacity of Suites; past it, Ajouter drops the oldest series.
        /// </summary>
        internal const int SuitesMax = 16;
        /// <summary>
        /// Extra gap beyond the two body radii within which LAutreCorps accepts a neighbour.
        /// </summary>
        private const float CorpsVoisinPx = 12f;

        private static readonly Color Lueur = Ton(0xFFD24A);
        /// <summary>
        /// Palettes of four colours each, handed whole to Effets.Grains.
        /// </summary>
        private static readonly Color[] TonsDeLEcorce = [Ton(0x7D4425), Ton(0xAC8773), Ton(0x58301A), Ton(0xD3BFB5)];
        private static readonly Color[] TonsDeLaPierre = [Ton(0x906A66), Ton(0xBCA6A3), Ton(0x624845), Ton(0xE3DAD9)];
        private static readonly Color[] TonsDeLaRoche = [Ton(0x974929), Ton(0xBF8E7A), Ton(0x5B2C19), Ton(0xDEC5BB)];

        /// <summary>
        /// Ground palettes that TonsDuSol picks for materials whose line carries no colours of its
        /// own.
        /// </summary>
        private static readonly Color[] TonsDuSable = [Ton(0xD9B09D), Ton(0xEDD9D0), Ton(0x7A4C37), Ton(0xD9B09D)];

        private static readonly Color[] TonsDeLHerbe = [Ton(0xA1935D), Ton(0x786418), Ton(0x544611), Ton(0xA1935D)];

        internal static readonly Color[] TonsDesFeuilles =
            [Ton(0xC8E070), Ton(0xE8E8A0), Ton(0x9BD84A), Ton(0xF0D860)];

        /// <summary>
        /// Shared generator behind Tirage.
        /// </summary>
        private static readonly System.Random Hasard = new System.Random();
        /// <summary>
        /// Pending stops in arrival order, oldest first; Noter appends at the end and evicts from
        /// the front.
        /// </summary>
        private static readonly List<ChocDu> ChocsDus = [];
        /// <summary>
        /// Delayed effect series, leaves or cliff rubble, that SuivreLesSuites releases lot by lot.
        /// </summary>
        private static readonly List<Suite> Suites = [];

        internal readonly partial record struct LigneDeChoc
        {
            /// <summary>
            /// Stores each argument in the property of the same name; Tons may be null, and Jouer
            /// then uses the ground palette.
            /// </summary>
            public LigneDeChoc(
                string Bande,
                float Echelle,
                int Eclats,
                Color[] Tons,
                int ArretMs,
                float SecoussePx,
                ApresLeChoc Apres,
                int Gravats
            )
            {
                this.Bande = Bande;
                this.Echelle = Echelle;
                this.Eclats = Eclats;
                this.Tons = Tons;
                this.ArretMs = ArretMs;
                this.SecoussePx = SecoussePx;
                this.Apres = Apres;
                this.Gravats = Gravats;
            }

            public string Bande { get; init; }
            public float Echelle { get; init; }
            public int Eclats { get; init; }
        }

        /// <summary>
        /// Read-only view that is the list itself, so it reflects later additions and removals.
        /// </summary>
        internal static IReadOnlyList<ChocDu> Dus => ChocsDus;
        internal static int SuitesEnCours => Suites.Count;

        /// <summary>
        /// Empties both pending lists, so queued stops and lots still waiting to fall are never
        /// played.
        /// </summary>
        internal static void Oublier()
        {
            ChocsDus.Clear();
            Suites.Clear();
        }

        /// <summary>
        /// Relies on Arbre through Petit being contiguous in the enum; Mur is Corps, so it lies in
        /// this range.
        /// </summary>
        internal static bool SeVoit(MatiereDArret matiere) => matiere is >= MatiereDArret.Arbre and <= MatiereDArret.Petit;

        /// <summary>
        /// A material plays when it is visible and either the stop did damage or
        /// HeritageRegles.PartDuDecor for it is not above zero; a zero-damage stop on scenery with
        /// a positive share therefore stays silent.
        /// </summary>
        internal static bool SeJoue(MatiereDArret matiere, long valeur) =>
            SeVoit(matiere) && (valeur > 0 || !(HeritageRegles.PartDuDecor(matiere) > 0));

        internal static LigneDeChoc Ligne(MatiereDArret matiere)
        {
            var options = Options.Instance.Combat.Heritage.DecorVu;
            // After the burst, Arbre shakes its canopy, Rocher drops rubble at its foot, Falaise
            // schedules falling rubble, and Petit and Mur do nothing more; any other material
            // yields the default line with a null band and zero counts.
            return matiere switch
            {
                MatiereDArret.Arbre => new LigneDeChoc(
                    BandeEcorce,
                    1f,
                    EclatsArbre,
                    TonsDeLEcorce,
                    Arret(options.ArretArbreMs),
                    Secousse(options.SecousseArbreDixiemes),
                    ApresLeChoc.Cime,
                    0
                ),
                MatiereDArret.Rocher => new LigneDeChoc(
                    BandePierre,
                    1f,
                    EclatsRocher,
                    TonsDeLaPierre,
                    Arret(options.ArretRocherMs),
                    Secousse(options.SecousseRocherDixiemes),
                    ApresLeChoc.GravatsAuPied,
                    GravatsRocher
                ),
                MatiereDArret.Falaise => new LigneDeChoc(
                    BandeRoche,
                    EchelleFalaise,
                    EclatsFalaise,
                    TonsDeLaRoche,
                    Arret(options.ArretFalaiseMs),
                    Secousse(options.SecousseFalaiseDixiemes),
                    ApresLeChoc.GravatsQuiTombent,
                    GravatsFalaise
                ),
                MatiereDArret.Petit => new LigneDeChoc(
                    BandePierre,
                    1f,
                    EclatsPetit,
                    null,
                    Arret(options.ArretPetitMs),
                    SecoussePetitPx,
                    ApresLeChoc.Rien,
                    0
                ),
                MatiereDArret.Mur => new LigneDeChoc(null, 1f, EclatsCorps, null, Arret(options.ArretPetitMs), SecoussePetitPx, ApresLeChoc.Rien, 0),
                _ => default,
            };
        }

        /// <summary>
        /// Keeps the configured hit-stop within 0 to 400 ms, so a negative value means none and
        /// 1000 becomes 400.
        /// </summary>
        private static int Arret(int ms) => Math.Clamp(ms, 0, ArretMaxMs);

        /// <summary>
        /// Configuration holds tenths of a pixel: 35 gives 3.5 px, 200 gives 20, which is clamped
        /// to 12, and negatives give 0.
        /// </summary>
        private static float Secousse(int dixiemes) => Math.Clamp(dixiemes / 10f, 0f, SecousseMaxPx);

        /// <summary>
        /// Grass colours where Meteo.EstHerbe reports grass at the point, sand colours everywhere
        /// else.
        /// </summary>
        internal static Color[] TonsDuSol(float x, float y) =>
            Intersect.Client.Maps.Meteo.EstHerbe(x, y) ? TonsDeLHerbe : TonsDuSable;

        /// <summary>
        /// Splits a 0xRRGGBB value into its three bytes with shifts and masks and builds a Color
        /// with 255 as the first component.
        /// </summary>
        private static Color Ton(int rvb) => new(255, (rvb >> 16) & 255, (rvb >> 8) & 255, rvb & 255);

        internal static void SurGlissade(Entity entite, Dash glissade)
        {
            var matiere = glissade.ArretHeritage;
            // Stops that SeJoue rejects are dropped before any direction is computed.
            if (!SeJoue(matiere, glissade.DegatsDArretHeritage))
            {
                return;
            }

            // The stop direction is the dash's own motion, from its start offset to its end
            // offset.
            var (fx, fy) = glissade.StartOffset;
            var (ox, oy) = glissade.EndOffset;
            // A dash shorter than half a pixel gives no usable direction, so the author-to-target
            // direction is used instead.
            if (!Unitaire(ox - fx, oy - fy, out var sensX, out var sensY))
            {
                (sensX, sensY) = SensDepuis(glissade.AuteurId, entite);
            }

            // Dated at the dash's EndsAt so JouerLesChocsDus holds it until the entity reaches the
            // obstacle; keeping the dash lets an interrupted dash be detected.
            Noter(new ChocDu(entite, glissade, glissade.EndsAt, matiere, sensX, sensY, glissade.DegatsDArretHeritage, glissade.AuteurId));
        }

        internal static void SurArret(Entity entite, EchangePacket paquet)
        {
            // The packet's Index carries the material code as a number.
            var matiere = (MatiereDArret)paquet.Index;
            if (!SeJoue(matiere, paquet.Valeur))
            {
                return;
            }

            // No motion is known here, so the direction comes from the other entity's position or
            // from the target's facing.
            var (sensX, sensY) = SensDepuis(paquet.AutreId, entite);
            // Dated now and tied to no dash, so it plays on the next JouerLesChocsDus call.
            Noter(new ChocDu(entite, null, Timing.Global.Milliseconds, matiere, sensX, sensY, paquet.Valeur, paquet.AutreId));
        }

        private static void Noter(ChocDu choc)
        {
            // Bounded queue: at 32 entries the oldest stop is dropped to make room.
            if (ChocsDus.Count >= DusMax)
            {
                ChocsDus.RemoveAt(0);
            }

            ChocsDus.Add(choc);
        }

        /// <summary>Joue les arrivées venues, et oublie les trop vieilles.</summary>
        internal static int JouerLesChocsDus() => JouerLesChocsDus(Timing.Global.Milliseconds);

        internal static int JouerLesChocsDus(long maintenant)
        {
            var joue = 0;
            // The index advances only when an entry stays; a removal keeps i in place so the next
            // entry is not skipped.
            for (var i = 0; i < ChocsDus.Count;)
            {
                var choc = ChocsDus[i];
                if (EstPerdu(choc))
                {
                    ChocsDus.RemoveAt(i);
                    continue;
                }

                var heure = choc.Heure;
                // A stop that is still early waits, unless it belongs to a dash the entity is no
                // longer running; in that case it plays at once rather than at the planned end.
                if (maintenant < heure && (choc.Glissade == null || choc.Entite.Dashing == choc.Glissade))
                {
                    i++;
                    continue;
                }

                // Due entries leave the queue whether or not they play, and one more than PerimeMs
                // late is discarded: due at 1000 with now at 3100, it is 2100 ms late and never
                // shown.
                ChocsDus.RemoveAt(i);
                if (maintenant - heure <= PerimeMs)
                {
                    Jouer(choc.Entite, choc.Matiere, choc.SensX, choc.SensY, choc.Valeur, choc.AuteurId, maintenant, choc.Gele);
                    joue++;
                }
            }

            // Suites advance on the same clock after the stops, so a leaf series that Jouer just
            // added with Debut equal to now releases its first lot in this same call.
            SuivreLesSuites(maintenant);

            // Counts only the stops actually played, not those discarded.
            return joue;
        }

        private static bool EstPerdu(ChocDu choc)
        {
            var entite = choc.Entite;
            // An entry is lost when its entity is disposed, is no longer listed, or has been
            // replaced under its id by another object.
            if (entite.IsDisposed || !Globals.Entities.TryGetValue(entite.Id, out var connu) || connu != entite)
            {
                return true;
            }

            // A dash stop is also lost when the entity began dying more than 80 ms before the
            // dash's server end; a death within that tolerance still shows the stop.
            return entite.IsDying && choc.Glissade != null && entite.DyingAt < choc.Glissade.FinAuServeur - MortEnVolToleranceMs;
        }

        internal static void Jouer(
            Entity entite,
            MatiereDArret matiere,
            float sensX,
            float sensY,
            long valeur,
            Guid auteurId,
            long maintenant,
            bool gele = true
        )
        {
            // Nothing is drawn for materials outside the visible range or when the entity's map is
            // not loaded.
            if (!SeVoit(matiere) || !Pieds(entite, out var piedsX, out var piedsY))
            {
                return;
            }

            var ligne = Ligne(matiere);
            var o = Options.Instance.Combat.Heritage.DecorVu;
            var rayon = entite.RayonDuCorps;
            // The origin is the body's edge along the stop direction, raised 16 px: with radius 10
            // and direction (1, 0) it sits 10 px right of the feet and 16 px above them.
            var ox = piedsX + sensX * rayon;
            var oy = piedsY - HauteurDuChocPx + sensY * rayon;
            // Mur has no band, so it shows only grains and body effects.
            if (ligne.Bande != null)
            {
                Effets.Bande(ligne.Bande, ox, oy, sensX, sensY, CoucheDEffet.SousLesCimes, ligne.Echelle);
            }

            var tons = ligne.Tons ?? TonsDuSol(piedsX, piedsY);
            // Angle opposite the stop direction, so grains fly back from the obstacle: direction
            // (1, 0) gives ±π.
            var angle = MathF.Atan2(-sensY, -sensX);
            Effets.Grains(
                ox,
                oy,
                ligne.Eclats,
                angle,
                EclatsOuvert,
                EclatsVMin,
                EclatsVMax,
                EclatsGravite,
                EclatsVolMs,
                tons,
                false,
                piedsY + EclatsSolPx,
                o.EclatsVieMs
            );

            switch (ligne.Apres)
            {
                // Trees shake their canopy, either through the wind or through a delayed leaf
                // series.
                case ApresLeChoc.Cime:
                    SecouerLaCime(ox, piedsX, piedsY, sensX, sensY, rayon, maintenant);
                    break;
                // Boulders throw a second, slower burst from 8 px back and 6 px above the feet,
                // landing 5 px below them.
                case ApresLeChoc.GravatsAuPied:
                    Effets.Grains(
                        ox - sensX * GravatsReculPx,
                        piedsY - GravatsHautPx,
                        ligne.Gravats,
                        angle,
                        GravatsOuvert,
                        GravatsVMin,
                        GravatsVMax,
                        GravatsGravite,
                        GravatsVolMs,
                        tons,
                        false,
                        piedsY + GravatsSolPx,
                        o.EclatsVieMs
                    );
                    break;
                // Cliffs schedule rubble in three lots, and the remainder of the division goes to
                // the first lot, so 22 grains give 8, 7 and 7.
                case ApresLeChoc.GravatsQuiTombent:
                    Ajouter(
                        new Suite
                        {
                            Genre = GenreDeSuite.Gravats,
                            Debut = maintenant + VoleeDebutMs,
                            PasMs = VoleePasMs,
                            Lots = Volees,
                            ParLot = ligne.Gravats / Volees,
                            EnPlus = ligne.Gravats % Volees,
                            X = piedsX,
                            Y = piedsY,
                            SolY = piedsY,
                            ResteMs = o.EclatsVieMs,
                        }
                    );
                    break;
            }

            // Damage numbers appear only for a positive amount; a zero-damage visible stop still
            // gets every other effect.
            if (valeur > 0)
            {
                Chiffres.Decor(entite, valeur, matiere, sensX, sensY);
            }

            // Each played stop whitens the struck body and squashes it for 160 ms.
            Blanchir(entite, maintenant);
            Heritage.Corps.Ecraser(entite, EcraseMs);
            // Here the wall is another body, so the nearest one in front is whitened as well.
            if (matiere == MatiereDArret.Mur)
            {
                var autre = LAutreCorps(entite, piedsX, piedsY, sensX, sensY);
                if (autre != null)
                {
                    Blanchir(autre, maintenant);
                }
            }

            KiLight.AddFlash(ox, oy, Lueur, true);
            var moi = Globals.Me;
            // Hit-stop and camera shake happen only for the local player's own stops; other
            // clients see the effect without the camera feedback.
            if (moi != null && auteurId == moi.Id)
            {
                // gele lets a caller skip the freeze while keeping the shake.
                if (gele && ligne.ArretMs > 0)
                {
                    CombatFeedback.HitStop(ligne.ArretMs);
                }

                // The configured shake duration is capped at 1000 ms, and zero or a negative value
                // disables the shake.
                var amplitudeMs = Math.Min(o.SecousseMs, SecousseMaxMs);
                if (ligne.SecoussePx > 0f && amplitudeMs > 0)
                {
                    CombatFeedback.StartShake(ligne.SecoussePx, amplitudeMs, sensX, sensY);
                }
            }

            Son.Jouer(entite, matiere);
        }

        private static void Blanchir(Entity entite, long maintenant)
        {
            // Sets a deadline rather than a duration; a later stop overwrites it with its own
            // deadline.
            entite.HitWhiteUntil = maintenant + Math.Min(BlancMs, BlancAffichableMs);
        }

        private static void SecouerLaCime(
            float ox,
            float piedsX,
            float piedsY,
            float sensX,
            float sensY,
            float rayon,
            long maintenant
        )
        {
            var o = Options.Instance.Combat.Heritage.DecorVu;
            // The leaf count is capped at 48, and a zero or negative setting disables the canopy
            // effect.
            var nombre = Math.Min(o.Feuilles, FeuillesMax);
            if (nombre <= 0)
            {
                return;
            }

            // The point handed to the wind is 8 px above the feet, pushed vertically by the body
            // radius plus 8 px along the stop direction.
            var oy = piedsY - SecouerHautPx + sensY * (rayon + SecouerAuDelaPx);
            var force = ForceDesFeuilles(nombre);
            // When Vent.Secouer accepts the shake, the wind shows the leaves and no series is
            // queued.
            if (Intersect.Client.Maps.Vent.Secouer(ox, oy, force, PousseeDeLaCime(force)))
            {
                return;
            }

            // Otherwise one leaf per lot is spread over CimeMs: 600 ms and 12 leaves give a lot
            // every 50 ms, and integer division makes PasMs 0 when CimeMs is below the count, so
            // every leaf drops at once.
            Ajouter(
                new Suite
                {
                    Genre = GenreDeSuite.Feuilles,
                    Debut = maintenant,
                    PasMs = o.CimeMs / nombre,
                    Lots = nombre,
                    ParLot = 1,
                    X = piedsX + sensX * (rayon + CimeAuDelaPx),
                    Y = piedsY - CimeHautPx + sensY * (rayon + CimeAuDelaPx),
                    SolY = piedsY,
                    ResteMs = FeuilleResteMs,
                }
            );
        }

        /// <summary>
        /// L'autre corps, s'il est là : le mur s'applique à ceux qui se prennent.
        /// Le plus proche devant la cible, pour qu'on blanchisse celui qui a reçu.
        /// </summary>
        internal static Entity LAutreCorps(Entity entite, float piedsX, float piedsY, float sensX, float sensY)
        {
            Entity meilleur = null;
            float meilleureDist = float.MaxValue;
            // Only visible, living players and global entities count as neighbours.
            foreach (var autre in Globals.Entities.Values)
            {
                if (autre == null || autre == entite || autre.IsDisposed || autre.IsHidden || autre.IsDying || autre.Type is not (EntityType.GlobalEntity or EntityType.Player))
                {
                    continue;
                }

                if (!Pieds(autre, out var x, out var y))
                {
                    continue;
                }

                var dx = x - piedsX;
                var dy = y - piedsY;
                var dist = MathF.Sqrt(dx * dx + dy * dy);
                // A neighbour is kept only if it is close enough (two radii plus 12 px, e.g. 10 +
                // 10 + 12 = 32 px) and strictly ahead along the stop direction, which the positive
                // dot product checks.
                if (dist > entite.RayonDuCorps + autre.RayonDuCorps + CorpsVoisinPx || dx * sensX + dy * sensY <= 0f)
                {
                    continue;
                }

                // The nearest wins, and on a tie the first one found is kept.
                if (dist < meilleureDist)
                {
                    meilleureDist = dist;
                    meilleur = autre;
                }
            }

            return meilleur;
        }

        private static void Ajouter(Suite suite)
        {
            // At 16 series the oldest is dropped along with its remaining lots.
            if (Suites.Count >= SuitesMax)
            {
                Suites.RemoveAt(0);
            }

            Suites.Add(suite);
        }

        internal static int SuivreLesSuites(long maintenant)
        {
            var joues = 0;
            for (var i = 0; i < Suites.Count;)
            {
                var suite = Suites[i];
                // Releases every lot whose time has come, so a long frame catches up on several
                // lots in one call.
                while (suite.Faits < suite.Lots)
                {
                    // Lot n is due at Debut + n × PasMs, and the cast to long keeps the product
                    // from overflowing int.
                    var echeance = suite.Debut + suite.Faits * (long)suite.PasMs;
                    if (maintenant < echeance)
                    {
                        break;
                    }

                    // A lot more than 2000 ms late is counted as done without being shown.
                    if (maintenant - echeance <= PerimeMs)
                    {
                        Lacher(suite);
                        joues++;
                    }

                    suite.Faits++;
                }

                // A finished series is removed; unfinished ones stay and i moves on.
                if (suite.Faits >= suite.Lots)
                {
                    Suites.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }

            return joues;
        }

        private static void Lacher(Suite suite)
        {
            switch (suite.Genre)
            {
                // Each leaf lot appears at a random point up to 24 px either side of and up to 28
                // px above the series point, and lands 2 to 16 px below the feet.
                case GenreDeSuite.Feuilles:
                    Effets.Grains(
                        suite.X + (Tirage() - 0.5f) * CimeLargePx,
                        suite.Y - Tirage() * CimeEpaisPx,
                        suite.ParLot,
                        MathF.PI / 2,
                        FeuilleOuvert,
                        FeuilleVMin,
                        FeuilleVMax,
                        FeuilleGravite,
                        FeuilleVolMs,
                        TonsDesFeuilles,
                        true,
                        suite.SolY + FeuilleSolPx + Tirage() * FeuilleSolLargePx,
                        suite.ResteMs
                    );
                    break;
                // Rubble appears up to 25 px either side and 44 to 74 px above the feet, and only
                // the first lot (Faits 0) adds the remainder.
                case GenreDeSuite.Gravats:
                    Effets.Grains(
                        suite.X + (Tirage() - 0.5f) * VoleeLargePx,
                        suite.Y - VoleeHautPx - Tirage() * VoleeEpaisPx,
                        suite.ParLot + (suite.Faits == 0 ? suite.EnPlus : 0),
                        MathF.PI / 2,
                        VoleeOuvert,
                        VoleeVMin,
                        VoleeVMax,
                        VoleeGravite,
                        VoleeVolMs,
                        TonsDeLaRoche,
                        false,
                        suite.SolY + VoleeSolPx,
                        suite.ResteMs
                    );
                    break;
            }
        }

        /// <summary>
        /// A float in [0, 1) drawn from the shared generator.
        /// </summary>
        private static float Tirage() => (float)Hasard.NextDouble();

        internal static bool Pieds(Entity entite, out float x, out float y)
        {
            // Without a loaded map there is no screen position, so the outputs are zeroed and
            // callers skip the effect.
            if (!Intersect.Client.Maps.MapInstance.TryGet(entite.MapId, out var map) || map == null)
            {
                x = y = 0f;
                return false;
            }

            var tuile = Options.Instance.Map;
            // Horizontal centre and bottom edge of the entity's tile in world pixels, plus its
            // movement offset: with 32-px tiles, tile (3, 2) and no offset give map.X + 112 and
            // map.Y + 96.
            x = map.X + entite.X * tuile.TileWidth + entite.OffsetX + tuile.TileWidth / 2f;
            y = map.Y + entite.Y * tuile.TileHeight + entite.OffsetY + tuile.TileHeight;
            return true;
        }

        /// <summary>Un vecteur unitaire de deux composantes — non quand il est trop court ou pas fini.</summary>
        private static bool Unitaire(float x, float y, out float sensX, out float sensY)
        {
            var longueur = MathF.Sqrt(x * x + y * y);
            // The negated comparison also rejects NaN lengths, and (0.3, 0.3), with length ≈ 0.42,
            // is refused.
            if (!(longueur >= SensMinPx))
            {
                sensX = 0f;
                sensY = 0f;
                return false;
            }

            // For example, (3, 4) has length 5 and gives (0.6, 0.8).
            sensX = x / longueur;
            sensY = y / longueur;
            return true;
        }

        /// <summary>
        /// De l'attaquant vers nous, ou le sens d'en face si l'attaquant n'est plus là.
        /// </summary>
        private static (float, float) SensDepuis(Guid auteurId, Entity entite)
        {
            // This needs the author to be known and distinct from the target, both on loaded maps
            // and at least half a pixel apart.
            if (
                Globals.Entities.TryGetValue(auteurId, out var auteur)
                && auteur != null
                && auteur != entite
                && Pieds(auteur, out var ax, out var ay)
                && Pieds(entite, out var tx, out var ty)
                && Unitaire(tx - ax, ty - ay, out var x, out var y)
            )
            {
                return (x, y);
            }

            // The fallback is the negated vector that CorpsACorps.Vecteur returns for the facing;
            // if that is too short the result is (0, 0).
            var dos = CorpsACorps.Vecteur(entite.DirectionFacing);
            return Unitaire(-dos.Item1, -dos.Item2, out var dx, out var dy) ? (dx, dy) : (0f, 0f);
        }

        /// <summary>
        /// Maps the byte share from 0–255 onto 0–1 before delegating: 255 gives 1 and 128 about
        /// 0.502.
        /// </summary>
        internal static float Progression(float t, byte part) => Intersect.Framework.Core.Entities.HeritageRegles.Progression(t, part / 255f);
    }
}
