using System.Numerics;
using Intersect.Client.Framework.GenericClasses;

namespace Intersect.Client.Framework.Graphics;

/// <summary>
/// Draws the frame: textures, text and render textures, through the engine that implements it. Positions are
/// in screen pixels unless a member says otherwise.
/// </summary>
/// <remarks>
/// The renderer also counts the work of each frame for the frame timings (ChronoImage): an implementation
/// calls <see cref="CompterUnDessin"/>, <see cref="CompterUnLot"/>, <see cref="CompterUnEnvoi"/> and
/// <see cref="CompterUneTexture"/> as it draws, and <see cref="Begin"/> closes the previous frame's counts.
/// </remarks>
public abstract class GameRenderer
{
    /// <summary>The width of the back buffer, in pixels.</summary>
    public abstract int ScreenWidth { get; }

    /// <summary>The height of the back buffer, in pixels.</summary>
    public abstract int ScreenHeight { get; }

    /// <summary>The zoom world draws are scaled by; 1 draws texture pixels one for one.</summary>
    public virtual float Scale { get; set; } = 1f;

    /// <summary>True to sample textures with linear filtering rather than nearest pixels.</summary>
    public virtual bool LinearFiltering { get; set; }

    /// <summary>A 1×1 opaque white texture, tinted and stretched to draw plain rectangles.</summary>
    public abstract IGameTexture WhitePixel { get; }

    /// <summary>
    /// The area draws to the screen are kept inside, in screen pixels, or null for the whole screen.
    /// </summary>
    public abstract Rectangle? ClipRectangle { get; set; }

    /// <summary>Draws made in the current frame so far.</summary>
    public int DessinsDeLImage { get; private set; }

    /// <summary>Draws made in the previous frame.</summary>
    public int DessinsDeLImagePrecedente { get; private set; }

    /// <summary>Batches sent to the graphics card in the previous frame.</summary>
    public int LotsDeLImagePrecedente { get; private set; }

    /// <summary>Pixel uploads to the graphics card in the previous frame.</summary>
    public int EnvoisDeLImagePrecedente { get; private set; }

    /// <summary>Textures created in the previous frame.</summary>
    public int TexturesDeLImagePrecedente { get; private set; }

    private int _lots;

    private int _envois;

    private int _textures;

    /// <summary>Starts a frame: the counts of the frame that ended become the previous frame's.</summary>
    public void Begin()
    {
        DessinsDeLImagePrecedente = DessinsDeLImage;
        LotsDeLImagePrecedente = _lots;
        EnvoisDeLImagePrecedente = _envois;
        TexturesDeLImagePrecedente = _textures;
        DessinsDeLImage = 0;
        _lots = 0;
        _envois = 0;
        _textures = 0;

        BeginFrame();
    }

    /// <summary>Ends the frame and shows it.</summary>
    public abstract void End();

    /// <summary>Prepares the engine to draw a frame.</summary>
    protected abstract void BeginFrame();

    /// <summary>Fills the screen with one colour.</summary>
    public abstract void Clear(Color color);

    protected void CompterUnDessin() => DessinsDeLImage++;

    protected void CompterUnLot() => _lots++;

    protected void CompterUnEnvoi() => _envois++;

    protected void CompterUneTexture() => _textures++;

    /// <summary>
    /// Draws the source area of a texture (sx, sy, sw, sh in texture pixels) stretched over the target area
    /// (tx, ty, tw, th), tinted by the colour, turned by <paramref name="rotationDegrees"/> about the target
    /// area's centre.
    /// </summary>
    /// <param name="renderTarget">The render texture drawn into, or null for the screen.</param>
    /// <param name="effect">An engine effect applied to the draw, or null.</param>
    public abstract void DrawTexture(
        IGameTexture texture,
        float sx,
        float sy,
        float sw,
        float sh,
        float tx,
        float ty,
        float tw,
        float th,
        Color renderColor,
        IGameRenderTexture? renderTarget = null,
        GameBlendModes blendMode = GameBlendModes.None,
        object? effect = null,
        float rotationDegrees = 0f
    );

    /// <summary>
    /// Draws a line of text with its top left corner at (x, y), the glyphs of <paramref name="fontSize"/>
    /// scaled by <paramref name="fontScale"/>.
    /// </summary>
    /// <param name="worldPos">True when the text is drawn in the world pass, false for the interface.</param>
    /// <param name="renderTexture">The render texture drawn into, or null for the screen.</param>
    /// <param name="viewport">The area, in screen pixels, outside which nothing of the text is drawn; null for the whole target.</param>
    /// <param name="borderColor">A one pixel outline drawn around the glyphs, or null for none.</param>
    public abstract void DrawString(
        string text,
        IFont font,
        int fontSize,
        float x,
        float y,
        float fontScale,
        Color fontColor,
        bool worldPos = true,
        IGameRenderTexture? renderTexture = null,
        FloatRect? viewport = null,
        Color? borderColor = null
    );

    /// <summary>Draws a line of text over the whole target, with an outline.</summary>
    public void DrawString(
        string text,
        IFont font,
        int fontSize,
        float x,
        float y,
        float fontScale,
        Color fontColor,
        bool worldPos,
        IGameRenderTexture? renderTexture,
        Color? borderColor
    ) => DrawString(text, font, fontSize, x, y, fontScale, fontColor, worldPos, renderTexture, null, borderColor);

    /// <summary>
    /// Draws interface text at (x, y), the glyphs scaled by <paramref name="scale"/> and
    /// <paramref name="spacing"/> pixels added between characters before scaling.
    /// </summary>
    public abstract void DrawStringScaled(
        string text,
        IFont font,
        int fontSize,
        float x,
        float y,
        float scale,
        Color color,
        float spacing = 0f
    );

    /// <summary>The width and line height of a text drawn at this size and scale.</summary>
    public abstract Vector2 MeasureText(string text, IFont? font, int fontSize, float fontScale);

    /// <summary>The size of a text drawn by <see cref="DrawStringScaled"/> with these arguments.</summary>
    public abstract Vector2 MeasureTextScaled(string text, IFont? font, int fontSize, float scale, float spacing = 0f);

    /// <summary>
    /// The first and last rows that hold ink, measured down from the top of the drawn text: the glyphs'
    /// real height, without the line's blank above and below.
    /// </summary>
    public abstract (float Top, float Bottom) MeasureTextInk(string text, IFont? font, int fontSize, float fontScale);

    /// <summary>A texture to draw into, of this size in pixels.</summary>
    public abstract IGameRenderTexture CreateRenderTexture(int width, int height);

    /// <summary>
    /// A texture made from RGBA pixels, four bytes a pixel row by row; <paramref name="source"/> opens the
    /// image it was decoded from, if any (<see cref="IGameTexture.OuvrirSource"/>).
    /// </summary>
    public abstract IGameTexture CreateTextureFromPixels(string name, int width, int height, byte[] rgba, Func<Stream>? source = null);

    /// <summary>A texture decoded from the encoded image (PNG) each call of the factory opens.</summary>
    public abstract IGameTexture CreateTextureFromStreamFactory(string name, Func<Stream> factory);

    /// <summary>A texture read from an image file, through the resource vault where it holds the file.</summary>
    public abstract IGameTexture LoadTexture(string name, string filePath);

    /// <summary>Reads a texture's RGBA pixels back from the graphics card; false when it cannot.</summary>
    public abstract bool TryReadPixels(IGameTexture texture, out byte[] pixels, out int width, out int height);
}
