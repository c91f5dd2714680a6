/*
 * Provides a shared HUD toolkit and a gauge animator. GalvoriaHud holds a fixed colour palette,
 * fonts loaded on first use and a texture cache, and picks an accent colour pair from an entity's
 * transformed sprite name. Its draw helpers size everything from the loaded textures and take
 * cropped or column-ranged slices with fractional UV offsets. Its text helpers measure first and
 * then position the text, and per-glyph measuring lets them apply letter spacing. GaugeMotion is
 * per-gauge state: each frame, Update takes the target ratio, elapsed time and a millisecond
 * clock, and eases a shown value, a trailing ghost and a fading head pulse.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Microsoft.Extensions.Logging;
using Color = Intersect.Color;
using Point = Intersect.Point;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;

namespace Intersect.Client.Interface.Game.EntityPanel;

/// <summary>
/// Cadre commun du HUD Galvoria : couleurs, polices, accents selon la transformation,
/// et outils de dessin de textures et de texte.
/// Les méthodes de dessin dimensionnent depuis les textures réellement chargées.
/// </summary>
internal static class GalvoriaHud
{
    public static readonly Color White = new Color(a: 255, r: 255, g: 255, b: 255);
    public static readonly Color Night = new Color(a: 255, r: 11, g: 14, b: 23);
    public static readonly Color Muted = new Color(a: 255, r: 176, g: 184, b: 200);
    public static readonly Color Gold = new Color(a: 255, r: 245, g: 190, b: 90);
    public static readonly Color GoldLight = new Color(a: 255, r: 255, g: 226, b: 150);
    public static readonly Color Red = new Color(a: 255, r: 232, g: 64, b: 64);
    public static readonly Color KiLight = new Color(a: 255, r: 120, g: 176, b: 255);
    public static readonly Color Power = new Color(a: 255, r: 150, g: 225, b: 255);
    public static readonly Color Shadow = new Color(a: 170, r: 0, g: 0, b: 0);
    /// <summary>
    /// BaseAccent is the only public accent; the other accents are reached only through AccentOf.
    /// </summary>
    public static readonly Accent BaseAccent = new(new Color(a: 255, r: 255, g: 122, b: 26), new Color(a: 255, r: 255, g: 172, b: 82));
    private static readonly Accent SuperGalvoria = new(new Color(a: 255, r: 245, g: 190, b: 90), new Color(a: 255, r: 255, g: 226, b: 150));
    private static readonly Accent Blue = new(new Color(a: 255, r: 90, g: 210, b: 255), new Color(a: 255, r: 170, g: 236, b: 255));
    private static readonly Accent God = new(new Color(a: 255, r: 255, g: 96, b: 140), new Color(a: 255, r: 255, g: 170, b: 196));
    private static readonly Accent Kaioken = new(new Color(a: 255, r: 232, g: 64, b: 64), new Color(a: 255, r: 255, g: 120, b: 110));
    private static readonly Accent Ultra = new(new Color(a: 255, r: 200, g: 212, b: 238), new Color(a: 255, r: 255, g: 255, b: 255));
    /// <summary>
    /// The cache is keyed by texture name. A null entry counts as a miss, so a texture that failed
    /// to load is requested again on every call instead of being cached as absent.
    /// </summary>
    private static readonly Dictionary<string, IGameTexture> Textures = [];
    /// <summary>
    /// Keyed by texture name plus frame rectangle; only results from a completed pixel scan are
    /// stored.
    /// </summary>
    private static readonly Dictionary<string, int> TopMargins = [];
    private static IFont _strongFont;
    private static IFont _smallFont;
    private static IFont _nameFont;

    /// <summary>
    /// Fetched on first access through ??=. If GetFont returns null, the field stays null and the
    /// next access asks again.
    /// </summary>
    public static IFont StrongFont => _strongFont ??= GameContentManager.Current.GetFont("rajdhanibold");

    /// <summary>
    /// Falls back to StrongFont when its own font is not found, and that fallback is then stored,
    /// so the name font is not requested again.
    /// </summary>
    public static IFont NameFont => _nameFont ??= GameContentManager.Current.GetFont("sairanom") ?? StrongFont;

    public static IFont SmallFont => _smallFont ??= GameContentManager.Current.GetFont("chakrapetch");

    public static IGameTexture Texture(string name)
    {
        if (!Textures.TryGetValue(name, out var texture) || texture == null)
        {
            texture = Globals.ContentManager.GetTexture(TextureType.Gui, name);
            Textures[name] = texture;
        }

        return texture;
    }

    /// <summary>
    /// Returns the base accent for a null entity or an empty sprite. The Ultra test comes before
    /// any keyword test.
    /// </summary>
    public static Accent AccentOf(IEntity entity)
    {
        var sprite = entity?.TransformedSprite;
        if (string.IsNullOrEmpty(sprite))
        {
            return BaseAccent;
        }

        if (Transformation.IsUltraForm(sprite))
        {
            return Ultra;
        }

        // Lower-casing makes the keyword tests case-insensitive. The order matters: "ssgss" also
        // contains "ssg", so it would match God if Blue were not tested first, and "ssj"/"super"
        // only win when no earlier keyword matched.
        var normalized = sprite.ToLowerInvariant();
        return normalized.Contains("blue") || normalized.Contains("ssb") || normalized.Contains("ssgss") ? Blue
            : normalized.Contains("god") || normalized.Contains("ssg") || normalized.Contains("rose") ? God
            : normalized.Contains("kaioken") ? Kaioken
            : normalized.Contains("ssj") || normalized.Contains("super") ? SuperGalvoria
            : BaseAccent;
    }

    /// <summary>
    /// Scales only alpha and keeps RGB. For example, Shadow (A 170) at 0.5 gives 85, and factors
    /// above 1 cap at 255.
    /// </summary>
    public static Color WithAlpha(Color color, float alpha) => new((int)Math.Clamp(color.A * alpha, 0f, 255f), color.R, color.G, color.B);

    /// <summary>
    /// t is clamped, so results never overshoot either colour. The int cast truncates: R 0→255 at t
    /// 0.5 gives 127.
    /// </summary>
    public static Color Lerp(Color from, Color to, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return new Color((int)(from.A + ((to.A - from.A) * t)), (int)(from.R + ((to.R - from.R) * t)), (int)(from.G + ((to.G - from.G) * t)), (int)(from.B + ((to.B - from.B) * t)));
    }

    /// <summary>
    /// Groups thousands with invariant commas, then swaps them for spaces: 1234567 becomes "1 234
    /// 567" and -1500 becomes "-1 500".
    /// </summary>
    public static string Amount(long value) => value.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ');

    /// <summary>
    /// Uses the texture's own size; a null texture gives 0×0, which the full overload rejects.
    /// </summary>
    public static void Draw(Base renderer, IGameTexture texture, int x, int y, Color color) => Draw(renderer, texture, x, y, width: texture?.Width ?? 0, height: texture?.Height ?? 0, color, 0f, 0f, 1f, 1f);

    public static void Draw(
        Base renderer,
        IGameTexture texture,
        int x,
        int y,
        int width,
        int height,
        Color color,
        float u1 = 0f,
        float v1 = 0f,
        float u2 = 1f,
        float v2 = 1f)
    {
        // Skips draws that would show nothing: no texture, an empty rectangle or a fully
        // transparent colour.
        if (texture == null || width <= 0 || height <= 0 || color.A <= 0)
        {
            return;
        }

        renderer.DrawColor = color;
        renderer.DrawTexturedRect(texture, new Rectangle(x, y, width, height), color, u1, v1, u2, v2);
    }

    /// <summary>
    /// Affiche une portion gauche de la texture, en lui rendant son échelle nominale.
    /// </summary>
    public static void DrawCrop(Base renderer, IGameTexture texture, int x, int y, int width, Color color)
    {
        if (texture == null)
        {
            return;
        }

        // Widths past the texture are clamped to its full width, and zero or negative widths draw
        // nothing.
        width = Math.Clamp(width, 0, texture.Width);
        if (width <= 0)
        {
            return;
        }

        // The output keeps the source height and the cropped width, so pixels map 1:1. For width
        // 60 on a 120-wide texture, u2 = 60.5/120 ≈ 0.504, half a texel past the crop edge.
        Draw(renderer, texture, x, y, width, texture.Height, color, 0f, 0f, (width + 0.5f) / texture.Width, 1f);
    }

    /// <summary>
    /// Conserve la queue diagonale de droite en échantillonnant ses colonnes au centre de texel.
    /// </summary>
    public static void DrawSlanted(Base renderer, IGameTexture texture, int x, int y, int width, int slant, Color color)
    {
        if (texture == null)
        {
            return;
        }

        width = Math.Clamp(width, 0, texture.Width);
        if (width <= 0)
        {
            return;
        }

        // When the gauge is full or has no slant, the whole texture is drawn unsplit.
        if (width >= texture.Width || slant <= 0)
        {
            Draw(renderer, texture, x, y, color);
            return;
        }

        // Example: texture 200 wide, width 120, slant 20. Columns 0–100 are drawn as the body,
        // then source columns 180–200 are drawn at x+100, so the diagonal tail always comes from
        // the texture's end. If width ≤ slant, body is 0 and only the tail is drawn, at x.
        var body = Math.Max(0, width - slant);
        if (body > 0)
        {
            DrawCrop(renderer, texture, x, y, body, color);
        }

        // The tail UVs run from (180+0.25)/200 to (200+0.75)/200 in the example, so u2 slightly
        // exceeds 1.
        var sourceOffset = texture.Width - slant;
        Draw(
            renderer,
            texture,
            x + body,
            y,
            slant,
            texture.Height,
            color,
            (sourceOffset + 0.25f) / texture.Width,
            0f,
            (texture.Width + 0.75f) / texture.Width,
            1f);
    }

    /// <summary>
    /// Affiche une plage de colonnes à son échelle nominale, avec des UV en centre de texel.
    /// </summary>
    public static void DrawBand(Base renderer, IGameTexture texture, int x, int y, int from, int to, Color color)
    {
        if (texture == null)
        {
            return;
        }

        // Both ends are clamped to the texture, and an empty or reversed range draws nothing.
        from = Math.Clamp(from, 0, texture.Width);
        to = Math.Clamp(to, 0, texture.Width);
        if (to <= from)
        {
            return;
        }

        // Drawing at x + from keeps the band aligned with where it sits in the full texture. For
        // from 10 and to 50 on a 200-wide texture, 40 px are drawn at x+10 with u from 10.25/200
        // to 50.75/200.
        Draw(
            renderer,
            texture,
            x + from,
            y,
            to - from,
            texture.Height,
            color,
            (from + 0.25f) / texture.Width,
            0f,
            (to + 0.75f) / texture.Width,
            1f);
    }

    /// <summary>
    /// Returns (0,0) for empty text or a null font, so the aligned helpers still compute a position
    /// and Text then returns without drawing.
    /// </summary>
    public static Point Measure(Base renderer, IFont font, int size, string text) => !string.IsNullOrEmpty(text) && font != null ? renderer.MeasureText(font, size, text) : default;

    public static void Text(Base renderer, IFont font, int size, string text, int x, int y, Color color, bool shadow = true)
    {
        if (font == null || string.IsNullOrEmpty(text))
        {
            return;
        }

        // The shadow is drawn first, 1 px down and right, so the coloured text lands on top of it.
        if (shadow)
        {
            renderer.DrawColor = Shadow;
            renderer.RenderText(font, size, new Point(x + 1, y + 1), text);
        }

        renderer.DrawColor = color;
        renderer.RenderText(font, size, new Point(x, y), text);
    }

    public static void TextLeft(Base renderer, IFont font, int size, string text, int x, int y, int height, Color color, bool shadow = true)
    {
        var measured = Measure(renderer, font, size, text);
        // Centres vertically with integer division: height 20 and measured height 13 give y+3.
        Text(renderer, font, size, text, x, y + ((height - measured.Y) / 2), color, shadow);
    }

    public static void TextRight(Base renderer, IFont font, int size, string text, int right, int y, int height, Color color, bool shadow = true)
    {
        var measured = Measure(renderer, font, size, text);
        // The text ends at `right`: its left edge is right minus the measured width.
        Text(renderer, font, size, text, right - measured.X, y + ((height - measured.Y) / 2), color, shadow);
    }

    public static void TextCenter(Base renderer, IFont font, int size, string text, int x, int y, int width, int height, Color color, bool shadow = true)
    {
        var measured = Measure(renderer, font, size, text);
        Text(renderer, font, size, text, x + ((width - measured.X) / 2), y + ((height - measured.Y) / 2), color, shadow);
    }

    /// <summary>
    /// Spaces count as size/2 instead of a measured width, and spacing is added only between
    /// glyphs. For "AB" with glyph widths 8 and 9 and spacing 2, the result is 19.
    /// </summary>
    public static int SpacedWidth(Base renderer, IFont font, int size, string text, int spacing)
    {
        if (font == null || string.IsNullOrEmpty(text))
        {
            return 0;
        }

        var width = 0;
        for (var index = 0; index < text.Length; index++)
        {
            var glyph = text[index].ToString();
            width += glyph == " " ? size / 2 : renderer.MeasureText(font, size, glyph).X;
            if (index < text.Length - 1)
            {
                width += spacing;
            }
        }

        return width;
    }

    /// <summary>
    /// Conserve l'interlettre demandée si le texte tient, sinon la supprime,
    /// puis tronque avec une ellipse plutôt que de déborder.
    /// </summary>
    public static string Fit(Base renderer, IFont font, int size, string text, int width, ref int spacing)
    {
        if (SpacedWidth(renderer, font, size, text, spacing) <= width)
        {
            return text;
        }

        spacing = 0;
        if (SpacedWidth(renderer, font, size, text, 0) <= width)
        {
            return text;
        }

        // Each pass removes one character plus any trailing spaces, appends an ellipsis and
        // measures without spacing. If even one character plus the ellipsis is too wide, or the
        // text is a single character, only "…" is returned.
        var cut = text.TrimEnd();
        while (cut.Length > 1)
        {
            cut = cut[..^1].TrimEnd();
            var candidate = cut + "…";
            if (SpacedWidth(renderer, font, size, candidate, 0) <= width)
            {
                return candidate;
            }
        }

        return "…";
    }

    /// <summary>
    /// Draws right-aligned so the last glyph ends at `right`, and returns the total width so the
    /// caller can place content to its left.
    /// </summary>
    public static int TextSpaced(Base renderer, IFont font, int size, string text, int right, int y, int height, int spacing, Color color)
    {
        if (font == null || string.IsNullOrEmpty(text))
        {
            return 0;
        }

        // The first pass stores each glyph's width and the tallest glyph height; the second pass
        // draws the glyphs one by one with the shadow on. A space advances by size/2 without being
        // drawn, and text of only spaces centres with a height of 0.
        var widths = new int[text.Length];
        var total = 0;
        var maxHeight = 0;
        for (var index = 0; index < text.Length; index++)
        {
            var glyph = text[index].ToString();
            var measured = glyph == " " ? new Point(size / 2, 0) : renderer.MeasureText(font, size, glyph);
            widths[index] = measured.X;
            maxHeight = Math.Max(maxHeight, measured.Y);
            total += measured.X + (index < text.Length - 1 ? spacing : 0);
        }

        var x = right - total;
        var textY = y + ((height - maxHeight) / 2);
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] != ' ')
            {
                Text(renderer, font, size, text[index].ToString(), x, textY, color);
            }

            x += widths[index] + spacing;
        }

        return total;
    }

    /// <summary>
    /// Returns the number of fully transparent rows (alpha ≤ 8) at the top of the frame. Example:
    /// frame height 32 with the first visible pixel in row 5 gives 5.
    /// </summary>
    public static int TopMargin(IGameTexture texture, Rectangle frame)
    {
        var key = $"{texture.Name}:{frame.X},{frame.Y},{frame.Width},{frame.Height}";
        if (TopMargins.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // Out-of-bounds frames, a failed pixel read or a short pixel buffer return 0 without
        // caching, so the scan is attempted again on the next call.
        if (frame.X < 0 || frame.Y < 0 || frame.Width < 1 || frame.Height < 1 || frame.X + frame.Width > texture.Width || frame.Y + frame.Height > texture.Height || !PixelsPlanche.Lire(texture, out var pixels) || pixels.Length < texture.Width * texture.Height)
        {
            return 0;
        }

        var margin = frame.Height;
        // The `margin == frame.Height` condition stops the outer loop once the inner loop has
        // found a visible pixel.
        for (var y = 0; y < frame.Height && margin == frame.Height; y++)
        {
            var row = (frame.Y + y) * texture.Width + frame.X;
            for (var x = 0; x < frame.Width; x++)
            {
                if (pixels[row + x].A > 8)
                {
                    margin = y;
                    break;
                }
            }
        }

        // A frame with no visible pixel gives 0, not the full height, and that 0 is cached.
        margin = margin >= frame.Height ? 0 : margin;
        TopMargins[key] = margin;
        return margin;
    }

    /// <summary>
    /// Holds a main colour and a lighter companion.
    /// </summary>
    public readonly record struct Accent(Color Main, Color Light);
}

/// <summary>
/// Amortissement exponentiel d'une jauge par intervalle temporel : le front suit la cible,
/// et un sillage distinct ne redescend qu'après un court maintien lorsque la valeur baisse.
/// </summary>
internal sealed class GaugeMotion
{
    /// <summary>
    /// Time in ms during which the ghost stays put after a drop before it starts to fall.
    /// </summary>
    private const long GhostHoldMs = 350L;

    /// <summary>
    /// The -1 values mean "not yet initialised"; while Shown is negative, the first Update snaps
    /// instead of animating.
    /// </summary>
    private float _lastTarget = -1f;
    private long _ghostHoldUntil;
    public float Shown = -1f;
    public float Ghost = -1f;
    public float Head;
    public float Target;

    /// <summary>
    /// True only while the ghost is above the shown value and the hold after the last drop has not
    /// expired.
    /// </summary>
    public bool IsHolding(long now) => Ghost > Shown && now < _ghostHoldUntil;

    /// <summary>
    /// Puts every value on the clamped ratio and clears the pulse, so no animation or ghost
    /// remains.
    /// </summary>
    public void Snap(float ratio)
    {
        ratio = Math.Clamp(ratio, 0f, 1f);
        Target = Shown = Ghost = ratio;
        _lastTarget = ratio;
        Head = 0f;
    }

    public void Update(float ratio, float dt, long now)
    {
        ratio = Math.Clamp(ratio, 0f, 1f);
        Target = ratio;
        if (Shown < 0f)
        {
            Snap(ratio);
            return;
        }

        // Changes of .0005 or less are ignored: they give no pulse, no hold, and _lastTarget stays
        // the same.
        if (Math.Abs(ratio - _lastTarget) > .0005f)
        {
            // Any real change, up or down, restarts the head pulse at full strength.
            Head = 1f;
            if (ratio < _lastTarget)
            {
                // Un sillage déjà levé n'est pas rabaissé lorsque plusieurs baisses arrivent rapprochées.
                if (Ghost < Shown)
                {
                    Ghost = Shown;
                }

                // Each new drop pushes the hold to 350 ms from now.
                _ghostHoldUntil = now + GhostHoldMs;
            }

            _lastTarget = ratio;
        }

        const float fillRate = 12f;
        // Closes a fixed fraction of the gap that depends only on dt. With dt 0.016, the factor is
        // 1−e^(−0.192) ≈ 0.175 of the remaining distance; within .001, it snaps.
        Shown += (ratio - Shown) * (1f - MathF.Exp(-dt * fillRate));
        if (Math.Abs(ratio - Shown) < .001f)
        {
            Shown = ratio;
        }

        // Once Shown rises to or above the ghost, the ghost joins it immediately; it lingers above
        // Shown only after a drop.
        if (Ghost > Shown)
        {
            if (now >= _ghostHoldUntil)
            {
                // Rate 5 against fill rate 12 makes the ghost fall more slowly than the front, so
                // it trails behind.
                const float ghostRate = 5f;
                Ghost += (Shown - Ghost) * (1f - MathF.Exp(-dt * ghostRate));
                if (Ghost - Shown < .001f)
                {
                    Ghost = Shown;
                }
            }
        }
        else
        {
            Ghost = Shown;
        }

        const float headRate = 3f;
        // The pulse decays the same way: after one unit of dt it keeps e^(−3) ≈ 5%, and it is cut
        // to 0 below .01.
        Head *= MathF.Exp(-dt * headRate);
        if (Head < .01f)
        {
            Head = 0f;
        }
    }
}
