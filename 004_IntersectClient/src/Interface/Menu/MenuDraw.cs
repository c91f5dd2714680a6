/*
 * Immediate-mode drawing helpers for menu screens laid out on a 1920×1080 design canvas. Begin
 * derives Scale from the current screen, and every design-coordinate helper multiplies by it
 * before calling the renderer, so Begin must run each frame before drawing and End turns linear
 * filtering back off. Chamfered shapes all go through BevelRows, so Bevel and Glass cover exactly
 * the same scanlines. Text helpers build on one another: a font role and size resolve to a loaded
 * font, a supported size and a residual scale, which Measure, Text, Wrap and Paragraph all reuse.
 * A screen-sized glass render target is recreated on demand, and Glass copies from it only while
 * GlassReady is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using Intersect.Client.Core;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Interface.Menu;

internal static class MenuDraw
{
    public const float DesignWidth = 1920f;

    public const float DesignHeight = 1080f;

    private static IGameRenderTexture? _glassTarget;

    /// <summary>
    /// Smallest on-screen glyph size, in screen pixels, that Readable grows small text toward.
    /// </summary>
    private const float ReadableScreenPx = 13f;

    private static readonly Stopwatch Horloge = Stopwatch.StartNew();

    /// <summary>
    /// Font cache keyed by name; a null entry is stored but retried on the next lookup.
    /// </summary>
    private static readonly Dictionary<string, IFont?> Fonts = new();

    public static float Scale { get; private set; } = 1f;

    public static float Width { get; private set; } = DesignWidth;

    public static float Height { get; private set; } = DesignHeight;

    /// <summary>
    /// Millisecond time base shared by menu animations, offset by 10000 from the clock's start.
    /// </summary>
    public static long Maintenant => 10000 + Horloge.ElapsedMilliseconds;

    /// <summary>
    /// Half the design height added on screens taller than 16:9. For example, a 1920×1200 screen
    /// gives Scale 1 and Height 1200, so the offset is 60.
    /// </summary>
    public static float MiddleOffset => (Height - DesignHeight) / 2f;

    public static readonly Color Night = new(255, 0x0B, 0x0E, 0x17);

    public static readonly Color White = new(255, 242, 242, 242);

    public static readonly Color Mist = new(255, 222, 228, 240);

    public static readonly Color Steel = new(255, 190, 199, 217);

    public static readonly Color Ki = new(255, 255, 122, 26);

    public static readonly Color KiLight = new(255, 255, 172, 82);

    public static readonly Color KiDark = new(255, 200, 82, 8);

    public static readonly Color Gold = new(255, 245, 190, 90);

    public static readonly Color Green = new(255, 78, 200, 120);

    public static readonly Color Red = new(255, 255, 120, 110);

    public static GameRenderer Renderer => Graphics.Renderer;

    public static IGameTexture Pixel => Renderer.WhitePixel;

    public static void Begin()
    {
        var renderer = Renderer;
        // Fits the design canvas inside the screen and keeps Scale at 0.1 or above. At 2560×1080
        // this gives min(1.333, 1) = 1, so Width becomes 2560 and Height stays 1080, and the extra
        // width is left to layouts that read Width.
        Scale = Math.Max(0.1f, Math.Min(renderer.ScreenWidth / DesignWidth, renderer.ScreenHeight / DesignHeight));
        Width = renderer.ScreenWidth / Scale;
        Height = renderer.ScreenHeight / Scale;
        renderer.LinearFiltering = true;
    }

    public static void End() => Renderer.LinearFiltering = false;

    /// <summary>
    /// Multiplies the colour's existing alpha rather than replacing it; Color takes its channels in
    /// A, R, G, B order.
    /// </summary>
    public static Color Alpha(Color color, float alpha) => new((int)Math.Clamp(color.A * alpha, 0f, 255f), color.R, color.G, color.B);

    public static Color Rgba(int r, int g, int b, float alpha) => new((int)Math.Clamp(255f * alpha, 0f, 255f), r, g, b);

    public static Color Mix(Color a, Color b, float k)
    {
        k = Math.Clamp(k, 0f, 1f);
        // Per-channel linear blend with k clamped to 0–1, truncated to int. With k = 0.5 it lands
        // halfway between the two colours.
        return new Color((int)(a.A + (b.A - a.A) * k), (int)(a.R + (b.R - a.R) * k), (int)(a.G + (b.G - a.G) * k), (int)(a.B + (b.B - a.B) * k));
    }

    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

    /// <summary>
    /// Cubic ease-out: k = 0.5 gives 1 − 0.125 = 0.875.
    /// </summary>
    public static float EaseOut(float k) => 1f - MathF.Pow(1f - Clamp01(k), 3f);

    /// <summary>
    /// Quartic ease-out, which settles faster: k = 0.5 gives 0.9375.
    /// </summary>
    public static float EaseSlide(float k) => 1f - MathF.Pow(1f - Clamp01(k), 4f);

    public static float Lerp(float a, float b, float k) => a + (b - a) * k;

    /// Exponential approach to a moving target, independent of the frame rate.
    public static float Approach(float current, float target, float dt, float rate) =>
        current + (target - current) * (1f - MathF.Exp(-dt * rate));

    /// Axis-aligned rectangle in raw screen pixels.
    public static void ScreenRect(float x, float y, float width, float height, Color color, GameBlendModes mode = GameBlendModes.Add)
    {
        // Skips empty or fully transparent rectangles before any draw call.
        if (width <= 0f || height <= 0f || color.A == 0)
        {
            return;
        }

        // Stretches the 1×1 white pixel over the rectangle, so the colour alone decides the
        // result. The default blend is additive.
        Renderer.DrawTexture(Pixel, 0f, 0f, 1f, 1f, x, y, width, height, color, null, mode);
    }

    /// Rectangle in scaled design coordinates.
    public static void Rect(float x, float y, float width, float height, Color color, GameBlendModes mode = GameBlendModes.Add) =>
        ScreenRect(x * Scale, y * Scale, width * Scale, height * Scale, color, mode);

    /// Straight segment of the given thickness, oriented (the bevel-corner stroke).
    public static void Line(float x1, float y1, float x2, float y2, float thickness, Color color, GameBlendModes mode = GameBlendModes.Add)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        var length = MathF.Sqrt(dx * dx + dy * dy);
        // Segments that are nearly zero length are dropped, since their angle would be
        // meaningless.
        if (length < 0.01f || color.A == 0)
        {
            return;
        }

        var cx = (x1 + x2) / 2f;
        var cy = (y1 + y2) / 2f;
        // The unrotated rectangle spans the segment's length and is centred on its midpoint, so a
        // rotation by this angle (in degrees) about the rectangle's centre lays it along the
        // segment.
        var angle = MathF.Atan2(dy, dx) * 180f / MathF.PI;
        Renderer.DrawTexture(
            Pixel,
            0f,
            0f,
            1f,
            1f,
            (cx - length / 2f) * Scale,
            (cy - thickness / 2f) * Scale,
            length * Scale,
            thickness * Scale,
            color,
            null,
            mode,
            null,
            angle
        );
    }

    public static void Texture(
        IGameTexture? texture,
        float x,
        float y,
        float width,
        float height,
        Color color,
        GameBlendModes mode = GameBlendModes.Add,
        float rotationDegrees = 0f
    )
    {
        if (texture == null || color.A == 0)
        {
            return;
        }

        // Samples the whole texture and scales it into the design-space rectangle.
        Renderer.DrawTexture(texture, 0f, 0f, texture.Width, texture.Height, x * Scale, y * Scale, width * Scale, height * Scale, color, null, mode, null, rotationDegrees);
    }

    public static void TexturePart(IGameTexture? texture, float sx, float sy, float sw, float sh, float x, float y, float width, float height, Color color, GameBlendModes mode = GameBlendModes.Add)
    {
        // An empty source region would draw nothing, so it returns early.
        if (texture == null || color.A == 0 || sw <= 0f || sh <= 0f)
        {
            return;
        }

        Renderer.DrawTexture(texture, sx, sy, sw, sh, x * Scale, y * Scale, width * Scale, height * Scale, color, null, mode);
    }

    /// Filled rectangle with its top-right and bottom-left corners cut by `cut` px.
    public static void Bevel(float x, float y, float width, float height, float cut, Color color, GameBlendModes mode = GameBlendModes.Add)
    {
        if (color.A == 0)
        {
            return;
        }

        // BevelRows already yields screen pixels, so ScreenRect is used instead of Rect to avoid
        // scaling twice.
        foreach (var (left, top, w, h) in BevelRows(x, y, width, height, cut))
        {
            ScreenRect(left, top, w, h, color, mode);
        }
    }

    /// Rectangle minus its top-right and bottom-left chamfers, in raw screen
    /// pixels: one rectangle per scanline of each chamfer, one for the middle.
    public static IEnumerable<(float X, float Y, float W, float H)> BevelRows(float x, float y, float width, float height, float cut)
    {
        // Edges are rounded to whole screen pixels so each chamfer row is exactly one pixel tall.
        var left = MathF.Round(x * Scale);
        var top = MathF.Round(y * Scale);
        var right = MathF.Round((x + width) * Scale);
        var bottom = MathF.Round((y + height) * Scale);
        // Caps the chamfer at half the height so the two corners never overlap. For example, at
        // Scale 1 with height 40 and cut 10: the top rows have widths 90 through 99, the middle
        // block is 20 tall, and the bottom rows start 1 through 10 pixels in.
        var cutRows = (int)Math.Min(MathF.Round(cut * Scale), (bottom - top) / 2f);
        var fullWidth = right - left;
        for (var row = 0; row < cutRows; row += 1)
        {
            yield return (left, top + row, fullWidth - (cutRows - row), 1f);
        }

        // When the two chamfers use up the full height, no middle block is emitted.
        if (bottom - top - 2 * cutRows > 0f)
        {
            yield return (left, top + cutRows, fullWidth, bottom - top - 2 * cutRows);
        }

        for (var row = 0; row < cutRows; row += 1)
        {
            yield return (left + row + 1, bottom - cutRows + row, fullWidth - (row + 1), 1f);
        }
    }

    /// Outline of the same chamfered rectangle.
    public static void BevelOutline(float x, float y, float width, float height, float cut, Color color, float thickness = 1.5f)
    {
        // Six strokes run clockwise from the top-left: the top edge, the top-right diagonal, the
        // right side, the bottom edge, the bottom-left diagonal and the left side. Each is inset
        // by half its thickness so the outline stays inside the shape.
        var right = x + width;
        var bottom = y + height;
        Line(x, y + thickness / 2f, right - cut, y + thickness / 2f, thickness, color);
        Line(right - cut, y + thickness / 2f, right - thickness / 2f, y + cut, thickness, color);
        Line(right - thickness / 2f, y + cut, right - thickness / 2f, bottom, thickness, color);
        Line(right, bottom - thickness / 2f, x + cut, bottom - thickness / 2f, thickness, color);
        Line(x + cut, bottom - thickness / 2f, x + thickness / 2f, bottom - cut, thickness, color);
        Line(x + thickness / 2f, bottom - cut, x + thickness / 2f, y, thickness, color);
    }

    /// Stretches a 1px-tall gradient strip (its RGB follow the ramp, so no
    /// separate vertex colors are needed) across a rectangle.
    public static void HorizontalRamp(IGameTexture? ramp, float x, float y, float width, float height, Color tint, GameBlendModes mode = GameBlendModes.Add)
    {
        if (ramp == null)
        {
            return;
        }

        // Only the first texel row of the ramp is sampled, stretched to the full rectangle and
        // tinted.
        Renderer.DrawTexture(ramp, 0f, 0f, ramp.Width, 1f, x * Scale, y * Scale, width * Scale, height * Scale, tint, null, mode);
    }

    /// <summary>
    /// Glass samples the glass target only while this is true.
    /// </summary>
    public static bool GlassReady { get; set; }

    public static IGameRenderTexture? GlassTarget
    {
        get
        {
            var renderer = Renderer;
            // Recreates the target when it is missing or the screen size has changed, disposing
            // the old one first.
            if (_glassTarget == null || _glassTarget.Width != renderer.ScreenWidth || _glassTarget.Height != renderer.ScreenHeight)
            {
                _glassTarget?.Dispose();
                _glassTarget = renderer.CreateRenderTexture(renderer.ScreenWidth, renderer.ScreenHeight);
            }

            return _glassTarget;
        }
    }

    public static void Glass(float x, float y, float width, float height, float cut, Color tint, float alpha = 1f)
    {
        if (alpha <= 0f)
        {
            return;
        }

        // Reads the field directly rather than the property, so Glass never creates a target
        // itself.
        var refraction = GlassReady ? _glassTarget : null;
        foreach (var (left, top, w, h) in BevelRows(x, y, width, height, cut))
        {
            if (refraction != null)
            {
                // Copies the same screen-space rows from the target with no blending, so the
                // captured pixels replace what is under the panel. The tint is then added on top.
                Renderer.DrawTexture(refraction, left, top, w, h, left, top, w, h, Alpha(Color.White, alpha), null, GameBlendModes.None);
            }

            ScreenRect(left, top, w, h, Alpha(tint, alpha));
        }
    }

    private static IFont? Font(string name)
    {
        // A miss or a cached null both trigger a fresh load.
        if (!Fonts.TryGetValue(name, out var font) || font == null)
        {
            font = GameContentManager.Current.GetFont(name);
            Fonts[name] = font;
        }

        return font;
    }

    /// Picks the font for a role and design size, the smallest supported size
    /// at or above the on-screen target, and the residual scale to reach it.
    private static (IFont? Font, int Size, float Residual) Resolve(MenuFont role, float px)
    {
        // Works in screen units. For example, px 40 at Scale 1 gives a target of 30, which is not
        // above 30, so Saira falls back to the second font.
        var target = px * Scale * 0.75f;
        // If the larger font for a role fails to load, the ?? falls back to the other font name.
        IFont? font = role switch
        {
            MenuFont.Saira => (target > 30f ? Font("sairamenu") : null) ?? Font("rajdhanibold"),
            MenuFont.ChakraMedium => (target >= 18f ? Font("chakrapetchmedium") : null) ?? Font("chakrapetch"),
            _ => Font("chakrapetch"),
        };

        // Without a size list, the rounded target is used directly with no residual scaling.
        if (font == null || font.SupportedSizes.Count == 0)
        {
            return (font, (int)MathF.Round(target), 1f);
        }

        // Takes the first listed size at or above the target, or the last one if none qualifies.
        // With sizes {12, 16, 24}, a target of 20 gives 24 with residual 0.833, and a target of 30
        // gives 24 with residual 1.25.
        var size = 0;
        foreach (var supported in font.SupportedSizes)
        {
            size = supported;
            if (supported >= target)
            {
                break;
            }
        }

        return (font, size, target / size);
    }

    /// <summary>
    /// Uses a fixed culture so the result does not depend on the machine's culture.
    /// </summary>
    public static string Upper(string text) => text.ToUpper(CultureInfo.GetCultureInfo("fr-FR"));

    /// On downscaled screens the original pixel sizes turn into sub-pixel
    /// glyphs; they are grown back up toward the `ReadableScreenPx` floor,
    /// by at most 35%.
    private static float Readable(float px)
    {
        // For example, at Scale 0.5, px 20 maps to 10 screen pixels, which is below 13, so it
        // becomes min(26, 27) = 26. Px 10 instead becomes min(26, 13.5) = 13.5.
        if (Scale <= 0f || px * Scale >= ReadableScreenPx)
        {
            return px;
        }

        return MathF.Min(ReadableScreenPx / Scale, px * 1.35f);
    }

    /// Width/height of `text` in design pixels at the role font and role size.
    public static (float Width, float Height) Measure(string text, MenuFont role, float px, float spacingEm = 0f)
    {
        // An empty text or a missing font reports zero width and the readable size as its height.
        px = Readable(px);
        var (font, size, residual) = Resolve(role, px);
        if (font == null || string.IsNullOrEmpty(text))
        {
            return (0f, px);
        }

        // Letter spacing is given in ems, converted to screen pixels and divided by the residual,
        // exactly as in Text, so measurement and drawing agree.
        var spacing = spacingEm * px * Scale / residual;
        var measured = Renderer.MeasureTextScaled(text, font, size, residual, spacing);
        // Converts screen pixels back to design units.
        return (measured.X / Scale, measured.Y / Scale);
    }

    /// Draws one line of text in design coordinates.
    public static float Text(string text, MenuFont role, float px, float x, float top, Color color, MenuAlign align = MenuAlign.Left, float spacingEm = 0f, float lineHeight = 0f)
    {
        if (string.IsNullOrEmpty(text) || color.A == 0)
        {
            return 0f;
        }

        // The font is chosen from the readable size, but the line box below still uses the
        // caller's px.
        var readablePx = Readable(px);
        var (font, size, residual) = Resolve(role, readablePx);
        if (font == null)
        {
            return 0f;
        }

        var spacing = spacingEm * readablePx * Scale / residual;
        var dims = Renderer.MeasureTextScaled(text, font, size, residual, spacing);
        var width = dims.X / Scale;
        var height = dims.Y / Scale;
        // The default line box is 1.2 × px, and the text is centred vertically in it. For example,
        // with px 20 and a measured height of 24, the box is 24 and the text starts at top.
        var lineBox = lineHeight > 0f ? lineHeight : px * 1.2f;
        var textTop = top + (lineBox - height) / 2f;
        var drawX = align switch
        {
            MenuAlign.Center => x - width / 2f,
            MenuAlign.Right => x - width,
            _ => x,
        };

        // Snapping to whole screen pixels keeps glyphs crisp under linear filtering.
        var screenX = MathF.Round(drawX * Scale);
        var screenY = MathF.Round(textTop * Scale);

        // Light text gets a dark contour so it reads over any background.
        var luma = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
        if (luma > 140 && color.A > 24)
        {
            // A one-pixel diagonal drop shadow in Night colour at 72% of the text's alpha.
            Renderer.DrawStringScaled(text, font, size, screenX + 1f, screenY + 1f, residual, new Color((int)(color.A * 0.72f), Night.R, Night.G, Night.B), spacing);

            // Small downscaled glyphs need a heavier multi-px shadow to read.
            if (readablePx * Scale < 26f)
            {
                // Adds a wider shadow and a partial-alpha copy of the text shifted one pixel
                // right, which thickens thin strokes below 26 screen pixels.
                Renderer.DrawStringScaled(text, font, size, screenX + 2f, screenY + 1f, residual, new Color((int)(color.A * 0.45f), Night.R, Night.G, Night.B), spacing);
                Renderer.DrawStringScaled(text, font, size, screenX + 1f, screenY, residual, new Color((int)(color.A * 0.6f), color.R, color.G, color.B), spacing);
            }
        }

        Renderer.DrawStringScaled(text, font, size, screenX, screenY, residual, color, spacing);
        // Returns the design width, measured at the readable size.
        return width;
    }

    /// Greedy word wrap at a design-pixel width.
    public static List<string> Wrap(string text, MenuFont role, float px, float maxWidth, float spacingEm = 0f)
    {
        var lines = new List<string>();
        // Splits on newlines and on single spaces. An empty paragraph yields an empty line, and
        // doubled spaces yield empty words.
        foreach (var paragraph in text.Split('\n'))
        {
            var current = string.Empty;
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                // The first word on a line is never broken, so a word wider than maxWidth stays
                // alone on its own line. Each candidate is measured afresh.
                if (current.Length > 0 && Measure(candidate, role, px, spacingEm).Width > maxWidth)
                {
                    lines.Add(current);
                    current = word;
                }
                else
                {
                    current = candidate;
                }
            }

            lines.Add(current);
        }

        return lines;
    }

    /// Wrapped paragraph; returns the height consumed.
    public static float Paragraph(string text, MenuFont role, float px, float x, float top, float maxWidth, float lineHeight, Color color)
    {
        var lines = Wrap(text, role, px, maxWidth);
        for (var i = 0; i < lines.Count; i += 1)
        {
            // Each line is centred in its own lineHeight box, with no letter spacing.
            Text(lines[i], role, px, x, top + i * lineHeight, color, MenuAlign.Left, 0f, lineHeight);
        }

        // The consumed height counts whole line boxes, including any empty lines.
        return lines.Count * lineHeight;
    }
}
