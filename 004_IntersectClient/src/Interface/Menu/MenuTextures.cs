/*
 * Builds the menu's procedural textures from per-pixel functions and caches each one on first use.
 * It also derives blurred and prepared copies from the background painting and the logo. Every
 * generated texture passes through Build, which evaluates a pixel callback in row-major order into
 * an RGBA byte array and hands it to MenuDraw.Renderer; the lazy properties and the Ramps
 * dictionary keep each texture from being rebuilt. EnsureSourceTextures reads the painting and
 * logo pixels back from the renderer and feeds them to BuildBlur and BuildLogo. The blurred
 * paintings, Logo, LogoSweep and LogoEdges stay empty until that succeeds. Callbacks give colour
 * as 0-255 integers and alpha as 0-1.
 */
namespace Intersect.Client.Interface.Menu;

using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Configuration;

using TextureType = Intersect.Client.Framework.Content.TextureType;

/// <summary>
/// Textures for the menu: radial glows, rings, rays, mist, grain, a weather icon and multi-stop colour ramps, built
/// from pixel data, plus blurred copies of the background painting and a prepared logo with its light sweep.
/// </summary>
/// <remarks>
/// The origin-centred radials are reusable: draw one at any scale and it fills an ellipse that fades to transparent.
/// </remarks>
internal static class MenuTextures
{
    /// <summary>
    /// Design size the logo is resampled to; sweep frames are exactly half of it, 450x225.
    /// </summary>
    public const int LogoWidth = 900;
    public const int LogoHeight = 450;
    /// <summary>
    /// Sixteen frames at eight per row make a sheet of two rows, 3600x450 pixels.
    /// </summary>
    public const int SweepFrames = 16;
    public const int SweepColumns = 8;
    public const int SweepFrameWidth = 450;
    public const int SweepFrameHeight = 225;

    private static IGameTexture? _radial;
    private static IGameTexture? _ring;
    private static IGameTexture? _ray;
    private static IGameTexture? _mist;
    private static IGameTexture? _noise;
    private static IGameTexture? _weather;

    /// <summary>
    /// Shared by Ramp and RampVertical; the "v:" prefix on vertical keys keeps them apart from
    /// horizontal ramps with the same name.
    /// </summary>
    private static readonly Dictionary<string, IGameTexture?> Ramps = [];

    /// <summary>
    /// Points along the logo's outer contour, in logo pixels: opaque samples, taken every third pixel, that have
    /// empty space six pixels away in some direction.
    /// </summary>
    public static IReadOnlyList<(int X, int Y)> LogoEdges { get; private set; } = [];

    public static IGameTexture Painting => GameContentManager.Current.GetTexture(TextureType.Gui, PaintingName);

    /// <summary>
    /// Falls back to background.png when the configured list is null or empty; only the first entry
    /// is ever used.
    /// </summary>
    public static string PaintingName => ClientConfiguration.Instance.MenuBackground is { Count: > 0 } a
        ? a[0]
        : "background.png";

    public static IGameTexture? PaintingBlurredStrong { get; private set; }
    public static IGameTexture? PaintingBlurredSoft { get; private set; }
    public static IGameTexture? Logo { get; private set; }

    /// <summary>
    /// The logo's shape lit by a white diagonal band that moves across it, as half-size frames packed eight to a row.
    /// </summary>
    public static IGameTexture? LogoSweep { get; private set; }
    /// <summary>
    /// Stays null until the painting is read back; EnsureSourceTextures uses its null state to
    /// decide whether the painting still needs building.
    /// </summary>
    public static byte[]? PaintingPixels { get; private set; }
    public static int PaintingPixelWidth { get; private set; }
    public static int PaintingPixelHeight { get; private set; }

    /// <summary>
    /// Distance is normalised so the edge midpoints sit at 1, then 1 - distance is smoothstepped
    /// with a²(3-2a): alpha is near 1 at the centre, 0.5 at distance 0.5, and 0 from the inscribed
    /// circle outward, so the corners are empty.
    /// </summary>
    public static IGameTexture Radial => _radial ??= Build("menu:radial", 128, 128, (x, y) =>
    {
        var distance = MathF.Sqrt(Sq((x + 0.5f) / 64f - 1f) + Sq((y + 0.5f) / 64f - 1f));
        var a = MathF.Max(0f, 1f - distance);
        return (255, 255, 255, a * a * (3f - 2f * a));
    });

    /// <summary>
    /// A ring: transparent in the middle, rising toward the edge.
    /// </summary>
    public static IGameTexture Ring => _ring ??= Build("menu:ring", 128, 128, (x, y) =>
    {
        var distance = MathF.Sqrt(Sq((x + 0.5f) / 64f - 1f) + Sq((y + 0.5f) / 64f - 1f));
        // Alpha is 0 inside distance 0.42 and climbs quadratically to 1 at the inscribed circle;
        // distance 0.71 gives p 0.5 and alpha 0.25, and corners past distance 1 stay fully opaque.
        var p = MathF.Min(Math.Clamp((distance - 0.42f) / 0.58f, 0f, 1f), 1f);
        return (255, 255, 255, p * p);
    });

    /// <summary>
    /// Long rays: bright at the inner (x=0) end, feathered laterally, fading out along the length.
    /// </summary>
    public static IGameTexture Ray => _ray ??= Build("menu:ray", 512, 64, (x, y) =>
    {
        var along = (x + 0.5f) / 512f;
        // The taper widens from a thread at the inner end.
        var halfWidth = 0.04f + 0.96f * along;
        var lateral = MathF.Abs((y + 0.5f) / 32f - 1f);
        // The feather is 35% of the half-width but never under 0.02, so the thin inner end still
        // gets a soft edge; at along 0.5 the half-width is 0.52 and alpha is full within about
        // 0.34 of the centre line.
        var across = Math.Clamp((halfWidth - lateral) / MathF.Max(0.02f, halfWidth * 0.35f), 0f, 1f);
        // Falls linearly from 1 to 0.45 over the first 30% of the length, then from 0.45 to 0 at
        // the far end; both pieces meet at 0.45, so there is no step.
        var fade = along < 0.3f ? 1f - 0.55f * (along / 0.3f) : 0.45f * (1f - (along - 0.3f) / 0.7f);
        return (255, 255, 255, across * fade);
    });

    public static IGameTexture Mist => _mist ??= Build("menu:mist", 512, 48, (x, y) =>
    {
        // Dividing x by 256 and y by 24 makes one normalised distance describe a flat ellipse
        // filling the 512x48 texture.
        var dx = (x + 0.5f) / 256f - 1f;
        var dy = (y + 0.5f) / 24f - 1f;
        var d = MathF.Sqrt(dx * dx + dy * dy);
        var e = MathF.Min(MathF.Max(0f, 1f - d), 1f);
        // Inside d 0.55 alpha falls from 0.9 to 0.35; beyond it 0.35 * e / 0.45 starts at 0.35 (e
        // is 0.45 there) and reaches 0 at d 1.
        return (255, 255, 255, d < 0.55f ? 0.9f - 0.55f * (d / 0.55f) : 0.35f * (e / 0.45f));
    });

    /// <summary>
    /// Fine grain for the whole screen. Mid-grey so it lifts and pulls rather than just blackening.
    /// </summary>
    public static IGameTexture Noise => _noise ??= BuildNoise();

    /// <summary>
    /// The weather report's sun-behind-cloud, at 32px.
    /// </summary>
    public static IGameTexture WeatherIcon => _weather ??= BuildWeatherIcon();

    /// <summary>A multi-stop linear ramp (position 0-1, colour) — cached by key and drawn stretched.</summary>
    public static IGameTexture Ramp(string key, params (float Position, Color Color)[] stops)
    {
        // The cache is checked before stops are used, so a later call with the same key gets the
        // first texture whatever its stops.
        if (Ramps.TryGetValue(key, out var cached))
        {
            return cached!;
        }

        const int width = 256;
        // Stops must be non-empty and sorted by position. A single stop gives a flat colour;
        // positions before the first stop take its colour and positions after the last take the
        // last colour.
        var texture = Build($"menu:ramp:{key}", width, 1, (x, _) =>
        {
            var position = (x + 0.5f) / width;
            var i = 0;

            // Finds the segment holding this position, never passing the last pair. With stops at
            // 0, 0.5 and 1, x 192 samples 0.752, which passes 0.5, so i becomes 1 and t = (0.752 -
            // 0.5) / 0.5 ≈ 0.50 between the second and third colours.
            while (i < stops.Length - 2 && position > stops[i + 1].Position)
            {
                i++;
            }

            var (fromPosition, from) = stops[i];
            var (toPosition, to) = stops[Math.Min(i + 1, stops.Length - 1)];
            // Stops at the same position give t 0, which avoids dividing by zero and keeps the
            // from colour.
            var t = toPosition > fromPosition ? Math.Clamp((position - fromPosition) / (toPosition - fromPosition), 0f, 1f) : 0f;

            // Alpha is divided by 255 because Build takes 0-1 alpha while colour stays 0-255.
            return (
                (int)(from.R + (to.R - from.R) * t),
                (int)(from.G + (to.G - from.G) * t),
                (int)(from.B + (to.B - from.B) * t),
                (from.A + (to.A - from.A) * t) / 255f
            );
        });

        Ramps[key] = texture;

        return texture;
    }

    /// <summary>Vertical ramp, for fades that run up or down the screen.</summary>
    public static IGameTexture RampVertical(string key, params (float Position, Color Color)[] stops)
    {
        var cacheKey = "v:" + key;
        if (Ramps.TryGetValue(cacheKey, out var cached))
        {
            return cached!;
        }

        const int height = 256;
        // Same interpolation as Ramp, run down a 1x256 column instead of across a row.
        var texture = Build($"menu:ramp:{cacheKey}", 1, height, (_, y) =>
        {
            var position = (y + 0.5f) / height;
            var i = 0;

            while (i < stops.Length - 2 && position > stops[i + 1].Position)
            {
                i++;
            }

            var (fromPosition, from) = stops[i];
            var (toPosition, to) = stops[Math.Min(i + 1, stops.Length - 1)];
            var t = toPosition > fromPosition ? Math.Clamp((position - fromPosition) / (toPosition - fromPosition), 0f, 1f) : 0f;

            return (
                (int)(from.R + (to.R - from.R) * t),
                (int)(from.G + (to.G - from.G) * t),
                (int)(from.B + (to.B - from.B) * t),
                (from.A + (to.A - from.A) * t) / 255f
            );
        });

        Ramps[cacheKey] = texture;

        return texture;
    }

    /// <summary>
    /// Each source is read once; a failed read leaves its result null so the next call tries again.
    /// Returns true only once both the painting and the logo are built.
    /// </summary>
    public static bool EnsureSourceTextures()
    {
        var renderer = MenuDraw.Renderer;

        if (PaintingPixels == null && Painting is { } painting &&
            renderer.TryReadPixels(painting, out var pixels, out var width, out var height))
        {
            PaintingPixels = pixels;
            PaintingPixelWidth = width;
            PaintingPixelHeight = height;

            // Strong uses quarter size, radius 3 and three passes; soft uses third size, radius 2
            // and two passes, so it keeps more detail. A 1920x1080 painting yields 480x270 and
            // 640x360.
            PaintingBlurredStrong = BuildBlur("menu:painting:strong", pixels, width, height, factor: 4, radius: 3, passes: 3);
            PaintingBlurredSoft = BuildBlur("menu:painting:soft", pixels, width, height, factor: 3, radius: 2, passes: 2);
        }

        if (Logo == null &&
            GameContentManager.Current.GetTexture(TextureType.Gui, "logo.png") is { } logo &&
            renderer.TryReadPixels(logo, out var logoPixels, out var logoWidth, out var logoHeight))
        {
            BuildLogo(logoPixels, logoWidth, logoHeight);
        }

        return PaintingPixels != null && Logo != null;
    }

    private static float Sq(float value) => value * value;

    /// <summary>
    /// Calls pixel once per pixel in row-major order, so a stateful callback such as the noise
    /// generator always sees the same sequence. Colour is clamped to 0-255, and alpha (0-1) is
    /// scaled and clamped to a byte, filling a packed buffer of width*height*4 bytes.
    /// </summary>
    private static IGameTexture Build(string name, int width, int height, Func<int, int, (int R, int G, int B, float A)> pixel)
    {
        var rgba = new byte[width * height * 4];

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var (r, g, b, a) = pixel(x, y);
                var i = (y * width + x) * 4;
                rgba[i] = (byte)Math.Clamp(r, 0, 255);
                rgba[i + 1] = (byte)Math.Clamp(g, 0, 255);
                rgba[i + 2] = (byte)Math.Clamp(b, 0, 255);
                rgba[i + 3] = (byte)Math.Clamp(a * 255f, 0f, 255f);
            }
        }

        return MenuDraw.Renderer.CreateTextureFromPixels(name, width, height, rgba);
    }

    private static IGameTexture BuildNoise()
    {
        // A fixed seed gives the same grain on every build; after truncation values span 81 to 175
        // around 128, all at full alpha.
        var random = new Random(761);

        return Build("menu:noise", 256, 256, (_, _) =>
        {
            var v = 128 + (int)((random.NextDouble() - 0.5) * 96);

            return (v, v, v, 1f);
        });
    }

    private static IGameTexture BuildBlur(string name, byte[] source, int width, int height, int factor, int radius, int passes)
    {
        // Target size is floored and never below 1; width 1921 with factor 4 gives 480, so the
        // last source column is dropped.
        var targetWidth = Math.Max(1, width / factor);
        var targetHeight = Math.Max(1, height / factor);
        // Channels stay as floats between passes so repeated blurring does not pile up byte
        // rounding.
        var channels = new float[4][];

        for (var c = 0; c < 4; c++)
        {
            channels[c] = new float[targetWidth * targetHeight];
        }

        // Downsample by box-averaging the factor x factor source pixels under each target pixel.
        for (var ty = 0; ty < targetHeight; ty++)
        {
            for (var tx = 0; tx < targetWidth; tx++)
            {
                float r = 0, g = 0, b = 0, a = 0;
                var count = 0;

                for (var sy = 0; sy < factor; sy++)
                {
                    for (var sx = 0; sx < factor; sx++)
                    {
                        // Clamping only matters when the source is smaller than factor, where the
                        // single target pixel repeats the last row or column; count is always
                        // factor squared.
                        var px = Math.Min(width - 1, tx * factor + sx);
                        var py = Math.Min(height - 1, ty * factor + sy);
                        var i = (py * width + px) * 4;
                        r += source[i];
                        g += source[i + 1];
                        b += source[i + 2];
                        a += source[i + 3];
                        count++;
                    }
                }

                var t = ty * targetWidth + tx;
                channels[0][t] = r / count;
                channels[1][t] = g / count;
                channels[2][t] = b / count;
                channels[3][t] = a / count;
            }
        }

        // Separable box blur, repeated for the given number of passes.
        var scratch = new float[targetWidth * targetHeight];

        // Each pass blurs rows into scratch, then columns back into the channel, so the data is in
        // channels after every pass; repeated box passes give a smoother, roughly Gaussian
        // falloff.
        for (var pass = 0; pass < passes; pass++)
        {
            foreach (var channel in channels)
            {
                BoxBlur(channel, scratch, targetWidth, targetHeight, radius, horizontal: true);
                BoxBlur(scratch, channel, targetWidth, targetHeight, radius, horizontal: false);
            }
        }

        var rgba = new byte[targetWidth * targetHeight * 4];

        for (var i = 0; i < targetWidth * targetHeight; i++)
        {
            for (var c = 0; c < 4; c++)
            {
                rgba[i * 4 + c] = (byte)Math.Clamp(channels[c][i], 0f, 255f);
            }
        }

        return MenuDraw.Renderer.CreateTextureFromPixels(name, targetWidth, targetHeight, rgba);
    }

    /// <summary>
    /// Keeps a running window sum, updated by one entering and one leaving sample per step, so cost
    /// does not grow with radius. Samples past either end are clamped to the end value and counted,
    /// so dividing by the full window keeps the mean right at edges. Source and target must be
    /// different arrays.
    /// </summary>
    private static void BoxBlur(float[] source, float[] target, int width, int height, int radius, bool horizontal)
    {
        var length = horizontal ? width : height;
        var lines = horizontal ? height : width;
        var window = radius * 2 + 1;

        for (var line = 0; line < lines; line++)
        {
            float Index(int along) => horizontal ? source[line * width + along] : source[along * width + line];
            void Write(int along, float value)
            {
                if (horizontal) target[line * width + along] = value;
                else target[along * width + line] = value;
            }

            float sum = 0;
            // Primes the window for position 0; with radius 2 the sum is 3*s0 + s1 + s2, the extra
            // s0 terms coming from clamped negative indices.
            for (var k = -radius; k <= radius; k++) sum += Index(Math.Clamp(k, 0, length - 1));

            for (var along = 0; along < length; along++)
            {
                Write(along, sum / window);
                // After writing position along, the window moves to along+1: add the sample
                // radius+1 ahead and drop the one radius behind, both clamped.
                sum += Index(Math.Min(length - 1, along + radius + 1)) - Index(Math.Max(0, along - radius));
            }
        }
    }

    private static void BuildLogo(byte[] source, int width, int height)
    {
        // Resample the logo to its 900x450 design size, averaging every source pixel under each target pixel with
        // alpha-weighted colour.
        var logo = new byte[LogoWidth * LogoHeight * 4];
        // Scale is source pixels per logo pixel. An 1800x900 source gives 2, so each logo pixel
        // averages a 2x2 block; a smaller source gives a scale under 1, and Math.Max keeps at
        // least one source pixel per target.
        var scaleX = width / (float)LogoWidth;
        var scaleY = height / (float)LogoHeight;

        for (var y = 0; y < LogoHeight; y++)
        {
            for (var x = 0; x < LogoWidth; x++)
            {
                var x0 = (int)(x * scaleX);
                var y0 = (int)(y * scaleY);
                var x1 = Math.Min(width, Math.Max(x0 + 1, (int)((x + 1) * scaleX)));
                var y1 = Math.Min(height, Math.Max(y0 + 1, (int)((y + 1) * scaleY)));

                float r = 0, g = 0, b = 0, a = 0;
                var count = 0;

                for (var sy = y0; sy < y1; sy++)
                {
                    for (var sx = x0; sx < x1; sx++)
                    {
                        var i = (sy * width + sx) * 4;
                        var alpha = source[i + 3];
                        // Colour is weighted by alpha and later divided by total alpha, so
                        // transparent source pixels add no colour and cannot darken edges.
                        r += source[i] * alpha;
                        g += source[i + 1] * alpha;
                        b += source[i + 2] * alpha;
                        a += alpha;
                        count++;
                    }
                }

                var o = (y * LogoWidth + x) * 4;

                // Fully transparent targets keep RGB 0 here; BleedColors fills them afterwards.
                if (a > 0)
                {
                    logo[o] = (byte)(r / a);
                    logo[o + 1] = (byte)(g / a);
                    logo[o + 2] = (byte)(b / a);
                }

                // Alpha is the average coverage of the source pixels this one covers.
                logo[o + 3] = (byte)(a / count);
            }
        }

        // Bleed colour outward across empty pixels so colour filtering never turns cut-out edges dark.
        BleedColors(logo, LogoWidth, LogoHeight);
        Logo = MenuDraw.Renderer.CreateTextureFromPixels("menu:logo", LogoWidth, LogoHeight, logo);

        // The sweep: a white diagonal band moving across the logo, sampled at half size and masked by the logo's
        // own alpha, one frame per cell with eight cells to a row.
        var sweepRows = (SweepFrames + SweepColumns - 1) / SweepColumns;
        var sweepWidth = SweepColumns * SweepFrameWidth;
        var sweepHeight = sweepRows * SweepFrameHeight;
        var sweep = new byte[sweepWidth * sweepHeight * 4];

        for (var frame = 0; frame < SweepFrames; frame++)
        {
            // The band's position runs from -300 at frame 0 to 1200 at frame 15, in steps of 100
            // logo pixels.
            var position = -300f + frame / 15f * 1500f;
            var frameX = frame % SweepColumns * SweepFrameWidth;
            var frameY = frame / SweepColumns * SweepFrameHeight;

            for (var y = 0; y < SweepFrameHeight; y++)
            {
                for (var x = 0; x < SweepFrameWidth; x++)
                {
                    // Half-size frames take every second logo pixel directly, without averaging.
                    var logoX = x * 2;
                    var logoY = y * 2;
                    var coverage = logo[(logoY * LogoWidth + logoX) * 4 + 3] / 255f;
                    // Band runs 0-1 across a diagonal stripe: on the top row it spans logo x from
                    // position - 90 to position + 170, shifting left two pixels for every three
                    // rows down. At frame 0 the stripe lies wholly left of the logo, so that frame
                    // is empty.
                    var band = ((logoX - (position - 90f)) * 180f + logoY * 120) / 46800f;
                    // A tent profile peaking at 0.55 in the middle of the band and falling to 0 at
                    // both edges.
                    var glow = band > 0f && band < 1f ? 0.55f * (1f - MathF.Abs(band * 2f - 1f)) : 0f;

                    var i = ((frameY + y) * sweepWidth + frameX + x) * 4;
                    sweep[i] = 255;
                    sweep[i + 1] = 255;
                    sweep[i + 2] = 255;
                    // RGB is white everywhere; only alpha, glow times logo coverage, shapes the
                    // light.
                    sweep[i + 3] = (byte)(255f * glow * coverage);
                }
            }
        }

        LogoSweep = MenuDraw.Renderer.CreateTextureFromPixels(
            "menu:logo:sweep",
            sweepWidth,
            sweepHeight,
            sweep
        );

        // Outer contour points: opaque samples with clearly empty space six pixels away along an axis.
        byte AlphaAt(int dx, int dy) => dy < 0 || dx < 0 || dy >= LogoHeight || dx >= LogoWidth
            ? (byte)0
            : logo[(dy * LogoWidth + dx) * 4 + 3];

        // Positions outside the logo read as alpha 0, so opaque samples within six pixels of the
        // border count as edges.
        var edges = new List<(int X, int Y)>();

        // Sampling every third pixel from 2 keeps the point count down; a sample counts as opaque
        // above alpha 170 and a neighbour as empty below 20.
        for (var y = 2; y < LogoHeight - 2; y += 3)
        {
            for (var x = 2; x < LogoWidth - 2; x += 3)
            {
                if (AlphaAt(x, y) <= 170)
                {
                    continue;
                }

                if (AlphaAt(x + 6, y) < 20 || AlphaAt(x - 6, y) < 20 || AlphaAt(x, y + 6) < 20 || AlphaAt(x, y - 6) < 20)
                {
                    edges.Add((x, y));
                }
            }
        }

        LogoEdges = edges;
    }

    /// <summary>
    /// Bleeds coloured pixels' colours out into neighbouring empty pixels, so eroded cut-out edges filter as the
    /// right hue instead of black.
    /// </summary>
    private static void BleedColors(byte[] rgba, int width, int height)
    {
        // Four passes, each reaching one pixel further, carry colour up to four pixels beyond the
        // coloured area.
        for (var pass = 0; pass < 4; pass++)
        {
            // Reading from a snapshot makes each pass grow exactly one ring, whatever the scan
            // order.
            var source = (byte[])rgba.Clone();

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var i = (y * width + x) * 4;
                    // Only pixels with zero alpha and zero RGB are filled; once a pixel receives
                    // colour, later passes treat it as coloured, both as a neighbour and as
                    // already done.
                    if (source[i + 3] != 0 || (source[i] | source[i + 1] | source[i + 2]) != 0)
                    {
                        continue;
                    }

                    int r = 0, g = 0, b = 0, hits = 0;

                    for (var dy = -1; dy <= 1; dy++)
                    {
                        for (var dx = -1; dx <= 1; dx++)
                        {
                            var nx = x + dx;
                            var ny = y + dy;
                            if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                            {
                                continue;
                            }

                            var j = (ny * width + nx) * 4;
                            if (source[j + 3] == 0 && (source[j] | source[j + 1] | source[j + 2]) == 0)
                            {
                                continue;
                            }

                            r += source[j];
                            g += source[j + 1];
                            b += source[j + 2];
                            hits++;
                        }
                    }

                    // Colour is the mean of the coloured 8-neighbours; alpha is left alone, so
                    // bled pixels stay invisible and only affect filtering.
                    if (hits > 0)
                    {
                        rgba[i] = (byte)(r / hits);
                        rgba[i + 1] = (byte)(g / hits);
                        rgba[i + 2] = (byte)(b / hits);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The weather report's icon: a sun with short rays behind a rain cloud, drawn pixel by pixel with a dark
    /// one-pixel outline.
    /// </summary>
    private static IGameTexture BuildWeatherIcon()
    {
        // Null means transparent. Later Paint calls overwrite earlier ones, so the cloud covers
        // part of the sun and the outline goes on last.
        var opaque = new Color?[32 * 32];

        void Paint(int x, int y, Color color)
        {
            if (x is >= 0 and < 32 && y is >= 0 and < 32)
            {
                opaque[y * 32 + x] = color;
            }
        }

        (int R, int G, int B, float A) Pixel(int x, int y)
        {
            var color = opaque[y * 32 + x];

            // Any painted pixel is fully opaque; only the colour's R, G and B are used.
            return color == null ? (0, 0, 0, 0f) : (color.R, color.G, color.B, 1f);
        }

        // The orb: lit from the upper left.
        var orb = new Color[]
        {
            new(255, 255, 242, 184),
            new(255, 255, 211, 106),
            new(255, 255, 172, 82),
            new(255, 255, 122, 26),
            new(255, 200, 82, 8),
        };

        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                // The orb is centred at (12, 12) with radius 6.4.
                var d = MathF.Sqrt(Sq(x + 0.5f - 12) + Sq(y + 0.5f - 12));

                if (d <= 6.4f)
                {
                    // Shade index grows toward the lower right and with distance from the centre,
                    // then rounds into the five-entry palette. At (7, 7): -10/7 + 6.36/5 + 1 ≈
                    // 0.84, entry 1; at (16, 16): 8/7 + 1.27 + 1 ≈ 3.42, entry 3.
                    Paint(x, y, orb[(int)MathF.Round(Math.Clamp((x - 12 + y - 12) / 7f + d / 5f + 1f, 0f, 4f))]);
                }
            }
        }

        var gold = orb[1];

        // Short rays around the orb.
        foreach (var (cx, cy) in new (float X, float Y)[]
        {
            (0f, -1f),
            (-1f, 0f),
            (-0.71f, -0.71f),
            (0.71f, -0.71f),
            (-0.71f, 0.71f),
        })
        {
            // Each direction steps outward from radius 8.6 in one-pixel increments, leaving a gap
            // beyond the orb's 6.4 edge; the five directions skip right, down and down-right,
            // where the cloud sits.
            for (var a = 8.6f; a <= 10.6f; a += 1f)
            {
                Paint((int)MathF.Floor(12 + cx * a), (int)MathF.Floor(12 + cy * a), gold);
            }
        }

        // The cloud is the union of three circles (centre x, centre y, radius) and a rectangle
        // spanning x 12-30, y 21-25 that flattens the base.
        bool Cloud(int x, int y) =>
            new[] { (16f, 21f, 5.2f), (22.5f, 17.5f, 6.2f), (27.5f, 21.5f, 4.3f) }.Any(
                z => MathF.Sqrt(Sq(x + 0.5f - z.Item1) + Sq(y + 0.5f - z.Item2)) <= z.Item3
            ) || (x is >= 12 and <= 30 && y is >= 21 and <= 25);

        // The cloud: white at the top, darkening toward its base.
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                if (!Cloud(x, y))
                {
                    continue;
                }

                // Four shading bands by row: below 16, 16-19, 20-23, and 24 or more.
                Paint(x, y, y < 16
                    ? new Color(255, 255, 255, 255)
                    : y < 20 ? new Color(255, 238, 243, 251) : y < 24 ? new Color(255, 211, 221, 236) : new Color(255, 167, 182, 205));
            }
        }

        // Rain under the cloud: three drops, two pixels each.
        foreach (var (x, y) in new[] { (15, 28), (20, 29), (25, 28) })
        {
            // Each drop is a light pixel above a darker one.
            Paint(x, y, new Color(255, 156, 196, 255));
            Paint(x, y + 1, new Color(255, 64, 132, 255));
        }

        // One pixel of ink around the icon, for its edges to read against any background.
        var ink = new Color(255, 3, 5, 42);
        // Snapshot taken before outlining, so ink pixels do not spread further and the outline
        // stays one pixel wide; only the four axis neighbours count.
        var filled = opaque.Select(p => p != null).ToArray();

        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                var i = y * 32 + x;

                if (filled[i])
                {
                    continue;
                }

                if ((x > 0 && filled[i - 1]) || (x < 31 && filled[i + 1]) || (y > 0 && filled[i - 32]) || (y < 31 && filled[i + 32]))
                {
                    opaque[i] = ink;
                }
            }
        }

        return Build("menu:weather", 32, 32, Pixel);
    }
}
