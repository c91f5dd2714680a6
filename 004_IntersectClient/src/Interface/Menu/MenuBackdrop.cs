/*
 * Draws the animated main-menu background from a painting and renders a blurred copy of it into
 * the shared glass target. Every frame, CurrentFrame works out one placement: cover-fit, a slow
 * zoom, drift, mouse parallax and a short shake. The painting, the sun effects, mist, birds,
 * glints and the eye are all drawn through that placement so they stay aligned. Analyze runs once
 * per process. It scans the painting's pixels to find the sun, the glint spots and the eye, and
 * stores them in static fields that every instance shares. Update should run before Draw so the
 * camera offset is current.
 */
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Interface.Menu;

/// <summary>
/// The night garden behind the glass.
/// </summary>
/// <remarks>
/// Layered composition: the painting, then slow drift, godrays, warm sun glow, mist, birds, glints and a hair of
/// camera parallax, then the veils that keep the art's own values, a vignette and grain. Moonlit surfaces shimmer
/// and the far wing keeps a sentinel eye. Besides simple textures there is the one buffer that holds the blurred
/// background: the glass plate.
/// </remarks>
internal sealed class MenuBackdrop
{

    /// <summary>
    /// Base tint for the veil ramps. Rgba changes only its alpha.
    /// </summary>
    private static readonly Color Veil = new(255, 8, 12, 26);

    /// <summary>
    /// Set before the scan starts, so Analyze runs at most once even when it finds no sun or eye.
    /// </summary>
    private static bool _analyzed;

    /// <summary>
    /// Sun position in painting texels. This default is kept unless Analyze finds more than 20
    /// bright samples.
    /// </summary>
    private static (float x, float y) _sun = (283, 625);

    /// <summary>
    /// Centroid of the eye in texels. It stays null when too few strongly red pixels are found, and
    /// then the eye is not drawn.
    /// </summary>
    private static (float x, float y)? _eye;

    private static readonly List<Glint> Glints = [];

    /// <summary>
    /// Pixel offsets for the three flap poses of a bird. Each entry becomes one square of birdScale
    /// stage units.
    /// </summary>
    private static readonly (int dx, int dy)[][] Wings =
    [
        [(-4, -3), (-3, -2), (-2, -1), (-1, 0), (0, 0), (1, 0), (2, -1), (3, -2), (4, -3)],
        [(-4, -1), (-3, -1), (-2, 0), (-1, 0), (0, 0), (1, 0), (2, 0), (3, -1), (4, -1)],
        [(-4, 1), (-3, 1), (-2, 0), (-1, 0), (0, 0), (1, 0), (2, 0), (3, 1), (4, 1)],
    ];

    /// <summary>
    /// Mist sprite size in 1920x1080 stage units. Frame.Unit converts these to screen pixels.
    /// </summary>
    private const float MistWidth = 1600f;

    private const float MistHeight = 110f;

    private readonly (float angle, float length, float width, float alpha, float bob, float offset)[] _rays;

    /// <summary>
    /// Each layer holds: centre y in stage units, drift speed in stage units per second, alpha, and
    /// a starting offset along the 3600-unit loop.
    /// </summary>
    private readonly (float y, float speed, float alpha, float phase)[] _mists =
    [
        (615, 9, 0.09f, 0),
        (668, 14, 0.07f, 1300),
        (722, 6, 0.05f, 2500),
    ];

    /// <summary>
    /// Each bird holds: y in stage units, crossing period in seconds, time offset, pixel scale, and
    /// flap phase in seconds.
    /// </summary>
    private readonly (float y, float period, float offset, float scale, float phase)[] _birds =
    [
        (330, 46, 4, 3, 0),
        (372, 54, 12, 2, 0.35f),
        (268, 63, 38, 2, 0.8f),
    ];

    /// <summary>
    /// The default sits far in the past, so the intro zoom has already settled. Dividing by 4 keeps
    /// now - IntroStart from overflowing.
    /// </summary>
    public long IntroStart { get; set; } = long.MinValue / 4;

    public MenuBackdrop()
    {
        // Nine fixed angles in degrees, converted to radians. Modulo patterns vary each ray's size
        // without randomness. For i = 1: length 0.7 + 37 % 5 / 10 = 0.9, width 0.5 + 53 % 7 / 10 =
        // 0.9, alpha 0.035 + 29 % 4 / 100 = 0.045.
        _rays = new float[] { -168, -150, -129, -108, -87, -66, -45, -27, -12 }
            .Select((degrees, i) => (degrees * MathF.PI / 180, length: 0.7f + i * 37 % 5 / 10f, width: 0.5f + i * 53 % 7 / 10f, alpha: 0.035f + i * 29 % 4 / 100f, bob: 0.11f + i * 0.013f, offset: i * 1.7f))
            .ToArray();
    }

    /// <summary>
    /// The camera eases toward the target in Update. Both are parallax offsets in menu units,
    /// scaled by MenuDraw.Scale in CurrentFrame.
    /// </summary>
    private float _cameraX;
    private float _cameraY;
    private float _cameraTargetX;
    private float _cameraTargetY;
    /// <summary>
    /// Time of the last Shake. Like IntroStart, it starts far in the past so no shake plays at
    /// first.
    /// </summary>
    private long _shakeAt = long.MinValue / 4;
    /// <summary>
    /// Grain tile offsets, re-rolled at most once per 70 ms by DrawGrain.
    /// </summary>
    private long _grainAt;
    private int _grainX;
    private int _grainY;
    private readonly Random _random = new();

    /// <param name="now">Current menu time in milliseconds.</param>
    public void Shake(long now) => _shakeAt = now;

    public void Update(float dt, float mouseX, float mouseY, bool mouseInside)
    {
        // The camera moves opposite the mouse. A pointer at the right edge gives -16, the centre
        // gives 0, and outside the menu the target returns to 0.
        _cameraTargetX = mouseInside ? -(mouseX - MenuDraw.Width / 2f) / (MenuDraw.Width / 2f) * 16 : 0;
        _cameraTargetY = mouseInside ? -(mouseY - MenuDraw.Height / 2f) / (MenuDraw.Height / 2f) * 9 : 0;
        // Rate 3.5 smooths the parallax over time. It does not jump straight to the target.
        _cameraX = MenuDraw.Approach(_cameraX, _cameraTargetX, dt, 3.5f);
        _cameraY = MenuDraw.Approach(_cameraY, _cameraTargetY, dt, 3.5f);
    }

    /// <remarks>
    ///     One frame's placement of the painting on screen. Texel coordinates are in texels of the painting.
    /// </remarks>
    private readonly record struct Frame(float Scale, float OriginX, float OriginY, float OffsetX, float OffsetY, float Cover, float Left, float Top, float StageToTexel)
    {

        /// <summary>
        /// Cover-fits the texel onto the screen, then scales about (OriginX, OriginY) and adds the
        /// drift offset. Example: a 1920x1080 painting on a 1920x1080 screen with Scale 1.075 maps
        /// texel 0 to 960 - 960 * 1.075 = -72. The zoom hides the edges while drifting.
        /// </summary>
        public float X(float texelX) => OriginX + (Left + texelX * Cover - OriginX) * Scale + OffsetX;

        public float Y(float texelY) => OriginY + (Top + texelY * Cover - OriginY) * Scale + OffsetY;

        /// <summary>
        /// Screen pixels per 1920x1080 stage unit. Effects are sized with this so they scale with
        /// the painting.
        /// </summary>
        public float Unit => Cover * Scale * StageToTexel;

    }

    /// <summary>
    /// A twinkle point in texels. Phase, Period and Strength are filled in after selection.
    /// </summary>
    private struct Glint
    {
        public float X;
        public float Y;
        public bool Warm;
        public float Phase;
        public float Period;
        public float Strength;
    }

    private Frame CurrentFrame(long now, IGameTexture painting)
    {
        var renderer = MenuDraw.Renderer;
        float screenWidth = renderer.ScreenWidth;
        float screenHeight = renderer.ScreenHeight;
        float paintingWidth = painting.Width;
        float paintingHeight = painting.Height;
        // The larger ratio makes the painting cover the whole screen. The other axis overhangs and
        // is cropped evenly through Left and Top.
        float cover = MathF.Max(screenWidth / paintingWidth, screenHeight / paintingHeight);
        float t = now / 1000f;
        // Starts zoomed to 1.09 at IntroStart and eases to 1 as (now - IntroStart) / 2600 goes
        // from 0 to 1.
        var breath = MenuDraw.Lerp(1.09f, 1, MenuDraw.EaseOut((now - IntroStart) / 2600f));
        // A slow breathing zoom of ±0.008 around 1.075.
        float scale = (1.075f + MathF.Sin(t / 23) * 0.008f) * breath;
        float shakeX = 0;
        float shakeY = 0;
        // The shake lasts 260 ms. Its random jitter of up to ±5 x and ±4 y fades linearly to zero.
        float shake = (now - _shakeAt) / 260f;
        if (shake >= 0 && shake < 1)
        {
            shakeX = ((float)_random.NextDouble() - 0.5f) * 10 * (1 - shake);
            shakeY = ((float)_random.NextDouble() - 0.5f) * 8 * (1 - shake);
        }

        // Texel size of one stage unit, where the stage is a 1920x1080 design space. Its inverse
        // becomes StageToTexel.
        float stageCover = MathF.Max(1920f / paintingWidth, 1080f / paintingHeight);
        return new Frame(
            scale,
            screenWidth * 0.5f,
            screenHeight * 0.55f,
            (MathF.Sin(t / 31) * 10 + _cameraX + shakeX) * MenuDraw.Scale,
            (MathF.Cos(t / 27) * 6 + _cameraY + shakeY) * MenuDraw.Scale,
            cover,
            (screenWidth - paintingWidth * cover) / 2,
            (screenHeight - paintingHeight * cover) / 2,
            1f / stageCover
        );
    }

    private static void DrawPainting(Frame frame, IGameTexture texture, float paintingWidth, float paintingHeight, Color color, IGameRenderTexture? target = null)
    {
        // Draws the whole texture over the painting's placed rectangle. The blurred variants are
        // passed the sharp painting's size, so they line up exactly even if their own resolution
        // differs.
        var x = frame.X(0);
        var y = frame.Y(0);
        var width = paintingWidth * frame.Cover * frame.Scale;
        var height = paintingHeight * frame.Cover * frame.Scale;
        MenuDraw.Renderer.DrawTexture(texture, 0, 0, texture.Width, texture.Height, x, y, width, height, color, target, GameBlendModes.None, null);
    }

    private static void Analyze()
    {
        // Needs the painting's RGBA bytes. While they are missing it returns without setting
        // _analyzed, so a later frame retries.
        if (_analyzed || MenuTextures.PaintingPixels is not { } pixels)
        {
            return;
        }

        _analyzed = true;
        var width = MenuTextures.PaintingPixelWidth;
        var height = MenuTextures.PaintingPixelHeight;
        var stageCover = MathF.Max(1920f / width, 1080f / height);
        // Converts a stage coordinate into a painting texel coordinate.
        int T(float stage) => (int)(stage / stageCover);
        float Luma(int px, int py)
        {
            // Clamps to the edge, so neighbour sampling near borders never reads outside the
            // buffer.
            px = Math.Clamp(px, 0, width - 1);
            py = Math.Clamp(py, 0, height - 1);
            var i = (py * width + px) * 4;
            // Rec. 601 luma from RGBA bytes at 4 bytes per pixel.
            return pixels[i] * 0.299f + pixels[i + 1] * 0.587f + pixels[i + 2] * 0.114f;
        }

        float sx = 0, sy = 0;
        var sc = 0;
        // The sun is the centroid of near-white pixels in a lower-left stage box, sampled every
        // second texel.
        for (var y = T(600); y < Math.Min(height, T(820)); y += 2)
        {
            for (var x = T(60); x < Math.Min(width, T(700)); x += 2)
            {
                if (Luma(x, y) <= 246)
                {
                    continue;
                }

                sx += x;
                sy += y;
                sc++;
            }
        }

        if (sc > 20)
        {
            _sun = (sx / sc, sy / sc);
        }

        var halo = new List<Glint>();
        // Distance to the neighbours used in the local-peak test, at least 3 texels.
        var margin = Math.Max(3, T(5));
        // Only scans below the sun, starting 34 stage units beneath it, on a 3-texel grid.
        for (var y = (int)(_sun.y + T(34)); y < height - margin; y += 3)
        {
            for (var x = margin; x < width - margin; x += 3)
            {
                // These regions keep their darkness for the glass card and the wordmark.
                if (x > T(1240) && y < T(880))
                {
                    continue;
                }

                if (x > T(760) && y < T(792))
                {
                    continue;
                }

                var luma = Luma(x, y);
                if (luma < 196)
                {
                    continue;
                }

                var i = (y * width + x) * 4;
                // "Warm" means red exceeds blue by more than 50. Warm spots are kept only within
                // 170 stage units of the sun horizontally.
                var warm = pixels[i] - pixels[i + 2] > 50;
                if (warm && MathF.Abs(x - _sun.x) > T(170))
                {
                    continue;
                }

                // Mean of four neighbours at margin distance. The vertical ones sit one texel
                // closer. A candidate must outshine them by at least 16 to count as a small
                // highlight, not a bright area.
                var surround = (Luma(x - margin, y) + Luma(x + margin, y) + Luma(x, y - margin + 1) + Luma(x, y + margin - 1)) / 4;
                if (luma - surround < 16)
                {
                    continue;
                }

                halo.Add(new Glint { X = x, Y = y, Warm = warm });
            }
        }

        // The fixed seed makes the Fisher–Yates shuffle, and so the chosen glints, the same on
        // every run.
        var random = new Random(761);
        for (var i = halo.Count - 1; i > 0; i--)
        {
            var j = random.Next(i + 1);
            (halo[i], halo[j]) = (halo[j], halo[i]);
        }

        Glints.Clear();
        // Keeps at most 340 glints. The same generator then gives each a phase of 0–10 s, a period
        // of 1.3–4.0 s and a strength of 0.5–1.0.
        foreach (var candidate in halo.Take(340))
        {
            var glint = candidate;
            glint.Phase = (float)random.NextDouble() * 10;
            glint.Period = 1.3f + (float)random.NextDouble() * 2.7f;
            glint.Strength = 0.5f + (float)random.NextDouble() * 0.5f;
            Glints.Add(glint);
        }

        float rx = 0, ry = 0;
        var rc = 0;
        // The eye is the centroid of strongly red pixels (red above 185, green and blue below 75)
        // in a small upper-right stage box. It needs at least four hits.
        for (var y = T(150); y < Math.Min(height, T(220)); y++)
        {
            for (var x = T(1350); x < Math.Min(width, T(1440)); x++)
            {
                var i = (y * width + x) * 4;
                if (pixels[i] <= 185 || pixels[i + 1] >= 75 || pixels[i + 2] >= 75)
                {
                    continue;
                }

                rx += x;
                ry += y;
                rc++;
            }
        }

        _eye = rc > 3 ? (rx / rc, ry / rc) : null;
    }

    /// <summary>
    /// Each stop is a position and a veil alpha. Left is darkest at 0.74 and clear from 60% across.
    /// Drawn stretched over the full screen, it darkens the menu side.
    /// </summary>
    private static IGameTexture? VeilLeft =>
        MenuTextures.Ramp(
            "veil-left",
            (0f, Rgba(0.74f)),
            (0.25f, Rgba(0.54f)),
            (0.47f, Rgba(0.14f)),
            (0.6f, Rgba(0)),
            (1, Rgba(0))
        );

    private static IGameTexture? VeilBottom =>
        MenuTextures.RampVertical(
            "veil-bottom",
            (0f, Rgba(0)),
            (0.78f, Rgba(0)),
            (1, Rgba(0.7f))
        );

    private static IGameTexture? VeilTop =>
        MenuTextures.RampVertical(
            "veil-top",
            (0f, Rgba(0.36f)),
            (0.16f, Rgba(0)),
            (1, Rgba(0))
        );

    /// <summary>
    /// A white line whose alpha fades from 0 at the ends to full in the middle.
    /// </summary>
    private static IGameTexture? StreakRamp =>
        MenuTextures.Ramp(
            "streak",
            (0f, new Color(0, 255, 255, 255)),
            (0.5f, new Color(255, 255, 255, 255)),
            (1f, new Color(0, 255, 255, 255))
        );

    private static Color Rgba(float alpha) => MenuDraw.Alpha(Veil, alpha);

    /// <summary>
    ///     The blurred plate the card is made of. It captures the background as the artist painted it; everything
    ///     that animates afterwards stays sharp.
    /// </summary>
    /// <param name="now">Current menu time in milliseconds.</param>
    public void PaintGlass(long now, float veil, float blur)
    {
        // Cleared first, so a missing texture or target leaves the glass marked not ready.
        MenuDraw.GlassReady = false;
        if (MenuTextures.Painting is not { } painting ||
            MenuTextures.PaintingBlurredStrong is not { } strong ||
            MenuDraw.GlassTarget is not { } target)
        {
            return;
        }

        var renderer = MenuDraw.Renderer;
        target.Clear(MenuDraw.Night);
        // Uses the same frame as the sharp painting at this moment, so the blurred plate lines up
        // behind the card.
        var frame = CurrentFrame(now, painting);
        DrawPainting(frame, strong, painting.Width, painting.Height, Color.White, target);
        (var width, var height) = (renderer.ScreenWidth, renderer.ScreenHeight);
        // The same blur darkening as Draw. Only the left and bottom veils follow, then End and the
        // ready flag.
        renderer.DrawTexture(MenuDraw.Pixel, 0, 0, 1, 1, 0, 0, width, height, MenuDraw.Rgba(0, 0, 0, 0.5f * blur), target, GameBlendModes.None, null);
        if (VeilLeft is { } leftVeil)
        {
            renderer.DrawTexture(leftVeil, 0, 0, leftVeil.Width, 1, 0, 0, width, height, MenuDraw.Alpha(Color.White, veil), target, GameBlendModes.None, null);
        }

        if (VeilBottom is { } bottomVeil)
        {
            renderer.DrawTexture(bottomVeil, 0, 0, 1, bottomVeil.Height, 0, 0, width, height, MenuDraw.Alpha(Color.White, veil), target, GameBlendModes.None, null);
        }

        target.End();
        MenuDraw.GlassReady = true;
    }

    /// <param name="now">Current menu time in milliseconds.</param>
    public void Draw(long now, float veil, float blur, float spotlight, float focusX)
    {
        var renderer = MenuDraw.Renderer;
        float screenWidth = renderer.ScreenWidth;
        float screenHeight = renderer.ScreenHeight;
        if (MenuTextures.Painting is not { } painting)
        {
            return;
        }

        // Cheap after the first successful call. It must run before DrawEffects so the sun, glints
        // and eye use the analysed positions.
        Analyze();
        var frame = CurrentFrame(now, painting);
        var t = now / 1000f;
        DrawPainting(frame, painting, painting.Width, painting.Height, Color.White);

        // Effects go on before the soft blur and veils, so those layers dim them along with the
        // painting.
        DrawEffects(frame, t);

        // The soft blur fades in with blur, plus a black wash of up to 50%.
        if (blur > 0.001f && MenuTextures.PaintingBlurredSoft is { } soft)
        {
            DrawPainting(frame, soft, painting.Width, painting.Height, MenuDraw.Alpha(Color.White, blur));
            MenuDraw.ScreenRect(0, 0, screenWidth, screenHeight, MenuDraw.Rgba(0, 0, 0, 0.5f * blur), GameBlendModes.None);
        }

        if (VeilLeft is { } leftVeil)
        {
            renderer.DrawTexture(leftVeil, 0, 0, leftVeil.Width, 1, 0, 0, screenWidth, screenHeight, MenuDraw.Alpha(Color.White, veil), null, GameBlendModes.None, null);
        }

        if (VeilBottom is { } bottomVeil)
        {
            renderer.DrawTexture(bottomVeil, 0, 0, 1, bottomVeil.Height, 0, 0, screenWidth, screenHeight, MenuDraw.Alpha(Color.White, veil), null, GameBlendModes.None, null);
        }

        if (VeilTop is { } topVeil)
        {
            renderer.DrawTexture(topVeil, 0, 0, 1, topVeil.Height, 0, 0, screenWidth, screenHeight, MenuDraw.Alpha(Color.White, veil), null, GameBlendModes.None, null);
        }

        // The dramatic spotlight: a halo around the menu plus a dimming ring around it.
        if (spotlight > 0.001f)
        {
            var scale = MenuDraw.Scale;
            var halo = focusX * scale;
            // Both layers are centred on focusX. The additive blue radial sits at 68% of menu
            // height, and the dark ring at 60%.
            MenuDraw.Renderer.DrawTexture(MenuTextures.Radial!, 0, 0, 128, 128, halo - 450 * scale, (MenuDraw.Height * 0.68f - 375) * scale, 900 * scale, 750 * scale, MenuDraw.Rgba(120, 160, 255, 0.14f * spotlight), null, GameBlendModes.Add, null);
            MenuDraw.Renderer.DrawTexture(MenuTextures.Ring!, 0, 0, 128, 128, halo - 1500 * scale, (MenuDraw.Height * 0.6f - 1000) * scale, 3000 * scale, 2000 * scale, MenuDraw.Rgba(3, 5, 10, 0.6f * spotlight), null, GameBlendModes.None, null);
        }

        if (MenuTextures.Ring is { } ring)
        {
            // Vignette oversized and off-centre. Its centre falls at (0.62 w, 0.48 h).
            MenuDraw.Renderer.DrawTexture(ring, 0, 0, 128, 128, screenWidth * -0.58f, screenHeight * -0.42f, screenWidth * 2.4f, screenHeight * 1.8f, MenuDraw.Rgba(0, 0, 0, 0.55f), null, GameBlendModes.None, null);
        }

        DrawGrain(now, screenWidth, screenHeight);
    }

    /// <remarks>
    ///     A 256px tile repeated across the screen, re-seeded every 70ms so the film breathes. Trimmed to barely
    ///     there: its point is to read as texture, not as noise.
    /// </remarks>
    private void DrawGrain(long now, float width, float height)
    {
        if (MenuTextures.Noise is not { } noise)
        {
            return;
        }

        // Shifts the tile origin by up to 255 px at most once per 70 ms.
        if (now - _grainAt > 70)
        {
            _grainAt = now;
            _grainX = _random.Next(256);
            _grainY = _random.Next(256);
        }

        var tint = MenuDraw.Rgba(255, 255, 255, 0.035f);
        const float size = 256;
        // Starting at minus the offset covers the top-left edge. Example: width 1920 and _grainX
        // 100 give columns at -100, 156, … 1692, which is 8 tiles.
        for (var cy = -_grainY; cy < height; cy += (int)size)
        {
            for (var cx = -_grainX; cx < width; cx += (int)size)
            {
                MenuDraw.Renderer.DrawTexture(noise, 0, 0, size, size, cx, cy, size, size, tint, null, GameBlendModes.Add, null);
            }
        }
    }

    /// <summary>
    /// Draws the animated layers in painting space. The sun, glints and eye use texels through
    /// Frame.X and Frame.Y. Rays, mist and birds use stage units, converted by u or StageToTexel.
    /// </summary>
    private void DrawEffects(Frame frame, float t)
    {
        var u = frame.Unit;
        var renderer = MenuDraw.Renderer;
        var sunX = frame.X(_sun.x);
        var sunY = frame.Y(_sun.y);

        if (MenuTextures.Ray is { } ray)
        {
            foreach ((var rayAngle, var raySize, var rayWidth, var raySoft, var rayBob, var rayOffset) in _rays)
            {
                // Each ray sways ±0.02 rad. Its alpha pulses between 0.4 and 1.0 of its base at
                // twice the sway frequency.
                var rayTurn = rayAngle + MathF.Sin(t * rayBob + rayOffset) * 0.02f;
                var length = 1200 * raySize * u;
                var width = 100 * rayWidth * u;
                // Puts the rectangle's centre half a length from the sun along the ray. The angle
                // is passed in degrees.
                var rayX = sunX + MathF.Cos(rayTurn) * length / 2;
                var rayY = sunY + MathF.Sin(rayTurn) * length / 2;
                renderer.DrawTexture(ray, 0, 0, ray.Width, ray.Height, rayX - length / 2, rayY - width / 2, length, width, MenuDraw.Rgba(255, 190, 110, raySoft * (0.7f + 0.3f * MathF.Sin(t * rayBob * 2 + rayOffset))), null, GameBlendModes.None, null, rayTurn * 180 / MathF.PI);
            }
        }

        if (MenuTextures.Radial is { } disc)
        {
            var radius = 260 * u;
            renderer.DrawTexture(disc, 0, 0, 128, 128, sunX - radius, sunY - radius, radius * 2, radius * 2, MenuDraw.Rgba(255, 214, 150, 0.2f + 0.05f * MathF.Sin(t * 0.8f)), null, GameBlendModes.None, null);
        }

        if (StreakRamp is { } streakRamp)
        {
            var alpha = 0.34f + 0.08f * MathF.Sin(t * 1.1f);
            // A 2-unit core line, then a 12-unit halo at 35% of its alpha, both 1520 units wide
            // and centred on the sun.
            renderer.DrawTexture(streakRamp, 0, 0, 256, 1, sunX - 760 * u, sunY - 1 * u, 1520 * u, 2 * u, MenuDraw.Rgba(255, 228, 184, alpha), null, GameBlendModes.None, null);
            renderer.DrawTexture(streakRamp, 0, 0, 256, 1, sunX - 760 * u, sunY - 6 * u, 1520 * u, 12 * u, MenuDraw.Rgba(255, 228, 184, alpha * 0.35f), null, GameBlendModes.None, null);
        }

        var mistTexel = frame.StageToTexel;
        if (MenuTextures.Mist is { } mist)
        {
            foreach ((var mistY, var mistSpeed, var mistSoft, var mistPhase) in _mists)
            {
                // Loops each layer over -1700..1900 stage units. A 1600-wide sprite is fully
                // off-screen at both ends, so the wrap is not seen. Example: the second layer at t
                // = 0 sits at -400.
                var mistRaw = (t * mistSpeed + mistPhase) % 3600 - 1700;
                var mistDrawX = frame.X(mistRaw * mistTexel);
                var mistDrawY = frame.Y((mistY - MistHeight / 2) * mistTexel);
                renderer.DrawTexture(mist, 0, 0, mist.Width, mist.Height, mistDrawX, mistDrawY, MistWidth * u, MistHeight * u, MenuDraw.Rgba(236, 242, 255, mistSoft), null, GameBlendModes.Add, null);
            }
        }

        // Birds, painted onto the distant tree line.
        foreach ((var birdY, var birdPeriod, var birdOffset, var birdScale, var birdPhase) in _birds)
        {
            // Progress through one crossing, 0–1. Birds fly from x -80 to 1180 and climb 60 units,
            // with a ±12 bob.
            var birdP = ((t + birdOffset) % birdPeriod) / birdPeriod;
            var birdX = MathF.Round(-80 + birdP * 1260);
            var birdBaseY = MathF.Round(birdY - birdP * 60 + MathF.Sin(t * 0.7f + birdOffset) * 12);
            var flap = (t + birdPhase) % 2.4f;
            // For the first second of each 2.4 s cycle the bird flaps through poses 0,1,2,1 every
            // 0.125 s. After that it glides in pose 1.
            var birdFrame = flap < 1 ? (new[] { 0, 1, 2, 1 })[(int)(flap / 0.125f) % 4] : 1;
            // Fades out over the last 160 units. At x 1100 the alpha is 0.75 * 0.5 = 0.375.
            var birdTint = MenuDraw.Rgba(24, 20, 36, 0.75f * MenuDraw.Clamp01((1180 - birdX) / 160));
            var birdPixel = birdScale * u;
            foreach ((var pixelX, var pixelY) in Wings[birdFrame])
            {
                MenuDraw.ScreenRect(frame.X((birdX + pixelX * birdScale) * mistTexel), frame.Y((birdBaseY + pixelY * birdScale) * mistTexel), birdPixel, birdPixel, birdTint, GameBlendModes.Add);
            }
        }

        foreach (var glint in Glints)
        {
            var gp = ((t + glint.Phase) % glint.Period) / glint.Period;
            // Only the first 5/12 of each period is visible (steps 0–4). A 3 s glint twinkles for
            // 1.25 s, then rests.
            var frame4 = (int)(gp * 12);
            if (frame4 > 4)
            {
                continue;
            }

            var beam = (new[] { 0.35f, 0.75f, 1f, 0.75f, 0.35f })[frame4] * glint.Strength;
            var color = glint.Warm ? MenuDraw.Rgba(255, 232, 178, beam) : MenuDraw.Rgba(222, 242, 255, beam);
            var arms = new[] { 0, 3, 6, 3, 0 }[frame4];
            var gx = frame.X(glint.X);
            var gy = frame.Y(glint.Y);
            MenuDraw.ScreenRect(gx - arms * u, gy, (2 + arms * 2) * u, 2 * u, color, GameBlendModes.None);
            // At the brightest step a vertical bar is added, turning the dash into a cross.
            if (frame4 == 2)
            {
                MenuDraw.ScreenRect(gx, gy - 2 * u, 2 * u, 6 * u, color, GameBlendModes.None);
            }
        }

        // The watcher in the far wing flares open briefly every 6.5 seconds.
        if (_eye is { } eye && MenuTextures.Radial is { } eyeDisc)
        {
            // Steps of 70 ms. Only steps 0–6 draw, so the eye is open for the first 0.49 s of each
            // 6.5 s.
            var shut = (int)(t % 6.5f / 0.07f);
            if (shut <= 6)
            {
                var openness = (new[] { 1, 2, 4, 6, 4, 2, 1 })[shut];
                var ex = frame.X(eye.x);
                var ey = frame.Y(eye.y);
                var glow = 26 * u;
                // Glow alpha rises from about 0.07 at openness 1 to 0.17 at openness 6.
                renderer.DrawTexture(eyeDisc, 0, 0, 128, 128, ex - glow, ey - glow, glow * 2, glow * 2, MenuDraw.Rgba(255, 80, 60, 0.12f * openness / 6 + 0.05f), null, GameBlendModes.None, null);
                var glowColor = MenuDraw.Rgba(255, 96, 72, 0.9f);
                // Cross arms grow with openness. A fixed pale 3x3-unit core is drawn on top.
                MenuDraw.ScreenRect(ex - openness * 2 * u, ey - u, (openness * 4 + 2) * u, 2 * u, glowColor, GameBlendModes.None);
                MenuDraw.ScreenRect(ex - u, ey - openness * u, 2 * u, (openness * 2 + 2) * u, glowColor, GameBlendModes.None);
                MenuDraw.ScreenRect(ex - u, ey - u, 3 * u, 3 * u, MenuDraw.Rgba(255, 244, 226, 0.95f), GameBlendModes.None);
            }
        }
    }
}
