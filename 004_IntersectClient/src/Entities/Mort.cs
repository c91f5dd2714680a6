/*
 * Runs a client-side death sequence for player entities, keeping one Etat record per entity id in
 * a static table. Commencer creates or releases a record. After that, the per-frame callers (pose,
 * offset, alpha and the overlay drawers) each turn the record's age, measured from Debut on the
 * global clock, into a frame, offset, fade or effect, using the millisecond constants below.
 * One-shot effects fire through flags stored on the record. A record ends through Terminer,
 * through DessinerBlanc once the local player's white fade has lifted, or through pruning in
 * Nettoyer on the next start.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

public static class Mort
{
    /// <summary>
    /// Every time here is a record age in milliseconds: the body drops at 290, lies flat at 570,
    /// the halo appears at 1640, and the soul rises from 2140 to 3640.
    /// </summary>
    private const long ArretMs = 110;
    private const long RalentiMs = 1030;
    /// <summary>
    /// Used twice: as the slow-motion factor at the start, and in DessinerVoile as the fraction of
    /// the viewport's smaller side given to the dark edges.
    /// </summary>
    private const float Ralenti = 0.35f;
    private const long ReculFinMs = 290;
    /// <summary>
    /// Used in pixels both as the start shake strength and as the knock-back distance applied by
    /// Pose.
    /// </summary>
    private const float Recul = 3;
    private const long ATerreMs = 290;
    private const long APlatMs = 570;
    private const long SouffleMs = 1140;
    private const long GrisDeMs = 540;
    private const long GrisAMs = 1640;
    private const long AureoleMs = 1640;
    private const long AmeDeMs = 2040;
    private const long AmeMonteMs = 2140;
    private const long AmeFinMs = 3640;
    /// <summary>
    /// Total upward travel of the soul, in pixels.
    /// </summary>
    private const float Montee = 34;
    private const long BlancDeMs = 3140;
    private const long BlancAMs = 3840;
    private const long BlancTenuMs = 250;
    private const long BlancLeveMs = 700;
    /// <summary>
    /// If the body has not moved by this age, DessinerBlanc fixes the return time anyway.
    /// </summary>
    private const long SansRetourMs = 6000;
    private const long CorpsDeMs = 3640;
    private const long CorpsAMs = 4140;
    private const long FinAutreMs = 4600;
    private const long TenueMs = 700;
    /// <summary>
    /// A held record whose body has not moved is dropped by Oubliee after this much real time.
    /// </summary>
    private const long TenueMaxMs = 120000;

    /// <summary>
    /// One record per dying player, keyed by entity id; a new Commencer replaces the previous
    /// record, resetting all its flags.
    /// </summary>
    private static readonly Dictionary<Guid, Etat> Etats = [];

    // Sommet et axe de la silhouette, mesurés une fois par planche et par cadre.
    private static readonly Dictionary<(string texture, int x, int y, int width, int height), (int sommet, float centre)> Sommets = [];

    /// <summary>
    /// Cached halo texture; the flag below keeps a missing texture from being looked up again every
    /// frame.
    /// </summary>
    private static IGameTexture _aureole;
    private static bool _aureoleCherchee;

    /// <summary>
    /// Per-death state, created only by Commencer and read by every other method.
    /// </summary>
    private sealed class Etat
    {
        /// <summary>
        /// Instant from which age is counted; moved backwards on release so the age continues where
        /// it froze.
        /// </summary>
        public long Debut;
        /// <summary>
        /// Stays -1 until the first TryPose copies the row being drawn.
        /// </summary>
        public int Rangee = -1;
        /// <summary>
        /// Carte, X and Y record where the body lay at the start; Repose compares against them.
        /// </summary>
        public Guid Carte;
        public int X;
        public int Y;
        /// <summary>
        /// Only when health was already zero or less at the start does health above zero count as
        /// revival.
        /// </summary>
        public bool VieNulle;
        /// <summary>
        /// Zero until DessinerBlanc fixes it; after that, the instant the local player counts as
        /// returned.
        /// </summary>
        public long RetourA;
        /// <summary>
        /// One-shot flags, so the landing effects and the halo sound play once per record.
        /// </summary>
        public bool SolJoue;
        public bool AureoleJouee;
        /// <summary>
        /// True only for records started with etape 1; only these draw the blood puddle.
        /// </summary>
        public bool Ecrite;
        public bool Tenue;
        /// <summary>
        /// Zero until the first puddle draw after the body lies flat; that first draw stores the
        /// real time.
        /// </summary>
        public long FlaqueDebut;
    }

    /// <summary>
    /// Un corps tenu est oublié dès qu'il a quitté sa place, repris vie ou
    /// dépassé TenueMaxMs.
    /// </summary>
    private static bool Oubliee(Entity entity, Etat etat, long maintenant)
    {
        // Keeps the record unless it is held and either the body has moved or TenueMaxMs has
        // passed since Debut. The raw time is used here, because Age would stay frozen at TenueMs.
        if (!etat.Tenue || (!Repose(entity, etat) && maintenant - etat.Debut < TenueMaxMs))
        {
            return false;
        }

        // Also clears DyingAt and DeathDurationMs, so the entity leaves the death pose.
        Terminer(entity);

        return true;
    }

    /// <summary>
    /// Pendant que le corps est tenu, le temps s'arrête à TenueMs.
    /// </summary>
    private static long Age(Etat etat, long maintenant) => etat.Tenue
        ? Math.Min(maintenant - etat.Debut, TenueMs)
        : maintenant - etat.Debut;

    /// <summary>
    /// etape 0 starts a normal death, 1 starts a held death that also draws the puddle, and 2
    /// releases a held record without creating a new one.
    /// </summary>
    public static void Commencer(Entity entity, byte etape = 0)
    {
        if (entity is not Player || entity.IsDisposed)
        {
            return;
        }

        // Le corps tenu est relâché : la suite reprend après TenueMs.
        if (etape == 2)
        {
            if (Etats.TryGetValue(entity.Id, out var aRelacher) && aRelacher.Tenue)
            {
                // Example: a record released at 20000 gets Debut 19300, so its age resumes at 700,
                // the value it was frozen at, with no jump.
                aRelacher.Debut = Timing.Global.Milliseconds - TenueMs;
                aRelacher.Tenue = false;
            }

            return;
        }

        // Stale entries are pruned before the new record is added, so the new one is never the one
        // removed.
        Nettoyer();
        var maintenant = Timing.Global.Milliseconds;
        var etat = new Etat
        {
            Debut = maintenant,
            Carte = entity.MapId,
            X = entity.X,
            Y = entity.Y,
            VieNulle = entity.Vital[ (int)Vital.Health] <= 0,
            Ecrite = etape == 1,
            Tenue = etape == 1,
        };

        Etats[entity.Id] = etat;

        // Terminer resets these two entity fields again; DessinerBlanc clears DyingAt for the
        // local player.
        entity.DyingAt = maintenant;
        entity.DeathDurationMs = 4200;

        // The local player gets a hit stop, slow motion, a shake and a sound with no position;
        // other players get a map sound at their tile.
        if (entity == Globals.Me)
        {
            CombatFeedback.HitStop(ArretMs);
            CombatFeedback.SlowMotion(SouffleMs, Ralenti);
            CombatFeedback.StartShake(Recul, 320, 0, 0);
            Audio.AddGameSound("mort_coup", false);
        }
        else
        {
            Audio.AddMapSound("mort_coup.wav", entity.X, entity.Y, entity.MapId, false, 0, 12, entity);
        }
    }

    /// <summary>
    /// Le mort est couché tant qu'il n'est pas revenu.
    /// </summary>
    public static bool Gisant(Entity entity)
    {
        // The Count check skips the lookup when no one is dying. Revenu can only be true for the
        // local player, so other players stay lying until their record is removed.
        return Etats.Count > 0 && Etats.TryGetValue(entity.Id, out var etat) && !Revenu(entity, etat, Timing.Global.Milliseconds);
    }

    /// <summary>Il glisse à terre, genou dans la chute.</summary>
    public static bool AGenoux(Entity entity)
    {
        // True only in the window 290 ≤ age < 570, before the body lies flat.
        return Etats.Count > 0
            && Etats.TryGetValue(entity.Id, out var etat)
            && !Revenu(entity, etat, Timing.Global.Milliseconds)
            && Age(etat, Timing.Global.Milliseconds) is >= ATerreMs and < APlatMs;
    }

    /// <summary>Le corps est à terre et la planche de chute existe.</summary>
    public static bool Couche(Entity entity)
    {
        // False while the sprite sheet with the _mort suffix cannot be found, so callers fall back
        // to the normal sprite.
        return Etats.Count > 0
            && Etats.TryGetValue(entity.Id, out var etat)
            && !Revenu(entity, etat, Timing.Global.Milliseconds)
            && Age(etat, Timing.Global.Milliseconds) >= ATerreMs
            && PlancheDeChute(entity) is not null;
    }

    /// <summary>
    /// Goes from 255 down to 0 between ages 60 and 300, and is 0 when there is no record. Example:
    /// at age 180, Lisse returns 0.5, which gives 127.
    /// </summary>
    public static int Blanc(Entity entity)
    {
        if (!Etats.TryGetValue(entity.Id, out var etat))
        {
            return 0;
        }

        var age = Age(etat, Timing.Global.Milliseconds);

        return (int)(255 * (1 - Lisse(60, 300, age)));
    }

    /// <summary>
    /// La planche _mort est une feuille à trois trames par rangée, une rangée
    /// par direction.
    /// </summary>
    public static bool TryPose(Entity entity, int row, ref IGameTexture texture, ref FloatRect source)
    {
        // Returning false means the caller keeps its own texture and source rectangle unchanged.
        if (Etats.Count == 0 || !Etats.TryGetValue(entity.Id, out var etat))
        {
            return false;
        }

        // Other players who are no longer dying on the entity side lose their record at once.
        if (entity != Globals.Me && !entity.IsDying)
        {
            Terminer(entity);

            return false;
        }

        var maintenant = Timing.Global.Milliseconds;

        if (Oubliee(entity, etat, maintenant))
        {
            return false;
        }

        // Set before the Revenu check, so the direction is known even if this pass draws nothing.
        if (etat.Rangee < 0)
        {
            // La direction du corps est celle du premier rendu, fixée une fois pour toutes.
            etat.Rangee = row;
        }

        if (Revenu(entity, etat, maintenant))
        {
            return false;
        }

        var age = Age(etat, maintenant);

        // The landing fires on the first pose drawn at or after 570, even if that frame comes
        // late.
        if (!etat.SolJoue && age >= APlatMs)
        {
            etat.SolJoue = true;
            Chute(entity);
        }

        // The halo sound plays once at 1640, whether or not the halo texture exists.
        if (!etat.AureoleJouee && age >= AureoleMs)
        {
            etat.AureoleJouee = true;

            if (entity == Globals.Me)
            {
                Audio.AddGameSound("mort_aureole", false);
            }
            else
            {
                Audio.AddMapSound("mort_aureole.wav", entity.X, entity.Y, entity.MapId, false, 0, 10, entity);
            }
        }

        // Before 290, or with no death sheet, the normal walking sprite is still drawn.
        if (age < ATerreMs || PlancheDeChute(entity) is not { } planche)
        {
            return false;
        }

        // Frame 0 covers 290–569, frame 1 covers 570–1139, and frame 2 holds from 1140 on.
        var trame = age < APlatMs ? 0 : age < SouffleMs ? 1 : 2;
        var largeur = planche.Width / 3f;
        // Example: a 96×128 sheet with 4 directions gives 32×32 cells; row 2 at age 800 maps to
        // the source rectangle (32, 64, 32, 32).
        var hauteur = planche.Height / (float) Math.Max(1, Options.Instance.Sprites.Directions);

        texture = planche;
        source = new FloatRect(
            trame * largeur,
            Math.Clamp(etat.Rangee, 0, 3) * hauteur,
            largeur,
            hauteur
        );

        return true;
    }

    /// <summary>
    /// Le corps touche le sol : poussière, secousse et bruit de chute.
    /// </summary>
    private static void Chute(Entity entity)
    {
        // Dust is spawned for every player; the shake and the sound without position are for the
        // local player only.
        Echanges.Poussiere(entity, 4, 1.2f);

        if (entity == Globals.Me)
        {
            CombatFeedback.StartShake(1.2f, 90, 0, 1);
            Audio.AddGameSound("mort_sol", false);
        }
        else
        {
            Audio.AddMapSound("mort_sol.wav", entity.X, entity.Y, entity.MapId, false, 0, 10, entity);
        }
    }

    /// <summary>
    /// Le corps recule de quelques pixels selon sa direction.
    /// </summary>
    public static FloatRect Pose(Entity entity, FloatRect destination)
    {
        // After the return, the body is drawn at its plain position.
        if (Etats.Count == 0 || !Etats.TryGetValue(entity.Id, out var etat)
            || etat.RetourA > 0 && Timing.Global.Milliseconds >= etat.RetourA)
        {
            return destination;
        }

        // Eases from 0 to 1 between ages 110 and 290. Example: at age 200 the factor is 0.5, so
        // the offset is 1.5 px, which MathF.Round turns into 2.
        var prochaine = Lisse(ArretMs, ReculFinMs, Age(etat, Timing.Global.Milliseconds));

        (float dx, float dy) = etat.Rangee switch
        {
            1 => (Recul, 0f),
            2 => (-Recul, 0f),
            3 => (0f, Recul),
            _ => (0f, -Recul),
        };

        // Row 1 moves right, row 2 left, row 3 down, and any other row, including -1 before the
        // first pose, moves up.
        return destination with
        {
            X = destination.X + MathF.Round(dx * prochaine),
            Y = destination.Y + MathF.Round(dy * prochaine),
        };
    }

    /// <summary>Les autres morts s'effacent ; le joueur local ne s'efface jamais.</summary>
    public static int Alpha(Entity entity, int alpha)
    {
        // The local player's alpha is never changed here; DessinerBlanc ends that record instead.
        if (!Etats.TryGetValue(entity.Id, out var etat) || entity == Globals.Me)
        {
            return alpha;
        }

        var age = Age(etat, Timing.Global.Milliseconds);

        // At 4600 the record of another player ends, and the entity is drawn normally again.
        if (age >= FinAutreMs)
        {
            Terminer(entity);

            return alpha;
        }

        // Fades out between 3640 and 4140. Example: at age 3890 the alpha is halved.
        return (int) (alpha * (1 - Lisse(CorpsDeMs, CorpsAMs, age)));
    }

    /// <summary>
    /// L'âme qui s'élève du corps et l'auréole qui la suit, dessinées à part.
    /// </summary>
    public static void DessinerAme(Entity entity, IGameTexture planche, FloatRect source, FloatRect corps, int alpha)
    {
        if (Etats.Count == 0 || !Etats.TryGetValue(entity.Id, out var etat) || planche is null || alpha <= 0)
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;
        var age = Age(etat, maintenant);

        // Nothing is drawn before 1640, after the return, or without a death sheet.
        if (age < AureoleMs || etat.RetourA > 0 && maintenant >= etat.RetourA || PlancheDeChute(entity) is null)
        {
            return;
        }

        // Other players' effects fade with their body; the local player's effects keep full
        // strength.
        var flottant = entity == Globals.Me ? 1f : 1 - Lisse(CorpsDeMs, CorpsAMs, age);

        if (flottant <= 0)
        {
            return;
        }

        var pixel = Graphics.Renderer?.WhitePixel;
        var centreX = corps.X + corps.Width / 2;
        // nez is the bottom edge of the drawn body; the soul and its sparks are placed from it.
        var nez = corps.Y + corps.Height;
        // Rises 0 to 34 px with an ease-out between 2140 and 3640.
        var monte = Sortie(Lisse(AmeMonteMs, AmeFinMs, age)) * Montee;
        // The soul fades in over 2040–2340 and fades out over 3040–3640; the smaller of the two
        // curves wins.
        var spectre = age < AmeDeMs
            ? 0f
            : MathF.Min(Lisse(AmeDeMs, AmeDeMs + 300, age), 1 - Lisse(AmeDeMs + 1000, CorpsDeMs, age));
        // The soul uses the idle sheet's top-left cell at the size of the current frame, falling
        // back to the death sheet.
        var pose = PlancheDe(entity, "_idle.png") ?? planche;
        var couche = new FloatRect(0, 0, source.Width, source.Height);
        var gauche = MathF.Round(centreX - source.Width / 2);
        var haut = MathF.Round(nez - source.Height - monte);

        if (spectre > 0)
        {
            // A wider mask is drawn first, 1 px up and left and at lower strength, as a glow
            // behind the main mask.
            if (KiCharge.MaskOf(pose, couche, 1) is { } lueur)
            {
                Graphics.DrawGameTexture(
                    lueur,
                    new FloatRect(0, 0, lueur.Width, lueur.Height),
                    new FloatRect(gauche - 1, haut - 1, lueur.Width, lueur.Height),
                    Teinte(255, 255, 255, 0.28f * spectre * flottant),
                    blendMode: GameBlendModes.Add
                );
            }

            if (KiCharge.MaskOf(pose, couche, 0) is { } masque)
            {
                Graphics.DrawGameTexture(
                    masque,
                    new FloatRect(0, 0, masque.Width, masque.Height),
                    new FloatRect(gauche, haut, masque.Width, masque.Height),
                    Teinte(255, 255, 255, 0.72f * spectre * flottant),
                    blendMode: GameBlendModes.Add
                );
            }

            if (pixel is not null)
            {
                // Fourteen sparks. Hasard gives each one a fixed delay between 2040 and 3340, a
                // lifetime between 700 and 1200 and a fixed drift, so they repeat the same way
                // every frame.
                for (var i = 0; i < 14; i++)
                {
                    var decalage = AmeDeMs + Hasard(i + 400) * 1300;
                    var duree = 700 + Hasard(i + 420) * 500;
                    var age1 = age - decalage;

                    if (age1 < 0 || age1 > duree)
                    {
                        continue;
                    }

                    var dx = centreX + (Hasard(i + 440) * 2 - 1) * 12;
                    // Each spark rises between 0.016 and 0.026 px per ms of its own age, and sways
                    // ±1.5 px.
                    var y = nez - 6 - age1 * (0.016f + Hasard(i + 460) * 0.010f);

                    Graphics.DrawGameTexture(
                        pixel,
                        new FloatRect(0, 0, 1, 1),
                        new FloatRect(MathF.Round(dx + MathF.Sin(age1 / 180 + i) * 1.5f), MathF.Round(y), 1, 1),
                        i % 2 == 0
                            ? Teinte(207, 230, 255, 0.9f * (1 - age1 / duree) * spectre * flottant)
                            : Teinte(255, 255, 255, 0.9f * (1 - age1 / duree) * spectre * flottant),
                        blendMode: GameBlendModes.Add
                    );
                }
            }
        }

        // Without the halo texture, the remaining steps are skipped.
        if (Aureole() is not { } nappe)
        {
            return;
        }

        // L'auréole part du sommet du corps couché et rejoint celui de l'âme.
        var depart = Sommet(planche, source);
        var final = Sommet(pose, couche);
        var progres = Lisse(AmeDeMs, AmeDeMs + 300, age);
        // When progres is 0, the halo sits over the lying body's top; when it is 1, it sits over
        // the risen soul's top, which Montee keeps moving upward.
        var ameX = corps.X + depart.centre + (gauche + final.centre - corps.X - depart.centre) * progres;
        var ameY = corps.Y + depart.sommet + (haut + final.sommet - corps.Y - depart.sommet) * progres;

        // Rounding the sine gives a bob of -1, 0 or 1 px every few hundred ms.
        var pendule = MathF.Round(MathF.Sin(age / 420f));

        // The halo fades in over 1640–1940 and fades out with the soul from 3040 to 3640.
        var entree = Lisse(GrisAMs, GrisAMs + 300, age);
        var depourvu = age < AmeDeMs ? 1f : 1 - Lisse(AmeDeMs + 1000, CorpsDeMs, age);

        Graphics.DrawGameTexture(
            nappe,
            new FloatRect(0, 0, nappe.Width, nappe.Height),
            new FloatRect(
                MathF.Round(ameX - nappe.Width / 2f),
                MathF.Round(ameY - nappe.Height - 2 + pendule),
                nappe.Width,
                nappe.Height
            ),
            Teinte(255, 255, 255, entree * depourvu * flottant),
            blendMode: GameBlendModes.Add
        );

        // Four sparks open outward from 1640 until 2090: trace reaches 1 at 2090, the radius grows
        // from 4 to 10 px, and the alpha falls to 0.
        if (pixel is not null && age < AmeDeMs + 50)
        {
            var trace = (age - GrisAMs) / 450f;

            for (var k = 0; k < 4; k++)
            {
                var angle = k * MathF.PI / 2 + 0.6f;
                var rayon = 4 + trace * 6;

                Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    new FloatRect(
                        MathF.Round(ameX + MathF.Cos(angle) * rayon),
                        MathF.Round(ameY - 4 + MathF.Sin(angle) * rayon * 0.6f),
                        1, 1
                    ),
                    Teinte(255, 246, 200, (1 - trace) * 0.9f * flottant),
                    blendMode: GameBlendModes.Add
                );
            }
        }
    }

    /// <summary>
    /// Le voile gris sur la vue du monde, avec ses bords assombris, pendant
    /// la mort du joueur local.
    /// </summary>
    public static void DessinerVoile()
    {
        // Only the local player's death draws the veil, and only when the renderer has a white
        // pixel.
        if (Globals.Me is not { } moi || Etats.Count == 0 || !Etats.TryGetValue(moi.Id, out var etat)
            || Graphics.Renderer?.WhitePixel is not { } pixel)
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;

        if (etat.RetourA > 0 && maintenant >= etat.RetourA)
        {
            return;
        }

        var age = Age(etat, maintenant);
        // The grey rises from 0 to full strength between 540 and 1640.
        var alpha = Lisse(GrisDeMs, GrisAMs, age);

        if (alpha <= 0)
        {
            return;
        }

        var vue = Graphics.WorldViewport;

        Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), vue, Teinte(112, 112, 118, 0.5f * alpha), blendMode: GameBlendModes.Add);
        Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), vue, Teinte(0, 0, 0, 0.18f * alpha), blendMode: GameBlendModes.Add);

        // The darker edges are optional; without the texture, only the flat tint is drawn.
        if (Globals.ContentManager.GetTexture(TextureType.Misc, "pv_bord_cote.png") is { } cote)
        {
            LowHealth.DrawSoftEdges(cote, vue, MathF.Min(vue.Width, vue.Height) * Ralenti, Teinte(0, 0, 0, 0.6f * alpha));
        }
    }

    /// <summary>
    /// Le fondu au blanc sur tout l'écran jusqu'au retour du joueur local,
    /// puis sa levée une fois les cartes reçues.
    /// </summary>
    public static void DessinerBlanc()
    {
        if (Globals.Me is not { } moi || Etats.Count == 0 || !Etats.TryGetValue(moi.Id, out var etat))
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;

        // A forgotten held record draws no white and is already removed.
        if (Oubliee(moi, etat, maintenant))
        {
            return;
        }

        var age = Age(etat, maintenant);

        // Le retour est acquis quand le corps a bougé ou après SansRetourMs.
        if (etat.RetourA == 0 && (Repose(moi, etat) || age >= SansRetourMs))
        {
            // Never earlier than Debut + 3840, so the fade to white always completes. Example: a
            // body that moves at age 1000 returns at Debut + 3840.
            etat.RetourA = Math.Max(maintenant, etat.Debut + BlancAMs);
        }

        float apparition;

        // Fades to white between 3140 and 3840.
        if (etat.RetourA == 0 || maintenant < etat.RetourA)
        {
            apparition = Lisse(BlancDeMs, BlancAMs, age);
        }
        else
        {
            // Clearing DyingAt at the return lets the entity's own death handling stop.
            if (moi.DyingAt != 0)
            {
                moi.DyingAt = 0;
            }

            // Le blanc reste tant que les cartes manquent, trois secondes au plus.
            var attente = Globals.NeedsMaps && maintenant - etat.RetourA < 3000 ? 0 : 1;
            // Example: with RetourA at 10000 and maps ready, the white lifts between 10250 and
            // 10950.
            var effacement = Lisse(etat.RetourA + BlancTenuMs, etat.RetourA + BlancTenuMs + BlancLeveMs, maintenant) * attente;
            apparition = 1 - effacement;

            // The local player's record ends only here, once the white has fully lifted.
            if (effacement >= 1)
            {
                Etats.Remove(moi.Id);

                return;
            }
        }

        if (apparition <= 0 || Graphics.Renderer?.WhitePixel is not { } pixel)
        {
            return;
        }

        Graphics.DrawGameTexture(
            pixel,
            new FloatRect(0, 0, 1, 1),
            Graphics.CurrentView,
            Teinte(255, 255, 255, apparition),
            blendMode: GameBlendModes.Add
        );
    }

    /// <summary>
    /// Le joueur local est revenu : l'instant du retour est passé.
    /// </summary>
    private static bool Revenu(Entity entity, Etat etat, long maintenant) =>
        entity == Globals.Me && etat.RetourA > 0 && maintenant >= etat.RetourA;

    /// <summary>
    /// Le corps a changé de carte, s'est éloigné de plus d'une case ou a
    /// repris vie.
    /// </summary>
    private static bool Repose(Entity entity, Etat etat) =>
        entity.MapId != etat.Carte
        || Math.Abs(entity.X - etat.X) + Math.Abs(entity.Y - etat.Y) > 1
        || etat.VieNulle && entity.Vital[(int) Vital.Health] > 0;

    /// <summary>
    /// La flaque de sang sous le corps : elle s'étale une fois le corps à plat.
    /// </summary>
    public static void DessinerFlaque(Entity entity, FloatRect corps)
    {
        // Only records started with etape 1 draw the puddle.
        if (Etats.Count == 0 || !Etats.TryGetValue(entity.Id, out var etat) || !etat.Ecrite)
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;

        if (etat.RetourA > 0 && maintenant >= etat.RetourA)
        {
            return;
        }

        // The spread starts from the real time of the first draw after 570; the age freeze does
        // not affect it.
        if (etat.FlaqueDebut == 0)
        {
            if (Age(etat, maintenant) < APlatMs)
            {
                return;
            }

            etat.FlaqueDebut = maintenant;
        }

        if (Globals.ContentManager.GetTexture(TextureType.Misc, "flaque_de_sang.png") is not { } flaque)
        {
            return;
        }

        // Eases out over 2600 ms, growing from 30% to 100% of the texture size.
        var etalement = Sortie(Lisse(etat.FlaqueDebut, etat.FlaqueDebut + 2600, maintenant));
        var largeur = MathF.Round(flaque.Width * (0.3f + 0.7f * etalement));
        var hauteur = MathF.Round(flaque.Height * (0.3f + 0.7f * etalement));
        var x = corps.X + corps.Width / 2;
        // The puddle is centred 7 px above the bottom edge of the body.
        var y = corps.Y + corps.Height - 7;

        Graphics.DrawGameTexture(
            flaque,
            new FloatRect(0, 0, flaque.Width, flaque.Height),
            new FloatRect(MathF.Round(x - largeur / 2), MathF.Round(y - hauteur / 2), largeur, hauteur),
            Teinte(255, 255, 255, 0.95f),
            blendMode: GameBlendModes.Add
        );
    }

    private static void Terminer(Entity entity)
    {
        // The record is removed first, so calls that come later in the same frame see no record.
        Etats.Remove(entity.Id);

        entity.DyingAt = 0;
        entity.DeathDurationMs = 0;
    }

    private static void Nettoyer()
    {
        // Une entrée dont le mort n'est plus là, ou trop ancienne, est écartée.
        if (Etats.Count == 0)
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;

        // Keys are copied to an array so entries can be removed during the loop.
        foreach (var id in Etats.Keys.ToArray())
        {
            // Held records report an age of at most 700, so only a missing or disposed entity
            // removes them here.
            if (!Globals.Entities.TryGetValue(id, out var entity) || entity is null || entity.IsDisposed
                || Age(Etats[id], maintenant) > 15000)
            {
                Etats.Remove(id);
            }
        }
    }

    /// <summary>La planche de chute de la transformation en cours, repli sur la base.</summary>
    private static IGameTexture PlancheDeChute(Entity entity) => PlancheDe(entity, "_mort.png");

    /// <summary>
    /// Uses the transformed sprite name when there is one. Example: a sprite "hero.png" with the
    /// suffix "_mort.png" gives "hero_mort.png".
    /// </summary>
    private static IGameTexture PlancheDe(Entity entity, string suffixe)
    {
        var sprite = string.IsNullOrWhiteSpace(entity.TransformedSprite)
            ? entity.Sprite
            : Transformation.TextureNameFor(entity.Sprite, entity.TransformedSprite);

        return string.IsNullOrWhiteSpace(sprite)
            ? null
            : Globals.ContentManager.GetTexture(TextureType.Entity, Path.GetFileNameWithoutExtension(sprite) + suffixe);
    }

    /// <summary>
    /// La texture de l'auréole, cherchée une seule fois.
    /// </summary>
    private static IGameTexture Aureole()
    {
        // The flag is set before the lookup, so a missing texture leads to a single lookup only.
        if (!_aureoleCherchee)
        {
            _aureoleCherchee = true;

            _aureole = Globals.ContentManager?.GetTexture(TextureType.Misc, "aureole.png");
        }

        return _aureole;
    }

    /// <summary>
    /// Le sommet d'une silhouette et son axe : la première ligne opaque du
    /// cadre et la moyenne horizontale de ses pixels opaques.
    /// </summary>
    private static (int sommet, float centre) Sommet(IGameTexture planche, FloatRect source)
    {
        (string texture, int x, int y, int width, int height) cle = (planche.Name ?? string.Empty, (int) source.X, (int) source.Y, (int) source.Width, (int) source.Height);

        // The key is the texture name plus the integer source rectangle, so each cell is measured
        // once.
        if (Sommets.TryGetValue(cle, out var mesure))
        {
            return mesure;
        }

        // If the pixels cannot be read or the cell is fully transparent, the top is 0 and the
        // centre is the middle of the cell.
        var repli = (sommet: 0, centre: source.Width / 2);

        // The cell must lie inside the sheet, and the pixel buffer must cover the whole sheet,
        // before any pixel is read.
        if (cle.x >= 0 && cle.y >= 0 && cle.width > 0 && cle.height > 0
            && cle.x + cle.width <= planche.Width && cle.y + cle.height <= planche.Height
            && PixelsPlanche.Lire(planche, out var pixels) && pixels.Length >= planche.Width * planche.Height)
        {
            for (var y = 0; y < cle.height; y++)
            {
                var total = 0f;
                var compte = 0;

                for (var x = 0; x < cle.width; x++)
                {
                    // Alpha 128 or more counts as opaque.
                    if (pixels[(cle.y + y) * planche.Width + cle.x + x].A >= 128)
                    {
                        total += x;
                        compte++;
                    }
                }

                if (compte > 0)
                {
                    // The first opaque row wins, and its centre is the mean x of its opaque
                    // pixels. Example: opaque pixels at x 10 to 13 give a centre of 11.5.
                    repli = (y, total / compte);

                    break;
                }
            }
        }

        // The fallback is cached too, so a failed read is not tried again for the same cell.
        Sommets[cle] = repli;

        return repli;
    }

    /// <summary>
    /// Smoothstep of v between a and b, clamped to 0..1. Example: v at the midpoint gives 0.5, and
    /// v at a quarter gives 0.15625.
    /// </summary>
    private static float Lisse(float a, float b, float v)
    {
        var k = Math.Clamp((v - a) / (b - a), 0, 1);

        return k * k * (3 - 2 * k);
    }

    /// <summary>
    /// Ease-out curve: 0.5 maps to 0.75, and the ends stay at 0 and 1.
    /// </summary>
    private static float Sortie(float k) => 1 - (1 - k) * (1 - k);

    /// <summary>
    /// Returns the fractional part, in [0, 1), and always the same value for the same n, so effects
    /// built on it are identical every frame.
    /// </summary>
    private static float Hasard(int n)
    {
        var h = MathF.Sin(n * 127.1f + 311.7f) * 43758.5453f;

        return h - MathF.Floor(h);
    }

    /// <summary>
    /// The alpha fraction is scaled to 0..255, clamped, and passed as the first constructor
    /// argument, ahead of r, g and b.
    /// </summary>
    private static Color Teinte(int r, int g, int b, float alpha) =>
        new((int) Math.Clamp(alpha * 255, 0, 255), r, g, b);
}
