/*
 * Draws the visual side of dungeon bosses from server telegraph packets and entity state: glowing
 * entrance discs, ground telegraphs, colossus and galvoria ability effects, particles, a sand
 * storm and dynamic lights. Combat itself is never decided here. Three public passes are called
 * from outside: DrawGround for the ground layer, DrawAfterDark for what glows over the darkness,
 * and AddLights for light sources. DerriereLeBoss, DevantLeBoss, PasDuBoss, BossFrappe and
 * OnTelegraph hook into entity drawing and packet arrival. Static state links these calls:
 * per-boss Colosse records, per-attack Attaque records, effect lists and lazily built textures.
 * DrawGround updates colossus tracking and drops stale attack states, and eye positions are only
 * used while DevantLeBoss has drawn the boss recently.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Intersect.Client.Core;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.MonoGame.Graphics;
using Intersect.Client.Maps;
using Intersect.Core;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Mapping.Tilesets;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Network.Packets.Server;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Dungeons;

/// <summary>
/// Gros plan sur les donjons : l'entrée visible sur la carte monde, et tout ce que dessine chaque
/// technique de boss — traînée, champ d'explosion, faisceau, côtés du couloir — d'après
/// le télégraphe qu'envoie le serveur. Rien là-dedans ne décide du combat ; c'est pour voir.
/// </summary>
public static class DungeonWorld
{
    /// <summary>
    /// Le banc d'essai : quand il est branché, c'est son horloge qui donne l'heure des effets.
    /// </summary>
    internal static Func<long> HorlogeDuBanc;

    // Un disque blanc qui s'estompe vers le bord, une fois pour toutes : un halo, c'est ce disque
    // étiré et teinté.
    private static IGameTexture _lueur;

    private static IGameTexture TextureDeLueur()
    {
        // Returns null while no renderer exists, so a later call builds it. Once built, the
        // texture is cached and every glow, column and aura reuses it.
        if (_lueur != null || Graphics.Renderer == null)
        {
            return _lueur;
        }

        var pixels = new byte[128 * 128 * 4];

        for (var y = 0; y < 128; y++)
        {
            for (var x = 0; x < 128; x++)
            {
                // Distance from the pixel centre (hence the +0.5) to the texture centre, divided
                // by 64 so that 1 is the inscribed circle's edge. Alpha then falls quadratically
                // to 0 at that edge. Example: pixel (96, 64) gives sqrt(32.5² + 0.5²) / 64 ≈ 0.51,
                // so alpha = 0.49² ≈ 0.24.
                var distance = MathF.Sqrt(MathF.Pow(x + 0.5f - 64, 2) + MathF.Pow(y + 0.5f - 64, 2)) / 64f;
                var alpha = distance >= 1 ? 0f : (1 - distance) * (1 - distance);
                var i = (y * 128 + x) * 4;
                // Colour channels stay white, so only the tint passed at draw time sets the hue;
                // the alpha byte alone carries the shape.
                pixels[i] = pixels[i + 1] = pixels[i + 2] = 255;
                pixels[i + 3] = (byte)(alpha * 255);
            }
        }

        return _lueur = Graphics.Renderer.CreateTextureFromPixels("colosse:lueur", 128, 128, pixels);
    }

    // Un vide en son centre, opaque vers les bords : une seule texture, qu'on tire sur tout l'écran.
    private static IGameTexture _vignette;

    private static IGameTexture TextureDeVignette()
    {
        // Same lazy build as the glow: null until a renderer exists, then created once and cached.
        if (_vignette != null || Graphics.Renderer == null)
        {
            return _vignette;
        }

        var pixels = new byte[128 * 128 * 4];

        for (var y = 0; y < 128; y++)
        {
            for (var x = 0; x < 128; x++)
            {
                var distance = MathF.Sqrt(MathF.Pow(x + 0.5f - 64, 2) + MathF.Pow(y + 0.5f - 64, 2)) / 64f;
                // Alpha stays 0 out to 0.45 of the radius, then ramps linearly and reaches 1 at
                // distance 1.4. The corners, at about 1.40, are fully opaque. Example: distance
                // 0.925 gives (0.925 − 0.45) / 0.95 = 0.5, which Lisse leaves at 0.5.
                var alpha = Math.Clamp((distance - 0.45f) / 0.95f, 0f, 1f);
                var i = (y * 128 + x) * 4;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = 255;
                pixels[i + 3] = (byte)(Lisse(alpha) * 255);
            }
        }

        return _vignette = Graphics.Renderer.CreateTextureFromPixels("colosse:vignette", 128, 128, pixels);
    }

    private const int FinesseDeDalle = 2;

    // Le disque net des zones au sol.
    private static IGameTexture _disque;

    // Combien de temps le rayon reste allumé après son dernier départ.
    public const long RayonMs = 650;
    /// <summary>
    /// Lifetime of the grainy scorch left by a single colossus beam (Trainee) and of the galvoria
    /// burn (Brulure). Both fade linearly to zero over it.
    /// </summary>
    public const long TraineeMs = 3200;
    /// <summary>
    /// How long the rockfall cracks stay after the shot. They cool from 1300 ms after FiresAt (1200
    /// for galvoria) up to this value, and their dark trace fades out during its last 800 ms.
    /// </summary>
    public const long FissuresApresMs = 3500;
    /// <summary>
    /// Used twice. An attack state not stamped for longer than this is dropped, and the tile wave
    /// starts this long after a colossus becomes enraged.
    /// </summary>
    public const long BlocsApresMs = 1000;
    /// <summary>
    /// Ratio between a beam's widest glow layer and its core. Callers pass the band width divided
    /// by this as the core, so Rayon's outermost layer comes back to exactly the band width.
    /// </summary>
    private const float LueurParCoeur = 4.4f;
    /// <summary>
    /// Also divides the clock in the galvoria aura, where it sets a flame cycle of 260 ms.
    /// </summary>
    private const float HauteurDeChutePx = 260;
    /// <summary>
    /// Length of a block's fall before impact. It is also the minimum gap between two beam impact
    /// sounds, and where the galvoria crack glow starts to cool.
    /// </summary>
    private const long ChuteMs = 600;

    // Les vagues de lueur qui parcourent les dalles pendant la colère du Colosse.
    private const long PeriodeDesVaguesMs = 2600;
    /// <summary>
    /// Delay of the tile wave per world pixel of distance from the colossus feet. Example: a tile
    /// 100 px away lights 320 ms into the wave cycle.
    /// </summary>
    private const float VagueMsParPixel = 3.2f;
    /// <summary>
    /// Tileset name, compared without regard to case, whose cells form the tiles that the enrage
    /// wave lights.
    /// </summary>
    private const string PlancheDesDalles = "tombeau.png";

    // Le temps de vol d'une boule de ki, des mains jusqu'à la cible.
    private const long VolDuKiMs = 420;

    /// <summary>
    /// Per-boss memory kept across frames. SuivreLesColosses writes Vu, Enrage, EnrageDepuis,
    /// MortDepuis, MapId and Pieds each frame; DevantLeBoss writes DessineA, Corps and Yeux. Vu is
    /// true once the boss has been processed in an earlier frame. Yeux holds eye centres in world
    /// coordinates and is cleared on every front draw.
    /// </summary>
    private sealed class Colosse
    {
        public bool Vu;
        public bool Enrage;
        public long EnrageDepuis;

        // L'instant où il est tombé, zéro tant qu'il vit.
        public long MortDepuis;
        public Guid MapId;
        public Vector2 Pieds;
        /// <summary>
        /// Last destination rectangle of the sprite, written by both DerriereLeBoss and
        /// DevantLeBoss. It is the fallback gaze point when no pupil is found, and the anchor of
        /// the aura light.
        /// </summary>
        public FloatRect Corps;
        public long DessineA;
        public readonly List<Vector2> Yeux = new();
    }

    /// <summary>
    /// Keyed by entity id. Entries whose entity is no longer in Globals.Entities are removed at the
    /// end of each SuivreLesColosses.
    /// </summary>
    private static readonly Dictionary<Guid, Colosse> Colosses = new();

    /// <summary>
    /// Storm strength kept between 0 and 1 and smoothed across frames. _derniereImage holds the
    /// time of the previous update, which limits how fast the storm can fall; _vent is the looping
    /// wind sound while the storm lasts.
    /// </summary>
    private static float _tempete;
    private static MapSound _vent;
    private static long _derniereImage;

    /// <summary>
    /// Flags and counters that let one-shot effects (shake, flash, sound, burst) fire once per
    /// attack even though drawing runs every frame. BlocsTombes and Lances count how many shapes
    /// have landed or been thrown, in shape order. Fissures caches the crack polylines so they keep
    /// the same shape between frames. VueA is the last time any pass looked at the attack.
    /// </summary>
    private sealed class Attaque
    {
        public bool Choc;
        public bool Embrasement;
        public bool Tir;
        public int BlocsTombes;
        public int Lances;
        public long DerniereEtincelle;
        public long DernierImpact;
        public Vector2[][] Fissures;
        public long VueA;
    }

    // Une marque par attaque et non par boss.
    private static readonly Dictionary<(Guid Boss, long Recu), Attaque> Attaques = new();

    /// <summary>
    /// The returned texture is null until a renderer exists; Disque skips drawing in that case.
    /// </summary>
    private static IGameTexture TextureDuDisque()
    {
        if (_disque != null || Graphics.Renderer == null)
        {
            return _disque;
        }

        const int cote = 256;
        var pixels = new byte[cote * cote * 4];
        var centre = cote / 2f;
        var rayon = centre - 1;

        for (var y = 0; y < cote; y++)
        {
            for (var x = 0; x < cote; x++)
            {
                var distance = MathF.Sqrt((x + 0.5f - centre) * (x + 0.5f - centre) + (y + 0.5f - centre) * (y + 0.5f - centre));
                // Coverage is 1 inside radius 127, 0 beyond 128, linear in between, giving a
                // one-pixel antialiased edge. All four channels carry the same value. Example: a
                // pixel centre exactly 127 from the centre gets 0.5, stored as 127.
                var alpha = (byte)(Math.Clamp(rayon - distance + 0.5f, 0f, 1f) * 255);
                var i = (y * cote + x) * 4;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = alpha;
            }
        }

        _disque = Graphics.Renderer.CreateTextureFromPixels("donjons:zone-disque", cote, cote, pixels);

        return _disque;
    }

    /// <summary>
    /// Analysis of one boss sprite sheet, shared by every frame drawn from that texture. Lue
    /// becomes true once Analyser has filled the fields, possibly from the worker task started in
    /// PlancheDe. ParLaCarte asks the draw thread to read the pixels back from the renderer
    /// instead, and Essais counts those attempts. Faite marks that Masque and Contour were built
    /// and the raw byte arrays released. Images caches eye pixels and eye centres per source
    /// rectangle.
    /// </summary>
    private sealed class Planche
    {
        public volatile bool Lue;
        public bool ParLaCarte;
        public int Essais;
        public bool Faite;
        public int L;
        public int H;
        public byte[] Silhouette;
        public byte[] Halo;
        public readonly Dictionary<(int X, int Y, int W, int H), ((int X, int Y)[] Tous, Vector2[] EnGroupes)> Images = new();
        public List<(int X, int Y)> Pupilles = new();
        public IGameTexture Masque;
        public IGameTexture Contour;
    }

    // Une planche par texture de colosse, lue une seule fois.
    private static readonly Dictionary<string, Planche> Planches = new();

    // Les centres des dalles du tombeau, par carte.
    private static readonly Dictionary<Guid, Vector2[]> DallesParCarte = new();

    /// <summary>
    /// Cached cut of an entrance disc by the decor of the map above it. Empreinte is the hash of
    /// the tiles the cut was built from, so any change to them forces a rebuild. Entiere means no
    /// decor pixel covers the area, in which case the plain disc is used. Disque is the cut texture
    /// at twice the resolution of Libre, whose side is Cote.
    /// </summary>
    private sealed class DalleDecoupee
    {
        public int Empreinte;
        public bool Faite;
        public bool Entiere;
        public IGameTexture Disque;

        // Ce qui reste libre de décor, pixel par pixel : sous 0.5, le décor cache le bord.
        public float[] Libre = Array.Empty<float>();
        public int Cote;
    }

    /// <summary>
    /// Keyed by dungeon id.
    /// </summary>
    private static readonly Dictionary<Guid, DalleDecoupee> Dalles = new();

    /// <summary>
    /// Scratch list of the layers above an entrance; DessinerSousLeDecor clears it at the start of
    /// each call and hands it to Decouper.
    /// </summary>
    private static readonly List<Tile[,]> Dressees = new();

    /// <summary>
    /// Galvoria ki shapes (shock rings, explosions, dash trail), drawn and removed by age in
    /// DessinerLesEffetsKi.
    /// </summary>
    private static readonly List<EffetKi> EffetsKi = new();
    /// <summary>
    /// At most 900 entries, enforced by Ajouter. Expired particles are removed only in the ground
    /// pass.
    /// </summary>
    private static readonly List<Particule> Particules = new();
    /// <summary>
    /// Short point lights, aged and removed in AddLights.
    /// </summary>
    private static readonly List<Flash> Flashs = new();
    /// <summary>
    /// Full-screen white flashes. DrawAfterDark draws the strongest one still alive and removes
    /// expired ones.
    /// </summary>
    private static readonly List<EclairEcran> EclairsEcran = new();
    private static readonly HashSet<Guid> Saiyans = new();

    /// <summary>
    /// DessinerLesParticules draws Poussiere and Anneau only in the ground pass, and the three
    /// spark and chip kinds only in the after-dark pass.
    /// </summary>
    private enum Genre : byte
    {
        Poussiere,
        Etincelle,
        Eclat,
        Anneau,
        EtincelleKi,
    }

    /// <summary>
    /// Only the spawn state is stored. Position at any moment is recomputed from Ne and the current
    /// age, so particles need no per-frame update. Taille is a random factor between 0 and 1 whose
    /// use depends on the kind: rising speed for dust, a colour channel for sparks. Clair picks
    /// between two golds for chips.
    /// </summary>
    private struct Particule
    {
        public Genre Genre;
        public float X;
        public float Y;
        public float Angle;
        public float Vitesse;
        public float Taille;
        public long Ne;
        public int VieMs;
        public bool Clair;
    }

    private enum GenreKi : byte
    {
        Onde,
        Explosion,
        Trainee,
    }

    /// <summary>
    /// X2 and Y2 are read only for Trainee. Taille is the final radius of a ring, the base radius
    /// of an explosion, and the glow radius along a trail.
    /// </summary>
    private readonly record struct EffetKi(GenreKi Genre, float X, float Y, float X2, float Y2, float Taille, long Ne, int VieMs);

    /// <summary>
    /// Intensite is the starting light intensity; AddLights lowers it linearly to zero over VieMs.
    /// </summary>
    private readonly record struct Flash(float X, float Y, int Taille, byte Intensite, long Ne, int VieMs, Color Couleur);

    /// <summary>
    /// Force is the starting alpha of the white screen overlay; it falls linearly to zero over
    /// VieMs.
    /// </summary>
    private readonly record struct EclairEcran(float Force, long Ne, int VieMs);

    private static int TileWidth => Options.Instance.Map.TileWidth;

    private static int TileHeight => Options.Instance.Map.TileHeight;

    /// <summary>
    /// Bench clock when set, otherwise the global UTC milliseconds. Each public entry point reads
    /// it once per call; the entrance pulse in DessinerLesEntrees reads the global clock directly.
    /// </summary>
    private static long Maintenant => HorlogeDuBanc?.Invoke() ?? Intersect.Framework.Core.Timing.Global.MillisecondsUtc;

    /// <summary>
    /// Side of a falling gold block in pixels: 0.62 of the zone radius in pixels, clamped to 24–40.
    /// Example with 32-pixel tiles: radius 1.5 gives 29.76; radius 3 gives 59.5, clamped to 40.
    /// </summary>
    private static float TailleDuBloc(float rayonCases) => Math.Clamp(rayonCases * TileWidth * 0.62f, 24f, 40f);

    /// <summary>
    /// Matches exactly two RGB triples. Any other colour, even one unit off, does not count as a
    /// pupil.
    /// </summary>
    private static bool EstUnePupille(byte r, byte g, byte b) =>
        r == 255 && g == 24 && b == 57 || r == 206 && g == 33 && b == 66;

    // La part écoulée de l'intervalle [a, b], bornée entre 0 et 1.
    private static float Ph(long t, long a, long b)
    {
        // Example: t = 1150, a = 1000, b = 1600 gives 150 / 600 = 0.25. When b ≤ a the interval is
        // empty and the result becomes a step: 0 before b, 1 from b on.
        if (b > a)
        {
            return Math.Clamp((float)(t - a) / (b - a), 0f, 1f);
        }

        return t < b ? 0f : 1f;
    }

    /// <summary>
    /// Smoothstep: 0 and 1 at the ends with zero slope, and 0.5 at 0.5. Example: 0.25 gives 0.0625
    /// × 2.5 = 0.15625. Callers pass values already in [0, 1].
    /// </summary>
    private static float Lisse(float t) => t * t * (3f - 2f * t);

    // Un hasard par hachage : même graine, même valeur, d'une image à l'autre.
    private static float Hasard(int graine, int i)
    {
        // Mixes seed and index with wrapping integer multiplication and shifts, so the same pair
        // always gives the same value without storing anything between frames.
        var h = unchecked((uint)(graine * 374761393 + i * 668265263 + 625341585));
        h = (h ^ (h >> 13)) * 1274126177u;
        h ^= h >> 16;

        // Keeps the low 24 bits and divides by 2^24, so the result lies in [0, 1) and never
        // reaches 1.
        return (h & 0xFFFFFFu) / 16777216f;
    }

    /// <summary>
    /// Alpha is given as a fraction and clamped before scaling to 0–255. The Color constructor used
    /// throughout takes alpha first, then red, green and blue.
    /// </summary>
    private static Color Teinte(int r, int g, int b, float alpha) =>
        new((int)(Math.Clamp(alpha, 0f, 1f) * 255), r, g, b);

    /// <summary>
    /// Draws the glow texture into a square of side 2 × rayon centred on the point. A non-positive
    /// radius, a fully transparent colour or a texture that cannot be built yet draws nothing.
    /// </summary>
    private static void Lueur(float x, float y, float rayon, Color couleur, GameBlendModes mode = GameBlendModes.None)
    {
        if (rayon <= 0 || couleur.A == 0 || TextureDeLueur() is not { } texture)
        {
            return;
        }

        Graphics.DrawGameTexture(
            texture,
            new FloatRect(0, 0, texture.Width, texture.Height),
            new FloatRect(x - rayon, y - rayon, rayon * 2, rayon * 2),
            couleur,
            null,
            mode
        );
    }

    // -------------------------------------------------------------------------------------------
    // Dessin — les formes de base
    // -------------------------------------------------------------------------------------------

    // Une bande d'un tenant, d'un point à l'autre.
    private static void Segment(float x0, float y0, float x1, float y1, float epaisseur, Color couleur, GameBlendModes mode = GameBlendModes.Add)
    {
        // The segment becomes one rotated rectangle centred on its midpoint, with the segment's
        // angle converted to degrees. Segments under 0.01 px draw nothing. The default blend is
        // Add, unlike Pointilles.
        var dx = x1 - x0;
        var dy = y1 - y0;
        var longueur = MathF.Sqrt(dx * dx + dy * dy);

        if (longueur <= 0.01f)
        {
            return;
        }

        Bande((x0 + x1) / 2, (y0 + y1) / 2, longueur, epaisseur, MathF.Atan2(dy, dx) * 180f / MathF.PI, couleur, mode);
    }

    // Des tirets qu'on fait dériver le long d'une droite : le trait qui court, la visée qui rythme.
    // `decalage` avance ou recule la série d'un coup, pour avoir l'air animé sans rien recalculer.
    private static void Pointilles(
        float x0,
        float y0,
        float x1,
        float y1,
        float tiret,
        float vide,
        float decalage,
        float epaisseur,
        Color couleur,
        GameBlendModes mode = GameBlendModes.None
    )
    {
        var dx = x1 - x0;
        var dy = y1 - y0;
        var longueur = MathF.Sqrt(dx * dx + dy * dy);

        if (longueur <= 0.01f)
        {
            return;
        }

        var ux = dx / longueur;
        var uy = dy / longueur;
        var cycle = tiret + vide;
        // Normalises the start into (−cycle, 0] for any sign of decalage. Example with a cycle of
        // 10: decalage 13 gives −3, so the first dash shows its last 3 px; decalage −13 gives −7.
        var depart = -(((decalage % cycle) + cycle) % cycle);

        for (var d = depart; d < longueur; d += cycle)
        {
            // Each dash is clipped to the segment, so dashes that start before 0 or run past the
            // end are shortened rather than overshooting the end points.
            var da = MathF.Max(0f, d);
            var db = MathF.Min(longueur, d + tiret);

            if (db > da)
            {
                Segment(x0 + ux * da, y0 + uy * da, x0 + ux * db, y0 + uy * db, epaisseur, couleur, mode);
            }
        }
    }

    // Un rectangle plein, droit.
    private static void Pave(float x, float y, float largeur, float hauteur, Color couleur, GameBlendModes mode = GameBlendModes.Add)
    {
        // Stretches the renderer's 1×1 white pixel over the rectangle; nothing is drawn before a
        // renderer exists, for a transparent colour or for an empty size.
        var blanc = Graphics.Renderer?.WhitePixel;

        if (blanc == null || couleur.A == 0 || largeur <= 0 || hauteur <= 0)
        {
            return;
        }

        Graphics.DrawGameTexture(
            blanc,
            new FloatRect(0, 0, 1, 1),
            new FloatRect(x, y, largeur, hauteur),
            couleur,
            null,
            mode
        );
    }

    private static void Ellipse(float cx, float cy, float rx, float ry, float epaisseur, Color couleur)
    {
        // The outline is 28 straight chords drawn with Segment's default additive blend.
        const int segments = 28;

        for (var i = 0; i < segments; i++)
        {
            var a0 = i * MathF.PI * 2 / segments;
            var a1 = (i + 1) * MathF.PI * 2 / segments;
            Segment(cx + MathF.Cos(a0) * rx, cy + MathF.Sin(a0) * ry, cx + MathF.Cos(a1) * rx, cy + MathF.Sin(a1) * ry, epaisseur, couleur);
        }
    }

    // Un rectangle tourné autour du point (cx, cy), décalé de (ox, oy) dans son propre repère.
    private static void PaveTourne(float cx, float cy, float ox, float oy, float largeur, float hauteur, float angle, Color couleur)
    {
        // zero and un hold the angle's cosine and sine. The offset (ox, oy) is rotated by the
        // angle, given in radians, before being added to the centre; Bande then receives the angle
        // in degrees.
        var zero = MathF.Cos(angle);
        var un = MathF.Sin(angle);

        Bande(cx + ox * zero - oy * un, cy + ox * un + oy * zero, largeur, hauteur, angle * 180f / MathF.PI, couleur);
    }

    // Un lingot vu de côté : cinq rectangles tournés ensemble, du contour sombre au reflet blanc.
    private static void BlocDOr(float x, float y, float taille, float angle)
    {
        // Drawing order matters: each rectangle covers the previous one, from the dark outline 2
        // px larger than the block to the small white highlight near the top left. Offsets are in
        // the block's rotated frame. Height is 0.72 of the side, rounded: a 30 px block is 22 px
        // high.
        var hauteur = MathF.Round(taille * 0.72f);
        const float relief = 1.5f;

        PaveTourne(x, y, 0, 0, taille + 2, hauteur + 2, angle, OrSombre);
        PaveTourne(x, y, 0, 0, taille, hauteur, angle, OrFonce);
        PaveTourne(x, y, -relief, -relief, taille - relief * 2, hauteur - relief * 2, angle, Or);
        PaveTourne(x, y, -relief, -hauteur / 2 + relief, taille - relief * 2, relief * 2, angle, OrClair);
        PaveTourne(x, y, -taille / 2 + 3.5f, -hauteur / 2 + relief, relief * 2, 1f, angle, OrBlanc);
    }

    /// <summary>
    /// Opaque colours in alpha-first order, shared by the five layers of BlocDOr.
    /// </summary>
    private static readonly Color OrSombre = new(255, 110, 80, 12);

    private static readonly Color OrFonce = new(255, 201, 150, 30);
    private static readonly Color Or = new(255, 242, 194, 58);
    private static readonly Color OrClair = new(255, 255, 226, 122);
    private static readonly Color OrBlanc = new(255, 255, 246, 192);

    /// <summary>
    /// Converts map tile coordinates, fractions allowed, into world pixels. Example with 32-pixel
    /// tiles: tile (2.5, 1) on a map at (640, 0) gives (720, 32).
    /// </summary>
    private static Vector2 Monde(MapInstance carte, float x, float y) =>
        new(carte.X + x * TileWidth, carte.Y + y * TileHeight);

    // Le bout d'une bande.
    private static Vector2 BoutDe(MapInstance carte, DungeonTelegraphShape bande) =>
        Monde(carte, bande.X + bande.DirX * bande.Length, bande.Y + bande.DirY * bande.Length);

    // Les techniques que le Colosse dessine lui-même.
    private static bool EstAuColosse(BossAbilityKind genre) =>
        genre is BossAbilityKind.Beam or BossAbilityKind.Rockfall or BossAbilityKind.Lightning;

    // Taille du pixel d'écran, en unités de monde : les traits fins restent fins quel que soit le zoom.
    private static float Pixel => 1f / Math.Max(0.25f, Graphics.WorldScale);

    // Distance au joueur, en cases.
    private static float DistanceAMoi(float x, float y)
    {
        // Both axes are divided by the tile width. Without a local player the distance is
        // float.MaxValue, which brings Secouer's reach down to zero.
        var moi = Globals.Me;

        if (moi == null)
        {
            return float.MaxValue;
        }

        var dx = moi.Origin.X - x;
        var dy = moi.Origin.Y - y;

        return MathF.Sqrt(dx * dx + dy * dy) / TileWidth;
    }

    // Le choc retombe linéairement entre 5 et 14 cases : un joueur loin ne sent rien, une vraie
    // secousse pour celui qui est sur place. Trop faible, on ne bouge pas.
    private static void Secouer(float force, long dureeMs, float x, float y)
    {
        var loin = DistanceAMoi(x, y);
        // Example: at 9.5 tiles the reach is 1 − 4.5 / 9 = 0.5, so a force of 4 becomes 2. The
        // shake starts only when the scaled force reaches 0.3.
        var portee = Math.Clamp(1 - (loin - 5) / 9, 0f, 1f);

        if (force * portee >= 0.3f)
        {
            CombatFeedback.StartShake(force * portee, dureeMs, 0f, 0f);
        }
    }

    // L'état d'une attaque, gardé tant qu'on la voit.
    private static Attaque EtatDe(Dungeon.Telegraph telegraph, long now)
    {
        // Creates the state the first time an attack is seen and stamps VueA on every call.
        // DessinerLeColosseAuSol drops states not stamped for more than BlocsApresMs, so a state
        // lives only while some pass keeps handling its telegraph.
        var cle = (telegraph.Packet.BossId, telegraph.ReceivedAt);

        if (!Attaques.TryGetValue(cle, out var etat))
        {
            Attaques[cle] = etat = new Attaque();
        }

        etat.VueA = now;

        return etat;
    }

    /// <summary>
    /// The local player is matched first, then the entity table. Null when neither holds the id.
    /// </summary>
    private static Entity EntiteDe(Guid id)
    {
        var moi = Globals.Me;

        if (moi != null && moi.Id == id)
        {
            return moi;
        }

        return Globals.Entities.TryGetValue(id, out var entite) ? entite : null;
    }

    // Où le colosse regarde, en coordonnées monde : la moyenne de ses pupilles. S'il n'a pas été
    // dessiné depuis peu, on part de son corps.
    [SuppressMessage("Style", "IDE0056:Utiliser l’opérateur d’index", Justification = "<En attente>")]
    [SuppressMessage("Style", "IDE0057:Utiliser l’opérateur d’intervalle", Justification = "<En attente>")]
    private static Vector2? Regard(Guid bossId, long now)
    {
        // Eye positions are used only if DevantLeBoss drew the boss within the last 400 ms.
        // Otherwise the entity's sprite centre is used, and null comes back when the entity is
        // gone, which makes the beam code draw nothing.
        if (!Colosses.TryGetValue(bossId, out var colosse) || now - colosse.DessineA > 400)
        {
            var entite = EntiteDe(bossId);

            return entite == null ? null : new Vector2(entite.WorldPos.X + entite.WorldPos.Width / 2, entite.WorldPos.Y + entite.WorldPos.Height * 0.5f);
        }

        // Drawn recently but no pupil was found on this frame of the sheet: fall back to the
        // middle of the last body rectangle.
        if (colosse.Yeux.Count == 0)
        {
            return new Vector2(colosse.Corps.X + colosse.Corps.Width / 2, colosse.Corps.Y + colosse.Corps.Height * 0.5f);
        }

        var somme = Vector2.Zero;

        foreach (var oeil in colosse.Yeux)
        {
            somme += oeil;
        }

        return somme / colosse.Yeux.Count;
    }

    // Un son posé sur la case la plus proche du point, sur la carte du joueur.
    private static void Son(string fichier, float x, float y, float hauteur = 0f, int portee = 14)
    {
        var moi = Globals.Me;

        // Skipped while the bench clock is set. The point is converted into a tile of the player's
        // current map and clamped to its edges, so a point on a neighbouring map sounds from the
        // nearest border tile.
        if (HorlogeDuBanc != null || moi == null || !MapInstance.TryGet(moi.MapId, out var carte))
        {
            return;
        }

        var cas = Core.Audio.AddMapSound(
            fichier,
            Math.Clamp((int)MathF.Floor((x - carte.X) / TileWidth), 0, Options.Instance.Map.MapWidth - 1),
            Math.Clamp((int)MathF.Floor((y - carte.Y) / TileHeight), 0, Options.Instance.Map.MapHeight - 1),
            carte.Id,
            false,
            0,
            portee,
            null
        );

        // The pitch is changed only when a sound was created and a non-zero shift was asked for.
        if (cas != null && hauteur != 0)
        {
            cas.Pitch = hauteur;
        }
    }

    // Le vent de la tempête : un son en boucle qui suit le joueur, au volume de la tempête courante.
    // À zéro on le coupe ; s'il s'est arrêté entre-temps, on en refait un.
    private static void VentDeLaTempete()
    {
        var moi = Globals.Me;

        if (HorlogeDuBanc != null || moi == null)
        {
            return;
        }

        // Below 0.02 the storm counts as over: the loop is stopped and forgotten so that the next
        // storm starts a fresh one.
        if (_tempete <= 0.02f)
        {
            if (_vent != null)
            {
                _vent.Stop();
                _vent = null;
            }

            return;
        }

        // A missing sound, or one no longer loaded, is replaced by a new looping sound attached to
        // the player entity.
        if (_vent is not { Loaded: true })
        {
            _vent = Core.Audio.AddMapSound("meteo_sable.wav", -1, -1, moi.MapId, true, 0, 0, moi);
        }

        if (_vent != null)
        {
            // Fade is set to half the storm strength: a storm of 0.6 gives 0.3.
            _vent.Fade = 0.5f * _tempete;
        }
    }

    // Tout le travail sur les planches est fait quand elles arrivent et n'est plus jamais fait une
    // deuxième fois : le fichier est lu à part, et la carte graphique ne sert qu'en dernier recours.
    private static Planche PlancheDe(IGameTexture texture)
    {
        // Returns null until the analysis is finished, so callers simply skip the effect for the
        // first frames. A texture without a name is never analysed.
        if (string.IsNullOrEmpty(texture.Name))
        {
            return null;
        }

        // The entry is stored before the read starts, so later frames find it and do not start a
        // second read.
        if (!Planches.TryGetValue(texture.Name, out var planche))
        {
            Planches[texture.Name] = planche = new Planche();

            // Size is captured on the draw thread so the worker can check that the file matches
            // the texture actually loaded; a file of other dimensions is not used.
            var largeur = texture.Width;
            var hauteur = texture.Height;

            // Lu depuis le fichier du jeu, hors du fil de dessin.
            Task.Run(() =>
            {
                try
                {
                    using var fichier = texture.OuvrirSource();

                    var lu = fichier == null ? null : PngBrut.Lire(fichier);

                    // Item1 holds the RGBA bytes and Item2, Item3 the width and height, in the
                    // order Analyser takes them.
                    if (lu.HasValue && lu.Value.Item2 == largeur && lu.Value.Item3 == hauteur)
                    {
                        Analyser(planche, lu.Value.Item1, lu.Value.Item2, lu.Value.Item3);

                        return;
                    }
                }
                catch (Exception exception)
                {
                    ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Colosse d'or : planche {Planche} illisible dans son fichier", texture.Name);
                }

                // Any outcome other than a successful analysis (no file, unreadable data, wrong
                // size, exception) hands the job to the draw thread, which reads the pixels back
                // from the renderer.
                planche.ParLaCarte = true;
            });
        }

        // The read-back runs here on the draw thread. On failure it is asked again on later calls,
        // ten attempts in all; after the tenth failure the sheet stays unanalysed and the effects
        // needing it never show.
        if (planche.ParLaCarte)
        {
            planche.ParLaCarte = false;

            if (Graphics.Renderer is { } rendu && rendu.TryReadPixels(texture, out var pixels, out var l, out var h))
            {
                Analyser(planche, pixels, l, h);
            }
            else if (++planche.Essais < 10)
            {
                planche.ParLaCarte = true;
            }
        }

        if (!planche.Lue)
        {
            return null;
        }

        // Texture creation needs the renderer, so it happens here on the draw thread once Lue is
        // true. The byte arrays are then released and Faite prevents a second build. Until this
        // runs, Masque and Contour are null, which DerriereLeBoss checks.
        if (!planche.Faite && Graphics.Renderer is { } r && planche.Silhouette != null && planche.Halo != null)
        {
            planche.Masque = r.CreateTextureFromPixels("colosse:silhouette/" + texture.Name, planche.L, planche.H, planche.Silhouette);
            planche.Contour = r.CreateTextureFromPixels("colosse:contour/" + texture.Name, planche.L, planche.H, planche.Halo);
            planche.Silhouette = null;
            planche.Halo = null;
            planche.Faite = true;
        }

        return planche;
    }

    // Le masque, le halo et les pupilles d'une planche.
    private static void Analyser(Planche planche, byte[] rgba, int largeur, int hauteur)
    {
        // A pixel counts as solid when its alpha is at least 128. Pupils must be nearly opaque
        // (alpha above 200) and match one of the two pupil colours; their coordinates are kept in
        // whole-sheet pixels.
        var libre = new bool[largeur * hauteur];
        var yeux = new List<(int X, int Y)>();

        for (var i = 0; i < libre.Length; i++)
        {
            var o = i * 4;
            libre[i] = rgba[o + 3] >= 128;
            if (rgba[o + 3] > 200 && EstUnePupille(rgba[o], rgba[o + 1], rgba[o + 2]))
            {
                yeux.Add((i % largeur, i / largeur));
            }
        }

        // Silhouette is white where the sprite is solid and fully transparent elsewhere. Halo is
        // the same shape grown by the disc of offsets with dx² + dy² ≤ 5, giving a rim up to two
        // pixels wide.
        var silhouette = new byte[largeur * hauteur * 4];
        var halo = new byte[largeur * hauteur * 4];

        for (var y = 0; y < hauteur; y++)
        {
            for (var x = 0; x < largeur; x++)
            {
                var o = (y * largeur + x) * 4;
                silhouette[o] = silhouette[o + 1] = silhouette[o + 2] = 255;
                halo[o] = halo[o + 1] = halo[o + 2] = 255;

                if (libre[y * largeur + x])
                {
                    silhouette[o + 3] = 255;
                    halo[o + 3] = 255;
                    continue;
                }

                // Scans the 21 offsets of that disc and stops at the first solid neighbour;
                // neighbours outside the image count as empty.
                var sous = false;

                for (var yy = -2; yy <= 2 && !sous; yy++)
                {
                    for (var xx = -2; xx <= 2 && !sous; xx++)
                    {
                        int k;
                        if (xx * xx + yy * yy > 5)
                        {
                            continue;
                        }

                        int y1;
                        sous = (k = x + xx) >= 0 && (y1 = y + yy) >= 0 && k < largeur && y1 < hauteur && libre[y1 * largeur + k];
                    }
                }

                halo[o + 3] = sous ? (byte)255 : (byte)0;
            }
        }

        planche.L = largeur;
        planche.H = hauteur;
        planche.Silhouette = silhouette;
        planche.Halo = halo;
        planche.Pupilles = yeux;
        // Lue is written after every other field, so a reader that sees it true finds the arrays
        // and pupils already filled.
        planche.Lue = true;
    }

    private static ((int X, int Y)[] Tous, Vector2[] EnGroupes) YeuxDe(Planche planche, FloatRect source)
    {
        // The cache key is the source rectangle truncated to integers: one entry per animation
        // frame of the sheet.
        var cle = ((int)source.X, (int)source.Y, (int)source.Width, (int)source.Height);

        if (planche.Images.TryGetValue(cle, out var devinee))
        {
            return devinee;
        }

        // Pupil pixels inside this frame, in sheet coordinates, sorted by x only; the grouping
        // below relies on this order.
        var tous = planche.Pupilles
            .Where(p => p.X >= cle.Item1 && p.Y >= cle.Item2 && p.X < cle.Item1 + cle.Item3 && p.Y < cle.Item2 + cle.Item4)
            .OrderBy(p => p.X)
            .ToArray();

        // Pupilles lues de gauche à droite : un saut de plus d'un pixel commence un nouvel œil.
        var groupes = new List<Vector2>();
        var groupe = new List<(int X, int Y)>();

        foreach (var pixel in tous)
        {
            // Example: pupils at x = 10, 11, 12 and 20, 21 form two eyes, because 20 − 12 > 1.
            if (groupe.Count > 0 && pixel.X - groupe[^1].X > 1)
            {
                groupes.Add(CentreDuGroupe(groupe));
                groupe.Clear();
            }

            groupe.Add(pixel);
        }

        if (groupe.Count > 0)
        {
            groupes.Add(CentreDuGroupe(groupe));
        }

        var resultat = (tous, groupes.ToArray());
        planche.Images[cle] = resultat;

        return resultat;
    }

    /// <summary>
    /// Mean pixel position plus half a pixel, so a single pixel (4, 7) gives its centre (4.5, 7.5).
    /// </summary>
    internal static Vector2 CentreDuGroupe(List<(int X, int Y)> groupe) =>
        new((float)groupe.Average(p => p.X) + 0.5f, (float)groupe.Average(p => p.Y) + 0.5f);

    // Chaque image : qui est là, qui vient de se mettre en colère, qui est tombé. La tempête suit la
    // colère des colosses de la carte du joueur, et monte plus vite qu'elle ne retombe.
    private static void SuivreLesColosses(long now)
    {
        var moi = Globals.Me;

        if (moi == null)
        {
            return;
        }

        foreach (var entite in Globals.Entities.Values)
        {
            if (entite == null || entite.BossVisual != BossVisual.Colossus)
            {
                continue;
            }

            if (!Colosses.TryGetValue(entite.Id, out var colosse))
            {
                Colosses[entite.Id] = colosse = new Colosse();
            }

            // Enraged means alive with health at or under BossEnragePercent of the maximum,
            // compared in integers. Example: 300 of 1000 at 30 percent gives 30000 ≤ 30000, so
            // enraged. The maximum is floored at 1.
            var pv = entite.Vital[(int)Vital.Health];
            var pvMax = Math.Max(1L, entite.MaxVital[(int)Vital.Health]);
            var enrage = pv > 0 && pv * 100 <= pvMax * entite.BossEnragePercent;
            var meme = entite.MapId == moi.MapId;

            // Reacts only to the moment enrage begins. The flash, shake, light and sounds play
            // once per enrage, and only for a boss already seen in an earlier frame and on the
            // player's map.
            if (enrage && !colosse.Enrage)
            {
                // Vu pour la première fois déjà en colère : on fait comme si elle durait depuis longtemps.
                colosse.EnrageDepuis = colosse.Vu ? now : now - 5000;

                if (colosse.Vu && meme)
                {
                    EclairsEcran.Add(new EclairEcran(0.38f, now, 500));
                    CombatFeedback.StartShake(5.0f, 900, 0f, 0f);
                    Flashs.Add(new Flash(entite.Origin.X, entite.Origin.Y - 34, 160, 255, now, 700, new Color(255, 255, 190, 80)));
                    Son("meteo_tonnerre_proche_1.wav", entite.Origin.X, entite.Origin.Y);
                    Son("Aura_intro.wav", entite.Origin.X, entite.Origin.Y, -0.15f);
                }
            }

            colosse.Vu = true;
            colosse.Enrage = enrage;
            colosse.MapId = entite.MapId;
            colosse.Pieds = new Vector2(entite.Origin.X, entite.Origin.Y);
            // MortDepuis keeps the first time health was seen at or below zero, and returns to 0
            // if health rises again.
            colosse.MortDepuis = pv <= 0 ? colosse.MortDepuis == 0 ? now : colosse.MortDepuis : 0;
        }

        // Target storm level: while at least one living enraged colossus on the player's map is
        // still present, the strongest ramp among the enraged ones on that map, each going from 0
        // at 400 ms to 1 at 1600 ms after its enrage; otherwise 0.
        var tempete = Colosses.Any(paire => paire.Value.Enrage && paire.Value.MortDepuis == 0 && paire.Value.MapId == moi.MapId && Globals.Entities.ContainsKey(paire.Key))
            ? Colosses.Where(paire => paire.Value.Enrage && paire.Value.MapId == moi.MapId)
                .Max(paire => Ph(now, paire.Value.EnrageDepuis + 400, paire.Value.EnrageDepuis + 1600))
            : 0f;

        // Rises jump straight to the target; falls are limited by the elapsed time over 1500 ms.
        // Example: 30 ms after the last frame, the storm can drop by at most 0.02.
        var progression = Math.Clamp((now - _derniereImage) / 1500f, 0f, 1f);
        _tempete = tempete > _tempete ? tempete : MathF.Max(tempete, _tempete - progression);
        _derniereImage = now;
        VentDeLaTempete();

        // Forgets bosses whose entity has left the table. ToArray copies the ids first because the
        // dictionary changes inside the loop.
        foreach (var id in Colosses.Keys.Where(id => !Globals.Entities.ContainsKey(id)).ToArray())
        {
            Colosses.Remove(id);
        }
    }

    /// <summary>
    /// Zero unless enraged and alive. Otherwise it fades in from 300 to 900 ms after enrage and
    /// pulses between 0.4 and 1 of that ramp, with a period of about one second (2π × 160 ms).
    /// </summary>
    private static float Aura(Colosse colosse, long now)
    {
        if (!colosse.Enrage || colosse.MortDepuis != 0)
        {
            return 0f;
        }

        return Ph(now, colosse.EnrageDepuis + 300, colosse.EnrageDepuis + 900) * (0.7f + 0.3f * MathF.Sin(now / 160f));
    }

    // -------------------------------------------------------------------------------------------
    // Les particules
    // -------------------------------------------------------------------------------------------

    private static void Ajouter(Particule particule)
    {
        // New particles are dropped without notice once 900 are stored, including expired ones
        // still waiting for the ground pass.
        if (Particules.Count < 900)
        {
            Particules.Add(particule);
        }
    }

    /// <summary>
    /// Angles between π and 2π point upwards on screen, where y grows downwards, so dust fans up.
    /// Speed is 40–100 % of portee; Taille later sets how fast each grain rises.
    /// </summary>
    private static void Poussiere(float x, float y, long now, int graine, int nombre, float portee)
    {
        for (var i = 0; i < nombre; i++)
        {
            Ajouter(new Particule
            {
                Genre = Genre.Poussiere,
                X = x,
                Y = y,
                Angle = MathF.PI + Hasard(graine, i * 3) * MathF.PI,
                Vitesse = (0.4f + Hasard(graine, i * 3 + 1) * 0.6f) * portee,
                Taille = Hasard(graine, i * 3 + 2),
                Ne = now,
                VieMs = 700,
            });
        }
    }

    /// <summary>
    /// Sparks go in any direction at 50–100 % of portee and live 450 ms.
    /// </summary>
    private static void Etincelles(float x, float y, long now, int graine, int nombre, float portee)
    {
        for (var i = 0; i < nombre; i++)
        {
            Ajouter(new Particule
            {
                Genre = Genre.Etincelle,
                X = x,
                Y = y,
                Angle = Hasard(graine, i * 3) * MathF.PI * 2,
                Vitesse = (0.5f + 0.5f * Hasard(graine, i * 3 + 1)) * portee,
                Taille = Hasard(graine, i * 3 + 2),
                Ne = now,
                VieMs = 450,
            });
        }
    }

    /// <summary>
    /// Chips fan upwards with launch speeds of 30–80 px per second; gravity is added at draw time.
    /// Clair picks the lighter gold for roughly half of them.
    /// </summary>
    private static void Eclats(float x, float y, long now, int graine, int nombre)
    {
        for (var i = 0; i < nombre; i++)
        {
            Ajouter(new Particule
            {
                Genre = Genre.Eclat,
                X = x,
                Y = y,
                Angle = MathF.PI + Hasard(graine, i * 3) * MathF.PI,
                Vitesse = 30 + Hasard(graine, i * 3 + 1) * 50,
                Clair = Hasard(graine, i * 3 + 2) > 0.5f,
                Ne = now,
                VieMs = 900,
            });
        }
    }

    // Poussière et anneaux au sol, étincelles et éclats par-dessus la nuit. Le passage au sol fait
    // aussi le ménage.
    private static void DessinerLesParticules(long now, bool auSol)
    {
        // Walks backwards so that RemoveAt does not shift items not yet visited.
        for (var i = Particules.Count - 1; i >= 0; i--)
        {
            var particule = Particules[i];
            var age = now - particule.Ne;

            // Expired particles are removed only in the ground pass; the after-dark pass just
            // skips them.
            if (age >= particule.VieMs)
            {
                if (auSol)
                {
                    Particules.RemoveAt(i);
                }

                continue;
            }

            var vie = 1f - (float)age / particule.VieMs;

            switch (particule.Genre)
            {
                case Genre.Poussiere when auSol:
                {
                    // Dust covers its whole distance in the first 600 ms with a smoothstep, then
                    // stays put. Vertical travel is squashed to 0.45 and the grain drifts up by
                    // age / 60 × Taille pixels while it grows from 3 to 8 px.
                    var parcours = Lisse(Math.Clamp(age / 600f, 0f, 1f)) * particule.Vitesse;
                    var x = particule.X + MathF.Cos(particule.Angle) * parcours;
                    var y = particule.Y + MathF.Sin(particule.Angle) * parcours * 0.45f - age / 60f * particule.Taille;
                    Disque(x, y, 3 + 5 * (1 - vie), Teinte(236, 212, 170, 0.6f * vie));

                    break;
                }

                case Genre.Anneau when auSol:
                {
                    // The ring grows by 40 px per second from 6 px and is drawn at 0.45 of its
                    // width in height.
                    var rayon = 6 + age / 25f;
                    Ellipse(particule.X, particule.Y, rayon, rayon * 0.45f, 2, Teinte(236, 212, 170, 0.65f * vie));

                    break;
                }

                case Genre.Etincelle when !auSol:
                {
                    // Ease-out: at half its life a spark has already covered 75 % of its distance.
                    // It also rises 20 px per second, and its green channel varies with Taille.
                    var p = (float)age / particule.VieMs;
                    var parcours = (1 - (1 - p) * (1 - p)) * particule.Vitesse;
                    var x = particule.X + MathF.Cos(particule.Angle) * parcours;
                    var y = particule.Y + MathF.Sin(particule.Angle) * parcours - age / 50f;
                    Segment(
                        x,
                        y,
                        x - MathF.Cos(particule.Angle) * 5,
                        y - MathF.Sin(particule.Angle) * 5,
                        1.5f,
                        Teinte(255, 200 + (int)(55 * particule.Taille), 90, vie),
                        GameBlendModes.None
                    );

                    break;
                }

                case Genre.EtincelleKi when !auSol:
                {
                    // Same motion as the gold sparks; Taille varies the red channel instead, for
                    // violet hues.
                    var p = (float)age / particule.VieMs;
                    var parcours = (1 - (1 - p) * (1 - p)) * particule.Vitesse;
                    var x = particule.X + MathF.Cos(particule.Angle) * parcours;
                    var y = particule.Y + MathF.Sin(particule.Angle) * parcours - age / 50f;
                    Segment(
                        x,
                        y,
                        x - MathF.Cos(particule.Angle) * 5,
                        y - MathF.Sin(particule.Angle) * 5,
                        1.5f,
                        Teinte(200 + (int)(55 * particule.Taille), 120, 255, vie),
                        GameBlendModes.None
                    );

                    break;
                }

                case Genre.Eclat when !auSol:
                {
                    // Ballistic path: launch speed along the angle plus 120 × t² downwards, t in
                    // seconds, starting 4 px above the spawn point. Positions are rounded to whole
                    // pixels for the 3 × 3 squares.
                    var t = age / 1000f;
                    var x = particule.X + MathF.Cos(particule.Angle) * particule.Vitesse * t;
                    var y = particule.Y + MathF.Sin(particule.Angle) * particule.Vitesse * t + 120 * t * t - 4;
                    Pave(
                        MathF.Round(x),
                        MathF.Round(y),
                        3,
                        3,
                        particule.Clair ? Teinte(255, 226, 122, vie) : Teinte(242, 194, 58, vie)
                    );

                    break;
                }
            }
        }
    }

    /// <summary>
    /// SuivreLesColosses is called only from here, so colossus tracking, the storm level and the
    /// wind update once per ground pass, before anything else reads them that frame.
    /// </summary>
    private static void DessinerLeColosseAuSol(long now)
    {
        SuivreLesColosses(now);

        if (Attaques.Count > 0)
        {
            // States not stamped for more than BlocsApresMs are dropped. The keys are copied first
            // because the dictionary changes inside the loop.
            foreach (var cle in Attaques.Where(paire => now - paire.Value.VueA > BlocsApresMs).Select(paire => paire.Key).ToArray())
            {
                Attaques.Remove(cle);
            }
        }

        DessinerLesDalles(now);
        DessinerLesParticules(now, true);
    }

    /// <summary>
    /// Two glows per lit tile: a wide red one and a small yellow one 6 px higher, both sized and
    /// tinted by the wave strength.
    /// </summary>
    private static void DessinerLesDalles(long now)
    {
        foreach (var (x, y, force) in DallesAllumees(now))
        {
            Lueur(x, y, 26 * force + 6, Teinte(255, 70, 30, 0.85f * force));
            Lueur(x, y - 6, 10 * force, Teinte(255, 190, 80, 0.8f * force));
        }
    }

    // Les centres des cases posées avec la planche du tombeau, toutes couches confondues.
    private static Vector2[] DallesDe(MapInstance carte)
    {
        // Every layer is scanned; a cell using the tomb tileset on several layers is counted once
        // thanks to the set. When the tileset or the layers are not found, the empty result is
        // cached too.
        if (DallesParCarte.TryGetValue(carte.Id, out var connues))
        {
            return connues;
        }

        var cases = new HashSet<(int X, int Y)>();
        var planche = TilesetDescriptor.Lookup.Values
            .OfType<TilesetDescriptor>()
            .FirstOrDefault(t => string.Equals(t.Name, PlancheDesDalles, StringComparison.OrdinalIgnoreCase));

        if (planche != null && carte.Layers != null)
        {
            foreach (var couche in carte.Layers.Values)
            {
                if (couche == null)
                {
                    continue;
                }

                for (var x = 0; x < couche.GetLength(0); x++)
                {
                    for (var y = 0; y < couche.GetLength(1); y++)
                    {
                        if (couche[x, y].TilesetId == planche.Id)
                        {
                            cases.Add((x, y));
                        }
                    }
                }
            }
        }

        // Centres are in world pixels, half a tile into each cell.
        var dalles = cases
            .Select(c => new Vector2(carte.X + (c.X + 0.5f) * TileWidth, carte.Y + (c.Y + 0.5f) * TileHeight))
            .ToArray();

        DallesParCarte[carte.Id] = dalles;

        return dalles;
    }

    // Les dalles qu'allume la vague partie des pieds d'un colosse en colère, avec leur force.
    private static IEnumerable<(float X, float Y, float Force)> DallesAllumees(long now)
    {
        foreach (var colosse in Colosses.Values)
        {
            if (!colosse.Enrage || colosse.MortDepuis != 0)
            {
                continue;
            }

            var moi = Globals.Me;

            // Only colossi on the player's map light tiles.
            if (moi == null || colosse.MapId != moi.MapId || !MapInstance.TryGet(colosse.MapId, out var carte))
            {
                continue;
            }

            // The wave starts BlocsApresMs after enrage and then restarts every
            // PeriodeDesVaguesMs.
            var depuis = now - colosse.EnrageDepuis - BlocsApresMs;

            if (depuis < 0)
            {
                continue;
            }

            var vague = depuis % PeriodeDesVaguesMs;

            foreach (var dalle in DallesDe(carte))
            {
                var distance = Vector2.Distance(dalle, colosse.Pieds);
                // Gaussian band around the wave front: a tile peaks when the cycle time equals its
                // distance times VagueMsParPixel. Example: 200 px away the peak is at 640 ms; at
                // 860 ms the gap is 1 and the strength e^−1 ≈ 0.37. Tiles under 0.02 (gap beyond
                // about 2) are skipped, so tiles farther than about 950 px are never reached
                // before the cycle restarts.
                var ecart = (vague - distance * VagueMsParPixel) / 220f;
                var force = MathF.Exp(-ecart * ecart);

                if (force >= 0.02f)
                {
                    yield return (dalle.X, dalle.Y, force);
                }
            }
        }
    }

    private static void AttaqueAuSol(Dungeon.Telegraph telegraph, MapInstance carte, long now)
    {
        var etat = EtatDe(telegraph, now);
        var formes = telegraph.Packet.Shapes ?? Array.Empty<DungeonTelegraphShape>();

        switch (telegraph.Kind)
        {
            // Le rayon : la bande visée s'allume avant le tir, puis le passage laisse sa traînée.
            case BossAbilityKind.Beam:
            {
                // Before the shot of a locked single beam, the whole band pulses orange, fading in
                // during the first 150 ms after reception.
                if (telegraph.Packet.Locked && now < telegraph.FiresAt && formes.Length == 1)
                {
                    var bat = 0.5f + 0.5f * MathF.Sin(now / 90f);
                    BandeAuSol(carte, formes[0], 0f, formes[0].Length, Teinte(255, 120, 40, (0.1f + 0.08f * bat) * Ph(now, telegraph.ReceivedAt, telegraph.ReceivedAt + 150)));
                }

                // Quand il balaie (plus d'une bande), tout ce qui sera balayé s'allume avant.
                if (formes.Length > 1 && now < telegraph.FiresAt)
                {
                    SecteurAuSol(carte, formes, now, telegraph);
                }

                // After the shot, each band starts its afterglow at FiresAt plus its own DelayMs.
                // A single beam leaves the grainy scorch; a sweep leaves one thin hot line per
                // band.
                for (var i = 0; i < formes.Length; i++)
                {
                    var age = now - (telegraph.FiresAt + formes[i].DelayMs);

                    if (age < 0)
                    {
                        continue;
                    }

                    if (formes.Length == 1)
                    {
                        // Seeded from the reception time, so the grains keep their positions
                        // across frames.
                        Trainee(carte, formes[i], age, 26, (int)(telegraph.ReceivedAt % 7919));
                    }
                    else
                    {
                        Sillon(carte, formes[i], age);
                    }
                }

                break;
            }

            // Le craquage : la cassure avance, rougit, s'embrase au tir puis refroidit et s'efface.
            case BossAbilityKind.Rockfall:
            {
                // Timeline in fractions of DurationMs after reception: shake at 1/4 (ecclair),
                // path tint from 40 %, crack running from 1/4 to 85 %, then heating until FiresAt.
                // Example with 2000 ms: shake at +500, tint from +800, crack complete at +1700.
                var duree = Math.Max(1, telegraph.Packet.DurationMs);
                var ecclair = telegraph.ReceivedAt + duree / 4;

                // The shake waits until the boss entity is found; Choc is set only then, so a boss
                // not yet present is retried on later frames.
                if (!etat.Choc && now >= ecclair)
                {
                    if (EntiteDe(telegraph.Packet.BossId) is { } corps)
                    {
                        etat.Choc = true;
                        Secouer(4f, 400, corps.Origin.X, corps.Origin.Y);

                        Poussiere(corps.Origin.X, corps.Origin.Y, now, (int)(now % 7919), 10, 26);
                        Son("heritage_falaise_1.wav", corps.Origin.X, corps.Origin.Y, -0.2f);
                    }
                }

                // Cracks are traced once per attack and kept in its state, one seed per band, so
                // their zigzag does not change between frames.
                etat.Fissures ??= formes.Select((forme, i) => TracerFissure(carte, forme, (int)(telegraph.ReceivedAt % 104729) + i * 31)).ToArray();
                var progression = Lisse(Ph(now, ecclair, telegraph.ReceivedAt + duree * 85 / 100));
                // feu ramps from 85 % of the duration to the shot. After the shot it holds at 1
                // until +700 ms and falls to 0 by +1300 ms.
                var feu = Ph(now, telegraph.ReceivedAt + duree * 85 / 100, telegraph.FiresAt) * (1f - Ph(now, telegraph.FiresAt + 700, telegraph.FiresAt + 1300));

                if (now >= telegraph.FiresAt)
                {
                    feu = MathF.Max(feu, 1f - Ph(now, telegraph.FiresAt + 700, telegraph.FiresAt + 1300));
                }

                // froid then cools the crack from 1300 ms after the shot until FissuresApresMs.
                var froid = Ph(now, telegraph.FiresAt + 1300, telegraph.FiresAt + FissuresApresMs);

                // The path tint exists only before the shot.
                var poudre = Ph(now, telegraph.ReceivedAt + duree * 4 / 10, telegraph.FiresAt) * (now < telegraph.FiresAt ? 1f : 0f);

                for (var i = 0; i < formes.Length; i++)
                {
                    if (poudre > 0f)
                    {
                        // Le chemin qui se colore avant l'ouverture.
                        BandeAuSol(carte, formes[i], 0, formes[i].Length * MathF.Max(progression, 0.05f), Teinte(255, 120, 40, 0.15f * poudre));
                    }

                    // The last argument fades the dark crack out during the final 800 ms of
                    // FissuresApresMs.
                    Fissure(etat.Fissures[i], progression, feu, froid, 1f - Ph(now, telegraph.FiresAt + FissuresApresMs - 800, telegraph.FiresAt + FissuresApresMs));
                }

                break;
            }

            // Les cibles : un disque qui s'assombrit et grandit, puis un anneau juste avant l'impact.
            case BossAbilityKind.Lightning:
                // Each zone disappears from the ground the moment its block lands;
                // BlocsApresLaNuit draws the impact.
                for (var i = 0; i < formes.Length; i++)
                {
                    var tombe = telegraph.FiresAt + formes[i].DelayMs;

                    if (now >= tombe)
                    {
                        continue;
                    }

                    var montee = Ph(now, telegraph.ReceivedAt, tombe);
                    var centre = Monde(carte, formes[i].X, formes[i].Y);
                    var rayon = formes[i].Radius * TileWidth;

                    // The shadow grows from 30 % to full radius and darkens as the landing nears;
                    // the ring fades in between 900 and 300 ms before the landing.
                    Disque(centre.X, centre.Y, rayon * (0.3f + 0.7f * montee), Teinte(20, 10, 4, 0.15f + 0.45f * montee));
                    Cercle(centre.X, centre.Y, rayon - 1, 1.5f, Teinte(30, 14, 4, 0.5f * Ph(now, tombe - 900, tombe - 300)));
                }

                break;
        }
    }

    // Une portion de bande, de `de` à `a` cases depuis son origine : utile pour ne montrer que ce qui
    // est déjà écoulé.
    private static void BandeAuSol(MapInstance carte, DungeonTelegraphShape bande, float de, float a, Color couleur)
    {
        // de and a are distances in tiles along the band's direction. The piece is one segment of
        // the band's width with the additive blend.
        if (a <= de)
        {
            return;
        }

        var debut = Monde(carte, bande.X + bande.DirX * de, bande.Y + bande.DirY * de);
        var fin = Monde(carte, bande.X + bande.DirX * a, bande.Y + bande.DirY * a);

        Segment(debut.X, debut.Y, fin.X, fin.Y, bande.Width * TileWidth, couleur);
    }

    // Le secteur que balaiera le rayon : une bande sur deux voilée, le bord final en pointillés,
    // l'arc haché et des chevrons qui courent dans le sens du balayage.
    private static void SecteurAuSol(MapInstance carte, DungeonTelegraphShape[] bandes, long now, Dungeon.Telegraph telegraph)
    {
        var entree = Ph(now, telegraph.ReceivedAt, telegraph.ReceivedAt + 300);

        var origine = Monde(carte, bandes[0].X, bandes[0].Y);
        var depart = MathF.Atan2(bandes[0].DirY, bandes[0].DirX);
        var arrivee = MathF.Atan2(bandes[^1].DirY, bandes[^1].DirX);
        // Signed sweep angle reduced to [−π, π], so the arc takes the short way from the first
        // band to the last.
        var ecart = MathF.IEEERemainder(arrivee - depart, MathF.PI * 2);
        // The arc radius is the shortest band, capped at 4 tiles.
        var portee = MathF.Min(4, bandes.Min(bande => bande.Length)) * TileWidth;

        // Bands 0, 2, 4… get a faint veil starting 0.6 tiles out.
        for (var i = 0; i < bandes.Length; i += 2)
        {
            BandeAuSol(carte, bandes[i], 0.6f, bandes[i].Length, Teinte(255, 90, 50, 0.035f * entree));
        }

        // Le bord final, en pointillés.
        var fin = BoutDe(carte, bandes[^1]);
        // Dash offset 0: this dotted edge does not move.
        Pointilles(origine.X, origine.Y, fin.X, fin.Y, 6, 5, 0, 1.2f, Teinte(220, 60, 40, 0.5f * entree), GameBlendModes.Add);

        // L'arc du secteur, haché : un segment sur deux.
        var segments = Math.Max(6, (int)(MathF.Abs(ecart) * 10));

        // About ten chords per radian, at least six; odd chords are skipped to hatch the arc.
        // Example: a 90° sweep gives 15 chords, 8 of them drawn.
        for (var i = 0; i < segments; i += 1)
        {
            if (i % 2 == 1)
            {
                continue;
            }

            var a0 = depart + ecart * i / segments;
            var a1 = depart + ecart * (i + 1) / segments;

            Segment(
                origine.X + MathF.Cos(a0) * portee,
                origine.Y + MathF.Sin(a0) * portee,
                origine.X + MathF.Cos(a1) * portee,
                origine.Y + MathF.Sin(a1) * portee,
                1.5f,
                Teinte(255, 120, 60, 0.45f * entree),
                GameBlendModes.None
            );
        }

        var sens = MathF.Sign(ecart);

        // Three chevrons, a third of a cycle apart, run from 15 % to 85 % of the arc every 900 ms
        // and fade in and out with sin(pπ). sens turns the tangent to the side the sweep goes, so
        // the arms point back and the tip points forward.
        for (var i = 0; i < 3; i++)
        {
            var p = (now / 900f + i / 3f) % 1f;
            var a = depart + ecart * (0.15f + 0.7f * p);
            var centre = new Vector2(origine.X + MathF.Cos(a) * portee, origine.Y + MathF.Sin(a) * portee);
            var tangente = a + sens * MathF.PI / 2;

            for (var branche = -1; branche <= 1; branche += 2)
            {
                var pointe = tangente + MathF.PI + branche * 0.6f;

                Segment(centre.X, centre.Y, centre.X + MathF.Cos(pointe) * 6, centre.Y + MathF.Sin(pointe) * 6, 1.5f,
                    Teinte(255, 140, 70, 0.7f * entree * MathF.Sin(p * MathF.PI)), GameBlendModes.None);
            }
        }
    }

    private static void Trainee(MapInstance carte, DungeonTelegraphShape bande, long age, int grains, int graine)
    {
        // Two clocks: vie fades the whole scorch over TraineeMs, fondu fades the hot colour and
        // the grains over the first 1400 ms.
        var vie = Math.Clamp(1f - age / (float)TraineeMs, 0f, 1f);

        if (vie <= 0)
        {
            return;
        }

        var fondu = Math.Clamp(1f - age / 1400f, 0f, 1f);
        var source = Monde(carte, bande.X, bande.Y);
        var bout = BoutDe(carte, bande);
        var (dx, dy) = (bande.DirX, bande.DirY);
        // The scorch begins 10 px along the band, leaving a gap at the source.
        var (ox, oy) = (source.X + dx * 10, source.Y + dy * 10);

        Segment(ox, oy, bout.X, bout.Y, 10, Teinte(60, 30, 12, 0.55f * vie));
        // The green channel falls from 200 to 120 as fondu drops, moving the line from
        // yellow-orange to deep orange.
        Segment(ox, oy, bout.X, bout.Y, 4, Teinte(255, 120 + (int)(80 * fondu), 40, 0.75f * vie * (0.4f + 0.6f * fondu)), GameBlendModes.None);

        if (fondu <= 0)
        {
            return;
        }

        var longueur = Vector2.Distance(new Vector2(ox, oy), bout);

        for (var i = 0; i < grains; i++)
        {
            // Hasard par hachage, graine fixe : rien ne scintille d'une image à l'autre.
            var p = 4 + Hasard(graine, i * 2) * (longueur - 10);
            // Grains sit from 4 px to 6 px short of the end along the line, and up to 4 px either
            // side of it.
            var t = (Hasard(graine, i * 2 + 1) - 0.5f) * 8;
            // Each grain twinkles on its own phase, offset by its index.
            var brille = 0.5f + 0.5f * MathF.Sin(age / 120f + i);
            Pave(
                ox + dx * p - dy * t,
                oy + dy * p + dx * t,
                2,
                2,
                Teinte(255, 200, 90, 0.7f * vie * fondu * brille),
                GameBlendModes.None
            );
        }
    }

    // Le sillon que laisse chaque bande d'un balayage : un fil chaud qui s'éteint vite.
    private static void Sillon(MapInstance carte, DungeonTelegraphShape bande, long age)
    {
        // Fades over 1200 ms, starting 0.4 tiles from the origin; the green channel drops as it
        // fades, so the line reddens.
        var vie = Math.Clamp(1f - age / 1200f, 0f, 1f);

        if (vie <= 0)
        {
            return;
        }

        var origine = Monde(carte, bande.X + bande.DirX * 0.4f, bande.Y + bande.DirY * 0.4f);
        var arrivee = BoutDe(carte, bande);

        Segment(origine.X, origine.Y, arrivee.X, arrivee.Y, 2, Teinte(255, 130 + (int)(90 * vie), 50, 0.55f * vie), GameBlendModes.None);
    }

    // Une cassure en zigzag le long d'une bande, toujours la même pour une même graine.
    private static Vector2[] TracerFissure(MapInstance carte, DungeonTelegraphShape bande, int graine)
    {
        // Starts exactly on the origin, then steps forward 6 to 12 px with a sideways offset of up
        // to 4.5 px either way; the last point is clamped to the band end. The loop stops after
        // 200 steps, which covers at least 1200 px.
        var origine = Monde(carte, bande.X, bande.Y);
        var longueur = bande.Length * TileWidth;
        var (dx, dy) = (bande.DirX, bande.DirY);
        var points = new List<Vector2> { origine };
        var parcouru = 0f;

        for (var i = 0; parcouru < longueur && i < 200; i++)
        {
            parcouru += 6 + Hasard(graine, i * 2) * 6;
            var ecart = (Hasard(graine, i * 2 + 1) - 0.5f) * 9;
            var d = MathF.Min(parcouru, longueur);
            points.Add(new Vector2(origine.X + dx * d - dy * ecart, origine.Y + dy * d + dx * ecart));
        }

        return points.ToArray();
    }

    private static void Fissure(Vector2[] points, float progression, float feu, float froid, float fondu = 1f)
    {
        if (progression <= 0 || points.Length < 2)
        {
            return;
        }

        // Reveals the share of points matching progression, at least two. Example: 40 points at
        // 0.3 show 12 points, hence 11 segments.
        var nombre = Math.Clamp((int)MathF.Round(points.Length * progression), 2, points.Length);
        // The dark base falls to 40 % as the crack cools and is also scaled by fondu. The glow
        // runs from 0.35 without fire to 1 at full fire, times 1 − froid.
        var sombre = Teinte(40, 22, 8, 0.85f * (1 - froid * 0.6f) * fondu);
        var eclat = (0.35f + 0.65f * feu) * (1 - froid);
        var braise = Teinte(255, (int)(170 + 85 * feu), (int)(40 + 180 * feu), eclat);
        var halo = Teinte(255, 190, 60, 0.28f * eclat);

        for (var i = 1; i < nombre; i++)
        {
            Segment(points[i - 1].X, points[i - 1].Y, points[i].X, points[i].Y, 5, sombre);
        }

        // Once fully cooled only the dark trace remains.
        if (eclat <= 0.01f)
        {
            return;
        }

        for (var i = 1; i < nombre; i++)
        {
            Segment(points[i - 1].X, points[i - 1].Y, points[i].X, points[i].Y, 7, halo, GameBlendModes.None);
            Segment(points[i - 1].X, points[i - 1].Y, points[i].X, points[i].Y, 2, braise, GameBlendModes.None);
        }
    }

    // -------------------------------------------------------------------------------------------
    // Par-dessus la nuit — ce qui brille
    // -------------------------------------------------------------------------------------------

    public static void DrawAfterDark()
    {
        // Nothing here runs without a local player, including the drawing of screen flashes.
        if (Globals.Me == null)
        {
            return;
        }

        var now = Maintenant;

        // Each live telegraph is routed: galvoria bosses first, whatever the kind, then the three
        // colossus kinds. Other kinds have no after-dark drawing.
        foreach (var telegraph in Dungeon.ActiveTelegraphs)
        {
            // Galvoria attacks are routed first. A galvoria uses the same kinds as the colossus but
            // has its own drawing.
            if (now <= telegraph.EndsAt && EstGalvoria(telegraph.Packet.BossId) && MapInstance.TryGet(telegraph.Packet.MapId, out var carteGalvoria))
            {
                GalvoriaApresLaNuit(telegraph, EtatDe(telegraph, now), carteGalvoria, now);

                continue;
            }

            if (!EstAuColosse(telegraph.Kind) || now > telegraph.EndsAt || !MapInstance.TryGet(telegraph.Packet.MapId, out var carte))
            {
                continue;
            }

            var attaque = EtatDe(telegraph, now);

            switch (telegraph.Kind)
            {
                case BossAbilityKind.Beam:
                    RayonApresLaNuit(telegraph, attaque, carte, now);
                    break;

                case BossAbilityKind.Rockfall:
                    ColonnesApresLaNuit(telegraph, attaque, now);
                    break;

                case BossAbilityKind.Lightning:
                    BlocsApresLaNuit(telegraph, attaque, carte, now);
                    break;
            }
        }

        // Shared effects come after the per-attack drawing, then the storm, and the screen flash
        // last so that it covers everything drawn before it in this pass.
        DessinerLesEffetsKi(now);
        DessinerLesParticules(now, false);
        Tempete(now);

        var eclair = 0f;

        // Keeps the strongest flash still alive and removes expired ones while walking backwards.
        for (var i = EclairsEcran.Count - 1; i >= 0; i--)
        {
            var eclairEcran = EclairsEcran[i];

            if (now - eclairEcran.Ne >= eclairEcran.VieMs)
            {
                EclairsEcran.RemoveAt(i);

                continue;
            }

            // Each flash fades linearly: a 0.38 flash 250 ms into its 500 ms contributes 0.19.
            eclair = MathF.Max(eclair, eclairEcran.Force * (1f - (float)(now - eclairEcran.Ne) / eclairEcran.VieMs));
        }

        if (eclair > 0.005f)
        {
            var vue = Graphics.WorldViewport;
            Pave(vue.X, vue.Y, vue.Width, vue.Height, Teinte(255, 246, 220, eclair));
        }
    }

    private static void RayonApresLaNuit(Dungeon.Telegraph telegraph, Attaque attaque, MapInstance carte, long now)
    {
        var bandes = telegraph.Packet.Shapes ?? Array.Empty<DungeonTelegraphShape>();
        var boss = EntiteDe(telegraph.Packet.BossId);
        var vivant = boss != null && boss.Vital[(int)Vital.Health] > 0;

        // A null gaze means the boss entity is gone, so no beam is drawn.
        if (Regard(telegraph.Packet.BossId, now) is not { } yeux)
        {
            return;
        }

        // Pas encore de direction : il suit sa cible des yeux.
        if (!telegraph.Packet.Locked && bandes.Length == 0)
        {
            if (!vivant || EntiteDe(telegraph.Packet.TargetId) is not { } cible)
            {
                return;
            }

            // The aim line fades in from 150 to 450 ms after reception.
            var montee = Ph(now, telegraph.ReceivedAt + 150, telegraph.ReceivedAt + 450);
            Visee(yeux, new Vector2(cible.Origin.X, cible.Origin.Y - 6), montee, now);

            return;
        }

        // Sweep not yet fired: aim at the first band's end, fading in over 300 ms.
        if (bandes.Length > 1 && now < telegraph.FiresAt)
        {
            if (vivant)
            {
                Visee(yeux, BoutDe(carte, bandes[0]), Ph(now, telegraph.ReceivedAt, telegraph.ReceivedAt + 300), now);
            }

            return;
        }

        // Locked single beam before the shot: a thin bright sight line with a spot at the end.
        if (bandes.Length == 1 && now < telegraph.FiresAt)
        {
            if (!vivant)
            {
                return;
            }

            var bout = BoutDe(carte, bandes[0]);
            Segment(yeux.X, yeux.Y, bout.X, bout.Y, 4, Teinte(255, 200, 90, 0.35f), GameBlendModes.None);
            Segment(yeux.X, yeux.Y, bout.X, bout.Y, 2, Teinte(255, 236, 160, 0.95f));
            Lueur(bout.X, bout.Y, 9, Teinte(255, 230, 140, 0.9f));

            return;
        }

        // After the shot the beam lasts until the last band's delay plus RayonMs; a dead boss
        // stops it at once.
        var depuis = now - telegraph.FiresAt;
        var dernier = bandes.Length != 0 ? bandes[^1].DelayMs : 0;

        if (bandes.Length == 0 || depuis < 0 || depuis > dernier + RayonMs || !vivant)
        {
            return;
        }

        var fin = BoutDuBalayage(carte, bandes, depuis);
        // Fades in over 100 ms after the shot and out over the last 200 ms before LastFiresAt +
        // RayonMs.
        var force = Ph(now, telegraph.FiresAt, telegraph.FiresAt + 100) *
                    (1f - Ph(now, telegraph.LastFiresAt + RayonMs - 200, telegraph.LastFiresAt + RayonMs));

        // One-time effects guarded by Tir: screen flash, a shake lasting the whole sweep, and the
        // launch sound.
        if (!attaque.Tir)
        {
            attaque.Tir = true;
            EclairsEcran.Add(new EclairEcran(0.22f, now, 150));
            CombatFeedback.StartShake(2.5f, dernier + RayonMs, 0f, 0f);
            Son("ki_depart.wav", yeux.X, yeux.Y, -0.25f);
        }

        // Impact sound at the tip no more often than every ChuteMs while the beam is on.
        if (now - attaque.DernierImpact >= ChuteMs)
        {
            attaque.DernierImpact = now;
            Son("ki_impact.wav", fin.X, fin.Y, -0.1f);
        }

        // Core width is the band width divided by LueurParCoeur, so the widest glow layer matches
        // the band.
        Rayon(yeux, fin, force, now, bandes[0].Width * TileWidth / LueurParCoeur);

        // Eight sparks at the tip every 350 ms.
        if (now - attaque.DerniereEtincelle >= 350)
        {
            attaque.DerniereEtincelle = now;
            Etincelles(fin.X, fin.Y, now, (int)(now % 7919), 8, 22);
        }
    }

    private static void Visee(Vector2 de, Vector2 vers, float alpha, long now)
    {
        // Both dashed lines use now / 20 as offset, so the dashes drift at 50 px per second; the
        // thin one flickers with a fast sine.
        Pointilles(de.X, de.Y, vers.X, vers.Y, 6, 4, now / 20f, 3, Teinte(255, 60, 40, 0.25f * alpha));
        Pointilles(de.X, de.Y, vers.X, vers.Y, 6, 4, now / 20f, 1.5f, Teinte(235, 40, 30, alpha * (0.65f + 0.35f * MathF.Sin(now / 40f))), GameBlendModes.Add);
        Lueur(vers.X, vers.Y, 7, Teinte(255, 80, 60, alpha));
    }

    // Où en est le bout du rayon au fil du balayage, d'une bande à la suivante.
    private static Vector2 BoutDuBalayage(MapInstance carte, DungeonTelegraphShape[] bandes, long depuis)
    {
        // For a single band, or before the first band's delay, the tip rests on the first band's
        // end. Between two delays it moves in a straight line between their ends: delays 0 and 400
        // with depuis 100 give t = 0.25. Past the last delay it stays on the last end.
        if (bandes.Length == 1 || depuis <= bandes[0].DelayMs)
        {
            return BoutDe(carte, bandes[0]);
        }

        for (var i = 1; i < bandes.Length; i++)
        {
            if (depuis <= bandes[i].DelayMs)
            {
                // Math.Max keeps the divisor at least 1 when two bands share the same delay.
                var t = (float)(depuis - bandes[i - 1].DelayMs) / Math.Max(1, bandes[i].DelayMs - bandes[i - 1].DelayMs);

                return Vector2.Lerp(BoutDe(carte, bandes[i - 1]), BoutDe(carte, bandes[i]), t);
            }
        }

        return BoutDe(carte, bandes[^1]);
    }

    private static void Rayon(Vector2 debut, Vector2 fin, float force, long now, float coeur)
    {
        if (force <= 0)
        {
            return;
        }

        var longueur = Vector2.Distance(debut, fin);

        if (longueur < 1)
        {
            return;
        }

        // vibre makes the middle layer shimmer between about 0.70 and 1.06 of the core.
        var vibre = 0.88f + 0.12f * MathF.Sin(now / 25f) + 0.06f * MathF.Sin(now / 7f);

        Segment(debut.X, debut.Y, fin.X, fin.Y, coeur * LueurParCoeur, Teinte(255, 150, 30, 0.12f * force), GameBlendModes.None);
        Segment(debut.X, debut.Y, fin.X, fin.Y, coeur * 2.6f, Teinte(255, 160, 40, 0.2f * force), GameBlendModes.None);
        Segment(debut.X, debut.Y, fin.X, fin.Y, coeur * vibre, Teinte(255, 205, 80, 0.9f * force), GameBlendModes.None);
        Segment(debut.X, debut.Y, fin.X, fin.Y, coeur * 0.36f, Teinte(255, 255, 236, force), GameBlendModes.None);

        var ux = (fin.X - debut.X) / longueur;
        var uy = (fin.Y - debut.Y) / longueur;

        // Nine short bright dashes, 47 px apart, travel along the beam at 625 px per second and
        // wrap at its end.
        for (var i = 0; i < 9; i++)
        {
            var d = (now / 1.6f + i * 47) % longueur;
            Bande(
                debut.X + ux * (d + 3),
                debut.Y + uy * (d + 3),
                6,
                coeur * 1.1f,
                MathF.Atan2(uy, ux) * 180f / MathF.PI,
                Teinte(255, 250, 220, 0.5f * force),
                GameBlendModes.None
            );
        }

        // A glow at each end; the tip glow also pulses with vibre.
        Lueur(debut.X, debut.Y, coeur * 1.6f, Teinte(255, 230, 160, 0.8f * force));
        Lueur(fin.X, fin.Y, coeur * 2.4f * vibre, Teinte(255, 200, 90, 0.8f * force));
    }

    private static void ColonnesApresLaNuit(Dungeon.Telegraph telegraph, Attaque attaque, long now)
    {
        // The cracks come from the ground pass; until AttaqueAuSol has traced them for this
        // attack, nothing is drawn here.
        if (now < telegraph.FiresAt || attaque.Fissures == null)
        {
            return;
        }

        // One-time eruption: screen flash, shake, two sounds from the start of the first crack,
        // dust at every third point and flash lights at points 5, 15, 25…
        if (!attaque.Embrasement)
        {
            attaque.Embrasement = true;
            EclairsEcran.Add(new EclairEcran(0.1f, now, 160));
            CombatFeedback.StartShake(3f, 400, 0f, 0f);
            var graine = (int)(now % 7919);

            if (attaque.Fissures.Length != 0 && attaque.Fissures[0].Length != 0)
            {
                var depart = attaque.Fissures[0][0];
                Son("recolte_roche_craque_fort_1.wav", depart.X, depart.Y);
                Son("explosion.wav", depart.X, depart.Y, -0.15f);
            }

            foreach (var fissure in attaque.Fissures)
            {
                for (var i = 1; i < fissure.Length; i += 3)
                {
                    Poussiere(fissure[i].X, fissure[i].Y, now, graine + i, 4, 14);
                }

                for (var i = 5; i < fissure.Length; i += 10)
                {
                    Flashs.Add(new Flash(fissure[i].X, fissure[i].Y, 56, 190, now, 900, new Color(255, 255, 180, 60)));
                }
            }
        }

        // Columns shrink to nothing over 900 ms after the shot.
        var force = 1f - Ph(now, telegraph.FiresAt, telegraph.FiresAt + 900);

        if (force <= 0)
        {
            return;
        }

        for (var f = 0; f < attaque.Fissures.Length; f++)
        {
            var fissure = attaque.Fissures[f];

            for (var i = 2; i < fissure.Length; i += 2)
            {
                // Each even point gets a column 30–64 px high and 9–15 px wide, seeded by crack
                // and point index so it keeps its size across frames, with a narrower brighter
                // column inside.
                var hauteur = (30 + Hasard(70 + f, i) * 34) * force;
                var largeur = 9 + Hasard(170 + f, i) * 6;
                Colonne(fissure[i].X, fissure[i].Y, largeur, hauteur, Teinte(255, 220, 120, 0.9f * force));
                Colonne(fissure[i].X, fissure[i].Y, largeur * 0.4f, hauteur * 0.8f, Teinte(255, 250, 220, 0.7f * force));
            }
        }
    }

    // La moitié haute de la lueur, posée sur le point et étirée vers le haut.
    private static void Colonne(float x, float y, float largeur, float hauteur, Color couleur)
    {
        // Uses the upper half of the glow texture, so its brightest part sits at the base of the
        // column, on the point.
        var lueur = TextureDeLueur();

        if (lueur == null || hauteur <= 0 || couleur.A == 0)
        {
            return;
        }

        Graphics.DrawGameTexture(
            lueur,
            new FloatRect(0, 0, lueur.Width, lueur.Height / 2f),
            new FloatRect(x - largeur / 2, y - hauteur, largeur, hauteur),
            couleur
        );
    }

    // Les blocs d'or : ils tombent du ciel, puis éclatent à l'impact.
    private static void BlocsApresLaNuit(Dungeon.Telegraph telegraph, Attaque attaque, MapInstance carte, long now)
    {
        var formes = telegraph.Packet.Shapes ?? Array.Empty<DungeonTelegraphShape>();

        for (var i = 0; i < formes.Length; i++)
        {
            var tombe = telegraph.FiresAt + formes[i].DelayMs;
            var point = Monde(carte, formes[i].X, formes[i].Y);

            if (now >= tombe)
            {
                // Impact glow for 220 ms after landing.
                var eclat = 1f - Ph(now, tombe, tombe + 220);

                if (eclat > 0)
                {
                    var rayon = formes[i].Radius * TileWidth;
                    Lueur(point.X, point.Y - 2, rayon * 1.3f, Teinte(255, 220, 130, 0.65f * eclat));
                    Lueur(point.X, point.Y - 2, rayon * 0.5f, Teinte(255, 250, 225, 0.8f * eclat));
                }

                // Bursts play once per block index, as BlocsTombes moves past it.
                if (i >= attaque.BlocsTombes)
                {
                    attaque.BlocsTombes = i + 1;
                    var graine = (int)(telegraph.ReceivedAt % 7919) + i * 13;
                    Eclats(point.X, point.Y, now, graine, 9);
                    Etincelles(point.X, point.Y - 4, now, graine + 5, 9, 20);
                    Poussiere(point.X, point.Y, now, graine + 9, 6, 16);
                    Ajouter(new Particule { Genre = Genre.Anneau, X = point.X, Y = point.Y, Ne = now, VieMs = 900 });
                    Flashs.Add(new Flash(point.X, point.Y, 56, 220, now, 300, new Color(255, 255, 210, 110)));
                    Secouer(2.5f, 220, point.X, point.Y);
                    Son(i % 2 == 0 ? "heritage_rocher_1.wav" : "heritage_rocher_2.wav", point.X, point.Y, (Hasard(graine, 7) - 0.5f) * 0.16f);
                }

                continue;
            }

            // The fall starts ChuteMs before landing. Height follows 1 − p², so the block speeds
            // up: halfway through the fall it is still 195 px up.
            var chute = tombe - ChuteMs;

            if (now < chute)
            {
                continue;
            }

            var p = Ph(now, chute, tombe);
            var hauteur = HauteurDeChutePx * (1 - p * p);
            // A faint vertical streak from 10 to 60 px above the block centre.
            Pave(point.X - 3, point.Y - hauteur - 60, 6, 50, Teinte(255, 220, 120, 0.3f), GameBlendModes.None);
            // Each block gets a fixed tilt of 0.25 rad times its index.
            BlocDOr(point.X, point.Y - hauteur - 8, TailleDuBloc(formes[i].Radius), 0.25f * i);
        }
    }

    // La tempête de sable : un voile chaud, des grains qui filent, et les bords qui se ferment.
    private static void Tempete(long now)
    {
        var force = _tempete;

        if (force <= 0.01f)
        {
            return;
        }

        var vue = Graphics.WorldViewport;
        Pave(vue.X, vue.Y, vue.Width, vue.Height, Teinte(78, 48, 16, 0.22f * force));

        var largeur = vue.Width + 40;

        // 170 grains with fixed random speed, row, length, start and alpha from seed 99. x wraps
        // across the view with 20 px margins on both sides; y drifts down slowly and wraps at the
        // view height.
        for (var i = 0; i < 170; i++)
        {
            var vitesse = 0.25f + Hasard(99, i * 6) * 0.5f;
            var hauteur = Hasard(99, i * 6 + 1) * vue.Height;
            var longueur = 9 + Hasard(99, i * 6 + 2) * 20;
            var x = vue.X + (Hasard(99, i * 6 + 3) * largeur + now * vitesse) % largeur - 20;
            var y = vue.Y + (hauteur + now * vitesse * 0.18f) % vue.Height;
            Segment(
                x - longueur,
                y - longueur * 0.18f,
                x,
                y,
                0.5f + Hasard(99, i * 6 + 4) * 0.75f,
                Teinte(232, 200, 140, (0.12f + Hasard(99, i * 6 + 5) * 0.28f) * force),
                GameBlendModes.None
            );
        }

        // The vignette texture, tinted dark brown, is added over the whole view at 0.45 of the
        // storm.
        var vignette = TextureDeVignette();

        if (vignette != null)
        {
            Graphics.DrawGameTexture(
                vignette,
                new FloatRect(0, 0, vignette.Width, vignette.Height),
                vue,
                Teinte(20, 10, 2, 0.45f * force),
                null,
                GameBlendModes.Add
            );
        }
    }

    // -------------------------------------------------------------------------------------------
    // Les lumières
    // -------------------------------------------------------------------------------------------

    public static void AddLights()
    {
        var moi = Globals.Me;

        if (moi == null)
        {
            return;
        }

        var now = Maintenant;

        foreach (var (id, colosse) in Colosses)
        {
            // Eye and aura lights need a living colossus on the player's map drawn within the last
            // 300 ms.
            if (colosse.MapId != moi.MapId || now - colosse.DessineA > 300 || colosse.MortDepuis != 0)
            {
                continue;
            }

            var force = ForceDesYeux(id, colosse, now);

            foreach (var oeil in colosse.Yeux)
            {
                Graphics.AddLight((int)oeil.X, (int)oeil.Y, 26, (byte)(200 * force), 0f, Color.FromArgb(255, 255, 90, 40));
            }

            var aura = Aura(colosse, now);

            if (aura > 0.02f)
            {
                Graphics.AddLight(
                    (int)(colosse.Corps.X + colosse.Corps.Width / 2),
                    (int)(colosse.Corps.Y + colosse.Corps.Height * 0.6f),
                    96,
                    (byte)(130 * aura),
                    0f,
                    Color.FromArgb(255, 255, 170, 40)
                );
            }
        }

        // Tile lights only above 0.05 strength, with radius 8 to 38.
        foreach (var (x, y, force) in DallesAllumees(now))
        {
            if (force > 0.05f)
            {
                Graphics.AddLight((int)x, (int)y, (int)(30 * force + 8), (byte)(220 * force), 0f, Color.FromArgb(255, 255, 90, 40));
            }
        }

        LumieresDesEffetsKi(now);

        // Same routing as DrawAfterDark: galvoria first, then the colossus kinds.
        foreach (var telegraph in Dungeon.ActiveTelegraphs)
        {
            if (now <= telegraph.EndsAt && EstGalvoria(telegraph.Packet.BossId) && MapInstance.TryGet(telegraph.Packet.MapId, out var carteGalvoria))
            {
                LumieresGalvoria(telegraph, carteGalvoria, now);

                continue;
            }

            if (!EstAuColosse(telegraph.Kind) || now > telegraph.EndsAt || !MapInstance.TryGet(telegraph.Packet.MapId, out var carte))
            {
                continue;
            }

            var bandes = telegraph.Packet.Shapes ?? Array.Empty<DungeonTelegraphShape>();

            if (telegraph.Kind == BossAbilityKind.Beam && bandes.Length != 0)
            {
                LumieresDuRayon(telegraph, carte, bandes, now);

                continue;
            }

            // Rockfall lights need the cracks built by the ground pass.
            if (telegraph.Kind != BossAbilityKind.Rockfall ||
                !Attaques.TryGetValue((telegraph.Packet.BossId, telegraph.ReceivedAt), out var attaque) ||
                attaque.Fissures == null)
            {
                continue;
            }

            // Before the shot the cracks glow up to 0.35 as they heat; after it they start at 1
            // and fade from 700 to 1600 ms.
            var feu = now < telegraph.FiresAt
                ? 0.35f * Ph(now, telegraph.ReceivedAt + telegraph.Packet.DurationMs * 85 / 100, telegraph.FiresAt)
                : 1f - Ph(now, telegraph.FiresAt + 700, telegraph.FiresAt + 1600);

            if (feu <= 0.02f)
            {
                continue;
            }

            foreach (var fissure in attaque.Fissures)
            {
                // A light every 7th point, starting at the 5th.
                for (var i = 4; i < fissure.Length; i += 7)
                {
                    Graphics.AddLight((int)fissure[i].X, (int)fissure[i].Y, 46, (byte)(170 * feu), 0f, Color.FromArgb(255, 255, 180, 60));
                }
            }
        }

        // Flashes are aged only here: each becomes a light whose intensity falls linearly, and is
        // removed once its time is up.
        for (var i = Flashs.Count - 1; i >= 0; i--)
        {
            var flash = Flashs[i];
            var age = now - flash.Ne;

            if (age >= flash.VieMs)
            {
                Flashs.RemoveAt(i);

                continue;
            }

            Graphics.AddLight((int)flash.X, (int)flash.Y, flash.Taille, (byte)(flash.Intensite * (1f - (float)age / flash.VieMs)), 0f, flash.Couleur);
        }
    }

    private static void LumieresDuRayon(Dungeon.Telegraph telegraph, MapInstance carte, DungeonTelegraphShape[] bandes, long now)
    {
        var depuis = now - telegraph.FiresAt;

        if (depuis >= 0 && depuis <= bandes[^1].DelayMs + RayonMs && Regard(telegraph.Packet.BossId, now) is { } yeux)
        {
            var force = 1f - Ph(now, telegraph.LastFiresAt + RayonMs - 200, telegraph.LastFiresAt + RayonMs);
            var fin = BoutDuBalayage(carte, bandes, depuis);
            var longueur = Vector2.Distance(yeux, fin);

            // A light every 56 px from the eyes to the tip; the factor's divisor is kept at least
            // 1.
            for (var d = 0f; d < longueur; d += 56)
            {
                var point = Vector2.Lerp(yeux, fin, d / MathF.Max(1, longueur));
                Graphics.AddLight((int)point.X, (int)point.Y, 44, (byte)(170 * force), 0f, Color.FromArgb(255, 255, 190, 80));
            }

            Graphics.AddLight((int)fin.X, (int)fin.Y, 60, (byte)(210 * force), 0f, Color.FromArgb(255, 255, 200, 90));
        }

        // A single beam's scorch keeps lights every 80 px for 1400 ms after the shot, matching the
        // hot phase of Trainee.
        if (bandes.Length == 1 && depuis >= 0)
        {
            var fondu = Math.Clamp(1f - depuis / 1400f, 0f, 1f);

            if (fondu > 0.02f)
            {
                var debut = Monde(carte, bandes[0].X, bandes[0].Y);
                var bout = BoutDe(carte, bandes[0]);
                var longueur = Vector2.Distance(debut, bout);

                for (var d = 24f; d < longueur; d += 80)
                {
                    var point = Vector2.Lerp(debut, bout, d / MathF.Max(1, longueur));
                    Graphics.AddLight((int)point.X, (int)point.Y, 30, (byte)(120 * fondu), 0f, Color.FromArgb(255, 255, 150, 50));
                }
            }
        }
    }

    // -------------------------------------------------------------------------------------------
    // Le télégraphe qui arrive
    // -------------------------------------------------------------------------------------------

    public static void OnTelegraph(DungeonTelegraphPacket packet)
    {
        // Locked packets and bosses not known to the client trigger nothing here.
        if (packet.Locked || EntiteDe(packet.BossId) is not { } boss)
        {
            return;
        }

        if (boss.BossVisual == BossVisual.Galvoria)
        {
            AnnonceGalvoria(packet, boss);

            return;
        }

        switch ((BossAbilityKind)packet.Kind)
        {
            case BossAbilityKind.Rockfall:
                // Rockfall and Lightning announce with gestures 0 and 1; Lightning also starts a
                // long light shake and a sound 60 px above the boss. Other kinds have no
                // announcement here.
                boss.JouerLeGeste(0);
                break;

            case BossAbilityKind.Lightning:
                boss.JouerLeGeste(1);
                CombatFeedback.StartShake(1.2f, 1100, 0f, 0f);
                Son("meteo_tonnerre_loin_1.wav", boss.Origin.X, boss.Origin.Y - 60);
                break;
        }
    }

    // -------------------------------------------------------------------------------------------
    // Au sol
    // -------------------------------------------------------------------------------------------

    public static void DrawGround()
    {
        // Entrances are drawn and colossus tracking runs before the early return, so the storm and
        // tile waves keep updating even without any telegraph.
        DessinerLesEntrees();

        var now = Maintenant;
        DessinerLeColosseAuSol(now);

        var telegraphes = Dungeon.ActiveTelegraphs;

        if (telegraphes.Count == 0 || Globals.Me == null)
        {
            return;
        }

        foreach (var telegraph in telegraphes)
        {
            if (now > telegraph.EndsAt || !MapInstance.TryGet(telegraph.Packet.MapId, out var carte))
            {
                continue;
            }

            if (EstGalvoria(telegraph.Packet.BossId))
            {
                GalvoriaAuSol(telegraph, carte, now);
            }
            else if (EstAuColosse(telegraph.Kind))
            {
                AttaqueAuSol(telegraph, carte, now);
            }
            else
            {
                // Generic shapes for other bosses and kinds: progression fills from reception over
                // DurationMs, and impact is 0 before the shot.
                var duree = Math.Max(1, telegraph.Packet.DurationMs);
                var progression = Math.Clamp((float)(now - telegraph.ReceivedAt) / duree, 0f, 1f);
                // 1 at the shot, falling to 0 after Dungeon.ImpactMs.
                var impact = now >= telegraph.FiresAt ? 1f - (now - telegraph.FiresAt) / (float)Dungeon.ImpactMs : 0f;

                // Once the impact has faded the shape is no longer drawn, even if the telegraph is
                // still in the active list.
                if (now >= telegraph.FiresAt && impact <= 0)
                {
                    continue;
                }

                foreach (var forme in telegraph.Packet.Shapes ?? Array.Empty<DungeonTelegraphShape>())
                {
                    DrawShape(carte, forme, progression, impact, now);
                }
            }
        }
    }

    // L'entrée de chaque donjon, un disque doré qui respire et s'avive quand le joueur est tout près.
    private static void DessinerLesEntrees()
    {
        var moi = Globals.Me;

        if (moi == null)
        {
            return;
        }

        // Pulse period of about 5.7 s (2π × 900 ms), from the global clock rather than Maintenant.
        var bat = 0.5f + 0.5f * MathF.Sin(Intersect.Framework.Core.Timing.Global.MillisecondsUtc / 900f);

        foreach (var donjon in DungeonDescriptor.Lookup.Values.OfType<DungeonDescriptor>())
        {
            // Dungeons without rooms, or whose entrance map is not loaded, are skipped.
            if (donjon.Rooms.Count == 0 || !MapInstance.TryGet(donjon.EntranceMapId, out var carte))
            {
                continue;
            }

            var x = carte.X + (donjon.EntranceX + 0.5f) * TileWidth;
            var y = carte.Y + (donjon.EntranceY + 0.5f) * TileHeight;
            var rayon = 2.5f * TileWidth;
            // Near means on the entrance map and within two tiles on both axes.
            var proche = donjon.EntranceMapId == moi.MapId &&
                         Math.Max(Math.Abs(moi.X - donjon.EntranceX), Math.Abs(moi.Y - donjon.EntranceY)) <= 2;
            // Alpha rises with the pulse and by a fixed amount when near: fill 22–38, plus 34;
            // ring 70–104, plus 80.
            var fond = new Color((int)(22 + 16 * bat + (proche ? 34 : 0)), 255, 206, 122);
            var bord = new Color((int)(70 + 34 * bat + (proche ? 80 : 0)), 255, 228, 156);
            var trait = Math.Max(2 * Pixel, 1.5f);

            // The decor-cut version is tried first; the plain disc and ring are drawn when it
            // returns false.
            if (!DessinerSousLeDecor(donjon, carte, x, y, rayon, trait, fond, bord))
            {
                Disque(x, y, rayon, fond);
                Cercle(x, y, rayon, trait, bord);
            }
        }
    }

    // Une entrée posée sur le bord haut de sa carte déborde sur la carte du dessus : là, le disque
    // est découpé pour passer sous le décor de cette carte.
    private static bool DessinerSousLeDecor(
        DungeonDescriptor donjon,
        MapInstance carte,
        float centreX,
        float centreY,
        float rayon,
        float trait,
        Color fond,
        Color bord
    )
    {
        // Only entrances on row 0 of a map whose upper neighbour is loaded qualify. The result
        // tells the caller whether the entrance was handled, either drawn or left out this frame
        // while tiles are not readable; false means draw the plain disc.
        if (donjon.EntranceY != 0 || carte.Up == Guid.Empty || !MapInstance.TryGet(carte.Up, out var dessus) || dessus.Layers == null)
        {
            return false;
        }

        // The box is the disc's bounding square plus two pixels, in the upper map's local pixels;
        // its tile range is clipped to the map, and rows run to the bottom of the upper map.
        var demi = (int)MathF.Ceiling(rayon) + 2;
        var gauche = centreX - demi - dessus.X;
        var haut = centreY - demi - dessus.Y;
        var x0 = Math.Max(0, (int)MathF.Floor(gauche / TileWidth));
        var x1 = Math.Min(Options.Instance.Map.MapWidth - 1, (int)MathF.Floor((gauche + demi * 2) / TileWidth));
        var y0 = Math.Max(0, (int)MathF.Floor(haut / TileHeight));
        var y1 = Options.Instance.Map.MapHeight - 1;

        if (x0 > x1 || y0 > y1)
        {
            return false;
        }

        // The fingerprint covers the upper map, the entrance column and every tile in the box
        // across the layers kept, so editing any of those tiles causes a new cut.
        var empreinte = new HashCode();
        empreinte.Add(dessus.Id);
        empreinte.Add(donjon.EntranceX);

        var dressees = Dressees;
        dressees.Clear();

        foreach (var nom in Options.Instance.Map.Layers.LowerLayers)
        {
            // The Ground layer is left out, as are layers too small to contain the box.
            if (nom == "Ground" ||
                !dessus.Layers.TryGetValue(nom, out var couche) ||
                couche == null ||
                couche.GetLength(0) <= x1 ||
                couche.GetLength(1) <= y1)
            {
                continue;
            }

            dressees.Add(couche);

            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    var tuile = couche[x, y];
                    empreinte.Add(tuile.TilesetId);
                    empreinte.Add(tuile.X);
                    empreinte.Add(tuile.Y);
                    empreinte.Add(tuile.Autotile);
                }
            }
        }

        if (!Dalles.TryGetValue(donjon.Id, out var dalle))
        {
            Dalles[donjon.Id] = dalle = new DalleDecoupee();
        }

        var code = empreinte.ToHashCode();

        // Rebuild when never built or when the fingerprint changed. Faite is cleared first, so a
        // cut that fails is tried again on the next frame.
        if (!dalle.Faite || dalle.Empreinte != code)
        {
            dalle.Faite = false;

            if (!Decouper(dalle, donjon.Id, dressees, x0, y0, x1, y1, gauche, haut, demi, rayon))
            {
                // Tiles not readable yet: report the entrance as handled, so nothing is drawn this
                // frame.
                return true;
            }

            dalle.Empreinte = code;
            dalle.Faite = true;
        }

        // No decor over the box, or no texture: the caller draws the plain disc.
        if (dalle.Entiere || dalle.Disque is not { } disque)
        {
            return false;
        }

        // The cut texture is drawn over the same square with the fill colour, and the ring passes
        // the dalle so segments under decor are skipped.
        Graphics.DrawGameTexture(
            disque,
            new FloatRect(0, 0, disque.Width, disque.Height),
            new FloatRect(centreX - demi, centreY - demi, demi * 2, demi * 2),
            fond,
            null,
            GameBlendModes.Add
        );
        Cercle(centreX, centreY, rayon, trait, bord, dalle);

        return true;
    }

    // Le disque découpé par le décor : pour chaque pixel, ce que laissent passer les tuiles posées
    // dessus. Faux tant qu'une planche n'est pas encore lisible.
    private static bool Decouper(
        DalleDecoupee dalle,
        Guid donjon,
        List<Tile[,]> dressees,
        int x0,
        int y0,
        int x1,
        int y1,
        float gauche,
        float haut,
        int demi,
        float rayon
    )
    {
        var largeur = x1 - x0 + 1;
        var couches = new List<byte[][]>();
        var decor = false;

        foreach (var couche in dressees)
        {
            var tuiles = new byte[largeur * (y1 - y0 + 1)][];

            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    var tuile = couche[x, y];

                    // Empty, autotiled or unknown-tileset tiles count as transparent.
                    if (tuile.TilesetId == Guid.Empty || tuile.Autotile != 0 || !TilesetDescriptor.TryGet(tuile.TilesetId, out var planche))
                    {
                        continue;
                    }

                    var texture = Globals.ContentManager?.GetTexture(TextureType.Tileset, planche.Name);

                    if (texture == null)
                    {
                        continue;
                    }

                    // PixelsDeTuile returning false stops the whole cut so it is retried later; a
                    // null pixel array for a readable tile means nothing covers it.
                    if (!Casse.PixelsDeTuile(texture, tuile.X, tuile.Y, out var pixels))
                    {
                        return false;
                    }

                    tuiles[(y - y0) * largeur + x - x0] = pixels;
                    decor |= pixels != null;
                }
            }

            couches.Add(tuiles);
        }

        // With no decor pixel at all, only Entiere changes and no texture is built.
        dalle.Entiere = !decor;

        if (!decor)
        {
            return true;
        }

        // Libre holds one value per world pixel of the box: the product of (1 − alpha) over every
        // layer. Example: tiles with alpha 128 and 64 leave about 0.50 × 0.75 ≈ 0.37.
        var cote = demi * 2;
        var libre = new float[cote * cote];

        for (var py = 0; py < cote; py++)
        {
            for (var px = 0; px < cote; px++)
            {
                var mx = (int)MathF.Floor(gauche + px);
                var my = (int)MathF.Floor(haut + py);
                var part = 1f;

                if (mx >= 0 && my >= 0)
                {
                    var tx = mx / TileWidth;
                    var ty = my / TileHeight;

                    if (tx >= x0 && tx <= x1 && ty >= y0 && ty <= y1)
                    {
                        // Offset of the alpha byte for this pixel inside its tile, indexed as
                        // row-major RGBA TileWidth pixels wide; the length check skips arrays
                        // shorter than that.
                        var alpha = ((my % TileHeight) * TileWidth + mx % TileWidth) * 4 + 3;

                        foreach (var tuiles in couches)
                        {
                            var pixels = tuiles[(ty - y0) * largeur + tx - x0];

                            if (pixels != null && alpha < pixels.Length)
                            {
                                part *= 1f - pixels[alpha] / 255f;
                            }
                        }
                    }
                }

                libre[py * cote + px] = part;
            }
        }

        // The texture has twice the resolution of Libre: each Libre pixel covers 2 × 2 texels, and
        // the disc edge is antialiased at texel scale.
        var fin = cote * 2;
        var rgba = new byte[fin * fin * 4];

        for (var ly = 0; ly < fin; ly++)
        {
            for (var lx = 0; lx < fin; lx++)
            {
                var dx = (lx + 0.5f) / 2 - demi;
                var dy = (ly + 0.5f) / 2 - demi;
                // dx and dy are in world pixels from the centre; the edge ramp spans half a world
                // pixel.
                var bord = Math.Clamp((rayon - MathF.Sqrt(dx * dx + dy * dy)) * 2 + 0.5f, 0f, 1f);
                var valeur = (byte)(bord * libre[ly / 2 * cote + lx / 2] * 255);
                var o = (ly * fin + lx) * 4;
                rgba[o] = rgba[o + 1] = rgba[o + 2] = rgba[o + 3] = valeur;
            }
        }

        dalle.Libre = libre;
        dalle.Cote = cote;

        var disque = dalle.Disque;

        // The existing texture is updated in place when its width matches and RemplacerPixels
        // accepts the data; otherwise a new texture is created.
        if (disque == null || disque.Width != fin || !MonoRenderer.RemplacerPixels(disque, rgba))
        {
            dalle.Disque = Graphics.Renderer?.CreateTextureFromPixels($"donjons:zone-decoupee/{donjon}/{fin}", fin, fin, rgba);
        }

        return true;
    }

    // Le télégraphe générique : un disque ou un couloir, qui se remplit jusqu'au tir puis s'efface.
    private static void DrawShape(MapInstance map, DungeonTelegraphShape shape, float progress, float impact, long now)
    {
        var bat = 0.5f + 0.5f * MathF.Sin(now / 110f);
        // Before the shot the base pulses red with alpha 46–68; at impact it turns into a pale
        // flash whose alpha falls with impact.
        var fond = impact > 0
            ? new Color((int)(170 * impact), 255, 236, 220)
            : new Color((int)(46 + 22 * bat), 255, 60, 80);
        var remplissage = new Color(92, 255, 85, 102);
        var bord = new Color(235, 255, 85, 102);
        var trait = 2 * Pixel;
        var centreX = map.X + shape.X * TileWidth;
        var centreY = map.Y + shape.Y * TileHeight;

        // Circle: base disc, then a fill growing with progress, then a ring inset by half the
        // stroke so it stays inside the radius. During impact only the flashing base is drawn.
        if (!shape.IsLane)
        {
            var rayon = shape.Radius * TileWidth;
            Disque(centreX, centreY, rayon, fond);

            if (impact > 0)
            {
                return;
            }

            if (progress > 0)
            {
                Disque(centreX, centreY, rayon * progress, remplissage);
            }

            Cercle(centreX, centreY, rayon - trait / 2, trait, bord);

            return;
        }

        var dirX = shape.DirX;
        var dirY = shape.DirY;
        var angle = MathF.Atan2(dirY, dirX) * 180f / MathF.PI;

        // Draws a piece of the lane from de to a pixels along its direction, shifted sideways by
        // decalage; every piece shares the lane's angle.
        void Portion(float de, float a, float epaisseur, float decalage, Color couleur)
        {
            var milieu = (de + a) / 2;
            Bande(
                centreX + dirX * milieu - dirY * decalage,
                centreY + dirY * milieu + dirX * decalage,
                a - de,
                epaisseur,
                angle,
                couleur
            );
        }

        // The lane starts half a tile behind its origin.
        var debut = -0.5f * TileWidth;
        var fin = shape.Length * TileWidth;
        var largeur = shape.Width * TileWidth;

        Portion(debut, fin, largeur, 0, fond);

        if (impact > 0)
        {
            return;
        }

        if (progress > 0)
        {
            Portion(debut, debut + (fin - debut) * progress, largeur, 0, remplissage);
        }

        // Four borders: two sides inset by half a stroke, then the back and front caps.
        Portion(debut, fin, trait, largeur / 2 - trait / 2, bord);
        Portion(debut, fin, trait, -(largeur / 2 - trait / 2), bord);
        Portion(debut, debut + trait, largeur, 0, bord);
        Portion(fin - trait, fin, largeur, 0, bord);
    }

    private static void Disque(float centreX, float centreY, float rayon, Color couleur)
    {
        // Drawn with additive blending into the square around the centre; nothing is drawn for a
        // non-positive radius, a transparent colour or a texture not built yet.
        var disque = TextureDuDisque();

        if (disque == null || rayon <= 0 || couleur.A == 0)
        {
            return;
        }

        Graphics.DrawGameTexture(
            disque,
            new FloatRect(0, 0, disque.Width, disque.Height),
            new FloatRect(centreX - rayon, centreY - rayon, rayon * 2, rayon * 2),
            couleur,
            null,
            GameBlendModes.Add
        );
    }

    // Un rectangle centré sur son milieu, tourné de `angle` degrés.
    private static void Bande(float centreX, float centreY, float longueur, float epaisseur, float angle, Color couleur, GameBlendModes mode = GameBlendModes.Add)
    {
        var blanc = Graphics.Renderer?.WhitePixel;

        // The angle is in degrees, as every caller converts it.
        if (blanc == null || couleur.A == 0 || longueur <= 0 || epaisseur <= 0)
        {
            return;
        }

        Graphics.DrawGameTexture(
            blanc,
            new FloatRect(0, 0, 1, 1),
            new FloatRect(centreX - longueur / 2, centreY - epaisseur / 2, longueur, epaisseur),
            couleur,
            null,
            mode,
            null,
            angle
        );
    }

    // Un cercle en petits tronçons ; avec une dalle découpée, les tronçons cachés par le décor sautent.
    private static void Cercle(float centreX, float centreY, float rayon, float epaisseur, Color couleur, DalleDecoupee dalle = null)
    {
        if (rayon <= 0)
        {
            return;
        }

        // Plain rings use one chord per 2 px of radius (24–128); cut rings use one per 2 px of
        // circumference (24–512) to follow the decor edge. Example at radius 80: 40 plain, 251
        // cut.
        var segments = dalle == null
            ? Math.Clamp((int)(rayon / 2), 24, 128)
            : Math.Clamp((int)(MathF.PI * 2 * rayon / 2), 24, 512);
        // Chord length for one step plus half the stroke, so neighbouring pieces overlap instead
        // of leaving gaps.
        var longueur = 2 * rayon * MathF.Sin(MathF.PI / segments) + epaisseur * 0.5f;

        for (var i = 0; i < segments; i++)
        {
            var angle = (i + 0.5f) * MathF.PI * 2 / segments;

            if (dalle != null)
            {
                // Looks up Libre at the chord's midpoint, measured from the box centre; pieces
                // where less than half shows through are skipped.
                var x = (int)MathF.Floor(dalle.Cote / 2f + MathF.Cos(angle) * rayon);
                var y = (int)MathF.Floor(dalle.Cote / 2f + MathF.Sin(angle) * rayon);

                if (x >= 0 && y >= 0 && x < dalle.Cote && y < dalle.Cote && dalle.Libre[y * dalle.Cote + x] < 0.5f)
                {
                    continue;
                }
            }

            Bande(
                centreX + MathF.Cos(angle) * rayon,
                centreY + MathF.Sin(angle) * rayon,
                longueur,
                epaisseur,
                angle * 180f / MathF.PI + 90,
                couleur
            );
        }
    }

    // -------------------------------------------------------------------------------------------
    // Les auras — par colosse, indépendantes des techniques
    // -------------------------------------------------------------------------------------------

    private static float ForceDesYeux(Guid bossId, Colosse colosse, long now)
    {
        // Idle eyes breathe between 0.5 and 1; enraged eyes stay at 1. A beam not yet finished
        // raises them to at least 0.75, rising to 1 over 500 ms after reception.
        var force = 0.75f + 0.25f * MathF.Sin(now / 300f);

        if (colosse.Enrage)
        {
            force = 1f;
        }

        foreach (var telegraph in Dungeon.ActiveTelegraphs)
        {
            if (telegraph.Packet.BossId == bossId && telegraph.Kind == BossAbilityKind.Beam && now < telegraph.LastFiresAt + RayonMs)
            {
                force = MathF.Max(force, 0.75f + 0.25f * Ph(now, telegraph.ReceivedAt, telegraph.ReceivedAt + 500));
            }
        }

        return force;
    }

    // Derrière le boss : la lueur de sa colère et son contour, agrandi et teinté à chaud.
    public static void DerriereLeBoss(Entity boss, FloatRect destination, IGameTexture texture, FloatRect source)
    {
        // A galvoria boss gets its charge aura instead; a colossus must already be tracked by
        // SuivreLesColosses.
        if (boss.BossVisual == BossVisual.Galvoria)
        {
            AuraGalvoria(boss, destination);

            return;
        }

        if (boss.BossVisual != BossVisual.Colossus || !Colosses.TryGetValue(boss.Id, out var colosse))
        {
            return;
        }

        var now = Maintenant;
        // Corps is refreshed even when no aura is drawn.
        colosse.Corps = destination;
        var aura = Aura(colosse, now);

        if (aura <= 0.01f || source.Width <= 0 || PlancheDe(texture) is not { } planche || planche.Contour is not { } image)
        {
            return;
        }

        var milieu = destination.X + destination.Width / 2;
        var socle = destination.Y + destination.Height / 2;

        // A ground glow below the body centre, then three copies of the contour scaled 116 %, 108
        // % and 100 %, fainter as they grow. Growth goes mostly upwards: 35 % of the extra height
        // lies below the sprite's bottom.
        Lueur(milieu, socle + 8, 66, Teinte(255, 170, 40, 0.42f * aura));

        foreach (var (grossi, force) in new[] { (1.16f, 0.22f), (1.08f, 0.32f), (1.00f, 0.55f) })
        {
            var l = destination.Width * grossi;
            var h = destination.Height * grossi;

            Graphics.DrawGameTexture(
                image,
                source,
                new FloatRect(milieu - l / 2, destination.Bottom - h + (h - destination.Height) * 0.35f, l, h),
                Teinte(255, 210, 74, force * aura)
            );
        }
    }

    // Devant le boss : ses pupilles rallumées pixel par pixel, et une lueur sur chaque œil.
    public static void DevantLeBoss(Entity boss, IGameTexture texture, FloatRect source, FloatRect corps)
    {
        if (boss.BossVisual != BossVisual.Colossus || !Colosses.TryGetValue(boss.Id, out var colosse))
        {
            return;
        }

        // Stamps DessineA and rebuilds Yeux on every draw; Regard and AddLights only use them
        // while recent. Yeux stays empty until the sheet is analysed.
        var now = Maintenant;
        colosse.DessineA = now;
        colosse.Corps = corps;
        colosse.Yeux.Clear();

        if (source.Width <= 0 || PlancheDe(texture) is not { } planche)
        {
            return;
        }

        var (depuis, groupes) = YeuxDe(planche, source);

        // Scale from sheet pixels to the screen rectangle; each pupil pixel is redrawn as a bright
        // rectangle of that size.
        var echelleX = corps.Width / source.Width;
        var echelleY = corps.Height / source.Height;
        var force = ForceDesYeux(boss.Id, colosse, now);
        var bat = 0.8f + 0.2f * MathF.Sin(now / 90f);

        foreach (var (x, y) in depuis)
        {
            Pave(
                corps.X + (x - source.X) * echelleX,
                corps.Y + (y - source.Y) * echelleY,
                echelleX,
                echelleY,
                Teinte(255, 236, 190, 0.85f * force),
                GameBlendModes.None
            );
        }

        foreach (var oeil in groupes)
        {
            // Eye centres in world coordinates, kept for the gaze and the eye lights.
            var sur = new Vector2(corps.X + (oeil.X - source.X) * echelleX, corps.Y + (oeil.Y - source.Y) * echelleY);
            colosse.Yeux.Add(sur);
            Lueur(sur.X, sur.Y, 9 * force * bat, Teinte(255, 90, 40, 0.85f * force));
            Lueur(sur.X, sur.Y, 3f, Teinte(255, 240, 200, force));
        }
    }

    // Un pas du Colosse sur deux images : le sol tremble et la poussière part du pied posé.
    public static void PasDuBoss(Entity boss, int image)
    {
        var moi = Globals.Me;

        // Only odd animation frames, on the player's map, for a living colossus.
        if (boss.BossVisual != BossVisual.Colossus ||
            image % 2 == 0 ||
            moi == null ||
            boss.MapId != moi.MapId ||
            boss.Vital[(int)Vital.Health] <= 0)
        {
            return;
        }

        var now = Maintenant;
        var pied = boss.Origin;
        Secouer(2.2f, 160, pied.X, pied.Y);
        Son("heritage_rocher_2.wav", pied.X, pied.Y, -0.35f, 10);

        var vertical = boss.DirectionFacing is Direction.Up or Direction.Down;
        // Frames 1, 5, 9… put the foot on the −1 side, frames 3, 7… on the +1 side. Facing up or
        // down spreads feet 12 px sideways; facing sideways uses 4 px and a 3 px vertical shift.
        var cote = image % 4 == 1 ? -1 : 1;
        var x = pied.X + (vertical ? cote * 12 : cote * 4);
        var y = pied.Y + (vertical ? 2 : cote * 3);
        Poussiere(x, y, now, (int)(now % 9973) + image, 5, 16);
    }

    // Un coup porté au Colosse : étincelles et éclats d'or du côté de l'attaquant.
    public static void BossFrappe(Entity boss, Entity attaquant)
    {
        var moi = Globals.Me;

        if (boss.BossVisual != BossVisual.Colossus || moi == null || boss.MapId != moi.MapId)
        {
            return;
        }

        var now = Maintenant;
        var corps = boss.WorldPos;
        var x = corps.X + corps.Width / 2;
        var y = corps.Y + corps.Height * 0.62f;

        // The hit point sits 62 % down the body and moves toward the attacker's x by at most 14
        // px.
        if (attaquant != null)
        {
            x += Math.Clamp(attaquant.Origin.X - x, -14f, 14f);
        }

        var graine = (int)(now % 100003);
        Etincelles(x, y, now, graine, 16, 40);
        Eclats(x, y + 4, now, graine + 7, 9);
        Flashs.Add(new Flash(x, y, 46, 170, now, 220, new Color(255, 255, 200, 90)));
        // Pitch varies within ±0.1, from the same seed as the sparks.
        Son("recolte_butin_cuivre.wav", x, y, (Hasard(graine, 99) - 0.5f) * 0.2f, 10);
    }

    // -------------------------------------------------------------------------------------------
    // Le boss galvoria — les mêmes techniques, en violet et en ki
    // -------------------------------------------------------------------------------------------

    private static bool EstGalvoria(Guid bossId)
    {
        // The live entity is checked first and its id recorded; the set is only ever added to.
        if (EntiteDe(bossId) is { BossVisual: BossVisual.Galvoria })
        {
            // Ids are remembered, so the attack keeps its galvoria drawing after the entity has
            // gone.
            Saiyans.Add(bossId);

            return true;
        }

        return Saiyans.Contains(bossId);
    }

    // Les mains du boss, un peu avancées vers ce qu'il vise.
    private static Vector2? MainsDe(Guid bossId, Vector2? vers = null)
    {
        var boss = EntiteDe(bossId);

        if (boss == null)
        {
            return null;
        }

        // The hands sit at 56 % of the sprite height and move 9 px toward the target when it is
        // more than 1 px away.
        var mains = new Vector2(boss.WorldPos.X + boss.WorldPos.Width / 2, boss.WorldPos.Y + boss.WorldPos.Height * 0.56f);

        if (vers is { } cible)
        {
            var ecart = cible - mains;
            var longueur = ecart.Length();

            if (longueur > 1)
            {
                mains += ecart / longueur * 9;
            }
        }

        return mains;
    }

    private static void EtincellesKi(float x, float y, long now, int graine, int nombre, float portee)
    {
        // Speed ranges 40–140 % of portee and life 360–660 ms, wider than the gold sparks.
        for (var i = 0; i < nombre; i++)
        {
            Ajouter(new Particule
            {
                Genre = Genre.EtincelleKi,
                X = x,
                Y = y,
                Angle = Hasard(graine, i * 3) * MathF.PI * 2,
                Vitesse = portee * (0.4f + Hasard(graine, i * 3 + 1)),
                Taille = Hasard(graine, i * 3 + 2),
                Ne = now,
                VieMs = 360 + (int)(Hasard(graine + 7, i) * 300),
            });
        }
    }

    private static void GalvoriaAuSol(Dungeon.Telegraph telegraph, MapInstance carte, long now)
    {
        var etat = EtatDe(telegraph, now);
        var formes = telegraph.Packet.Shapes ?? Array.Empty<DungeonTelegraphShape>();
        var avant = now < telegraph.FiresAt;
        // montee fades in over 200 ms, progres runs from reception to the shot, and bat pulses
        // with a period of about 600 ms.
        var montee = Ph(now, telegraph.ReceivedAt, telegraph.ReceivedAt + 200);
        var progres = Ph(now, telegraph.ReceivedAt, telegraph.FiresAt);
        var bat = 0.5f + 0.5f * MathF.Sin(now / 95f);

        switch (telegraph.Kind)
        {
            // Charge lanes are shown only before the shot, Barrage targets until each one's
            // landing, Shockwave rings only before the shot.
            case BossAbilityKind.Charge:
                if (avant)
                {
                    foreach (var forme in formes)
                    {
                        BandeDeRuee(carte, forme, progres, bat, montee, now);
                    }
                }

                break;

            case BossAbilityKind.Barrage:
                foreach (var forme in formes)
                {
                    var tombe = telegraph.FiresAt + forme.DelayMs;

                    if (now < tombe)
                    {
                        CibleDeKi(carte, forme, Ph(now, telegraph.ReceivedAt, tombe), bat, montee);
                    }
                }

                break;

            case BossAbilityKind.Shockwave:
                if (avant)
                {
                    foreach (var forme in formes)
                    {
                        KiQuiSeRassemble(carte, forme, bat, montee, now);
                    }
                }

                break;

            case BossAbilityKind.Beam:
            {
                if (telegraph.Packet.Locked && avant && formes.Length == 1)
                {
                    BandeAuSol(carte, formes[0], 0f, formes[0].Length, Teinte(200, 110, 255, (0.08f + 0.07f * bat) * montee));
                }

                if (formes.Length > 1 && avant)
                {
                    SecteurDuDoubleSunday(carte, formes, now, telegraph);
                }

                for (var i = 0; i < formes.Length; i++)
                {
                    var age = now - (telegraph.FiresAt + formes[i].DelayMs);

                    if (age >= 0)
                    {
                        Brulure(carte, formes[i], age, formes.Length == 1);
                    }
                }

                break;
            }

            case BossAbilityKind.Rockfall:
            {
                // Same timeline and shared Attaque state as the colossus rockfall, but the glow
                // decays earlier, from ChuteMs to 1200 ms after the shot, then cools until
                // FissuresApresMs.
                var duree = Math.Max(1, telegraph.Packet.DurationMs);
                var ecclair = telegraph.ReceivedAt + duree / 4;

                if (!etat.Choc && now >= ecclair && EntiteDe(telegraph.Packet.BossId) is { } corps)
                {
                    etat.Choc = true;
                    Secouer(3.5f, 380, corps.Origin.X, corps.Origin.Y);
                    Poussiere(corps.Origin.X, corps.Origin.Y, now, (int)(now % 7919), 10, 26);
                    EtincellesKi(corps.Origin.X, corps.Origin.Y - 6, now, (int)(now % 6007), 10, 28);
                    Son("ki_impact.wav", corps.Origin.X, corps.Origin.Y, -0.3f);
                }

                etat.Fissures ??= formes.Select((forme, i) => TracerFissure(carte, forme, (int)(telegraph.ReceivedAt % 104729) + i * 31)).ToArray();
                var progression = Lisse(Ph(now, ecclair, telegraph.ReceivedAt + duree * 85 / 100));
                var feu = Ph(now, telegraph.ReceivedAt + duree * 85 / 100, telegraph.FiresAt);

                if (now >= telegraph.FiresAt)
                {
                    feu = 1f - Ph(now, telegraph.FiresAt + ChuteMs, telegraph.FiresAt + 1200);
                }

                var froid = Ph(now, telegraph.FiresAt + 1200, telegraph.FiresAt + FissuresApresMs);
                var poudre = avant ? Ph(now, telegraph.ReceivedAt + duree * 4 / 10, telegraph.FiresAt) : 0f;

                for (var i = 0; i < formes.Length; i++)
                {
                    if (poudre > 0f)
                    {
                        BandeAuSol(carte, formes[i], 0, formes[i].Length * MathF.Max(progression, 0.05f), Teinte(180, 80, 255, 0.16f * poudre));
                    }

                    LigneDeKi(etat.Fissures[i], progression, feu, froid, 1f - Ph(now, telegraph.FiresAt + FissuresApresMs - 800, telegraph.FiresAt + FissuresApresMs));
                }

                break;
            }

            // Of the colossus kinds only Lightning reaches this branch, since Beam and Rockfall
            // are handled above.
            default:
                if (EstAuColosse(telegraph.Kind))
                {
                    AttaqueAuSol(telegraph, carte, now);
                }

                break;
        }
    }

    // Le couloir de la ruée : voilé, rempli à mesure, bordé, avec des chevrons qui filent vers le bout.
    private static void BandeDeRuee(MapInstance carte, DungeonTelegraphShape forme, float progres, float bat, float montee, long now)
    {
        var longueur = forme.Length;
        BandeAuSol(carte, forme, -0.5f, longueur, Teinte(140, 50, 220, (0.1f + 0.05f * bat) * montee));
        BandeAuSol(carte, forme, -0.5f, -0.5f + (longueur + 0.5f) * progres, Teinte(185, 95, 255, 0.17f * montee));

        var origine = Monde(carte, forme.X, forme.Y);
        var (dx, dy) = (forme.DirX, forme.DirY);
        var demi = forme.Width * TileWidth / 2f;
        var debut = new Vector2(origine.X - dx * 0.5f * TileWidth, origine.Y - dy * 0.5f * TileWidth);
        var fin = new Vector2(origine.X + dx * longueur * TileWidth, origine.Y + dy * longueur * TileWidth);

        // Side lines at ± half the width, offset along the perpendicular (−dy, dx).
        for (var cote = -1; cote <= 1; cote += 2)
        {
            Segment(
                debut.X - dy * demi * cote,
                debut.Y + dx * demi * cote,
                fin.X - dy * demi * cote,
                fin.Y + dx * demi * cote,
                1.5f,
                Teinte(225, 150, 255, 0.8f * montee),
                GameBlendModes.None
            );
        }

        var angle = MathF.Atan2(dy, dx);

        // Four chevrons run from half a tile behind the origin to the lane end every 520 ms; their
        // arms are 0.8 of the half width and open 0.65 rad either side of the backward direction.
        for (var i = 0; i < 4; i++)
        {
            var p = (now / 520f + i / 4f) % 1f;
            var d = (-0.5f + (longueur + 0.5f) * p) * TileWidth;
            var (cx, cy) = (origine.X + dx * d, origine.Y + dy * d);

            for (var branche = -1; branche <= 1; branche += 2)
            {
                var pointe = angle + MathF.PI + branche * 0.65f;
                Segment(
                    cx,
                    cy,
                    cx + MathF.Cos(pointe) * demi * 0.8f,
                    cy + MathF.Sin(pointe) * demi * 0.8f,
                    2,
                    Teinte(240, 195, 255, 0.85f * montee * MathF.Sin(p * MathF.PI)),
                    GameBlendModes.None
                );
            }
        }
    }

    private static void CibleDeKi(MapInstance carte, DungeonTelegraphShape forme, float progres, float bat, float montee)
    {
        var centre = Monde(carte, forme.X, forme.Y);
        var rayon = forme.Radius * TileWidth;

        Disque(centre.X, centre.Y, rayon, Teinte(110, 35, 180, (0.1f + 0.06f * bat) * montee));
        Disque(centre.X, centre.Y, rayon * progres, Teinte(165, 75, 240, 0.2f * montee));
        Cercle(centre.X, centre.Y, rayon - 1, 1.5f, Teinte(220, 140, 255, 0.85f * montee));

        // Four ticks straddle the ring, from 6 px inside to 3 px outside, and rotate by 1.4 rad as
        // progres reaches 1.
        for (var i = 0; i < 4; i++)
        {
            var angle = i * MathF.PI / 2 + progres * 1.4f;
            var (cos, sin) = (MathF.Cos(angle), MathF.Sin(angle));
            Segment(
                centre.X + cos * (rayon - 6),
                centre.Y + sin * (rayon - 6),
                centre.X + cos * (rayon + 3),
                centre.Y + sin * (rayon + 3),
                2,
                Teinte(245, 205, 255, 0.9f * montee)
            );
        }
    }

    private static void KiQuiSeRassemble(MapInstance carte, DungeonTelegraphShape forme, float bat, float montee, long now)
    {
        var centre = Monde(carte, forme.X, forme.Y);
        var rayon = forme.Radius * TileWidth;

        Disque(centre.X, centre.Y, rayon, Teinte(110, 35, 180, (0.08f + 0.06f * bat) * montee));
        Cercle(centre.X, centre.Y, rayon - 1, 2, Teinte(220, 140, 255, 0.85f * montee));

        // Three inner rings shrink from the full radius toward 3 px every 640 ms, brighter as they
        // close in.
        for (var i = 0; i < 3; i++)
        {
            var p = (now / 640f + i / 3f) % 1f;
            Cercle(centre.X, centre.Y, MathF.Max(3, rayon * (1 - p)), 1.5f, Teinte(235, 185, 255, 0.55f * montee * p));
        }
    }

    private static void SecteurDuDoubleSunday(MapInstance carte, DungeonTelegraphShape[] formes, long now, Dungeon.Telegraph telegraph)
    {
        // Same geometry as SecteurAuSol in violet; the arc loop steps by two instead of skipping
        // odd indices, which gives the same hatching.
        var entree = Ph(now, telegraph.ReceivedAt, telegraph.ReceivedAt + 300);

        var origine = Monde(carte, formes[0].X, formes[0].Y);
        var depart = MathF.Atan2(formes[0].DirY, formes[0].DirX);
        var arrivee = MathF.Atan2(formes[^1].DirY, formes[^1].DirX);
        var ecart = MathF.IEEERemainder(arrivee - depart, MathF.PI * 2);
        var portee = MathF.Min(4, formes.Min(forme => forme.Length)) * TileWidth;

        for (var i = 0; i < formes.Length; i += 2)
        {
            BandeAuSol(carte, formes[i], 0.6f, formes[i].Length, Teinte(160, 70, 255, 0.04f * entree));
        }

        var fin = BoutDe(carte, formes[^1]);
        Pointilles(origine.X, origine.Y, fin.X, fin.Y, 6, 5, 0, 1.2f, Teinte(190, 100, 255, 0.55f * entree), GameBlendModes.Add);

        var segments = Math.Max(6, (int)(MathF.Abs(ecart) * 10));

        for (var i = 0; i < segments; i += 2)
        {
            var a0 = depart + ecart * i / segments;
            var a1 = depart + ecart * (i + 1) / segments;

            Segment(
                origine.X + MathF.Cos(a0) * portee,
                origine.Y + MathF.Sin(a0) * portee,
                origine.X + MathF.Cos(a1) * portee,
                origine.Y + MathF.Sin(a1) * portee,
                1.5f,
                Teinte(215, 140, 255, 0.5f * entree),
                GameBlendModes.None
            );
        }

        var sens = MathF.Sign(ecart);

        for (var i = 0; i < 3; i++)
        {
            var p = (now / 900f + i / 3f) % 1f;
            var a = depart + ecart * (0.15f + 0.7f * p);
            var centre = new Vector2(origine.X + MathF.Cos(a) * portee, origine.Y + MathF.Sin(a) * portee);
            var tangente = a + sens * MathF.PI / 2;

            for (var branche = -1; branche <= 1; branche += 2)
            {
                var pointe = tangente + MathF.PI + branche * 0.6f;

                Segment(centre.X, centre.Y, centre.X + MathF.Cos(pointe) * 6, centre.Y + MathF.Sin(pointe) * 6, 1.5f,
                    Teinte(235, 180, 255, 0.75f * entree * MathF.Sin(p * MathF.PI)), GameBlendModes.None);
            }
        }
    }

    private static void Brulure(MapInstance carte, DungeonTelegraphShape forme, long age, bool large)
    {
        // For one band of a sweep (large false): a faint band at half its width. For a single
        // beam: a dark 12 px line plus a violet core fading over 1100 ms. Both fade out over
        // TraineeMs.
        var vie = Math.Clamp(1f - age / (float)TraineeMs, 0f, 1f);

        if (vie <= 0)
        {
            return;
        }

        var eclat = Math.Clamp(1f - age / 1100f, 0f, 1f);
        var debut = Monde(carte, forme.X + forme.DirX * 0.4f, forme.Y + forme.DirY * 0.4f);
        var fin = BoutDe(carte, forme);

        if (!large)
        {
            Segment(debut.X, debut.Y, fin.X, fin.Y, forme.Width * TileWidth * 0.5f, Teinte(36, 10, 56, 0.07f * vie));

            return;
        }

        Segment(debut.X, debut.Y, fin.X, fin.Y, 12, Teinte(36, 10, 56, 0.45f * vie));

        if (eclat > 0)
        {
            Segment(debut.X, debut.Y, fin.X, fin.Y, 4, Teinte(210, 120, 255, 0.7f * eclat * vie), GameBlendModes.None);
        }
    }

    private static void LigneDeKi(Vector2[] points, float progression, float feu, float froid, float fondu = 1f)
    {
        if (progression <= 0 || points.Length < 2)
        {
            return;
        }

        // Same reveal and fade rules as Fissure, in violet.
        var nombre = Math.Clamp((int)MathF.Round(points.Length * progression), 2, points.Length);
        var sombre = Teinte(30, 8, 46, 0.85f * (1 - froid * 0.6f) * fondu);
        var eclat = (0.35f + 0.65f * feu) * (1 - froid);
        var braise = Teinte((int)(170 + 70 * feu), (int)(80 + 140 * feu), 255, eclat);
        var halo = Teinte(170, 70, 255, 0.3f * eclat);

        for (var i = 1; i < nombre; i++)
        {
            Segment(points[i - 1].X, points[i - 1].Y, points[i].X, points[i].Y, 5, sombre);
        }

        if (eclat <= 0.01f)
        {
            return;
        }

        for (var i = 1; i < nombre; i++)
        {
            Segment(points[i - 1].X, points[i - 1].Y, points[i].X, points[i].Y, 7, halo, GameBlendModes.None);
            Segment(points[i - 1].X, points[i - 1].Y, points[i].X, points[i].Y, 2, braise, GameBlendModes.None);
        }
    }

    private static void GalvoriaApresLaNuit(Dungeon.Telegraph telegraph, Attaque attaque, MapInstance carte, long now)
    {
        // Lightning reuses the gold falling blocks; other kinds draw nothing here.
        switch (telegraph.Kind)
        {
            case BossAbilityKind.Beam:
                DoubleSunday(telegraph, attaque, carte, now);
                break;

            case BossAbilityKind.Barrage:
                RafaleDeKi(telegraph, attaque, carte, now);
                break;

            case BossAbilityKind.Shockwave:
                Kiai(telegraph, attaque, carte, now);
                break;

            case BossAbilityKind.Charge:
                Ruee(telegraph, attaque, carte, now);
                break;

            case BossAbilityKind.Rockfall:
                ColonnesDeKi(telegraph, attaque, now);
                break;

            case BossAbilityKind.Lightning:
                BlocsApresLaNuit(telegraph, attaque, carte, now);
                break;
        }
    }

    private static void DoubleSunday(Dungeon.Telegraph telegraph, Attaque attaque, MapInstance carte, long now)
    {
        var formes = telegraph.Packet.Shapes ?? Array.Empty<DungeonTelegraphShape>();
        var boss = EntiteDe(telegraph.Packet.BossId);
        var vivant = boss != null && boss.Vital[(int)Vital.Health] > 0;
        // charge runs from reception to the shot and sizes the ki balls in every phase before
        // firing.
        var charge = Ph(now, telegraph.ReceivedAt, telegraph.FiresAt);

        if (!telegraph.Packet.Locked && formes.Length == 0)
        {
            if (!vivant || EntiteDe(telegraph.Packet.TargetId) is not { } cible)
            {
                return;
            }

            var vise = new Vector2(cible.Origin.X, cible.Origin.Y - 6);

            if (MainsDe(telegraph.Packet.BossId, vise) is not { } mainsVisees)
            {
                return;
            }

            // The aim line fades in from 120 ms after reception until VolDuKiMs; the balls grow
            // from 0.25 to 0.7 with the charge.
            ViseeKi(mainsVisees, vise, Ph(now, telegraph.ReceivedAt + 120, telegraph.ReceivedAt + VolDuKiMs), now);
            BoulesDeKi(mainsVisees, vise, 0.25f + 0.45f * charge, now);

            return;
        }

        // The default tip is used only when there are no shapes, and then MainsDe gets no target.
        var bout = formes.Length == 0 ? default : BoutDe(carte, formes[0]);

        if (MainsDe(telegraph.Packet.BossId, formes.Length == 0 ? (Vector2?)null : bout) is not { } mains)
        {
            return;
        }

        if (formes.Length > 1 && now < telegraph.FiresAt)
        {
            if (vivant)
            {
                ViseeKi(mains, bout, Ph(now, telegraph.ReceivedAt, telegraph.ReceivedAt + 300), now);
                BoulesDeKi(mains, bout, 0.4f + 0.6f * charge, now);
            }

            return;
        }

        if (formes.Length == 1 && now < telegraph.FiresAt)
        {
            if (vivant)
            {
                Segment(mains.X, mains.Y, bout.X, bout.Y, 4, Teinte(170, 80, 255, 0.35f), GameBlendModes.None);
                Segment(mains.X, mains.Y, bout.X, bout.Y, 2, Teinte(235, 190, 255, 0.95f));
                Lueur(bout.X, bout.Y, 9, Teinte(215, 150, 255, 0.9f));
                BoulesDeKi(mains, bout, 0.7f + 0.3f * charge, now);
            }

            return;
        }

        var depuis = now - telegraph.FiresAt;
        var dernier = formes.Length != 0 ? formes[^1].DelayMs : 0;

        if (formes.Length == 0 || depuis < 0 || depuis > dernier + RayonMs || !vivant)
        {
            return;
        }

        var fin = BoutDuBalayage(carte, formes, depuis);
        // Fades in over 90 ms and out over the last 200 ms before LastFiresAt + RayonMs.
        var force = Ph(now, telegraph.FiresAt, telegraph.FiresAt + 90) *
                    (1f - Ph(now, telegraph.LastFiresAt + RayonMs - 200, telegraph.LastFiresAt + RayonMs));

        if (!attaque.Tir)
        {
            attaque.Tir = true;
            EclairsEcran.Add(new EclairEcran(0.18f, now, 150));
            CombatFeedback.StartShake(2.5f, dernier + RayonMs, 0f, 0f);
            Son("kamehameha_ha.wav", mains.X, mains.Y, -0.2f);
            Son("ki_depart.wav", mains.X, mains.Y, -0.3f);
        }

        if (now - attaque.DernierImpact >= ChuteMs)
        {
            attaque.DernierImpact = now;
            Son("ki_impact.wav", fin.X, fin.Y, -0.15f);
        }

        RayonDeKi(mains, fin, force, now, formes[0].Width * TileWidth / LueurParCoeur);

        // Eight ki sparks at the tip every 300 ms.
        if (now - attaque.DerniereEtincelle >= 300)
        {
            attaque.DerniereEtincelle = now;
            EtincellesKi(fin.X, fin.Y, now, (int)(now % 7919), 8, 24);
        }
    }

    private static void ViseeKi(Vector2 de, Vector2 vers, float alpha, long now)
    {
        Pointilles(de.X, de.Y, vers.X, vers.Y, 6, 4, now / 20f, 3, Teinte(170, 70, 255, 0.25f * alpha));
        Pointilles(de.X, de.Y, vers.X, vers.Y, 6, 4, now / 20f, 1.5f, Teinte(215, 130, 255, alpha * (0.65f + 0.35f * MathF.Sin(now / 40f))), GameBlendModes.Add);
        Lueur(vers.X, vers.Y, 7, Teinte(205, 120, 255, alpha));
    }

    // Deux boules de ki dans les mains, de part et d'autre de l'axe de visée.
    private static void BoulesDeKi(Vector2 mains, Vector2 vers, float force, long now)
    {
        var direction = vers - mains;
        var longueur = MathF.Max(1, direction.Length());
        // Unit perpendicular to the aim; the balls sit 5 px along it either side of the hands.
        var (px, py) = (-direction.Y / longueur, direction.X / longueur);
        // Size runs from 2.5 to 7.5 px with force, plus a quick flicker of ±1.2 px.
        var taille = 2.5f + 5 * force + 1.2f * MathF.Sin(now / 40f);

        for (var cote = -1; cote <= 1; cote += 2)
        {
            var (x, y) = (mains.X + px * 5 * cote, mains.Y + py * 5 * cote);
            Lueur(x, y, taille * 2.8f, Teinte(180, 75, 255, 0.55f * force));
            Lueur(x, y, taille, Teinte(255, 230, 255, 0.95f * force));
        }
    }

    private static void RayonDeKi(Vector2 debut, Vector2 fin, float force, long now, float coeur)
    {
        if (force <= 0)
        {
            return;
        }

        var longueur = Vector2.Distance(debut, fin);

        if (longueur < 1)
        {
            return;
        }

        var vibre = 0.88f + 0.12f * MathF.Sin(now / 25f) + 0.06f * MathF.Sin(now / 7f);

        Segment(debut.X, debut.Y, fin.X, fin.Y, coeur * 4.6f, Teinte(140, 45, 230, 0.14f * force), GameBlendModes.None);
        Segment(debut.X, debut.Y, fin.X, fin.Y, coeur * 2.7f, Teinte(165, 65, 255, 0.24f * force), GameBlendModes.None);
        Segment(debut.X, debut.Y, fin.X, fin.Y, coeur * vibre, Teinte(205, 120, 255, 0.9f * force), GameBlendModes.None);
        Segment(debut.X, debut.Y, fin.X, fin.Y, coeur * 0.38f, Teinte(255, 238, 255, force), GameBlendModes.None);

        var ux = (fin.X - debut.X) / longueur;
        var uy = (fin.Y - debut.Y) / longueur;
        var (nx, ny) = (-uy, ux);

        // Deux fils qui ondulent en miroir autour du rayon.
        Vector2? precedentHaut = null;
        Vector2? precedentBas = null;

        // One sample every 9 px. The sine has a wavelength of about 107 px (2π × 17) and an
        // amplitude of 0.6 of the core, and travels along the beam with time.
        for (var d = 0f; d <= longueur; d += 9)
        {
            var ondule = MathF.Sin(d / 17f - now / 45f) * coeur * 0.6f;
            var haut = new Vector2(debut.X + ux * d + nx * ondule, debut.Y + uy * d + ny * ondule);
            var bas = new Vector2(debut.X + ux * d - nx * ondule, debut.Y + uy * d - ny * ondule);

            if (precedentHaut is { } ph && precedentBas is { } pb)
            {
                Segment(ph.X, ph.Y, haut.X, haut.Y, 2.2f, Teinte(255, 205, 255, 0.75f * force), GameBlendModes.None);
                Segment(pb.X, pb.Y, bas.X, bas.Y, 2.2f, Teinte(255, 205, 255, 0.75f * force), GameBlendModes.None);
            }

            precedentHaut = haut;
            precedentBas = bas;
        }

        Lueur(debut.X, debut.Y, coeur * 1.9f, Teinte(230, 155, 255, 0.85f * force));
        Lueur(fin.X, fin.Y, coeur * 2.5f * vibre, Teinte(195, 95, 255, 0.85f * force));
    }

    // Les boules de ki lancées une à une, en cloche, jusqu'à leur cible.
    private static void RafaleDeKi(Dungeon.Telegraph telegraph, Attaque attaque, MapInstance carte, long now)
    {
        var formes = telegraph.Packet.Shapes ?? Array.Empty<DungeonTelegraphShape>();

        for (var i = 0; i < formes.Length; i++)
        {
            var tombe = telegraph.FiresAt + formes[i].DelayMs;
            var cible = Monde(carte, formes[i].X, formes[i].Y);

            if (now >= tombe)
            {
                if (i >= attaque.BlocsTombes)
                {
                    attaque.BlocsTombes = i + 1;
                    var rayon = formes[i].Radius * TileWidth;
                    EffetsKi.Add(new EffetKi(GenreKi.Explosion, cible.X, cible.Y, 0, 0, rayon, now, 520));
                    EtincellesKi(cible.X, cible.Y - 4, now, (int)(now % 7919) + i * 13, 9, 22);
                    Poussiere(cible.X, cible.Y, now, (int)(now % 6007) + i * 7, 5, 14);
                    Secouer(2.2f, 200, cible.X, cible.Y);
                    Son("ki_impact.wav", cible.X, cible.Y, (Hasard((int)(telegraph.ReceivedAt % 7919), i) - 0.5f) * 0.2f);
                }

                continue;
            }

            // Each ball leaves the hands VolDuKiMs before its landing and is not drawn before
            // that.
            var depart = tombe - VolDuKiMs;

            if (now < depart || MainsDe(telegraph.Packet.BossId, cible) is not { } mains)
            {
                continue;
            }

            // Path: the straight line from hands to target, raised by a sine arch 70 px high in
            // the middle.
            Vector2 Ou(float u) => Vector2.Lerp(mains, cible, u) - new Vector2(0, MathF.Sin(u * MathF.PI) * 70);

            // Lances makes the throw sound and the spell pose play once per ball index.
            if (i >= attaque.Lances)
            {
                attaque.Lances = i + 1;
                Son("kiblast.wav", mains.X, mains.Y, (Hasard((int)(telegraph.ReceivedAt % 6007), i) - 0.5f) * 0.25f);
                EntiteDe(telegraph.Packet.BossId)?.PlaySpellPose(320);
            }

            var vol = Ph(now, depart, tombe);
            var boule = Ou(vol);

            // Five trailing glows at 5 % steps behind the ball, smaller and fainter each step.
            for (var j = 1; j <= 5; j++)
            {
                var trace = Ou(MathF.Max(0, vol - j * 0.05f));
                Lueur(trace.X, trace.Y, 14 - j * 2, Teinte(175, 80, 255, 0.55f * (1 - j / 6f)));
            }

            Lueur(boule.X, boule.Y, 26, Teinte(180, 80, 255, 0.75f));
            Lueur(boule.X, boule.Y, 11, Teinte(235, 170, 255, 0.95f));
            Lueur(boule.X, boule.Y, 5, Teinte(255, 245, 255, 1f));
        }
    }

    private static void Kiai(Dungeon.Telegraph telegraph, Attaque attaque, MapInstance carte, long now)
    {
        var formes = telegraph.Packet.Shapes ?? Array.Empty<DungeonTelegraphShape>();

        if (formes.Length == 0)
        {
            return;
        }

        var centre = Monde(carte, formes[0].X, formes[0].Y);
        var rayon = formes[0].Radius * TileWidth;

        // Fires once at the shot, guarded by Choc.
        if (now < telegraph.FiresAt || attaque.Choc)
        {
            return;
        }

        attaque.Choc = true;
        EffetsKi.Add(new EffetKi(GenreKi.Onde, centre.X, centre.Y, 0, 0, rayon, now, 460));
        // This second ring starts 90 ms later at 70 % of the radius; DessinerLesEffetsKi holds
        // effects with negative age back.
        EffetsKi.Add(new EffetKi(GenreKi.Onde, centre.X, centre.Y, 0, 0, rayon * 0.7f, now + 90, 420));
        EffetsKi.Add(new EffetKi(GenreKi.Explosion, centre.X, centre.Y - 14, 0, 0, 26, now, 260));
        EclairsEcran.Add(new EclairEcran(0.16f, now, 160));
        Secouer(4f, 360, centre.X, centre.Y);
        Poussiere(centre.X, centre.Y, now, (int)(now % 7919), 12, (int)rayon);
        EtincellesKi(centre.X, centre.Y - 10, now, (int)(now % 6007), 14, rayon * 0.8f);
        Son("explosion.wav", centre.X, centre.Y, -0.1f);
    }

    private static void Ruee(Dungeon.Telegraph telegraph, Attaque attaque, MapInstance carte, long now)
    {
        var formes = telegraph.Packet.Shapes ?? Array.Empty<DungeonTelegraphShape>();

        if (formes.Length == 0 || EntiteDe(telegraph.Packet.BossId) == null)
        {
            return;
        }

        // One-shot at the shot, guarded by Tir: a violet trail along the lane, 16 px above ground,
        // for 460 ms.
        if (now < telegraph.FiresAt || attaque.Tir)
        {
            return;
        }

        attaque.Tir = true;
        var forme = formes[0];
        var depart = Monde(carte, forme.X, forme.Y);
        var arrivee = BoutDe(carte, forme);
        EffetsKi.Add(new EffetKi(GenreKi.Trainee, depart.X, depart.Y - 16, arrivee.X, arrivee.Y - 16, forme.Width * TileWidth * 0.8f, now, 460));
        Poussiere(depart.X, depart.Y, now, (int)(now % 7919), 8, 20);
        Son("ki_depart.wav", depart.X, depart.Y, 0.25f);
    }

    private static void ColonnesDeKi(Dungeon.Telegraph telegraph, Attaque attaque, long now)
    {
        if (now < telegraph.FiresAt || attaque.Fissures == null)
        {
            return;
        }

        // One-time eruption, as in ColonnesApresLaNuit, with ki sparks every 8th point from the
        // 5th instead of dust and flash lights.
        if (!attaque.Embrasement)
        {
            attaque.Embrasement = true;
            EclairsEcran.Add(new EclairEcran(0.1f, now, 160));
            CombatFeedback.StartShake(3f, 400, 0f, 0f);

            if (attaque.Fissures.Length != 0 && attaque.Fissures[0].Length != 0)
            {
                Son("explosion.wav", attaque.Fissures[0][0].X, attaque.Fissures[0][0].Y, -0.2f);
            }

            var graine = (int)(now % 7919);

            foreach (var fissure in attaque.Fissures)
            {
                for (var i = 4; i < fissure.Length; i += 8)
                {
                    EtincellesKi(fissure[i].X, fissure[i].Y - 6, now, graine + i, 4, 16);
                }
            }
        }

        var force = 1f - Ph(now, telegraph.FiresAt, telegraph.FiresAt + 900);

        if (force <= 0)
        {
            return;
        }

        for (var f = 0; f < attaque.Fissures.Length; f++)
        {
            var fissure = attaque.Fissures[f];

            for (var i = 2; i < fissure.Length; i += 2)
            {
                var hauteur = (30 + Hasard(70 + f, i) * 34) * force;
                var largeur = 9 + Hasard(170 + f, i) * 6;
                Colonne(fissure[i].X, fissure[i].Y, largeur, hauteur, Teinte(190, 100, 255, 0.9f * force));
                Colonne(fissure[i].X, fissure[i].Y, largeur * 0.4f, hauteur * 0.8f, Teinte(255, 225, 255, 0.7f * force));
            }
        }
    }

    private static void DessinerLesEffetsKi(long now)
    {
        for (var i = EffetsKi.Count - 1; i >= 0; i--)
        {
            var effet = EffetsKi[i];
            var age = now - effet.Ne;

            if (age >= effet.VieMs)
            {
                EffetsKi.RemoveAt(i);

                continue;
            }

            // Effects scheduled in the future wait without drawing.
            if (age < 0)
            {
                continue;
            }

            var p = (float)age / effet.VieMs;
            var reste = 1f - p;

            switch (effet.Genre)
            {
                case GenreKi.Onde:
                {
                    // The ring expands with an ease-out up to Taille, never under 4 px, drawn as a
                    // flattened ellipse in a soft outer layer and a bright inner one.
                    var rayon = MathF.Max(4, effet.Taille * (1 - (1 - p) * (1 - p)));
                    Ellipse(effet.X, effet.Y, rayon * 0.95f, rayon * 0.52f, 12 * reste + 1, Teinte(165, 70, 255, 0.4f * reste));
                    Ellipse(effet.X, effet.Y, rayon, rayon * 0.55f, 5 * reste + 1.5f, Teinte(240, 185, 255, 0.95f * reste));

                    break;
                }

                case GenreKi.Explosion:
                {
                    // Radius grows from 45 % to 130 % of Taille during the first half of the life,
                    // then holds while fading.
                    var rayon = effet.Taille * (0.45f + 0.85f * Lisse(MathF.Min(1, p * 2)));
                    Lueur(effet.X, effet.Y, rayon * 1.9f, Teinte(185, 80, 255, 0.85f * reste));
                    Lueur(effet.X, effet.Y, rayon * 0.9f, Teinte(255, 232, 255, reste * reste));
                    Ellipse(effet.X, effet.Y, rayon, rayon * 0.5f, 4 * reste + 1.5f, Teinte(235, 170, 255, 0.9f * reste));

                    break;
                }

                case GenreKi.Trainee:
                {
                    var debut = new Vector2(effet.X, effet.Y);
                    var fin = new Vector2(effet.X2, effet.Y2);
                    var longueur = MathF.Max(1, Vector2.Distance(debut, fin));

                    // Glows every 12 px along the trail, brighter toward the end.
                    for (var d = 0f; d <= longueur; d += 12)
                    {
                        var t = d / longueur;
                        var point = Vector2.Lerp(debut, fin, t);
                        Lueur(point.X, point.Y, effet.Taille * (0.7f + 0.3f * reste), Teinte(175, 75, 255, 0.28f * reste * (0.25f + 0.75f * t)));
                    }

                    Segment(effet.X, effet.Y, effet.X2, effet.Y2, 2.5f, Teinte(235, 185, 255, 0.45f * reste), GameBlendModes.None);

                    break;
                }
            }
        }
    }

    // L'aura du galvoria pendant qu'il charge : une lueur et des flammes qui montent autour de lui.
    private static void AuraGalvoria(Entity boss, FloatRect corps)
    {
        var now = Maintenant;
        var force = ForceDeLAura(boss.Id, now);

        if (force <= 0.01f)
        {
            return;
        }

        var milieu = corps.X + corps.Width / 2;
        var pied = corps.Y + corps.Height;

        Lueur(milieu, pied - corps.Height * 0.45f, corps.Height * 0.75f, Teinte(160, 60, 255, 0.35f * force));

        for (var i = 0; i < 5; i++)
        {
            // Five flame columns spread over 72 % of the body width, phases 0.37 apart, heights
            // 75–120 % of the body times force.
            var p = (now / HauteurDeChutePx + i * 0.37f) % 1f;
            var x = milieu + (i - 2) * corps.Width * 0.18f;
            var hauteur = corps.Height * (0.75f + 0.45f * MathF.Sin(p * MathF.PI)) * force;
            Colonne(x, pied - 2, corps.Width * 0.35f, hauteur, Teinte(190, 100, 255, 0.45f * force * (1 - p * 0.5f)));
        }
    }

    private static float ForceDeLAura(Guid bossId, long now)
    {
        // Strongest charge among this boss's telegraphs of the four kinds not yet fired: 0.35 at
        // reception rising to 1 at the shot; 0 when there are none.
        var force = 0f;

        foreach (var telegraph in Dungeon.ActiveTelegraphs)
        {
            if (telegraph.Packet.BossId != bossId || now >= telegraph.FiresAt)
            {
                continue;
            }

            if (telegraph.Kind is not (BossAbilityKind.Charge or BossAbilityKind.Shockwave or BossAbilityKind.Beam or BossAbilityKind.Rockfall))
            {
                continue;
            }

            force = MathF.Max(force, 0.35f + 0.65f * Ph(now, telegraph.ReceivedAt, telegraph.FiresAt));
        }

        return force;
    }

    private static void LumieresGalvoria(Dungeon.Telegraph telegraph, MapInstance carte, long now)
    {
        // A charge light over the boss while any of its telegraphs waits for its shot.
        if (now < telegraph.FiresAt && EntiteDe(telegraph.Packet.BossId) is { } boss)
        {
            var force = ForceDeLAura(boss.Id, now);

            if (force > 0.01f)
            {
                Graphics.AddLight(
                    (int)(boss.WorldPos.X + boss.WorldPos.Width / 2),
                    (int)(boss.WorldPos.Y + boss.WorldPos.Height * 0.6f),
                    52,
                    (byte)(150 * force),
                    0f,
                    Color.FromArgb(255, 180, 90, 255)
                );
            }
        }

        var formes = telegraph.Packet.Shapes ?? Array.Empty<DungeonTelegraphShape>();

        if (telegraph.Kind != BossAbilityKind.Beam || formes.Length == 0)
        {
            return;
        }

        var depuis = now - telegraph.FiresAt;

        // After the shot of a galvoria beam, lights every 80 px from the hands to the tip while
        // the beam is on.
        if (depuis < 0 || depuis > formes[^1].DelayMs + RayonMs || MainsDe(telegraph.Packet.BossId) is not { } mains)
        {
            return;
        }

        var fin = BoutDuBalayage(carte, formes, depuis);
        var longueur = Vector2.Distance(mains, fin);

        for (var d = 24f; d < longueur; d += 80)
        {
            var point = Vector2.Lerp(mains, fin, d / MathF.Max(1, longueur));
            Graphics.AddLight((int)point.X, (int)point.Y, 30, 110, 0f, Color.FromArgb(255, 190, 90, 255));
        }
    }

    private static void LumieresDesEffetsKi(long now)
    {
        foreach (var effet in EffetsKi)
        {
            var age = now - effet.Ne;

            // Only explosions cast light, with radius 1.4 × Taille, fading linearly.
            if (effet.Genre == GenreKi.Explosion && age >= 0 && age < effet.VieMs)
            {
                Graphics.AddLight(
                    (int)effet.X,
                    (int)effet.Y,
                    (int)(effet.Taille * 1.4f),
                    (byte)(160 * (1f - (float)age / effet.VieMs)),
                    0f,
                    Color.FromArgb(255, 190, 90, 255)
                );
            }
        }
    }

    // La pose et le son qui annoncent chaque technique du galvoria.
    private static void AnnonceGalvoria(DungeonTelegraphPacket packet, Entity boss)
    {
        var (x, y) = (boss.Origin.X, boss.Origin.Y);
        var formes = packet.Shapes;
        // Pose lengths cover the charge plus a tail per technique: Barrage adds the largest shape
        // delay and 300 ms. Charge and Lightning have no announcement.
        var dernier = formes != null && formes.Length > 0 ? formes.Max(forme => forme.DelayMs) : 0;

        switch ((BossAbilityKind)packet.Kind)
        {
            case BossAbilityKind.Beam:
                boss.PlaySpellPose(packet.DurationMs + 1600);
                Son("kamehameha_charge.wav", x, y, -0.15f);
                break;

            case BossAbilityKind.Barrage:
                boss.PlaySpellPose(packet.DurationMs + dernier + 300);
                break;

            case BossAbilityKind.Shockwave:
                boss.PlaySpellPose(packet.DurationMs + 250);
                Son("Aura_intro.wav", x, y);
                break;

            case BossAbilityKind.Rockfall:
                boss.JouerLeGeste(0);
                Son("heritage_falaise_1.wav", x, y, -0.2f);
                break;
        }
    }
}
