using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.MonoGame.File_Management;
using Intersect.Client.MonoGame.Graphics;

namespace Intersect.Client.Core;

/// <summary>
/// The frame's drawing: the world through the camera (its view, its zoom, its lights), then the
/// interface on the screen.
/// </summary>
public static partial class Graphics
{
    /// <summary>The world's zoom on a 1280×720 screen: screen pixels per world pixel.</summary>
    public const float BaseWorldScale = 2f;

    private static readonly List<(int X, int Y, int Size, byte Intensity, float Expand, Color Color)> Lights = [];

    private static readonly List<(IGameTexture Texture, FloatRect Source, FloatRect Destination, Color Color)> LightTextures = [];

    private static IGameTexture? _lightDisc;

    /// <summary>The night over the view: the world's colour, lit by the lights, multiplied over the world.</summary>
    private static IGameRenderTexture? _darkness;

    public static GameRenderer Renderer { get; set; }

    /// <summary>The font of the numbers and words that rise over the fighters.</summary>
    public static IFont ActionMsgFont { get; set; }

    /// <summary>The world the screen shows, in world pixels (origin and size).</summary>
    public static FloatRect CurrentView { get; set; }

    /// <summary>The world's part on screen; the same rectangle as <see cref="CurrentView"/>.</summary>
    public static FloatRect WorldViewport => CurrentView;

    /// <summary>Screen pixels per world pixel.</summary>
    public static float WorldScale { get; set; } = BaseWorldScale;

    /// <summary>The back buffer's pixels per window pixel: the world is drawn at the window's size.</summary>
    public static float EchelleDuMonde { get; set; } = 1f;

    /// <summary>The view's zoom from the world to the window.</summary>
    public static float ZoomDeLaVue
    {
        get
        {
            var zoom = WorldScale * EchelleDuMonde;
            ZoomDuCombat(ref zoom);

            return zoom;
        }
    }

    /// <summary>The punch of a blow on the view's zoom (written with the combat).</summary>
    static partial void ZoomDuCombat(ref float zoom);

    /// <summary>The interface's scale for the screen size: 1 at 1280×720, by half steps up to 3.</summary>
    public static float EchelleDeLInterface { get; set; } = 1f;

    /// <summary>How big the world's markers and their words are, on the screen, beside their design size.</summary>
    public static float ReductionDesReperes => EchelleDeLInterface;

    /// <summary>The font size of a marker's words of <paramref name="taille"/> points.</summary>
    public static int TailleDeRepere(int taille) => Math.Max(1, (int)MathF.Round(taille * ReductionDesReperes));

    /// <summary>A point of the screen, in world pixels.</summary>
    public static Pointf ConvertToWorldPoint(Pointf screen) =>
        new(CurrentView.X + screen.X / ZoomDeLaVue, CurrentView.Y + screen.Y / ZoomDeLaVue);

    /// <summary>The scale of a screen of this size against 1280×720, by half steps from 1 to 3.</summary>
    public static float ScaleFor(int width, int height) =>
        Math.Clamp(MathF.Floor(MathF.Min(width / 1280f, height / 720f) * 2f) / 2f, 1f, 3f);

    /// <summary>Creates the renderer's companions: the content, the fonts.</summary>
    public static void InitGraphics(MonoRenderer renderer)
    {
        Renderer = renderer;
        var content = new MonoContentManager(renderer);
        Globals.ContentManager = content;
        renderer.DefaultFont = content.GetFont(MonoContentManager.DefaultFont);
        ActionMsgFont = renderer.DefaultFont;
        CurrentView = new FloatRect(0, 0, renderer.ScreenWidth / WorldScale, renderer.ScreenHeight / WorldScale);
    }

    /// <summary>
    /// Draws one frame: the world through the camera when in game, then the interface on the
    /// screen.
    /// </summary>
    public static void Render()
    {
        if (Renderer is not { } renderer)
        {
            return;
        }

        using var image = ChronoImage.Etape("dessin", principale: true);

        renderer.Begin();
        ChronoImage.DebutDesTours();

        EchelleDeLInterface = ScaleFor(renderer.ScreenWidth, renderer.ScreenHeight);
        WorldScale = BaseWorldScale * EchelleDeLInterface;

        if (Globals.GameState == GameStates.InGame)
        {
            UpdateView();
            (renderer as MonoRenderer)?.View = CurrentView;
            renderer.Scale = ZoomDeLaVue;
            Lights.Clear();
            LightTextures.Clear();
            DrawWorld();
            DrawLights();
            DrawAfterDark();
        }

        (renderer as MonoRenderer)?.View = new FloatRect(0, 0, renderer.ScreenWidth, renderer.ScreenHeight);
        renderer.Scale = 1f;
        DrawInterface();
        ChronoImage.Tour("interface");

        renderer.End();
    }

    /// <summary>The world's draw pass, the camera applied (written with the world).</summary>
    static partial void DrawWorld();

    /// <summary>The world's pass after the lights, the camera applied (written with the world).</summary>
    static partial void DrawAfterDark();

    /// <summary>The interface's draw pass, on the screen (written with the interface).</summary>
    static partial void DrawInterface();

    /// <summary>Where the camera looks this frame (set with the world; the view stays put without it).</summary>
    static partial void CameraCenter(ref float x, ref float y);

    /// <summary>The shake of a blow on where the camera looks (written with the combat).</summary>
    static partial void CameraDuCombat(ref float x, ref float y);

    private static void UpdateView()
    {
        var width = Renderer.ScreenWidth / ZoomDeLaVue;
        var height = Renderer.ScreenHeight / ZoomDeLaVue;
        var x = CurrentView.X + CurrentView.Width / 2f;
        var y = CurrentView.Y + CurrentView.Height / 2f;
        CameraCenter(ref x, ref y);
        var (suiviX, suiviY) = (x, y);
        CameraDuCombat(ref x, ref y);
        CurrentView = new FloatRect(MathF.Round(x - width / 2f), MathF.Round(y - height / 2f), width, height);

        // Le retard de la caméra sur le joueur, pour la trace des à-coups quand elle est demandée.
        if (Globals.Me is { } me)
        {
            TraceDeplacement.Noter(me, me.Center.X - suiviX, me.Center.Y - suiviY, CurrentView);
        }
    }

    public static void DrawGameTexture(
        IGameTexture tex,
        float x,
        float y,
        IGameRenderTexture? renderTarget = null,
        GameBlendModes blendMode = GameBlendModes.None,
        object? shader = null,
        float rotationDegrees = 0f,
        bool drawImmediate = false
    )
    {
        if (tex == null)
        {
            return;
        }

        DrawGameTexture(
            tex,
            new FloatRect(0, 0, tex.Width, tex.Height),
            new FloatRect(x, y, tex.Width, tex.Height),
            Color.White,
            renderTarget,
            blendMode,
            shader,
            rotationDegrees,
            drawImmediate
        );
    }

    public static void DrawGameTexture(IGameTexture tex, FloatRect srcRectangle, FloatRect targetRect) =>
        DrawGameTexture(tex, srcRectangle, targetRect, Color.White);

    public static void DrawGameTexture(
        IGameTexture tex,
        FloatRect srcRectangle,
        FloatRect targetRect,
        Color renderColor,
        IGameRenderTexture? renderTarget = null,
        GameBlendModes blendMode = GameBlendModes.None,
        object? shader = null,
        float rotationDegrees = 0f,
        bool drawImmediate = false
    )
    {
        if (tex == null || Renderer == null)
        {
            return;
        }

        Renderer.DrawTexture(
            tex,
            srcRectangle.X,
            srcRectangle.Y,
            srcRectangle.Width,
            srcRectangle.Height,
            targetRect.X,
            targetRect.Y,
            targetRect.Width,
            targetRect.Height,
            renderColor,
            renderTarget,
            blendMode,
            shader,
            rotationDegrees
        );

        if (drawImmediate)
        {
            (Renderer as MonoRenderer)?.Flush();
        }
    }

    /// <summary>
    /// A light of this frame at a world point: a glow of <paramref name="size"/> pixels across,
    /// <paramref name="intensity"/> strong, its full strength spreading over <paramref name="expand"/>
    /// percent of its radius before it fades.
    /// </summary>
    public static void AddLight(int x, int y, int size, byte intensity, float expand, Color color)
    {
        if (size > 0 && intensity > 0)
        {
            Lights.Add((x, y, size, intensity, expand, color));
        }
    }

    /// <summary>A light of this frame shaped by a texture (a lit window, a sign).</summary>
    public static void AddLightTexture(IGameTexture texture, FloatRect source, FloatRect destination, Color color)
    {
        if (texture != null)
        {
            LightTextures.Add((texture, source, destination, color));
        }
    }

    /// <summary>
    /// The lights. Outdoors the world takes its colour for the hour (Meteo.CouleurDuMonde) and the lights
    /// brighten it, on a canvas multiplied over the view; indoors, with no colour, they are added onto the world.
    /// </summary>
    private static void DrawLights()
    {
        var tint = Globals.Me?.MapInstance is Maps.MapInstance here ? Maps.Meteo.CouleurDuMonde(here) : null;
        IGameRenderTexture? target = null;
        float offsetX = 0, offsetY = 0;
        if (tint != null)
        {
            // A canvas the size of the screen: what is drawn on it is scaled by the view's zoom, as on the screen.
            if (_darkness == null || _darkness.Width != Renderer.ScreenWidth || _darkness.Height != Renderer.ScreenHeight)
            {
                _darkness?.Dispose();
                _darkness = Renderer.CreateRenderTexture(Renderer.ScreenWidth, Renderer.ScreenHeight);
            }

            target = _darkness;
            target.Clear(tint);
            (offsetX, offsetY) = (CurrentView.X, CurrentView.Y);
        }

        foreach (var (texture, source, destination, color) in LightTextures)
        {
            var at = new FloatRect(destination.X - offsetX, destination.Y - offsetY, destination.Width, destination.Height);
            DrawGameTexture(texture, source, at, color, target, GameBlendModes.Add);
        }

        if (Lights.Count > 0)
        {
            _lightDisc ??= LightDisc();
        }

        foreach (var (x, y, size, intensity, expand, color) in Lights)
        {
            var radius = size / 2f * (1f + Math.Clamp(expand, 0f, 100f) / 100f);
            DrawGameTexture(
                _lightDisc!,
                new FloatRect(0, 0, _lightDisc!.Width, _lightDisc.Height),
                new FloatRect(x - radius - offsetX, y - radius - offsetY, radius * 2f, radius * 2f),
                new Color(intensity, color.R, color.G, color.B),
                target,
                GameBlendModes.Add
            );
        }

        if (target != null)
        {
            target.End();
            DrawGameTexture(target, target.Bounds, CurrentView, Color.White, null, GameBlendModes.Multiply);
        }
    }

    /// <summary>A white disc fading from its centre to its edge.</summary>
    private static IGameTexture LightDisc()
    {
        const int side = 64;
        var pixels = new byte[side * side * 4];

        for (var py = 0; py < side; py++)
        {
            for (var px = 0; px < side; px++)
            {
                var dx = (px + 0.5f) / side * 2f - 1f;
                var dy = (py + 0.5f) / side * 2f - 1f;
                var fade = Math.Clamp(1f - MathF.Sqrt(dx * dx + dy * dy), 0f, 1f);
                var i = (py * side + px) * 4;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = 255;
                pixels[i + 3] = (byte)(255 * fade * fade);
            }
        }

        return Renderer.CreateTextureFromPixels("lumiere", side, side, pixels);
    }
}
