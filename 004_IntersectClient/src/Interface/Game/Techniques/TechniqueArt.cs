/*
 * Static drawing toolkit for the techniques screens. It holds a fixed palette, lazily loaded
 * fonts, per-family lookups, and primitives for fills, gradients, outlines, textured images,
 * nine-slice frames, glows, clipping and text layout. Most shape helpers end in Fill, texture
 * helpers go through GalvoriaHud.Draw, and text goes through Write or WriteAt. Styled combines
 * BeginClip/EndClip, WriteAt and Stops to paint gradient or italic text slice by slice. The only
 * mutable shared state is the font cache and the NinePatches cache. Renderer clip, blend mode and
 * filtering are saved before a temporary change and restored afterwards.
 */
using System.Globalization;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Framework.Gwen.Skin.Texturing;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Localization;
using Intersect.GameObjects;
using Intersect.Localization;
using Point = Intersect.Point;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;

namespace Intersect.Client.Interface.Game.Techniques;

/// <summary>Palette, fonts and drawing helpers for the techniques interface.</summary>
internal static class TechniqueArt
{
    /// <summary>
    /// The first constructor argument is alpha, as Black (255,0,0,0) and White show, so every
    /// palette entry is fully opaque.
    /// </summary>
    public static readonly Color Void = new(255, 6, 8, 14);
    public static readonly Color Line = new(255, 36, 48, 73);
    public static readonly Color Line2 = new(255, 51, 65, 95);
    public static readonly Color Text = new(255, 238, 242, 250);
    public static readonly Color Soft = new(255, 200, 208, 224);
    public static readonly Color Dim = new(255, 174, 184, 204);
    public static readonly Color Ki = new(255, 255, 122, 26);
    public static readonly Color Gold = new(255, 255, 208, 106);
    public static readonly Color GoldPale = new(255, 255, 240, 194);
    public static readonly Color Cyan = new(255, 111, 211, 255);
    public static readonly Color Red = new(255, 255, 85, 102);
    public static readonly Color Green = new(255, 111, 227, 161);
    public static readonly Color White = new(255, 255, 255, 255);
    public static readonly Color Black = new(255, 0, 0, 0);

    /// <summary>
    /// Fixed display order of the six families, matching the cases handled by the lookup switches
    /// below.
    /// </summary>
    public static readonly TechniqueFamily[] Families =
    [
        TechniqueFamily.KiBlast,
        TechniqueFamily.Beam,
        TechniqueFamily.Melee,
        TechniqueFamily.Support,
        TechniqueFamily.Transformation,
        TechniqueFamily.Ultimate,
    ];

    /// <summary>
    /// Fonts load on first access and are cached. Display falls back to Heavy and Body falls back
    /// to Label. If Heavy or Label load as null, ??= stores null, so the lookup is retried on the
    /// next access.
    /// </summary>
    public static IFont Display => _display ??= (GameContentManager.Current.GetFont("sairaaffiche") ?? Heavy);
    public static IFont Heavy => _heavy ??= GameContentManager.Current.GetFont("rajdhanibold");
    public static IFont Label => _label ??= GameContentManager.Current.GetFont("chakrapetch");
    public static IFont Body => _body ??= (GameContentManager.Current.GetFont("chakrapetchmedium") ?? Label);

    private static IFont? _display;
    private static IFont? _heavy;
    private static IFont? _label;
    private static IFont? _body;

    /// <summary>
    /// Any value outside the six listed families gets the same orange as KiBlast.
    /// </summary>
    public static Color FamilyColor(TechniqueFamily family) => family switch
    {
        TechniqueFamily.KiBlast => new Color(255, 255, 138, 42),
        TechniqueFamily.Beam => new Color(255, 88, 200, 255),
        TechniqueFamily.Melee => new Color(255, 255, 85, 102),
        TechniqueFamily.Support => new Color(255, 255, 226, 122),
        TechniqueFamily.Transformation => new Color(255, 255, 194, 61),
        TechniqueFamily.Ultimate => new Color(255, 196, 132, 255),
        _ => new Color(255, 255, 138, 42),
    };

    /// <summary>
    /// Returns 0 to 5. Ultimate and any unlisted value both map to 5.
    /// </summary>
    public static int Glyph(TechniqueFamily family) => family switch
    {
        TechniqueFamily.KiBlast => 0,
        TechniqueFamily.Beam => 1,
        TechniqueFamily.Melee => 2,
        TechniqueFamily.Support => 3,
        TechniqueFamily.Transformation => 4,
        _ => 5,
    };

    /// <summary>
    /// Any unlisted value gets the Ultimate label, mirroring Glyph's default.
    /// </summary>
    public static string FamilyName(TechniqueFamily family) => family switch
    {
        TechniqueFamily.KiBlast => Strings.Techniques.FamilyKiBlast,
        TechniqueFamily.Beam => Strings.Techniques.FamilyBeam,
        TechniqueFamily.Melee => Strings.Techniques.FamilyMelee,
        TechniqueFamily.Support => Strings.Techniques.FamilySupport,
        TechniqueFamily.Transformation => Strings.Techniques.FamilyTransformation,
        _ => Strings.Techniques.FamilyUltimate,
    };

    /// <summary>
    /// Only stages 1 to 5 become numerals. Anything else falls through to the plain number, so 6
    /// gives "6" and 0 gives "0".
    /// </summary>
    public static string Roman(int stage) => stage switch
    {
        1 => "I",
        2 => "II",
        3 => "III",
        4 => "IV",
        5 => "V",
        _ => stage.ToString(),
    };

    public static Color Alpha(Color color, float alpha) => GalvoriaHud.WithAlpha(color, alpha);

    /// <summary>
    /// Lerp receives b first and a second, so amountOfA is the interpolation amount toward a.
    /// </summary>
    public static Color Mix(Color a, Color b, float amountOfA) => GalvoriaHud.Lerp(b, a, amountOfA);

    public static IGameTexture? Tex(string name) => GalvoriaHud.Texture(name);

    /// <summary>
    /// Leaves the renderer untouched for fully transparent colour or an empty or negative size.
    /// Otherwise DrawColor stays set after the call.
    /// </summary>
    public static void Fill(Base renderer, Rectangle rect, Color color)
    {
        if (color.A <= 0 || rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        renderer.DrawColor = color;
        renderer.DrawFilledRect(rect);
    }

    /// <summary>Vertical linear gradient drawn in bands of one or two pixels.</summary>
    public static void FillVertical(Base renderer, Rectangle rect, Color top, Color bottom)
    {
        if (rect.Height <= 0)
        {
            return;
        }

        // Rects taller than 24 px use 2 px bands to halve the number of draws. For example, a
        // height of 30 takes 15 fills instead of 30.
        var step = rect.Height > 24 ? 2 : 1;
        for (var y = 0; y < rect.Height; y += step)
        {
            // t is sampled at each band's middle, so the exact end colours are never reached. With
            // height 10 and step 1, y=0 gives 0.05 and y=9 gives 0.95. A height of 1 uses t=0, the
            // top colour.
            var t = rect.Height <= 1 ? 0f : (y + step / 2f) / rect.Height;
            // Min trims the last band when the height is odd. With height 25 and step 2, the band
            // at y=24 is 1 px tall.
            Fill(renderer, new Rectangle(rect.X, rect.Y + y, rect.Width, Math.Min(step, rect.Height - y)), GalvoriaHud.Lerp(top, bottom, t));
        }
    }

    /// <summary>Horizontal two-segment gradient (left stop to a middle stop to a right stop).</summary>
    public static void FillHorizontal(Base renderer, Rectangle rect, Color from, Color middle, Color to)
    {
        if (rect.Width <= 0)
        {
            return;
        }

        const int step = 2;
        for (var x = 0; x < rect.Width; x += step)
        {
            // With width 10: x=0 gives t=0.1, which is 20% of the way from "from" to "middle". x=4
            // gives t=0.5, which is not below 0.5, so it is exactly "middle". x=8 gives t=0.9,
            // which is 80% of the way to "to".
            var t = (x + 1f) / rect.Width;
            var color = t < 0.5f ? GalvoriaHud.Lerp(from, middle, t * 2) : GalvoriaHud.Lerp(middle, to, (t - 0.5f) * 2);
            Fill(renderer, new Rectangle(rect.X + x, rect.Y, Math.Min(step, rect.Width - x), rect.Height), color);
        }
    }

    /// <summary>
    /// The top and bottom bars span the full width, and the side bars are shortened by 2*thickness
    /// so corners are not drawn twice. If the rect is no taller than 2*thickness, the side bars get
    /// no height and Fill skips them.
    /// </summary>
    public static void Outline(Base renderer, Rectangle rect, Color color, int thickness = 1)
    {
        Fill(renderer, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
        Fill(renderer, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
        Fill(renderer, new Rectangle(rect.X, rect.Y + thickness, thickness, rect.Height - 2 * thickness), color);
        Fill(renderer, new Rectangle(rect.Right - thickness, rect.Y + thickness, thickness, rect.Height - 2 * thickness), color);
    }

    public static void Image(Base renderer, string texture, Rectangle rect, Color color) =>
        GalvoriaHud.Draw(renderer, Tex(texture), rect.X, rect.Y, rect.Width, rect.Height, color);

    /// <summary>One row of a vertical strip split into @count equal rows.</summary>
    public static void Row(Base renderer, string texture, int index, int count, Rectangle rect, Color color)
    {
        // Does nothing when the texture is missing, has no height, or count is not positive. The
        // index is not range-checked.
        var tex = Tex(texture);
        if (tex == null || tex.Height <= 0 || count <= 0)
        {
            return;
        }

        // Each row's v range is pulled in by 0.002 of a row so filtering does not bleed the
        // neighbouring rows in. With count 4 and index 1, v runs from 0.2505 to 0.4995.
        var v1 = (index + 0.002f) / count;
        var v2 = (index + 1 - 0.002f) / count;
        GalvoriaHud.Draw(renderer, tex, rect.X, rect.Y, rect.Width, rect.Height, color, 0, v1, 1, v2);
    }

    /// <summary>One cell of a horizontal strip made of @cell px wide cells.</summary>
    public static void Cell(Base renderer, string texture, int index, int cell, Rectangle rect, Color color)
    {
        var tex = Tex(texture);
        if (tex == null || tex.Width <= 0 || tex.Height <= 0)
        {
            return;
        }

        // Cells are inset a quarter texel on each side. With cell 32, index 2 and a 192 px
        // texture, u runs from 64.25/192 ≈ 0.335 to 95.75/192 ≈ 0.499.
        var u1 = (index * cell + 0.25f) / tex.Width;
        var u2 = ((index + 1) * cell - 0.25f) / tex.Width;
        GalvoriaHud.Draw(renderer, tex, rect.X, rect.Y, rect.Width, rect.Height, color, u1, 0, u2, 1);
    }

    /// <summary>Nine-sliced frame/panel from an actual-size (uncropped) texture: <paramref name="margin"/>
    /// is the border size in texture pixels. Skipped when the texture is missing.</summary>
    public static void Patch(Base renderer, string texture, Rectangle rect, Color color, int margin)
    {
        var tex = Tex(texture);
        if (tex == null || tex.Width <= 0 || tex.Height <= 0 || rect.Width <= 0 || rect.Height <= 0 || color.A <= 0)
        {
            return;
        }

        // The key combines name, margin and the texture object's hash, so a different texture
        // object under the same name normally gets its own Bordered entry. Nothing here ever
        // removes entries.
        var key = texture + ':' + margin + ':' + tex.GetHashCode();
        if (!NinePatches.TryGetValue(key, out var patch))
        {
            // The slicer covers the whole texture with the same margin on all four sides.
            patch = new Bordered(tex, 0, 0, tex.Width, tex.Height, new Framework.Gwen.Margin(margin));
            NinePatches[key] = patch;
        }

        patch.Draw(renderer, rect, color);
    }

    /// <summary>Draws a soft radial-glow image centred on a point.</summary>
    public static void Glow(Base renderer, float centerX, float centerY, float radius, Color color, bool additive = true)
    {
        // Draws the glow image over the bounding square of the circle, rounded to whole pixels.
        // For example, centre (100, 50) with radius 12.4 gives a square at (88, 38) with side 25.
        GlowRect(renderer, new Rectangle((int)MathF.Round(centerX - radius), (int)MathF.Round(centerY - radius), (int)MathF.Round(radius * 2), (int)MathF.Round(radius * 2)), color, additive);
    }

    public static void GlowRect(Base renderer, Rectangle rect, Color color, bool additive = true, string texture = "tech_lueur.png")
    {
        // Rects of 1 px or less and invisible colours are skipped before any blend change.
        if (rect.Width <= 1 || rect.Height <= 1 || color.A <= 0)
        {
            return;
        }

        if (additive)
        {
            // The image draw is wrapped in a lambda so Additive can switch the blend mode around
            // it.
            Additive(renderer, () => Image(renderer, texture, rect, color));
        }
        else
        {
            Image(renderer, texture, rect, color);
        }
    }

    public static void Additive(Base renderer, Action draw)
    {
        // Renderers other than IntersectRenderer have no blend mode here, so they draw with
        // whatever blending is current.
        if (renderer is not IntersectRenderer intersect)
        {
            draw();
            return;
        }

        var previous = intersect.BlendMode;
        intersect.BlendMode = GameBlendModes.Add;
        // The finally block restores the previous blend mode even if the draw throws, so later
        // draws are not left additive.
        try
        {
            draw();
        }
        finally
        {
            intersect.BlendMode = previous;
        }
    }

    /// <summary>Intersects the renderer clip with @area; returns the previous clip (restore
    /// with <see cref="EndClip"/>).</summary>
    public static Rectangle BeginClip(Base renderer, Rectangle area)
    {
        // The area is in the control's local coordinates, so the render offset moves it to screen
        // space before intersecting. Because it is intersected with the existing clip, nested
        // clips can only shrink. The caller must pass the returned rectangle to EndClip.
        var previous = renderer.ClipRegion;
        var offset = renderer.RenderOffset;
        var screen = new Rectangle(area.X + offset.X, area.Y + offset.Y, area.Width, area.Height);
        renderer.ClipRegion = Rectangle.Intersect(previous, screen);
        renderer.StartClip();
        return previous;
    }

    public static void EndClip(Base renderer, Rectangle previous)
    {
        // StartClip is called again so the restored region actually takes effect on the renderer.
        renderer.ClipRegion = previous;
        renderer.StartClip();
    }

    public static Point Measure(Base renderer, IFont? font, int size, string text) => GalvoriaHud.Measure(renderer, font, size, text);

    /// <summary>
    /// Takes a float x so Styled can shift slices by sub-pixel amounts. RenderTextPrecise keeps
    /// that precision, while the fallback rounds to the nearest pixel.
    /// </summary>
    private static void WriteAt(Base renderer, IFont? font, int size, string text, float x, int y, Color color)
    {
        if (font == null || string.IsNullOrEmpty(text) || color.A <= 0)
        {
            return;
        }

        renderer.DrawColor = color;
        if (renderer is IntersectRenderer intersect)
        {
            intersect.RenderTextPrecise(font, size, x, y, text);
        }
        else
        {
            renderer.RenderText(font, size, new Point((int)MathF.Round(x), y), text);
        }
    }

    /// <summary>
    /// Integer-positioned counterpart of WriteAt, with the same skip rules for a missing font,
    /// empty text or zero alpha.
    /// </summary>
    public static void Write(Base renderer, IFont? font, int size, string text, int x, int y, Color color)
    {
        if (font == null || string.IsNullOrEmpty(text) || color.A <= 0)
        {
            return;
        }

        renderer.DrawColor = color;
        renderer.RenderText(font, size, new Point(x, y), text);
    }

    /// <summary>Default text anchor: left-aligned starting x, vertically centred on @centerY.</summary>
    public static int TextMiddle(Base renderer, IFont? font, int size, string text, int x, int centerY, Color color)
    {
        // Returns the measured width so callers can place the next item after it. For example, a
        // text 20 px tall centred on y=50 is drawn at y=40.
        var measured = Measure(renderer, font, size, text);
        Write(renderer, font, size, text, x, centerY - measured.Y / 2, color);
        return measured.X;
    }

    /// <summary>Right-aligned to @right, vertically centred on @centerY.</summary>
    public static int TextRight(Base renderer, IFont? font, int size, string text, int right, int centerY, Color color)
    {
        var measured = Measure(renderer, font, size, text);
        // The text ends at right. A 60 px wide string with right=200 starts at x=140.
        Write(renderer, font, size, text, right - measured.X, centerY - measured.Y / 2, color);
        return measured.X;
    }

    /// <summary>Centred at (@centerX, @centerY).</summary>
    public static int TextCenter(Base renderer, IFont? font, int size, string text, int centerX, int centerY, Color color)
    {
        var measured = Measure(renderer, font, size, text);
        // Integer halving can place odd sizes one pixel up or left of true centre.
        Write(renderer, font, size, text, centerX - measured.X / 2, centerY - measured.Y / 2, color);
        return measured.X;
    }

    /// <summary>Total width of @text drawn letter-spaced by @spacing px per character.</summary>
    public static int SpacedWidth(Base renderer, IFont? font, int size, string text, float spacing)
    {
        if (font == null || string.IsNullOrEmpty(text))
        {
            return 0;
        }

        // Spaces are measured as 0.55 of an "n" rather than measured directly. Spacing is added
        // after every character and the last one is subtracted. For example, "ab" with glyph
        // widths 6 and 7 and spacing 2 gives 6+2+7+2−2 = 15. This must match Spaced's advance so
        // the right and centre variants line up.
        var width = 0f;
        foreach (var character in text)
        {
            width += character == ' '
                ? Measure(renderer, font, size, "n").X * 0.55f
                : Measure(renderer, font, size, character.ToString()).X;
            width += spacing;
        }

        return (int)MathF.Round(width - spacing);
    }

    /// <summary>Letter-spaced label drawn vertically centred on @centerY starting at @x.
    /// Returns the drawn width.</summary>
    public static int Spaced(Base renderer, IFont? font, int size, string text, int x, int centerY, float spacing, Color color)
    {
        if (font == null || string.IsNullOrEmpty(text))
        {
            return 0;
        }

        // Every glyph uses the height of "H" for its vertical position, so letters share one top
        // line rather than each being centred on its own height.
        var lineHeight = Measure(renderer, font, size, "H").Y;
        var cursor = (float)x;
        foreach (var character in text)
        {
            if (character == ' ')
            {
                cursor += Measure(renderer, font, size, "n").X * 0.55f + spacing;
                continue;
            }

            var glyph = character.ToString();
            // The cursor keeps fractional advances and only each draw position is rounded, so
            // rounding error does not accumulate across the string.
            Write(renderer, font, size, glyph, (int)MathF.Round(cursor), centerY - lineHeight / 2, color);
            cursor += Measure(renderer, font, size, glyph).X + spacing;
        }

        // Uses the same formula as SpacedWidth. A space at the end still counts toward the
        // returned width.
        return (int)MathF.Round(cursor - spacing - x);
    }

    /// <summary>Right-aligned letter-spaced label.</summary>
    public static int SpacedRight(Base renderer, IFont? font, int size, string text, int right, int centerY, float spacing, Color color)
    {
        // The width is measured first so the string's right edge lands exactly on right.
        var width = SpacedWidth(renderer, font, size, text, spacing);
        Spaced(renderer, font, size, text, right - width, centerY, spacing, color);
        return width;
    }

    public static int SpacedCenter(Base renderer, IFont? font, int size, string text, int centerX, int centerY, float spacing, Color color)
    {
        var width = SpacedWidth(renderer, font, size, text, spacing);
        Spaced(renderer, font, size, text, centerX - width / 2, centerY, spacing, color);
        return width;
    }

    /// <summary>
    /// Three-stop gradient over t in 0..1. It assumes FirstAt ≤ SecondAt, and Math.Max prevents
    /// division by zero when stops coincide. With FirstAt 0.2 and SecondAt 0.6: t=0.1 gives First,
    /// t=0.4 is halfway from First to Second, and t=0.8 is halfway from Second to Third.
    /// </summary>
    public readonly record struct Stops(Color First, float FirstAt, Color Second, float SecondAt, Color Third)
    {
        /// <summary>
        /// All three stops are the same colour, so At returns that colour for every t.
        /// </summary>
        public static Stops Solid(Color color) => new(color, 0, color, 1, color);

        public Color At(float t) =>
            t <= FirstAt
                ? First
                : t <= SecondAt
                    ? GalvoriaHud.Lerp(First, Second, (t - FirstAt) / Math.Max(0.0001f, SecondAt - FirstAt))
                    : GalvoriaHud.Lerp(Second, Third, (t - SecondAt) / Math.Max(0.0001f, 1 - SecondAt));
    }

    /// <summary>Draws text with a vertical gradient and an optional italic lean. The text is rendered in
    /// thin horizontal slices (one pixel tall from size 24 up, two below), each clipped to its slice,
    /// coloured from <paramref name="stops"/> at its height and shifted by its distance from the lean pivot.</summary>
    public static void Styled(Base renderer, IFont? font, int size, string text, int x, int y, Stops stops, float alpha = 1, bool italic = true, bool shadow = false)
    {
        if (font == null || string.IsNullOrEmpty(text) || alpha <= 0)
        {
            return;
        }

        // A shadow is the same text in black, a little lower and to the right, under it.
        if (shadow)
        {
            // The shadow call passes shadow=false, so the recursion stops after one level. It
            // reuses the italic setting so both layers lean the same way.
            Styled(renderer, font, size, text, x + 1, y + 2, Stops.Solid(Black), alpha * 0.55f, italic);
        }

        var measured = Measure(renderer, font, size, text);
        var lineHeight = measured.Y;
        // The gradient runs over a box size*4/3 px tall centred on the line's middle. With size 24
        // and a line height of 30, boxHeight is 32 and top is −1.
        var boxHeight = size * 4f / 3f;
        var top = lineHeight / 2f - boxHeight * 0.5f;
        // middle is the lean pivot. Slices above it shift right and slices below shift left by 0.2
        // px per pixel of distance. With a line height of 30, middle is 21.3, so a slice centred
        // at 6 shifts about 3.06 px right.
        var middle = lineHeight * 0.71f;
        var slice = size >= 24 ? 1 : 2;
        const float lean = 0.2f;
        // Only rows from 18% to 86% of the line height are drawn. With a line height of 30, the
        // offsets run from 5 to 25. sidePad (10 in that case) widens each clip so shifted glyph
        // edges are not cut off.
        var topPad = (int)(lineHeight * 0.18f);
        var bottomPad = (int)MathF.Ceiling(lineHeight * 0.86f);
        var sidePad = (int)MathF.Ceiling(lineHeight * 0.2f) + 4;

        // Linear filtering is forced for the whole sliced pass and restored afterwards.
        var gpu = Core.Graphics.Renderer;
        // The renderer may be null, in which case filtering is left alone. Otherwise the previous
        // setting is restored in the finally block.
        var savedFilter = gpu?.LinearFiltering ?? false;
        if (gpu is not null)
        {
            gpu.LinearFiltering = true;
        }

        try
        {
            for (var offset = topPad; offset < bottomPad; offset += slice)
            {
                var deviceCenter = offset + slice / 2f;
                var shift = italic ? (middle - deviceCenter) * lean : 0f;
                var color = Alpha(stops.At((deviceCenter - top) / boxHeight), alpha);
                // Each pass draws the whole string, but the one-row clip leaves only that slice
                // visible. The clip must be restored before the next slice intersects its own.
                var clip = BeginClip(renderer, new Rectangle(x - sidePad, y + offset, measured.X + sidePad * 2, slice));
                WriteAt(renderer, font, size, text, x + shift, y, color);
                EndClip(renderer, clip);
            }
        }
        finally
        {
            if (gpu is not null)
            {
                gpu.LinearFiltering = savedFilter;
            }
        }
    }

    /// <summary>Solid-colour italic text, drawn through <see cref="Styled"/>.</summary>
    public static void Italic(Base renderer, IFont? font, int size, string text, int x, int y, Color color)
    {
        // Full alpha, italic lean on and no shadow.
        Styled(renderer, font, size, text, x, y, Stops.Solid(color));
    }

    /// <summary>Word-wraps @text to @width px, capped at @maxLines (ellipsis on overflow). Newlines in
    /// the text start a new paragraph.</summary>
    public static List<string> Wrap(Base renderer, IFont? font, int size, string text, int width, int maxLines = 1)
    {
        var lines = new List<string>();
        // Text that is null, empty or only whitespace yields an empty list rather than one blank
        // line.
        if (font == null || string.IsNullOrWhiteSpace(text) || width <= 0)
        {
            return lines;
        }

        foreach (var paragraph in text.Replace("\r", string.Empty).Split('\n'))
        {
            var line = string.Empty;
            // Splitting with RemoveEmptyEntries collapses repeated spaces. An empty paragraph
            // still adds an empty line, so blank lines survive. A single word wider than width
            // stays whole on its own line.
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && Measure(renderer, font, size, candidate).X > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                {
                    line = candidate;
                }
            }

            lines.Add(line);
        }

        // Extra lines are dropped and the last kept line loses characters until it plus "…" fits,
        // with trailing spaces trimmed as it shrinks. At least one character always remains before
        // the ellipsis.
        if (lines.Count > maxLines)
        {
            lines = lines.Take(maxLines).ToList();
            var last = lines[^1];
            while (last.Length > 1 && Measure(renderer, font, size, last + "…").X > width)
            {
                last = last[..^1].TrimEnd();
            }

            lines[^1] = last + "…";
        }

        return lines;
    }

    public static string Number(double value)
    {
        // Rounds to two decimals, prints whole numbers without decimals, and uses a comma
        // separator. For example, 3.14159 becomes "3,14", 2.0 becomes "2" and 1.5 becomes "1,5".
        var rounded = Math.Round(value, 2);
        return rounded.ToString(rounded == Math.Floor(rounded) ? "0" : "0.##", CultureInfo.InvariantCulture).Replace('.', ',');
    }

    /// <summary>
    /// The sign is prepended to the formatted absolute value. For example, 2.5 becomes "+2,5" and
    /// −1 becomes "-1".
    /// </summary>
    public static string Signed(double value) => (value > 0 ? "+" : "-") + Number(Math.Abs(value));

    /// <summary>
    /// Shared cache of nine-slice frames used by Patch, keyed by texture name, margin and texture
    /// hash.
    /// </summary>
    private static readonly Dictionary<string, Bordered> NinePatches = [];
}
