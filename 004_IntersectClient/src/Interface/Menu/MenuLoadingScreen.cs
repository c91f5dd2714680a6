/*
 * Runs a timed full-screen loading overlay. Start arms it and records the time, callers poll
 * ReadyToEnter to feed destination changes and ask whether it may close, and Draw renders it each
 * frame from the MenuDraw clock. While waiting, progress eases toward 85%. After 900 ms the
 * current value is frozen and eased to full over 400 ms, and the overlay closes 450 ms later. Stop
 * closes it at once.
 */
using System;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Localization;

namespace Intersect.Client.Interface.Menu;

/// <summary>
/// Full-screen loading overlay shown between the menu and the game:
/// blurred painting, progress bar, loading tip.
/// </summary>
internal static class MenuLoadingScreen
{
    private static bool _active;

    private static long _startedAt = -2305843009213693952L;

    /// <summary>
    /// Negative until ReadyToEnter has passed the minimum display time.
    /// </summary>
    private static long _readyAt = -1;

    private static string _destination = string.Empty;

    private static long _destinationAt = -2305843009213693952L;

    private static float _progressAtReady;

    private static string _tip = string.Empty;

    private static long Now => MenuDraw.Maintenant;

    public static bool IsActive => _active;

    public static void Start(string destination, string tip)
    {
        _active = true;
        _startedAt = Now;
        _readyAt = -1;
        _destination = destination?.Trim() ?? string.Empty;
        // Resetting this makes (t − _destinationAt) / 400 clamp to 1, so the destination given to
        // Start shows at once. Only a later change fades in over 400 ms.
        _destinationAt = -2305843009213693952L;
        _tip = tip;
    }

    public static void Stop() => _active = false;

    /// <summary>
    /// Stays at 0 for the first 450 ms, then eases over 2600 ms. At 900 ms it gives 0.85 ×
    /// EaseOut(0.173) ≈ 0.369.
    /// </summary>
    private static float Waiting(long now) => 0.85f * MenuDraw.EaseOut((now - _startedAt - 450) / 2600f);

    private static float Progress(long now)
    {
        if (_readyAt >= 0)
        {
            // Eases from the frozen value to 1 over 400 ms.
            return MenuDraw.Lerp(_progressAtReady, 1f, MenuDraw.EaseOut((now - _readyAt) / 400f));
        }

        return Waiting(now);
    }

    /// <summary>
    /// Takes the destination name when it changes and reports whether the
    /// overlay may close: it stays at least 900 ms, then finishes the fill
    /// for another 450 ms before leaving.
    /// </summary>
    public static bool ReadyToEnter(string place)
    {
        if (!_active)
        {
            return true;
        }

        var now = Now;
        // A blank place is ignored, and the comparison is trimmed and ordinal, so only a real
        // change restarts the destination fade.
        if (!string.IsNullOrWhiteSpace(place) && !string.Equals(_destination, place.Trim(), StringComparison.Ordinal))
        {
            _destination = place.Trim();
            _destinationAt = now;
        }

        if (_readyAt < 0)
        {
            if (now - _startedAt < 900)
            {
                return false;
            }

            // Freezes the current waiting progress so the bar continues from where it is instead
            // of jumping.
            _progressAtReady = Waiting(now);
            _readyAt = now;
        }

        if (now - _readyAt < 450)
        {
            return false;
        }

        // Closes the overlay itself, so Draw stops rendering on the next frame.
        _active = false;
        return true;
    }

    public static void Draw()
    {
        if (!_active || MenuDraw.Renderer == null)
        {
            return;
        }

        var t = Now;
        MenuDraw.Begin();
        // The backdrop and all content fade in over the first 500 ms.
        var fade = MenuDraw.Clamp01((t - _startedAt) / 500f);
        var width = MenuDraw.Width;
        var height = MenuDraw.Height;
        MenuDraw.Rect(0, 0, width, height, MenuDraw.Rgba(5, 7, 12, fade));
        DrawPainting(fade);

        // The bar sits 150 units above the bottom, with 96-unit margins on both sides.
        var barY = height - 150f;
        var barX = 96f;
        var barWidth = width - 192f;
        var progress = MenuDraw.Clamp01(Progress(t));
        MenuDraw.Rect(barX, barY - 4f, barWidth, 4f, MenuDraw.Rgba(255, 255, 255, 0.10f * fade));
        if (progress > 0.001f)
        {
            if (MenuTextures.Radial is { } halo)
            {
                // The glow extends 14 units past each end of the filled part.
                MenuDraw.Texture(halo, barX - 14f, barY - 18f, barWidth * progress + 28f, 32f, MenuDraw.Rgba(255, 122, 26, 0.45f * fade), GameBlendModes.Add);
            }

            MenuDraw.HorizontalRamp(
                MenuTextures.Ramp("ki", (0f, MenuDraw.Ki), (1f, MenuDraw.KiLight)),
                barX,
                barY - 4f,
                barWidth * progress,
                4f,
                MenuDraw.Alpha(Color.White, fade)
            );
        }

        // The tip's 30.8-unit line box sits 42 units above the bar.
        var tipY = barY - 4f - 42f - 30.8f;
        MenuDraw.Text(_tip, MenuFont.ChakraMedium, 22f, barX, tipY, MenuDraw.Alpha(MenuDraw.Mist, fade), MenuAlign.Left, 0f, 30.8f);

        // Destination above the tip; the heading shrinks instead of
        // overflowing on long map names.
        var placeY = tipY - 18f - 132f;
        if (_destination.Length > 0)
        {
            var placeFade = fade * MenuDraw.Clamp01((t - _destinationAt) / 400f);
            var place = MenuDraw.Upper(_destination);
            var placeWidth = MenuDraw.Measure(place, MenuFont.Saira, 150f, 0.005f).Width;
            // Shrinks the heading proportionally to fit. For example, with a 1728-wide bar and a
            // 2400-wide measured name, it is drawn at 150 × 1728 / 2400 = 108.
            var placePx = placeWidth > barWidth ? 150f * barWidth / placeWidth : 150f;
            MenuDraw.Text(place, MenuFont.Saira, placePx, barX, placeY, MenuDraw.Alpha(MenuDraw.White, placeFade), MenuAlign.Left, 0.005f, 132f);
        }

        // A small letter-spaced label 24 units above the destination heading.
        MenuDraw.Text(MenuDraw.Upper(Strings.MenuScene.Destination), MenuFont.Chakra, 14f, barX, placeY - 24f, MenuDraw.Alpha(MenuDraw.KiLight, fade), MenuAlign.Left, 0.24f, 14f);

        MenuDraw.End();
    }

    private static void DrawPainting(float alpha)
    {
        var painting = MenuTextures.PaintingBlurredStrong;
        if (painting == null)
        {
            return;
        }

        // Cover-fitted with a 40px overscan on each side.
        var renderer = MenuDraw.Renderer;
        float width = renderer.ScreenWidth;
        float height = renderer.ScreenHeight;
        var overscan = 40f * MenuDraw.Scale;
        // Cover fit: the larger ratio fills both axes. A 1920×1080 painting on a 1920×1080 screen
        // scales by 1160/1080 ≈ 1.074 to about 2062×1160, centred 71 pixels off the sides and 40
        // off the top and bottom.
        var scale = MathF.Max((width + overscan * 2f) / painting.Width, (height + overscan * 2f) / painting.Height);
        var drawWidth = painting.Width * scale;
        var drawHeight = painting.Height * scale;
        // Darkens the painting, and its alpha follows the overlay fade.
        var tint = new Color((int)(255f * alpha), 89, 89, 89);
        renderer.DrawTexture(painting, 0, 0, painting.Width, painting.Height, (width - drawWidth) / 2f, (height - drawHeight) / 2f, drawWidth, drawHeight, tint, null, GameBlendModes.Add);
    }
}
