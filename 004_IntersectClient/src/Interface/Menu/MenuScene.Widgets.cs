/*
 * Draws the menu scene's reusable widgets (glass panels, primary and hollow buttons, links, back
 * buttons, checkboxes, an eye toggle, key caps, labels and an animated ki band) and holds static
 * state and character-creator choice tables for the scene. Gradient fills are sampled from one-row
 * ramp textures requested by key from MenuTextures, and each bevel row is drawn as a slice whose
 * source range within 0 to 255 matches that row's screen span. Interactive widgets draw
 * themselves, then register a hit rectangle under their id with Hit, and read IsHovered or
 * IsPressed for that id to change colour, offset or the sheen. Layout values are multiplied by
 * MenuDraw.Scale wherever device pixels are needed.
 */
using Intersect.Client.Localization;

using Graphics = Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Interface.Menu;

internal sealed partial class MenuScene : IDisposable
{
    /// <summary>
    /// Static and empty by default; ShowSelectionAgain checks only its length to decide whether the
    /// selection screen can be shown.
    /// </summary>
    private static CharacterSelectionPreviewMetadata[] _previews = [];

    private static string _sessionUsername = string.Empty;

    /// <summary>
    /// Each choice pairs an id, a lambda that reads the localized label when it is invoked, and a
    /// colour string; hairstyles carry an empty colour string.
    /// </summary>
    private static readonly CreatorChoice[] CreatorHairstyles =
    [
        new("criniere", () => Strings.MenuScene.CoiffureCriniere, ""),
        new("pointes", () => Strings.MenuScene.CoiffurePointes, ""),
        new("flamme", () => Strings.MenuScene.CoiffureFlamme, ""),
        new("meches", () => Strings.MenuScene.CoiffureMeches, ""),
        new("carre", () => Strings.MenuScene.CoiffureCarre, ""),
        new("meche", () => Strings.MenuScene.CoiffureMeche, ""),
        new("ebouriffee", () => Strings.MenuScene.CoiffureEbouriffee, ""),
        new("herisson", () => Strings.MenuScene.CoiffureHerisson, ""),
        new("broussaille", () => Strings.MenuScene.CoiffureBroussaille, ""),
    ];

    /// <summary>
    /// Hair colours and skins keep their colour as a hex string in the third argument.
    /// </summary>
    private static readonly CreatorChoice[] CreatorHairColors =
    [
        new("noir", () => Strings.MenuScene.CheveuxNoir, "#1A1A1E"),
        new("brun", () => Strings.MenuScene.CheveuxBrun, "#64401E"),
    ];

    private static readonly CreatorChoice[] CreatorSkins =
    [
        new("claire", () => Strings.MenuScene.PeauClaire, "#D39F6D"),
        new("doree", () => Strings.MenuScene.PeauDoree, "#D59C47"),
        new("mate", () => Strings.MenuScene.PeauMate, "#A4723A"),
        new("foncee", () => Strings.MenuScene.PeauFoncee, "#744D36"),
    ];

    /// <summary>
    /// Static, so its value is shared by every MenuScene instance rather than reset per instance.
    /// </summary>
    private static MenuScreen _lastScreen = MenuScreen.Intro;

    private sealed partial record CreditsRow(
        string Text,
        MenuFont Font,
        float Px,
        float LineHeight,
        float SpacingEm,
        Color Color,
        MenuAlign Align,
        float Before);

    public void ShowCredits()
    {
        Go(MenuScreen.Credits, Now, true);
    }

    public void ShowSelectionAgain()
    {
        // With no previews loaded, the main menu is shown instead of an empty selection screen.
        if (_previews.Length > 0)
        {
            Go(MenuScreen.Selection, Now, false);
        }
        else
        {
            ShowMain();
        }
    }

    /// <summary>
    /// Each access asks MenuTextures for the ramp by its key, with stops given as (position,
    /// colour) pairs from 0 to 1.
    /// </summary>
    private static Graphics.IGameTexture? KiRamp => MenuTextures.Ramp(
        "ki",
        (0, MenuDraw.Ki),
        (1, MenuDraw.KiLight)
    );

    /// <summary>
    /// Three stops: dark at the start, ki by the quarter mark, then light for the remaining three
    /// quarters.
    /// </summary>
    private static Graphics.IGameTexture? BandRamp => MenuTextures.Ramp(
        "band",
        (0, MenuDraw.KiDark),
        (0.25f, MenuDraw.Ki),
        (1, MenuDraw.KiLight)
    );

    private static Graphics.IGameTexture? GreyRamp => MenuTextures.Ramp(
        "grey",
        (0, new Color(255, 96, 100, 110)),
        (1, new Color(255, 120, 124, 134))
    );

    /// <summary>
    /// Transparent at both ends with an alpha peak of 153 in the middle, so any slice of it reads
    /// as a soft highlight stripe.
    /// </summary>
    private static Graphics.IGameTexture? SheenRamp => MenuTextures.Ramp(
        "sheen",
        (0, new Color(0, 255, 255, 255)),
        (0.5f, new Color(153, 255, 255, 255)),
        (1, new Color(0, 255, 255, 255))
    );

    private static Graphics.IGameTexture? FadeRightRamp =>
        MenuTextures.Ramp("fade-right", (0, new Color(56, 255, 255, 255)), (1, new Color(0, 255, 255, 255)));

    private static Graphics.IGameTexture? LineInRamp => MenuTextures.Ramp(
        "line-in",
        (0, new Color(0, 255, 172, 82)),
        (1, MenuDraw.KiLight)
    );

    private static Graphics.IGameTexture? LineOutRamp => MenuTextures.Ramp(
        "line-out",
        (0, MenuDraw.KiLight),
        (1, new Color(0, 255, 172, 82))
    );

    /// <summary>
    /// Vertical ramp, unlike the horizontal ones above, for a top-to-bottom fill.
    /// </summary>
    private static Graphics.IGameTexture? SlotRamp => MenuTextures.RampVertical(
        "slot",
        (0, MenuDraw.Rgba(36, 42, 62, 0.92f)),
        (1, MenuDraw.Rgba(15, 19, 31, 0.92f))
    );

    // Translucent glass panel wearing the bevel, with a slim top accent for emphasis.
    private static readonly Color StrokeLight = MenuDraw.Rgba(255, 255, 255, 0.14f);

    private static void GlassPanel(
        float x,
        float y,
        float width,
        float height,
        float cut,
        float tintAlpha,
        float alpha,
        bool accent = true
    )
    {
        // Order matters with additive blending: tinted glass first, then the bevel outline, then
        // the optional 88 by 4 ki strip at the top-left corner.
        MenuDraw.Glass(x, y, width, height, cut, MenuDraw.Rgba(10, 13, 22, tintAlpha), alpha);
        MenuDraw.BevelOutline(x, y, width, height, cut, MenuDraw.Alpha(StrokeLight, alpha), 1.5f);

        if (accent)
        {
            MenuDraw.HorizontalRamp(
                KiRamp!,
                x,
                y,
                88,
                4,
                MenuDraw.Alpha(Color.White, alpha),
                Graphics.GameBlendModes.Add
            );
        }
    }

    // Primary action: gradient-filled bevel with a one-shot sheen sweep
    // (700ms from hover onset) and a 1px push while pressed.
    private void Cta(
        string id,
        float x,
        float y,
        float width,
        float height,
        string text,
        float fontPx,
        float alpha,
        long now,
        bool enabled = true,
        float charge = 0
    )
    {
        // Returning here also skips Hit, so a fully faded button registers no hit area.
        if (alpha <= 0.001f)
        {
            return;
        }

        const float cut = 16;
        // Disabled buttons use the grey ramp and, further down, get no sheen, no press offset and
        // no hit area.
        var ramp = enabled ? KiRamp : GreyRamp;
        var renderer = MenuDraw.Renderer;
        // BevelRows yields device-space rows, so the button's left edge and width are converted to
        // device pixels and rounded to line up with them.
        var screenStartX = MathF.Round(x * MenuDraw.Scale);
        var screenWidth = width * MenuDraw.Scale;

        foreach (var (rowX, rowY, rowWidth, rowHeight) in MenuDraw.BevelRows(x, y, width, height, cut))
        {
            // A missing ramp stops the fill loop; the label and hit area below are still drawn.
            if (ramp is null)
            {
                break;
            }

            // Maps the row's device span onto the ramp's 0 to 255 range, so slanted rows sample
            // one continuous gradient; e.g. x 100, width 200, scale 1 and a row from 116 to 300
            // gives u0 20.4 and u1 255.
            var u0 = (rowX - screenStartX) / screenWidth * 255;
            var u1 = (rowX + rowWidth - screenStartX) / screenWidth * 255;

            renderer.DrawTexture(ramp,
                u0,
                0,
                Math.Max(1, u1 - u0),
                1,
                rowX,
                rowY,
                rowWidth,
                rowHeight,
                MenuDraw.Alpha(Color.White, alpha),
                null,
                Graphics.GameBlendModes.Add
            );

            // The charge overlay brightens each row up to a fill edge; e.g. charge 0.5 on a
            // 200-pixel button ends the fill 100 pixels from the left edge.
            if (charge > 0.001f)
            {
                var fillEnd = screenStartX + screenWidth * Math.Clamp(charge, 0, 1);
                var overlayWidth = Math.Min(rowX + rowWidth, fillEnd) - rowX;
                MenuDraw.ScreenRect(
                    rowX,
                    rowY,
                    overlayWidth,
                    rowHeight,
                    MenuDraw.Rgba(255, 255, 255, 0.34f * alpha),
                    Graphics.GameBlendModes.Add
                );
            }
        }

        // Progress in milliseconds since hover began divided by 700; only values in [0, 1) draw,
        // so the sheen plays once per hover.
        var sweep = (now - _hoveredSince) / 700f;

        if (enabled && IsHovered(id) && sweep is >= 0 and < 1 && SheenRamp is { } sheenRamp)
        {
            // The stripe starts 160 units left of the button and moves right by up to width plus
            // 220 as eased progress grows.
            var sweepX = x - 160 + MenuDraw.EaseOut(sweep) * (width + 220);

            foreach (var (rowX, rowY, rowWidth, rowHeight) in MenuDraw.BevelRows(x, y, width, height, cut))
            {
                // Converts the row back to layout units from the button top; the slant offsets the
                // stripe by 0.364 units per unit above or below centre, e.g. height 60 gives
                // +10.92 at the top row and -10.92 at the bottom.
                var rowLocalY = rowY / MenuDraw.Scale - y;
                var bevelSlant = (height / 2 - rowLocalY) * 0.364f;
                // Clips the 110-unit-wide stripe to this row; rows it does not reach are skipped.
                var left = Math.Max(rowX, (sweepX + bevelSlant) * MenuDraw.Scale);
                var right = Math.Min(rowX + rowWidth, (sweepX + bevelSlant + 110) * MenuDraw.Scale);

                if (right <= left)
                {
                    continue;
                }

                // Indexes the sheen ramp relative to the stripe's own start rather than the
                // clipped edge, so the fade stays fixed to the stripe as it enters and leaves the
                // button.
                float index0 = (left - (sweepX + bevelSlant) * MenuDraw.Scale) / (110 * MenuDraw.Scale) * 255;
                float index1 = (right - (sweepX + bevelSlant) * MenuDraw.Scale) / (110 * MenuDraw.Scale) * 255;

                renderer.DrawTexture(
                    sheenRamp,
                    index0,
                    0,
                    Math.Max(1, index1 - index0),
                    1,
                    left,
                    rowY,
                    right - left,
                    rowHeight,
                    MenuDraw.Alpha(Color.White, alpha),
                    null,
                    Graphics.GameBlendModes.Add
                );
            }
        }

        // A pressed enabled button pushes its label down by one unit.
        var pressed = IsPressed(id) && enabled;

        MenuDraw.Text(
            MenuDraw.Upper(text),
            MenuFont.Saira,
            fontPx,
            x + width / 2,
            y + (pressed ? 1 : 0),
            MenuDraw.Alpha(MenuDraw.Night, alpha),
            MenuAlign.Center,
            0.06f,
            height
        );

        if (enabled)
        {
            Hit(id, x, y, width, height);
        }
    }

    // Hollow button: faint fill and outline; outline and text take the accent colour on hover.
    private void Hollow(string id, float x, float y, float width, float height, string text, float fontPx, float alpha, float cut = 16, bool danger = true)
    {
        // A near-zero alpha skips both drawing and the hit area.
        if (alpha <= 0.001f)
        {
            return;
        }

        var hover = IsHovered(id);
        // danger defaults to true, so the red accent is used unless a caller passes false.
        var color = danger ? MenuDraw.Red : MenuDraw.KiLight;
        var textColor = hover ? color : MenuDraw.White;

        MenuDraw.Bevel(
            x, y, width, height, cut,
            MenuDraw.Rgba(255, 255, 255, 0.03f * alpha),
            Graphics.GameBlendModes.Add
        );
        MenuDraw.BevelOutline(
            x, y, width, height, cut,
            hover ? MenuDraw.Alpha(color, alpha) : MenuDraw.Rgba(255, 255, 255, 0.26f * alpha),
            1
        );
        MenuDraw.Text(
            MenuDraw.Upper(text), MenuFont.Saira, fontPx,
            x + width / 2, y,
            MenuDraw.Alpha(textColor, alpha), MenuAlign.Center,
            0.06f, height
        );
        Hit(id, x, y, width, height);
    }

    // Plain text link with ki hover underline.
    private float Link(string id, string text, float x, float y, float alpha, float fontPx = 17)
    {
        // The measured width sizes the hover underline and hit area and is returned so callers can
        // place content after the link.
        var width = MenuDraw.Measure(text, MenuFont.Chakra, fontPx).Width;

        MenuDraw.Text(
            text, MenuFont.Chakra, fontPx, x, y,
            MenuDraw.Alpha(MenuDraw.KiLight, alpha), MenuAlign.Left, 0,
            fontPx * 1.2f
        );

        if (IsHovered(id))
        {
            MenuDraw.Rect(
                x, y + fontPx * 1.2f, width, 1,
                MenuDraw.Alpha(MenuDraw.KiLight, alpha), Graphics.GameBlendModes.Add
            );
        }

        // The hit area is padded by 4 units on every side beyond the text box.
        Hit(id, x - 4, y - 4, width + 8, fontPx * 1.2f + 8);

        return width;
    }

    // Back button: a chevron followed by an uppercase label; returns its width.
    private float BackButton(string id, string text, float x, float y, float alpha)
    {
        // Hover brightens both the chevron and the label, since both use this colour.
        var textColor = MenuDraw.Alpha(IsHovered(id) ? MenuDraw.White : MenuDraw.Mist, alpha);

        Chevron(x + 9, y + 8, 18, true, textColor, 2.4f);

        const float LabelPx = 16;
        // The label begins 28 units right of x to clear the chevron drawn at x + 9.
        var width = MenuDraw.Text(MenuDraw.Upper(text), MenuFont.Chakra, LabelPx, x + 28, y, textColor, MenuAlign.Left, 0.14f, LabelPx);
        // The hit area reaches 6 units left of the chevron and past the label, wider than the
        // returned 28 + width.
        Hit(id, x - 6, y - 8, width + 40, 32);

        return 28 + width;
    }

    // Two-stroke chevron pointing left or right.
    private static void Chevron(float centerX, float centerY, float size, bool left, Color color, float thickness)
    {
        // Stroke width and half-height are both 0.29 of size; e.g. size 18 gives 5.22, and
        // direction mirrors the tip to the left or right of centre.
        var width = size * 0.29f;
        var direction = left ? -1 : 1;

        MenuDraw.Line(centerX + direction * width * -0.5f, centerY - size * 0.29f, centerX + direction * width * 0.5f, centerY, thickness, color, Graphics.GameBlendModes.Add);
        MenuDraw.Line(centerX + direction * width * 0.5f, centerY, centerX + direction * width * -0.5f, centerY + size * 0.29f, thickness, color, Graphics.GameBlendModes.Add);
    }

    private static void Diamond(float centerX, float centerY, float size, Color color)
    {
        // Draws the one-pixel texture as a size-by-size square in device pixels, passing 45 as the
        // final angle argument so it appears as a diamond.
        MenuDraw.Renderer.DrawTexture(MenuDraw.Pixel, 0, 0, 1, 1, (centerX - size / 2) * MenuDraw.Scale, (centerY - size / 2) * MenuDraw.Scale, size * MenuDraw.Scale, size * MenuDraw.Scale, color, null, Graphics.GameBlendModes.Add, null, 45);
    }

    private void Checkbox(string id, float x, float y, bool isChecked, string label, float alpha)
    {
        const float Size = 22;
        MenuDraw.Rect(x, y, Size, Size, MenuDraw.Rgba(4, 6, 11, 0.55f * alpha), Graphics.GameBlendModes.Add);
        OutlineRect(x, y, Size, Size, isChecked ? MenuDraw.Alpha(MenuDraw.KiLight, alpha) : MenuDraw.Rgba(255, 255, 255, 0.3f * alpha), 1);

        if (isChecked)
        {
            Diamond(x + Size / 2, y + Size / 2, 10, MenuDraw.Alpha(MenuDraw.Ki, alpha));
        }

        // The label starts SwatchCut units past the box, and the hit area covers box, gap and
        // label with 4 units of padding.
        float labelWidth = MenuDraw.Text(label, MenuFont.ChakraMedium, 17, x + Size + SwatchCut, y, MenuDraw.Alpha(MenuDraw.Mist, alpha), MenuAlign.Left, 0, Size);
        Hit(id, x - 4, y - 4, Size + SwatchCut + labelWidth + 8, Size + 8);
    }

    private static void OutlineRect(float x, float y, float width, float height, Color color, float thickness)
    {
        // Top and bottom edges span the full width, while the sides are shortened by twice the
        // thickness so corners are not painted twice under additive blending.
        MenuDraw.Rect(x, y, width, thickness, color, Graphics.GameBlendModes.Add);
        MenuDraw.Rect(x, y + height - thickness, width, thickness, color, Graphics.GameBlendModes.Add);
        MenuDraw.Rect(x, y + thickness, thickness, height - 2 * thickness, color, Graphics.GameBlendModes.Add);
        MenuDraw.Rect(x + width - thickness, y + thickness, thickness, height - 2 * thickness, color, Graphics.GameBlendModes.Add);
    }

    // Lit/unlit eye glyph (almond + iris) for the create form's mot de passe toggle.
    private void EyeButton(string id, float centerX, float centerY, bool active, float alpha)
    {
        // The glyph lights up when the toggle is active or hovered.
        Color color = MenuDraw.Alpha(active || IsHovered(id) ? MenuDraw.KiLight : MenuDraw.Steel, alpha);

        // Fourteen segments trace an ellipse 11 units wide and 6.5 units tall for the almond
        // outline.
        for (var segment = 0; segment < 14; segment++)
        {
            var a0 = segment / 14f * MathF.PI * 2;
            var a1 = (segment + 1) / 14f * MathF.PI * 2;

            MenuDraw.Line(centerX + MathF.Cos(a0) * 11, centerY + MathF.Sin(a0) * 6.5f * (MathF.Abs(MathF.Sin(a0)) < 0.2f ? 1 : 1), centerX + MathF.Cos(a1) * 11, centerY + MathF.Sin(a1) * 6.5f, 2, color, Graphics.GameBlendModes.Add);
        }

        // Ten segments trace a 3-unit circle for the iris.
        for (var segment = 0; segment < 10; segment++)
        {
            var a0 = segment / 10f * MathF.PI * 2;
            var a1 = (segment + 1) / 10f * MathF.PI * 2;

            MenuDraw.Line(centerX + MathF.Cos(a0) * 3, centerY + MathF.Sin(a0) * 3, centerX + MathF.Cos(a1) * 3, centerY + MathF.Sin(a1) * 3, 2, color, Graphics.GameBlendModes.Add);
        }

        // A 42 by 42 hit square is centred on the glyph, much larger than the glyph itself.
        Hit(id, centerX - 21, centerY - 21, 42, 42);
    }

    private static float KeyCapWidth(string text)
    {
        // Arrow cells paint a drawn glyph rather than a font label, so they
        // share one fixed width instead of a measured one.
        var labelWidth = ArrowOf(text) == null ? MenuDraw.Measure(text, MenuFont.Chakra, SwatchGap).Width : SwatchCut;

        // Pads the label by 16 units with a 32-unit minimum, so short labels still get a
        // square-ish cap.
        return Math.Max(32, labelWidth + 16);
    }

    private static float KeyCap(string text, float x, float y, float alpha)
    {
        var (arrow, width) = (ArrowOf(text), KeyCapWidth(text));
        const float height = 30;

        MenuDraw.Rect(
            x, y, width, height,
            MenuDraw.Rgba(255, 255, 255, 0.06f * alpha), Graphics.GameBlendModes.Add
        );

        var rim = MenuDraw.Rgba(255, 255, 255, 0.24f * alpha);

        // The rim has a 1-pixel top and a 3-pixel bottom lip, and the sides fill only the height
        // between them.
        MenuDraw.Rect(x, y, width, 1, rim, Graphics.GameBlendModes.Add);
        MenuDraw.Rect(x, y + height - 3, width, 3, rim, Graphics.GameBlendModes.Add);
        MenuDraw.Rect(x, y + 1, 1, height - 4, rim, Graphics.GameBlendModes.Add);
        MenuDraw.Rect(x + width - 1, y + 1, 1, height - 4, rim, Graphics.GameBlendModes.Add);

        if (arrow is not null)
        {
            Arrow(x + width / 2, y + 14, arrow.Value, MenuDraw.Alpha(MenuDraw.White, alpha));
        }
        else
        {
            MenuDraw.Text(text, MenuFont.Chakra, SwatchGap, x + width / 2, y, MenuDraw.Alpha(MenuDraw.White, alpha), MenuAlign.Center, 0, 28);
        }

        // Returns the width so callers can lay caps out in a row.
        return width;
    }

    /// <summary>
    /// Maps arrow glyphs to unit directions, with y growing downward so up is (0, -1); any other
    /// text yields null and is drawn as a label.
    /// </summary>
    private static (float X, float Y)? ArrowOf(string text) => text switch
    {
        "↑" => (0f, -1f),
        "↓" => (0f, 1f),
        "←" => (-1f, 0f),
        "→" => (1f, 0f),
        _ => null,
    };

    // A small arrow with a chevron tip pointing along the given direction.
    private static void Arrow(float centerX, float centerY, (float X, float Y) direction, Color color)
    {
        // The shaft runs 6 units either side of centre; each head stroke steps back 4 along the
        // direction and 4 to one side, e.g. direction (1, 0) sends strokes from the tip to (tipX -
        // 4, tipY ± 4).
        var (dx, dy) = direction;
        var tipX = centerX + dx * 6;
        var tipY = centerY + dy * 6;

        MenuDraw.Line(centerX - dx * 6, centerY - dy * 6, tipX, tipY, 1.6f, color, Graphics.GameBlendModes.Add);
        MenuDraw.Line(tipX, tipY, tipX - dx * 4 - dy * 4, tipY - dy * 4 + dx * 4, 1.6f, color, Graphics.GameBlendModes.Add);
        MenuDraw.Line(tipX, tipY, tipX - dx * 4 + dy * 4, tipY - dy * 4 - dx * 4, 1.6f, color, Graphics.GameBlendModes.Add);
    }

    // Chakra UPPERCASE 16px label.
    private static void Label(string text, float x, float y, float alpha, Color? color = null, float spacing = 0.18f)
    {
        // Without a colour the label uses Mist.
        const float LabelPx = 16;

        MenuDraw.Text(
            MenuDraw.Upper(text), MenuFont.Chakra, LabelPx,
            x, y, MenuDraw.Alpha(color ?? MenuDraw.Mist, alpha), MenuAlign.Left, spacing, LabelPx
        );
    }

    // Eyebrow: Chakra UPPERCASE 16px in KiLight with wide letter-spacing.
    private static void Kicker(string text, float x, float y, float alpha)
    {
        const float LabelPx = 16;

        MenuDraw.Text(
            MenuDraw.Upper(text), MenuFont.Chakra, LabelPx,
            x, y, MenuDraw.Alpha(MenuDraw.KiLight, alpha), MenuAlign.Left, 0.24f, LabelPx
        );
    }

    private static void KiBand(float x, float y, float width, float height, float alpha, long now, int phase = 0)
    {
        // A per-row slab of the band ramp, each row cut short along a noise front
        // that switches every 90ms, under a radial bloom. Fronts are lateral extents
        // at relative heights within the band.
        if (alpha <= 0.001f || BandRamp is not { } ramp)
        {
            return;
        }

        // Each front is a list of (lateral extent, relative height) keyframes, ordered by height
        // from 0 to 1.
        ReadOnlySpan<(float Value, float T)[]> fronts =
        [
            [(72, 0f), (40, 0.16f), (58, 0.30f), (4, 0.46f), (46, 0.60f), (20, 0.80f), (64, 1f)],
            [(64, 0f), (28, 0.12f), (52, 0.32f), (12, 0.52f), (50, 0.66f), (30, 0.86f), (70, 1f)],
            [(78, 0f), (46, 0.20f), (62, 0.34f), (0, 0.42f), (40, 0.58f), (16, 0.76f), (58, 1f)],
        ];

        // now / 90 advances once every 90 ms, and phase offsets the choice so several bands can
        // show different fronts at once.
        var front = fronts[(int)((now / 90 + phase) % fronts.Length)];

        // The bloom is optional and extends 30 units past each side and 34 above and below the
        // band.
        if (MenuTextures.Radial is { } bloom)
        {
            MenuDraw.Texture(bloom, x - 30, y - 34, width + 60, height + 68, MenuDraw.Rgba(255, 122, 26, 0.30f * alpha), Graphics.GameBlendModes.Add);
        }

        // One 1px device row per draw, slanted and shortened by the front's lateral extent.
        var renderer = MenuDraw.Renderer;
        var scale = MenuDraw.Scale;
        // One draw per device row, with at least one row even for tiny heights.
        var rows = Math.Max(1, (int)MathF.Round(height * scale));
        var originY = MathF.Round(y * scale);

        for (var row = 0; row < rows; row++)
        {
            // The row's centre as a fraction of band height, used both for the skew and for the
            // keyframe lookup.
            var rowDevice = (row + 0.5f) / rows;
            // Top rows shift right and bottom rows left by up to about 0.106 of the height, e.g.
            // about ±4.25 units for a 40-unit band.
            var skew = (0.5f - rowDevice) * height * 0.2126f;
            var lateral = 0f;

            // Finds the first keyframe at or below this row's fraction and interpolates linearly
            // from the previous one; e.g. fraction 0.08 in the first front lies halfway between 72
            // and 40, giving 56.
            for (var segment = 1; segment < front.Length; segment++)
            {
                if (rowDevice <= front[segment].T)
                {
                    var span = front[segment].T - front[segment - 1].T;
                    // A zero-length span is treated as the start of the segment instead of
                    // dividing by zero.
                    var local = span > 0 ? (rowDevice - front[segment - 1].T) / span : 0;

                    lateral = front[segment - 1].Value + (front[segment].Value - front[segment - 1].Value) * local;

                    break;
                }
            }

            float screenX = (x + skew) * scale;
            float width2 = (width - lateral) * scale;
            // The ramp is sampled only over the remaining width, so a shortened row loses its
            // bright end rather than compressing the gradient; e.g. width 200 and lateral 56 give
            // u0 183.6.
            float u0 = (width - lateral) / width * 255;

            renderer.DrawTexture(ramp, 0, 0, Math.Max(1, u0), 1, screenX, originY + row, width2, 1, MenuDraw.Alpha(Color.White, alpha), null, Graphics.GameBlendModes.Add);

            // A white-hot ridge along the top row.
            if (row == 0)
            {
                // The ridge shares the top row's skew and shortened width.
                MenuDraw.ScreenRect(screenX, originY, width2, 1, MenuDraw.Rgba(255, 255, 255, 0.40f * alpha), Graphics.GameBlendModes.Add);
            }
        }
    }
}
