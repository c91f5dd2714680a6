/*
 * Drives the client-side crafting visuals. Server activity packets create, renew or close a
 * per-entity Travail record, and a per-frame call to Dessiner turns those records into hit
 * effects, ambient particles, glows and a progress bar above the crafter. ImageDeTravail and
 * PoseElan read the same record to time the body gesture. All state is static and shared: Travaux
 * keyed by entity id, one particle list capped at 600 entries, one Random, and a halo texture
 * built on the first draw that finds a MonoRenderer. Each frame, new particles enter through
 * Ajouter, MettreAJour moves them and drops the expired ones, and DessinerParticules draws them.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.MonoGame.Graphics;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;
using Color = Intersect.Color;

namespace Intersect.Client.Entities;

/// <summary>
/// Visuels de l'artisanat : le geste sur le perso, la barre de progression,
/// et des particules d'ambiance (étincelles, braises, fumée, gouttes, éclairs).
///
/// Le halo est généré en blanc puis teinté au dessin.
/// </summary>
public static class Artisanat
{
    // Une image du geste dure 70 ms.
    private const int ImageMs = 70;

    /// <summary>
    /// Four images of ImageMs make 280 ms of motion at the start of each Rythme period. The rest of
    /// the period shows no gesture frame; with a 380 ms period, for example, 100 ms stay idle.
    /// </summary>
    private const int ImagesDeGeste = 4;

    /// <summary>
    /// White radial texture, tinted per draw. It stays null until Halo succeeds, and while it is
    /// null, smoke and every HaloEn glow are skipped.
    /// </summary>
    private static IGameTexture? _halo;

    /// <summary>
    /// One crafting run for one entity. The record is reused across the items of a series, so
    /// Chaleur and Emission carry over from one item to the next.
    /// </summary>
    private sealed class Travail
    {
        /// <summary>
        /// Profession code from the packet. It selects the gesture period, hit effect, ambience,
        /// glow and finish effect.
        /// </summary>
        public int Metier;

        /// <summary>
        /// Length of the current item in ms, never below 200.
        /// </summary>
        public long Duree;

        public int Index;

        /// <summary>
        /// Item count of the series, never below 1. It is only reported by Progression.
        /// </summary>
        public int Nombre;

        /// <summary>
        /// Client time when the current item started. Every elapsed time is measured from it.
        /// </summary>
        public long Debut;

        /// <summary>
        /// Eased glow level. It rises toward 0.3 to 0.95 while active and decays toward 0
        /// afterwards.
        /// </summary>
        public float Chaleur;

        /// <summary>
        /// Time of the last ambient emission. It starts at 0, so the first Ambiance call always
        /// emits.
        /// </summary>
        public long Emission;

        /// <summary>
        /// Index of the last gesture period that fired Coup. The value -1 lets period 0 fire.
        /// </summary>
        public int DernierCoup = -1;
    }

    /// <summary>
    /// Particle kind. It selects the drawing style and the pass: Fumee and Goutte are drawn first,
    /// the rest on top.
    /// </summary>
    private enum Genre
    {
        Etincelle,
        Braise,
        Fumee,
        Goutte,
        Eclat,
        Eclair,
        Arc,
    }

    /// <summary>
    /// Mutable particle state. Positions are in world pixels, and velocities are in pixels per 16.7
    /// ms tick.
    /// </summary>
    private sealed class Particule
    {
        public Genre Genre;

        public float X;

        public float Y;

        public float Vx;

        public float Vy;

        public float Gravite;

        /// <summary>
        /// Velocity multiplier per tick. The default of 1 applies no damping.
        /// </summary>
        public float Frein = 1F;

        public long Ne;

        public long Vie;

        /// <summary>
        /// Start radius for smoke. For Eclair it is the base halo radius.
        /// </summary>
        public float Taille0 = 1F;

        public float Taille1 = 1F;

        /// <summary>
        /// Peak opacity. It is read only when smoke is drawn.
        /// </summary>
        public float Alpha = 1F;

        public int R;

        public int G;

        public int B;

        /// <summary>
        /// Amplitude, in pixels per tick, of a sideways sine sway. Zero disables it.
        /// </summary>
        public float Onde;

        public float Phase;

        /// <summary>
        /// Flattened x,y pairs of an Arc polyline.
        /// </summary>
        public float[]? Points;
    }

    /// <summary>
    /// Active and cooling runs by entity id. Entries leave on an empty-recipe packet, when the
    /// entity disappears, or 8 s after the item's end.
    /// </summary>
    private static readonly Dictionary<Guid, Travail> Travaux = new();

    /// <summary>
    /// Live particles in birth order. Ajouter relies on this order to drop the oldest first.
    /// </summary>
    private static readonly List<Particule> Particules = new();

    private static readonly Random Hasard = new();

    /// <summary>Période du geste, en ms, selon le métier.</summary>
    private static int Rythme(int metier) => metier switch
    {
        5 => 460,
        6 => 640,
        7 => 700,
        8 => 380,
        _ => 600,
    };

    /// <summary>
    /// Source rectangle covering the single texel of the renderer's white pixel.
    /// </summary>
    private static readonly FloatRect UnPixel = new(0, 0, 1, 1);

    /// <summary>
    /// Palette for the hits, ambient embers and finish effect of profession 5. A random entry is
    /// picked per particle.
    /// </summary>
    private static readonly (int R, int G, int B)[] Feu =
    {
        (255, 244, 194),
        (255, 211, 90),
        (255, 165, 58),
    };

    /// <summary>
    /// Palette for the sparks of profession 8's hits.
    /// </summary>
    private static readonly (int R, int G, int B)[] Soudure =
    {
        (255, 255, 255),
        (191, 244, 255),
        (111, 216, 255),
    };

    private static readonly (int R, int G, int B) Vapeur = (246, 246, 250);

    private static readonly (int R, int G, int B) Potion = (120, 222, 170);

    /// <summary>
    /// The Barre colors pass alpha first, the same order Couleur uses.
    /// </summary>
    private static readonly Color BarreContour = new(255, 11, 14, 23);

    private static readonly Color BarreFond = new(255, 42, 51, 73);

    private static readonly Color BarrePleine = new(255, 255, 122, 26);

    private static readonly Color BarreReflet = new(255, 255, 172, 82);

    private static readonly Color BarreBord = new(255, 255, 240, 208);

    /// <summary>
    /// Applies one activity packet. An empty RecipeId ends the run, and any other recipe starts the
    /// next item of the series.
    /// </summary>
    public static void SurActivite(CraftingActivityPacket paquet)
    {
        var maintenant = Timing.Global.Milliseconds;

        // The entity may be missing locally. The state still updates, but no finish effect can be
        // placed without a position.
        Globals.Entities.TryGetValue(paquet.EntityId, out var entite);

        Travaux.TryGetValue(paquet.EntityId, out var travail);

        // An empty recipe means the work stopped. The finish effect plays only if the packet says
        // it finished and the entity is known.
        if (paquet.RecipeId == Guid.Empty)
        {
            if (travail != null)
            {
                Travaux.Remove(paquet.EntityId);

                if (paquet.Finished && entite != null)
                {
                    Fin(travail.Metier, entite, maintenant);
                }
            }

            return;
        }

        // Nouvel objet dans la série : on referme celui qui vient de se finir.
        if (travail != null && paquet.Index > travail.Index && entite != null)
        {
            Fin(travail.Metier, entite, maintenant);
        }

        // Reusing the existing record keeps Chaleur and Emission, so the glow does not reset
        // between items.
        travail ??= new Travail();

        travail.Metier = paquet.Profession;
        // A floor of 200 ms keeps later divisions by Duree away from zero or tiny values.
        travail.Duree = Math.Max(200, paquet.Duration);
        travail.Index = paquet.Index;
        travail.Nombre = Math.Max(1, paquet.Count);
        // Timing restarts from the client clock at receipt, not from any server timestamp.
        travail.Debut = maintenant;
        // Allows the new item's first gesture period to fire a hit again.
        travail.DernierCoup = -1;

        Travaux[paquet.EntityId] = travail;
    }

    /// <summary>
    /// True only while the current item's time is still running. The record itself may linger up to
    /// 8 s longer for the cooling glow.
    /// </summary>
    public static bool EnTravail(Entity entite)
    {
        return Travaux.TryGetValue(entite.Id, out var travail) &&
               Timing.Global.Milliseconds - travail.Debut < travail.Duree;
    }

    /// <summary>
    /// Index de l'image du geste en cours, ou null hors travail ou entre deux gestes.
    /// </summary>
    public static int? ImageDeTravail(Entity entite, int images)
    {
        if (!Travaux.TryGetValue(entite.Id, out var travail))
        {
            return null;
        }

        // Elapsed time is taken modulo the profession period, so the gesture loops. For profession
        // 5 (460 ms), 1000 ms elapsed gives 80, which is image 1, and 1200 ms gives 280, which is
        // past the gesture, so null.
        var ecoule = Timing.Global.Milliseconds - travail.Debut;

        if (ecoule < 0 || ecoule >= travail.Duree)
        {
            return null;
        }

        var pas = ecoule % Rythme(travail.Metier);

        if (pas >= ImageMs * ImagesDeGeste)
        {
            return null;
        }

        // The clamp keeps the index inside the caller's frame count, even when images is 0 or 1.
        return Math.Clamp((int)(pas / ImageMs), 0, Math.Max(0, images - 1));
    }

    /// <summary>
    /// Série en cours, pour la jauge au-dessus de l'établi.
    /// </summary>
    public static bool Progression(
        Guid entite,
        out float avancee,
        out int index,
        out int nombre)
    {
        avancee = 0;
        index = 0;
        nombre = 0;

        if (!Travaux.TryGetValue(entite, out var travail))
        {
            return false;
        }

        // Fraction of the current item done, from 0 to 1. It keeps returning true with 1 after the
        // item ends, until the record is removed.
        avancee = Math.Clamp(
            (float)(Timing.Global.Milliseconds - travail.Debut) / travail.Duree,
            0F,
            1F
        );

        index = travail.Index;
        nombre = travail.Nombre;

        return true;
    }

    /// <summary>
    /// Per-frame entry point. It has to run once per frame because it advances particle physics as
    /// well as drawing.
    /// </summary>
    public static void Dessiner()
    {
        // Skips everything without a white pixel to draw with. It also skips when nothing is
        // active, so physics pauses only when there are no particles.
        if (Core.Graphics.Renderer?.WhitePixel == default || (Travaux.Count == 0 && Particules.Count == 0))
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;

        // Le temps écoulé entre deux images, borné à 50 ms.
        var dt = _derniereImage == 0 ? 16.7F : (float)Math.Clamp(maintenant - _derniereImage, 0L, 50L);

        // The timestamp updates only past the early return. After an idle stretch, the first dt is
        // therefore capped at 50 ms rather than being huge.
        _derniereImage = maintenant;

        // Retries creating the halo texture each frame until a MonoRenderer is available.
        Halo();

        // Iterates over a snapshot because entries are removed inside the loop.
        foreach (var (entiteId, travail) in Travaux.ToArray())
        {
            if (!Globals.Entities.TryGetValue(entiteId, out var entite))
            {
                Travaux.Remove(entiteId);

                continue;
            }

            var pos = maintenant - travail.Debut;

            // The record is kept 8 s past the end so Lueurs can fade the Chaleur glow. After that
            // it is dropped.
            if (pos > travail.Duree + 8000)
            {
                Travaux.Remove(entiteId);

                continue;
            }

            // A negative pos counts as inactive, but the progress value is still clamped to 0.
            var actif = pos >= 0 && pos < travail.Duree;
            var avancement = Math.Clamp((float)pos / travail.Duree, 0, 1);

            var (pointX, pointY) = PointDeTravail(entite);
            var (sensX, sensY) = Sens(entite.DirectionFacing);

            if (actif)
            {
                var rythme = Rythme(travail.Metier);
                // Fires one hit per period, 140 ms in, which is gesture image 2. No hit fires in
                // the last 120 ms. With a 600 ms period, pos 740 gives pas 1 and remainder 140, so
                // a hit fires and DernierCoup becomes 1.
                var pas = (int)(pos / rythme);

                if (pos % rythme >= 140 && pas != travail.DernierCoup && pos < travail.Duree - 120)
                {
                    travail.DernierCoup = pas;

                    Coup(travail.Metier, pointX, pointY, sensX, sensY, maintenant);
                }

                // Ambient emission is throttled per profession inside Ambiance. At most one
                // emission happens per frame.
                Ambiance(travail, pointX, pointY, dt, maintenant);
            }

            // La chaleur monte vite et redescend plus lentement : le travail
            // fini laisse un dernier rougeoiement avant de s'éteindre.
            var cible = actif ? 0.3F + (0.65F * avancement) : 0F;

            // Exponential easing. At 16.7 ms, Chaleur moves about 8% of the gap per frame while
            // active and about 2% while cooling. The min(1, …) stops it from overshooting when dt
            // is large.
            travail.Chaleur += (cible - travail.Chaleur) * MathF.Min(1, dt / (actif ? 200F : 900F));

            // Glows are drawn before the bar and particles, so those appear on top.
            Lueurs(travail, pointX, pointY, maintenant, actif);

            if (actif)
            {
                DessinerBarre(entite, avancement);
            }
        }

        // Particles move first and are then drawn at their new positions with the same clock.
        MettreAJour(dt);
        DessinerParticules(maintenant);
    }

    /// <summary>
    /// Time of the last processed frame. Zero marks that no frame has been processed yet.
    /// </summary>
    private static long _derniereImage;

    /// <summary>
    /// Builds the 64×64 halo once. It does nothing without a MonoRenderer, because
    /// CreerTexturePixels is called on that type.
    /// </summary>
    private static void Halo()
    {
        if (_halo != null || Core.Graphics.Renderer is not MonoRenderer renderer)
        {
            return;
        }

        var pixels = new byte[64 * 64 * 4];

        for (var y = 0; y < 64; ++y)
        {
            for (var x = 0; x < 64; ++x)
            {
                // Maps the pixel centre to a coordinate from -1 to 1, so d is the normalised
                // distance from the texture centre.
                var dx = ((x + 0.5F) / 64 * 2F) - 1F;
                var dy = ((y + 0.5F) / 64 * 2F) - 1F;
                var d = MathF.Min(1F, MathF.Sqrt((dx * dx) + (dy * dy)));
                // Quadratic falloff to 0 at the rim. Corners beyond radius 1 are clamped to d = 1,
                // so they are fully transparent. The centre pixels come out at about 243.
                var alpha = (1F - d) * (1F - d);

                var i = (y * 64 + x) * 4;

                pixels[i] = 255;
                pixels[i + 1] = 255;
                pixels[i + 2] = 255;
                pixels[i + 3] = (byte)(alpha * 255F);
            }
        }

        // Colour channels are white, so the RGB passed to each draw sets the final tint.
        _halo = renderer.CreerTexturePixels($"artisanat/halo", 64, 64, pixels);
    }

    /// <summary>
    /// Point d'impact du matériau, là où le joueur fait face.
    /// </summary>
    private static (float X, float Y) PointDeTravail(Entity entite)
    {
        // Places the point on the body edge the entity faces.
        var corps = entite.BodyWorldPos;

        var centreX = corps.X + (corps.Width / 2F);

        var (sensX, sensY) = Sens(entite.DirectionFacing);

        // Facing up: the point sits at 30% of the body height from the top, on the centre line.
        if (sensY < 0)
        {
            return (centreX, corps.Y + (corps.Height * 0.3F));
        }

        // Facing down: the point sits 2 px below the body.
        if (sensY > 0)
        {
            return (centreX, corps.Bottom + 2);
        }

        // Facing sideways: the point sits 5 px outside the side edge, at 62% of the body height.
        var xAbsolu = sensX < 0 ? corps.X - 5 : corps.Right + 5;

        return (xAbsolu, corps.Y + (corps.Height * 0.62F));
    }

    /// <summary>
    /// Unit step for the facing direction. Diagonals collapse to their horizontal side, and any
    /// other value counts as down.
    /// </summary>
    private static (int X, int Y) Sens(Intersect.Enums.Direction direction)
    {
        return direction switch
        {
            Intersect.Enums.Direction.Up => (0, -1),
            Intersect.Enums.Direction.Down => (0, 1),
            Intersect.Enums.Direction.Left => (-1, 0),
            Intersect.Enums.Direction.Right => (1, 0),
            Intersect.Enums.Direction.UpLeft => (-1, 0),
            Intersect.Enums.Direction.UpRight => (1, 0),
            Intersect.Enums.Direction.DownLeft => (-1, 0),
            Intersect.Enums.Direction.DownRight => (1, 0),
            _ => (0, 1),
        };
    }

    /// <summary>
    /// Uniform float from min up to but not including max, drawn from the shared Random.
    /// </summary>
    private static float Entre(float min, float max) => min + ((float)Hasard.NextDouble() * (max - min));

    /// <summary>
    /// Décale le sprite dans la direction du regard, au rythme du geste.
    /// </summary>
    public static FloatRect PoseElan(Entity entite, FloatRect dest)
    {
        // Shares the timing of ImageDeTravail, so the body offset and the effect gesture stay in
        // step.
        var image = ImageDeTravail(entite, ImagesDeGeste);

        if (image == null)
        {
            return dest;
        }

        // Le geste en quatre images.
        var pli = image.Value switch
        {
            1 => 2,
            2 => 3,
            3 => 1,
            _ => 0,
        };

        // Images 0, 1, 2 and 3 push the sprite 0, 2, 3 and 1 px toward the facing direction, a
        // short lunge and return. Only one axis moves because Sens never returns a diagonal.
        var (sensX, sensY) = Sens(entite.DirectionFacing);

        // Width and height stay the same, so only the position shifts.
        return new FloatRect(
            dest.X + (sensX * pli),
            dest.Y + (sensY * pli),
            dest.Width,
            dest.Height
        );
    }

    /// <summary>
    /// Stamps the birth time and appends the particle. Every particle goes through here, so the 600
    /// cap always holds.
    /// </summary>
    private static void Ajouter(Particule particule, long maintenant)
    {
        particule.Ne = maintenant;

        Particules.Add(particule);

        // Over the cap, the oldest particle at index 0 is dropped.
        if (Particules.Count > 600)
        {
            Particules.RemoveAt(0);
        }
    }

    /// <summary>
    /// A burst of n sparks with colours drawn from a palette. With dx of 0 they spread evenly both
    /// ways; otherwise they lean toward dx with a little jitter. The upward Vy is scaled by
    /// vitesse.
    /// </summary>
    private static void Etincelles(
        float x,
        float y,
        int dx,
        int n,
        float vitesse,
        (int R, int G, int B)[] couleurs,
        long maintenant,
        int vieMin = 220,
        int vieMax = 520
    )
    {
        for (var i = 0; i < n; ++i)
        {
            // Each spark takes a random palette entry.
            var (r, g, b) = couleurs[Hasard.Next(couleurs.Length)];

            Ajouter(
                new Particule
                {
                    Genre = Genre.Etincelle,
                    X = x,
                    Y = y,
                    Vx = (dx == 0 ? Entre(-1.6F, 1.6F) : dx * Entre(0.2F, 2.2F) + Entre(-0.6F, 0.6F)) *
                         vitesse,
                    Vy = Entre(-2.6F, -0.4F) * vitesse,
                    Gravite = 0.15F,
                    Frein = 0.985F,
                    Vie = Hasard.Next(vieMin, vieMax),
                    R = r,
                    G = g,
                    B = b,
                },
                maintenant
            );
        }
    }

    /// <summary>
    /// One smoke puff that grows from taille0 to taille1 and sways slightly. It is drawn only when
    /// the halo texture exists.
    /// </summary>
    private static void Fumee(
        float x,
        float y,
        float vx,
        float vy,
        float taille0,
        float taille1,
        float alpha,
        int vie,
        (int R, int G, int B) couleur,
        long maintenant,
        float frein = 0.99F
    )
    {
        Ajouter(
            new Particule
            {
                Genre = Genre.Fumee,
                X = x,
                Y = y,
                Vx = vx,
                Vy = vy,
                Frein = frein,
                Taille0 = taille0,
                Taille1 = taille1,
                Alpha = alpha,
                Vie = vie,
                R = couleur.R,
                G = couleur.G,
                B = couleur.B,
                // Un léger flottement latéral.
                Onde = 0.08F,
                Phase = Entre(0F, 1000F),
            },
            maintenant
        );
    }

    /// <summary>
    /// A short flash at a fixed point. It has no velocity, so it stays where it was born.
    /// </summary>
    private static void Eclair(float x, float y, float rayon, int vie, (int R, int G, int B) couleur, long maintenant)
    {
        Ajouter(
            new Particule
            {
                Genre = Genre.Eclair,
                X = x,
                Y = y,
                Taille0 = rayon,
                Vie = vie,
                R = couleur.R,
                G = couleur.G,
                B = couleur.B,
            },
            maintenant
        );
    }

    /// <summary>
    /// Effet de chaque coup, selon le métier.
    /// </summary>
    private static void Coup(int metier, float x, float y, int dx, int dy, long maintenant)
    {
        // Per-profession hit effects. Professions other than 5 to 8 get a single small puff from
        // the default case.
        switch (metier)
        {
            case 5:
                Etincelles(x, y, dx, 10, 1, Feu, maintenant);
                Eclair(x, y, 8, 90, (255, 230, 160), maintenant);

                break;

            // Profession 6: four particles drop from just above the work point. They rise briefly,
            // then gravity pulls them down.
            case 6:
            {
                for (var i = 0; i < 4; ++i)
                {
                    Ajouter(
                        new Particule
                        {
                            Genre = Genre.Goutte,
                            X = x + Entre(-4, 4),
                            Y = y - 2,
                            Vx = Entre(-0.8F, 0.8F),
                            Vy = Entre(-1.5F, -0.9F),
                            Gravite = 0.14F,
                            Vie = Hasard.Next(280, 420),
                            R = 255,
                            G = 243,
                            B = 200,
                        },
                        maintenant
                    );
                }

                break;
            }

            // Profession 7: four drops in the Potion colour with weaker gravity, so they hang
            // longer.
            case 7:
            {
                for (var i = 0; i < 4; ++i)
                {
                    Ajouter(
                        new Particule
                        {
                            Genre = Genre.Goutte,
                            X = x + Entre(-1, 1),
                            Y = y - 6,
                            Vx = Entre(-0.55F, 0.55F),
                            Vy = Entre(-1.1F, -0.6F),
                            Gravite = 0.06F,
                            Vie = Hasard.Next(320, 480),
                            R = Potion.R,
                            G = Potion.G,
                            B = Potion.B,
                        },
                        maintenant
                    );
                }

                break;
            }

            // Profession 8 throws its sparks opposite the facing direction, since Vx uses -dx.
            case 8:
            {
                // Une gerbe d'étincelles bleutées, puis un arc brisé en quatre points.
                for (var i = 0; i < 8; ++i)
                {
                    var (r, g, b) = Soudure[Hasard.Next(Soudure.Length)];

                    Ajouter(
                        new Particule
                        {
                            Genre = Genre.Etincelle,
                            X = x,
                            Y = y,
                            Vx = (-dx * Entre(0.2F, 2.2F)) + Entre(-0.8F, 0.8F),
                            Vy = Entre(-2F, 0.4F),
                            Gravite = 0.1F,
                            Frein = 0.97F,
                            Vie = Hasard.Next(160, 360),
                            R = r,
                            G = g,
                            B = b,
                        },
                        maintenant
                    );
                }

                Eclair(x, y, 9, 80, (170, 235, 255), maintenant);

                // The arc is a random walk from the work point. Each stored point is rounded to a
                // whole pixel, and the walk steps by up to 5 px horizontally and 4 px vertically.
                const int Pas = 4;

                var points = new float[Pas * 2];

                var (px, py) = (x, y);

                for (var i = 0; i < Pas; ++i)
                {
                    points[i * 2] = MathF.Round(px);
                    points[(i * 2) + 1] = MathF.Round(py);

                    px += Entre(-5, 5);
                    py += Entre(-4, 4);
                }

                // Four points make three drawn segments. The arc lives 90 ms.
                Ajouter(
                    new Particule
                    {
                        Genre = Genre.Arc,
                        X = x,
                        Y = y,
                        Vie = 90,
                        R = 191,
                        G = 244,
                        B = 255,
                        Points = points,
                    },
                    maintenant
                );

                break;
            }

            // Any profession outside 5 to 8, including 0, gets this puff.
            default:
            {
                Fumee(
                    x,
                    y,
                    Entre(-0.2F, 0.2F),
                    Entre(-0.4F, -0.2F),
                    2,
                    6,
                    0.3F,
                    700,
                    (220, 210, 190),
                    maintenant
                );

                break;
            }
        }
    }

    /// <summary>
    /// Effet de l'objet fini, au point de travail.
    /// </summary>
    private static void Fin(int metier, Entity entite, long maintenant)
    {
        var (x, y) = PointDeTravail(entite);
        // Only the horizontal facing is used, to orient the spark burst of profession 5.
        var (sensX, _) = Sens(entite.DirectionFacing);

        // Finish effects are larger and longer-lived than the per-hit effects of the same
        // profession.
        switch (metier)
        {
            case 5:
            {
                Etincelles(x, y, sensX, 26, 1.3F, Feu, maintenant, 300, 700);
                Eclair(x, y, 20, 200, (255, 220, 150), maintenant);

                for (var i = 0; i < 7; ++i)
                {
                    Fumee(
                        x + Entre(-10, 10),
                        y + Entre(-2, 3),
                        Entre(-0.1F, 0.15F),
                        Entre(-0.45F, -0.25F),
                        2,
                        Entre(7, 11),
                        0.45F,
                        Hasard.Next(1100, 1700),
                        (235, 238, 245),
                        maintenant
                    );
                }

                break;
            }

            case 6:
            {
                for (var i = 0; i < 9; ++i)
                {
                    Fumee(
                        x + Entre(-10, 10),
                        y + Entre(-6, 0),
                        Entre(-0.2F, 0.25F),
                        Entre(-0.6F, -0.3F),
                        2,
                        Entre(7, 11),
                        0.5F,
                        Hasard.Next(1100, 1700),
                        Vapeur,
                        maintenant
                    );
                }

                // Eight pixels above the work point, five cross-shaped glints appear.
                Eclats(x, y - 8, 5, (255, 231, 168), maintenant);

                break;
            }

            case 7:
            {
                Eclair(x, y - 4, 22, 260, Potion, maintenant);

                for (var i = 0; i < 10; ++i)
                {
                    // Ten glints sit evenly on an 8×4 px ellipse, drift outward and upward, and
                    // alternate between white and the Potion colour.
                    var angle = (i / 10F) * MathF.PI * 2;

                    Ajouter(
                        new Particule
                        {
                            Genre = Genre.Eclat,
                            X = x + (MathF.Cos(angle) * 8),
                            Y = y - 6 + (MathF.Sin(angle) * 4),
                            Vx = MathF.Cos(angle) * 0.35F,
                            Vy = -0.45F + (MathF.Sin(angle) * 0.2F),
                            Frein = 0.97F,
                            Vie = Hasard.Next(500, 800),
                            R = i % 2 == 0 ? 255 : Potion.R,
                            G = i % 2 == 0 ? 255 : Potion.G,
                            B = i % 2 == 0 ? 255 : Potion.B,
                        },
                        maintenant
                    );
                }

                for (var i = 0; i < 5; ++i)
                {
                    Fumee(
                        x + Entre(-6, 6),
                        y - Entre(6, 10),
                        Entre(-0.2F, 0.2F),
                        Entre(-0.5F, -0.3F),
                        2,
                        Entre(6, 10),
                        0.45F,
                        Hasard.Next(1100, 1600),
                        Potion,
                        maintenant
                    );
                }

                break;
            }

            case 8:
            {
                // Un éclair blanc et une couronne de fumée qui s'étale.
                Eclair(x, y, 18, 200, (255, 255, 255), maintenant);

                // Twelve puffs start on a small ring and are pushed outward along their angle,
                // with a -0.25 upward bias. Their stronger 0.9 braking makes the ring spread and
                // then settle.
                for (var i = 0; i < 12; ++i)
                {
                    var angle = (i / 12F) * MathF.PI * 2;

                    Fumee(
                        x + (MathF.Cos(angle) * 3),
                        y + (MathF.Sin(angle) * 2),
                        MathF.Cos(angle) * Entre(0.5F, 0.9F),
                        (MathF.Sin(angle) * Entre(0.3F, 0.5F)) - 0.25F,
                        3,
                        Entre(8, 12),
                        0.85F,
                        Hasard.Next(650, 900),
                        (250, 252, 255),
                        maintenant,
                        0.9F
                    );
                }

                break;
            }

            default:
            {
                Eclats(x, y - 6, 6, (255, 231, 168), maintenant);

                break;
            }
        }
    }

    /// <summary>
    /// Glints scattered within about 12 px horizontally. With no gravity and Frein at 1, they rise
    /// at a constant 0.2 px per tick.
    /// </summary>
    private static void Eclats(float x, float y, int n, (int R, int G, int B) couleur, long maintenant)
    {
        for (var i = 0; i < n; ++i)
        {
            Ajouter(
                new Particule
                {
                    Genre = Genre.Eclat,
                    X = x + Entre(-12, 12),
                    Y = y + Entre(-8, 6),
                    Vy = -0.2F,
                    Vie = Hasard.Next(400, 700),
                    R = couleur.R,
                    G = couleur.G,
                    B = couleur.B,
                },
                maintenant
            );
        }
    }

    /// <summary>
    /// Particules d'ambiance pendant le travail, à une période propre à chaque métier.
    /// </summary>
    private static void Ambiance(Travail travail, float x, float y, float dt, long maintenant)
    {
        // Emission period in ms per profession. A period of 0 disables ambience for other
        // professions.
        var periode = travail.Metier switch
        {
            5 => 45,
            6 => 150,
            7 => 110,
            8 => 400,
            _ => 0,
        };

        // At most one emission per call, however much time has passed. A 45 ms period with a 50 ms
        // frame still emits once.
        if (periode == 0 || maintenant - travail.Emission < periode)
        {
            return;
        }

        // Emission is a timestamp, not an accumulator, so missed periods are never caught up.
        travail.Emission = maintenant;

        switch (travail.Metier)
        {
            case 5:
            {
                var (r, g, b) = Feu[Hasard.Next(Feu.Length)];

                Ajouter(
                    new Particule
                    {
                        Genre = Genre.Braise,
                        X = x + Entre(-8, 8),
                        Y = y + Entre(-2, 4),
                        Vx = Entre(-0.15F, 0.15F),
                        Vy = Entre(-0.8F, -0.35F),
                        Frein = 0.99F,
                        Onde = 0.1F,
                        Phase = Entre(0F, 1000F),
                        Vie = Hasard.Next(900, 1700),
                        R = r,
                        G = g,
                        B = b,
                    },
                    maintenant
                );

                break;
            }

            case 6:
            {
                Fumee(
                    x + Entre(-5, 5),
                    y - 3,
                    Entre(0.02F, 0.18F),
                    Entre(-0.4F, -0.25F),
                    1.5F,
                    Entre(5, 8),
                    0.4F,
                    Hasard.Next(1200, 1800),
                    Vapeur,
                    maintenant,
                    0.995F
                );

                break;
            }

            case 7:
            {
                Ajouter(
                    new Particule
                    {
                        Genre = Genre.Goutte,
                        X = x + Entre(-3, 3),
                        Y = y,
                        Vy = Entre(-0.28F, -0.16F),
                        Vie = Hasard.Next(240, 380),
                        R = 255,
                        G = 255,
                        B = 255,
                    },
                    maintenant
                );

                Fumee(
                    x + Entre(-1, 1),
                    y - 8,
                    Entre(-0.1F, 0.1F),
                    Entre(-0.35F, -0.2F),
                    1,
                    Entre(4, 7),
                    0.4F,
                    Hasard.Next(1200, 1800),
                    Potion,
                    maintenant
                );

                break;
            }

            case 8:
            {
                Ajouter(
                    new Particule
                    {
                        Genre = Genre.Eclat,
                        X = x + Entre(-6, 6),
                        Y = y + Entre(-6, 4),
                        Vie = 200,
                        R = 150,
                        G = 230,
                        B = 255,
                    },
                    maintenant
                );

                break;
            }
        }
    }

    /// <summary>
    /// Steady glow at the work point, scaled by Chaleur. Only professions 5 to 8 have one.
    /// </summary>
    private static void Lueurs(Travail travail, float x, float y, long maintenant, bool enCours)
    {
        // After the work ends, glows keep drawing until Chaleur decays below 0.01.
        if (travail.Chaleur < 0.01F && !enCours)
        {
            return;
        }

        // Un battement irrégulier, produit de deux sinus.
        var oscillateur = 0.5F +
                          (0.5F * MathF.Sin(maintenant / 170F) * MathF.Sin((maintenant / 97F) + 1F));

        // While active, the glow never drops below 0.3 strength, even during the first frames
        // before Chaleur has risen.
        var force = MathF.Max(travail.Chaleur, enCours ? 0.3F : 0);

        switch (travail.Metier)
        {
            case 5:
            {
                HaloEn(x, y, 26, 255, 120, 30, (0.25F + (0.1F * oscillateur)) * force);
                // The inner core uses Chaleur alone, so it grows with progress and fades as the
                // work cools.
                HaloEn(x, y, 10, 255, 220, 150, 0.35F * travail.Chaleur);

                break;
            }

            case 6:
            {
                HaloEn(
                    x,
                    y + 6,
                    14,
                    255,
                    130,
                    40,
                    (0.2F + (0.12F * oscillateur)) * force
                );

                break;
            }

            case 7:
            {
                HaloEn(x, y - 4, 16, Potion.R, Potion.G, Potion.B, (0.15F + (0.08F * oscillateur)) * force);

                break;
            }

            case 8:
            {
                HaloEn(x, y, 20, 90, 200, 255, (0.18F + (0.08F * oscillateur)) * force);

                break;
            }
        }
    }

    /// <summary>
    /// Advances every particle by dt and removes expired ones. Quantities are scaled to 16.7 ms
    /// ticks, so a 33.4 ms frame counts as two ticks.
    /// </summary>
    private static void MettreAJour(float dt)
    {
        var unTick = dt / 16.7F;
        var maintenant = Timing.Global.Milliseconds;

        // The list is walked backwards so RemoveAt does not skip the next element.
        for (var i = Particules.Count - 1; i >= 0; --i)
        {
            var particule = Particules[i];

            if (maintenant - particule.Ne >= particule.Vie)
            {
                Particules.RemoveAt(i);

                continue;
            }

            // Gravity is added before braking and moving, so the new velocity applies this frame.
            particule.Vy += particule.Gravite * unTick;

            // Raising Frein to the tick count keeps braking independent of frame rate. For
            // example, 0.985 over two ticks gives about 0.970.
            var frein = MathF.Pow(particule.Frein, unTick);

            particule.Vx *= frein;
            particule.Vy *= frein;

            // The sway adds a sine of the particle's age plus its Phase, with a 240 ms time scale.
            // Onde sets its amplitude in pixels per tick.
            particule.X += (particule.Vx * unTick) +
                           (particule.Onde > 0
                               ? MathF.Sin((maintenant - particule.Ne + particule.Phase) / 240F) *
                                 particule.Onde *
                                 unTick
                               : 0);

            particule.Y += particule.Vy * unTick;
        }
    }

    /// <summary>
    /// Draws in two passes over the same list. The soft kinds go first, then the pixel kinds on
    /// top.
    /// </summary>
    private static void DessinerParticules(long maintenant)
    {
        // La fumée et les gouttes d'abord, les étincelles au-dessus : les
        // braises doivent brûler lisiblement à travers le nuage.
        foreach (var particule in Particules)
        {
            // Fraction of life elapsed, clamped to 0–1 and read by every style.
            var ratio = Math.Clamp((float)(maintenant - particule.Ne) / particule.Vie, 0F, 1F);

            switch (particule.Genre)
            {
                case Genre.Fumee when _halo != null:
                {
                    // Montée rapide, lente dispersion.
                    var taille = particule.Taille0 +
                                 ((particule.Taille1 - particule.Taille0) *
                                  (1F - ((1F - ratio) * (1F - ratio))));

                    // Fades in over the first eighth of life, then fades out along (1 -
                    // ratio)^1.4. The size uses an ease-out curve, reaching 75% of its growth at
                    // half life.
                    var alpha = particule.Alpha *
                                MathF.Min(1F, ratio * 8F) *
                                MathF.Pow(1F - ratio, 1.4F);

                    Texture(
                        _halo,
                        particule.X - taille,
                        particule.Y - taille,
                        taille * 2,
                        taille * 2,
                        particule.R,
                        particule.G,
                        particule.B,
                        alpha,
                        GameBlendModes.Alpha
                    );

                    break;
                }

                // Drops stay fully opaque until half their life, then fade linearly to 0.
                case Genre.Goutte:
                    Carre(
                        MathF.Round(particule.X),
                        MathF.Round(particule.Y),
                        1,
                        1,
                        particule.R,
                        particule.G,
                        particule.B,
                        MathF.Min(1, (1F - ratio) * 2F),
                        GameBlendModes.Alpha
                    );

                    break;
            }
        }

        foreach (var particule in Particules)
        {
            var ratio = Math.Clamp((float)(maintenant - particule.Ne) / particule.Vie, 0F, 1F);
            // Every style in this pass fades linearly with age.
            var alpha = 1F - ratio;

            var x = MathF.Round(particule.X);
            var y = MathF.Round(particule.Y);

            switch (particule.Genre)
            {
                case Genre.Etincelle:
                {
                    // Une traînée de deux pixels derrière une tête blanche.
                    var xPrec = particule.X - (particule.Vx * 1.6F);
                    // The tail point is 1.6 ticks back along the current velocity. A midpoint
                    // pixel fills the gap, and the white head is drawn last so it covers the
                    // trail.
                    var yPrec = particule.Y - (particule.Vy * 1.6F);

                    Carre(
                        MathF.Round(xPrec),
                        MathF.Round(yPrec),
                        1,
                        1,
                        particule.R,
                        particule.G,
                        particule.B,
                        alpha,
                        GameBlendModes.None
                    );

                    Carre(
                        MathF.Round((xPrec + particule.X) / 2F),
                        MathF.Round((yPrec + particule.Y) / 2F),
                        1,
                        1,
                        particule.R,
                        particule.G,
                        particule.B,
                        alpha,
                        GameBlendModes.None
                    );

                    // Head pixel, always white whatever the palette colour.
                    Carre(x, y, 1, 1, 255, 255, 255, alpha, GameBlendModes.None);

                    break;
                }

                case Genre.Braise:
                {
                    // Une braise qui scintille.
                    Carre(
                        x,
                        y,
                        1,
                        1,
                        particule.R,
                        particule.G,
                        particule.B,
                        alpha * (0.55F + (0.45F * MathF.Sin(((maintenant - particule.Ne) / 55F) + particule.Phase))),
                        GameBlendModes.None
                    );

                    break;
                }

                case Genre.Eclat:
                {
                    // Une croix, plus large au début.
                    var spot = ratio < 0.45F ? 2 : 1;

                    // Centre pixel. The four arms sit 2 px away for the first 45% of life and 1 px
                    // after that.
                    Carre(x, y, 1, 1, particule.R, particule.G, particule.B, alpha, GameBlendModes.None);

                    Carre(
                        x - spot,
                        y,
                        1,
                        1,
                        particule.R,
                        particule.G,
                        particule.B,
                        alpha,
                        GameBlendModes.None
                    );

                    Carre(
                        x + spot,
                        y,
                        1,
                        1,
                        particule.R,
                        particule.G,
                        particule.B,
                        alpha,
                        GameBlendModes.None
                    );

                    Carre(
                        x,
                        y - spot,
                        1,
                        1,
                        particule.R,
                        particule.G,
                        particule.B,
                        alpha,
                        GameBlendModes.None
                    );

                    Carre(
                        x,
                        y + spot,
                        1,
                        1,
                        particule.R,
                        particule.G,
                        particule.B,
                        alpha,
                        GameBlendModes.None
                    );

                    break;
                }

                case Genre.Eclair:
                {
                    // Un halo qui grandit en s'effaçant.
                    HaloEn(
                        particule.X,
                        particule.Y,
                        particule.Taille0 * (0.7F + (0.3F * ratio)),
                        particule.R,
                        particule.G,
                        particule.B,
                        alpha
                    );

                    break;
                }

                case Genre.Arc:
                {
                    if (particule.Points == null)
                    {
                        break;
                    }

                    // Connects each pair of consecutive points. Eight floats give segments
                    // starting at 0, 2 and 4. The loop bound keeps i+3 in range.
                    for (var i = 0; i + 3 < particule.Points.Length; i += 2)
                    {
                        Trait(
                            particule.Points[i],
                            particule.Points[i + 1],
                            particule.Points[i + 2],
                            particule.Points[i + 3],
                            particule.R,
                            particule.G,
                            particule.B,
                            alpha
                        );
                    }

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Pixel line stepped along the longer axis. It always draws both endpoints, and a zero-length
    /// line gives one pixel.
    /// </summary>
    private static void Trait(float x0, float y0, float x1, float y1, int r, int g, int b, float a)
    {
        // The step count is truncated. A line from (0,0) to (3.7,1) takes 3 steps and draws 4
        // pixels.
        var pas = (int)MathF.Max(MathF.Abs(x1 - x0), MathF.Abs(y1 - y0));

        for (var i = 0; i <= pas; ++i)
        {
            var t = pas == 0 ? 0F : (float)i / pas;

            Carre(
                MathF.Round(x0 + ((x1 - x0) * t)),
                MathF.Round(y0 + ((y1 - y0) * t)),
                1,
                1,
                r,
                g,
                b,
                a,
                GameBlendModes.None
            );
        }
    }

    /// <summary>
    /// Barre de progression, au-dessus du personnage.
    /// </summary>
    private static void DessinerBarre(Entity entite, float avancement)
    {
        const int largeur = 40;

        var corps = entite.BodyWorldPos;

        // A 40 px bar centred on the body, 12 px above its top.
        var x = MathF.Round(corps.X + (corps.Width / 2F) - (largeur / 2F));
        var y = MathF.Round(corps.Y - 12);

        // Contour sombre d'un pixel.
        Rect(x - 1, y - 1, largeur + 2, 8, BarreContour);
        Rect(x, y, largeur, 6, BarreFond);

        // The fill is rounded to whole pixels: 0.5 gives 20 px. At 0, Rect skips the zero-width
        // draws.
        var rempli = MathF.Round(largeur * avancement);

        Rect(x, y, rempli, 6, BarrePleine);
        // The top two rows of the fill take a lighter colour.
        Rect(x, y, rempli, 2, BarreReflet);

        // La limite : un trait plus clair entre le fait et ce qui reste.
        if (rempli is > 0 and < largeur)
        {
            Rect(x + rempli - 1, y, 1, 6, BarreBord);
        }
    }

    /// <summary>
    /// Builds a colour with alpha first, the same order as the Barre constants. Alpha is scaled
    /// from 0–1 to 0–255 and truncated, so 0.5 becomes 127. All channels are clamped.
    /// </summary>
    private static Color Couleur(int r, int g, int b, float a) =>
        new(
            (int)Math.Clamp(a * 255F, 0, 255),
            Math.Clamp(r, 0, 255),
            Math.Clamp(g, 0, 255),
            Math.Clamp(b, 0, 255)
        );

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
        // Alpha at or below 0.004 would scale to at most 1 of 255, so the draw is skipped. It is
        // also skipped when no white pixel exists.
        if (a <= 0.004F || Core.Graphics.Renderer?.WhitePixel is not { } pixel)
        {
            return;
        }

        Core.Graphics.DrawGameTexture(
            pixel,
            UnPixel,
            new FloatRect(x, y, l, h),
            Couleur(r, g, b, a),
            null,
            mode
        );
    }

    private static void Rect(float x, float y, float l, float h, Color couleur)
    {
        // Rectangles with no area are skipped. This covers the empty fill of a bar at 0 progress.
        if (l <= 0 || h <= 0 || Core.Graphics.Renderer?.WhitePixel is not { } pixel)
        {
            return;
        }

        Core.Graphics.DrawGameTexture(
            pixel,
            UnPixel,
            new FloatRect(x, y, l, h),
            couleur,
            null,
            GameBlendModes.Alpha
        );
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
        GameBlendModes mode
    )
    {
        if (a <= 0.004F)
        {
            return;
        }

        // The whole texture is stretched into the destination rectangle.
        Core.Graphics.DrawGameTexture(
            texture,
            new FloatRect(0, 0, texture.Width, texture.Height),
            new FloatRect(x, y, l, h),
            Couleur(r, g, b, a),
            null,
            mode
        );
    }

    private static void HaloEn(
        float cx,
        float cy,
        float rayon,
        int r,
        int g,
        int b,
        float alpha
    )
    {
        // The glow is drawn as a square of side 2×rayon centred on the point. It is skipped when
        // the halo is missing or alpha is at or below 0.005.
        if (_halo == null || alpha <= 0.005F)
        {
            return;
        }

        Texture(
            _halo,
            cx - rayon,
            cy - rayon,
            rayon * 2,
            rayon * 2,
            r,
            g,
            b,
            alpha,
            GameBlendModes.None
        );
    }
}
