using Intersect.Client.Core;
using Intersect.Client.Entities.Projectiles;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// Sources lumineuses dynamiques : auras/charge/transformation des persos (Echanges.LueurDe),
/// boules de ki, effets uniques (flashes + braises). Collect() expose les luminaires du frame
/// au rendu.
/// </summary>
public static class KiLight
{
    public readonly record struct Light(float X, float Y, float Radius, float Intensity, Color Color);

    /// <summary>
    /// Flash ponctuel (impact d'une boule, embuscade). Deux phases : un coup vif sur
    /// FlashMs, puis une lueur tiede de braises qui decroit sur EmberMs.
    /// </summary>
    private sealed class Flash
    {
        public float X;
        public float Y;
        public long Born;
        public bool Small;
        public Color Color = Color.White;
    }

    private static readonly List<Light> Lights = [];
    private static readonly List<Flash> Flashes = [];
    private static readonly List<(float X, float Y, Color Color, float Intensity)> Balls = [];
    private static readonly Color EmberColor = new(a: 255, r: 255, g: 140, b: 64);

    private const long FlashMs = 500;

    private const long EmberMs = 2600;

    /// <summary>
    /// Ajoute un flash ponctuel ; au-dela de 24 flashes actifs, le plus ancien est retire.
    /// Un petit flash n'a pas de braises.
    /// </summary>
    public static void AddFlash(float x, float y, Color color, bool small = false)
    {
        // The cap holds the list at 24 or fewer; the oldest is at index 0 because flashes are only
        // ever appended.
        if (Flashes.Count >= 24)
        {
            Flashes.RemoveAt(0);
        }

        Flashes.Add(new Flash
        {
            X = x,
            Y = y,
            Born = Timing.Global.Milliseconds,
            Color = color,
            Small = small,
        });
    }

    /// <summary>
    /// Collecte des luminaires ce frame : persos (charge pulsante, aura, transformation),
    /// lueurs des casses, boules de ki en vol et flashes.
    /// </summary>
    public static List<Light> Collect()
    {
        Lights.Clear();
        var now = Timing.Global.Milliseconds;
        var view = Graphics.WorldViewport;

        foreach (var entity in Globals.Entities?.Values ?? Enumerable.Empty<Entity>())
        {
            if (entity == null || entity.IsHidden) continue;
            var center = entity.Center;
            // A 96 px margin past the viewport keeps lights whose glow still reaches the screen
            // from popping in at the edge.
            if (center.X < view.Left - 96 || center.X > view.Right + 96 ||
                center.Y < view.Top - 96 || center.Y > view.Bottom + 96)
            {
                continue;
            }

            var color = Transformation.KiColorOf(entity.TransformedSprite);
            if (entity.IsCharging)
            {
                // Pouls lent : l'energie qui s'amasse, plus puissante que l'aura.
                var pulse = 0.85f + 0.15f * MathF.Sin((float)now / 90f + entity.Id.GetHashCode() % 7);
                // Radius swings between 42 and 78 (60 × 0.7..1.3); the light sits 8 px below the
                // center.
                Lights.Add(new Light(center.X, center.Y + 8f, 60f * pulse, 1.05f, color));
            }
            else if (entity.IsTransforming)
            {
                // La transformation eclaire plus fort que le regime.
                Lights.Add(new Light(center.X, center.Y + 8f, 76f, 1.2f, color));
            }
            else if (!string.IsNullOrEmpty(entity.TransformedSprite))
            {
                // Regime de transformation : aura constante aux couleurs du palier.
                Lights.Add(new Light(center.X, center.Y + 8f, 44f, 0.7f, color));
            }

            if (Echanges.LueurDe(entity) is { } lueur)
            {
                Lights.Add(new Light(center.X, center.Y + 4f, lueur.Rayon, lueur.Force, lueur.Couleur));
            }
        }

        // Casses : lueurs ajoutees par la carte.
        Maps.Casse.AjouterLueurs(Lights);

        Balls.Clear();
        KiBlast.AddLiveLights(Balls);
        foreach (var (x, y, color, intensity) in Balls)
        {
            Lights.Add(new Light(x, y, 40f, intensity, color));
        }

        // Flashes ponctuels : un eclair vif qui retombe en ~0.5s,
        // puis une lueur de braises tenue ~2.6 s avant de mourir.
        for (var i = Flashes.Count - 1; i >= 0; --i)
        {
            var flash = Flashes[i];
            var age = (float)(now - flash.Born);
            // Every flash is dropped at EmberMs, even a small one whose own light ended at
            // FlashMs.
            if (age >= EmberMs)
            {
                Flashes.RemoveAt(i);
                continue;
            }

            // The strike fades linearly to zero: a large flash at age 250 ms gives 1.5 × 0.5 =
            // 0.75 intensity.
            if (age < FlashMs)
            {
                // Le coup : lueur vive sur la zone, plus large pour un grand flash.
                Lights.Add(new Light(flash.X, flash.Y, flash.Small ? 48f : 96f,
                    (flash.Small ? 0.9f : 1.5f) * (1f - age / FlashMs), flash.Color));
            }

            if (!flash.Small)
            {
                // Les braises : une lueur chaude, basse, qui retombe lentement, avec un
                // scintillement lent.
                var fall = 1f - age / EmberMs;
                // Sway stays within 0.6..1.0, so the embers flicker but never go dark before the
                // fall reaches zero.
                var sway = 0.8f + 0.2f * MathF.Sin(age / 70f);
                Lights.Add(new Light(flash.X, flash.Y + 10f, 16f, 0.6f * fall * sway, EmberColor));
            }
        }

        // The same list instance is reused and cleared on every call, so callers must not hold it
        // across frames.
        return Lights;
    }

    /// <summary>Taille de la texture de disque lumineux (blanc, alpha dégradé).</summary>
    public const int TextureSize = 128;

    /// <summary>
    /// Texture disque pour les luminaires : decroissance quadratique + dithering Bayer 4x4,
    /// quantifiee par paliers pour que la lueur suive la palette du jeu.
    /// </summary>
    public static byte[] BuildTexture()
    {
        int[] bayer = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];
        var pixels = new byte[TextureSize * TextureSize * 4];
        var centre = TextureSize / 2f;
        for (var y = 0; y < TextureSize; y++)
        {
            for (var x = 0; x < TextureSize; x++)
            {
                var distance = MathF.Sqrt((x + 0.5f - centre) * (x + 0.5f - centre) +
                                          (y + 0.5f - centre) * (y + 0.5f - centre)) / centre;
                var i = (y * TextureSize + x) * 4;
                // RGB is white everywhere, including outside the disc; only alpha carries the
                // shape, and tinting comes from the light color.
                pixels[i] = pixels[i + 1] = pixels[i + 2] = 255;
                if (distance >= 1f) continue;
                // Quadratic falloff: at half radius t = 0.25, giving level 1/5 or 2/5 depending on
                // the dither cell.
                var t = (1f - distance) * (1f - distance);
                // Adding the Bayer threshold (0..15/16) before Floor dithers the five alpha steps
                // so the bands blend instead of forming hard rings.
                var level = MathF.Floor(t * 5f + bayer[(y & 3) * 4 + (x & 3)] / 16f) / 5f;
                pixels[i + 3] = (byte)Math.Clamp(level * 255f, 0f, 255f);
            }
        }
        return pixels;
    }
}
