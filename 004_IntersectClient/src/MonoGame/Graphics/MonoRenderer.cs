using Vector2 = System.Numerics.Vector2;
using FontStashSharp;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Color = Intersect.Color;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;
using XnaColor = Microsoft.Xna.Framework.Color;
using XnaRectangle = Microsoft.Xna.Framework.Rectangle;
using XnaVector2 = Microsoft.Xna.Framework.Vector2;

namespace Intersect.Client.MonoGame.Graphics;

/// <summary>
/// The renderer over MonoGame: one SpriteBatch, begun anew only when the target, the blend mode,
/// the filtering, the clip or the view changes; the text through FontStashSharp.
/// <para>
/// Coordinates: on the screen they go through the view (its origin taken off, then scaled by
/// <see cref="Scale"/>); into a render texture they are already relative to the view and are only
/// scaled. World text given a viewport is placed from the view's origin, which is added first;
/// world text with none is at its world position.
/// </para>
/// </summary>
public class MonoRenderer : GameRenderer
{
    private static readonly BlendState Cutout = new()
    {
        ColorSourceBlend = Blend.Zero,
        AlphaSourceBlend = Blend.Zero,
        ColorDestinationBlend = Blend.InverseSourceAlpha,
        AlphaDestinationBlend = Blend.InverseSourceAlpha,
    };

    private static readonly BlendState Multiply = new()
    {
        ColorSourceBlend = Blend.DestinationColor,
        AlphaSourceBlend = Blend.Zero,
        ColorDestinationBlend = Blend.Zero,
        AlphaDestinationBlend = Blend.One,
    };

    private static readonly RasterizerState Scissored = new() { ScissorTestEnable = true, CullMode = CullMode.None };

    private readonly GraphicsDeviceManager _manager;

    private readonly SpriteBatch _batch;

    private bool _open;

    private RenderTarget2D? _target;

    private GameBlendModes _blend;

    private bool _linear;

    private XnaRectangle? _scissor;

    private Matrix _matrix;

    private Texture2D? _lastTexture;

    private FloatRect _view;

    /// <summary>La toile des cimes, le temps que le feuillage s'y dessine et s'y troue.</summary>
    private RenderTarget2D? _cimes;

    private bool _dansLesCimes;

    public MonoRenderer(GraphicsDeviceManager manager)
    {
        _manager = manager;
        GraphicsDevice = manager.GraphicsDevice;
        _batch = new SpriteBatch(GraphicsDevice);
        WhitePixel = new MonoTexture(this, "blanc", Pixel(GraphicsDevice, XnaColor.White));
        _view = new FloatRect(0, 0, ScreenWidth, ScreenHeight);
        Synchro = manager.SynchronizeWithVerticalRetrace ? "verticale" : "libre";
    }

    /// <summary>How the frames wait for the screen, as the start-up report tells it.</summary>
    public static string Synchro { get; private set; } = "?";

    public GraphicsDevice GraphicsDevice { get; }

    public override IGameTexture WhitePixel { get; }

    /// <summary>The screen area draws to the screen are kept in (the scissor rectangle).</summary>
    public override Rectangle? ClipRectangle { get; set; }

    public override int ScreenWidth => GraphicsDevice.PresentationParameters.BackBufferWidth;

    public override int ScreenHeight => GraphicsDevice.PresentationParameters.BackBufferHeight;

    /// <summary>Starts a frame on the back buffer, cleared to black.</summary>
    protected override void BeginFrame()
    {
        Flush();
        GraphicsDevice.SetRenderTarget(null);
        _target = null;
        _dansLesCimes = false;
        ClipRectangle = null;
        Clear(new Color(255, 0, 0, 0));
    }

    /// <summary>Ends the frame: what is batched is drawn (MonoGame shows it after Draw).</summary>
    public override void End() => Flush();

    public override void Clear(Color color)
    {
        Flush();
        GraphicsDevice.Clear(Xna(color));
    }

    /// <summary>The part of the world (or of the screen) the back buffer shows, in world pixels.</summary>
    public FloatRect View
    {
        get => _view;
        set => _view = value;
    }

    public override void DrawTexture(
        IGameTexture tex,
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
    )
    {
        if (tex is not MonoTexture { Texture: { } texture } || tw == 0 || th == 0)
        {
            return;
        }

        Prepare(renderTarget, blendMode);

        if (!ReferenceEquals(texture, _lastTexture))
        {
            _lastTexture = texture;
        }

        var color = Xna(renderColor);

        if (rotationDegrees == 0f)
        {
            _batch.Draw(
                texture,
                new Microsoft.Xna.Framework.Vector2(tx, ty),
                new XnaRectangle((int)sx, (int)sy, (int)sw, (int)sh),
                color,
                0f,
                XnaVector2.Zero,
                new XnaVector2(tw / sw, th / sh),
                SpriteEffects.None,
                0f
            );
        }
        else
        {
            // La rotation se fait autour du centre de la cible.
            _batch.Draw(
                texture,
                new XnaVector2(tx + tw / 2f, ty + th / 2f),
                new XnaRectangle((int)sx, (int)sy, (int)sw, (int)sh),
                color,
                MathHelper.ToRadians(rotationDegrees),
                new XnaVector2(sw / 2f, sh / 2f),
                new XnaVector2(tw / sw, th / sh),
                SpriteEffects.None,
                0f
            );
        }

        CompterUnDessin();
    }

    public override void DrawString(
        string text,
        IFont font,
        int size,
        float x,
        float y,
        float fontScale,
        Color fontColor,
        bool worldPos = true,
        IGameRenderTexture? renderTexture = null,
        FloatRect? viewport = null,
        Color? borderColor = null
    )
    {
        if (string.IsNullOrEmpty(text) || fontColor.A == 0 || MonoFont.Of(font ?? DefaultFont)?.At(size) is not { } sprite)
        {
            return;
        }

        if (worldPos && renderTexture == null && viewport != null)
        {
            x += _view.X;
            y += _view.Y;
        }

        Prepare(renderTexture, GameBlendModes.None, viewport);

        var scale = new XnaVector2(fontScale, fontScale);

        if (borderColor is { A: > 0 } border)
        {
            var outline = Xna(border);
            var step = fontScale;

            foreach (var (dx, dy) in new[] { (-step, 0f), (step, 0f), (0f, -step), (0f, step) })
            {
                _batch.DrawString(sprite, text, new XnaVector2(x + dx, y + dy), outline, scale: scale);
            }
        }

        _batch.DrawString(sprite, text, new XnaVector2(x, y), Xna(fontColor), scale: scale);
        CompterUnDessin();
    }

    /// <summary>Interface text: <paramref name="spacing"/> pixels between characters, before the scale.</summary>
    public override void DrawStringScaled(string text, IFont font, int size, float x, float y, float scale, Color color, float spacing = 0f)
    {
        if (string.IsNullOrEmpty(text) || color.A == 0 || MonoFont.Of(font ?? DefaultFont)?.At(size) is not { } sprite)
        {
            return;
        }

        Prepare(null, GameBlendModes.None);
        _batch.DrawString(sprite, text, new XnaVector2(x, y), Xna(color), scale: new XnaVector2(scale, scale), characterSpacing: spacing);
        CompterUnDessin();
    }

    public override Vector2 MeasureTextScaled(string text, IFont? font, int size, float scale, float spacing = 0f)
    {
        if (string.IsNullOrEmpty(text) || MonoFont.Of(font ?? DefaultFont)?.At(size) is not { } sprite)
        {
            return Vector2.Zero;
        }

        var measure = sprite.MeasureString(text, characterSpacing: spacing);

        return new Vector2(measure.X * scale, measure.Y * scale);
    }

    public override Vector2 MeasureText(string text, IFont? font, int size, float fontScale)
    {
        if (string.IsNullOrEmpty(text) || MonoFont.Of(font ?? DefaultFont)?.At(size) is not { } sprite)
        {
            return Vector2.Zero;
        }

        var measure = sprite.MeasureString(text);

        // The height is the font's line height, a line at a time, whatever ink this text has: the
        // windows place and slice their text within it.
        return new Vector2(measure.X * fontScale, (text.Count(c => c == '\n') + 1) * sprite.LineHeight * fontScale);
    }

    /// <summary>The rows the drawn ink spans, from the top of the line: (top, bottom).</summary>
    public override (float Top, float Bottom) MeasureTextInk(string text, IFont? font, int size, float fontScale)
    {
        if (string.IsNullOrEmpty(text) || MonoFont.Of(font ?? DefaultFont)?.At(size) is not { } sprite)
        {
            return (0f, 0f);
        }

        var bounds = sprite.TextBounds(text, XnaVector2.Zero);

        return (bounds.Y * fontScale, bounds.Y2 * fontScale);
    }

    /// <summary>The font text falls back to when none is given.</summary>
    public IFont? DefaultFont { get; set; }

    public override IGameRenderTexture CreateRenderTexture(int width, int height)
    {
        CompterUneTexture();

        return new MonoRenderTexture(this, Math.Max(1, width), Math.Max(1, height));
    }

    public override IGameTexture LoadTexture(string name, string path) => new MonoTexture(this, name, path);

    public override IGameTexture CreateTextureFromStreamFactory(string name, Func<Stream> factory) =>
        new MonoTexture(this, name, (string?)null, factory);

    public override IGameTexture CreateTextureFromPixels(string name, int width, int height, byte[] rgba, Func<Stream>? source = null)
    {
        var texture = new Texture2D(GraphicsDevice, Math.Max(1, width), Math.Max(1, height));

        if (rgba.Length == texture.Width * texture.Height * 4)
        {
            texture.SetData(rgba);
        }

        CompterUneTexture();
        CompterUnEnvoi();

        return new MonoTexture(this, name, texture, source);
    }

    /// <summary>A texture from RGBA bytes, row after row.</summary>
    public IGameTexture CreerTexturePixels(string name, int width, int height, byte[] rgba) =>
        CreateTextureFromPixels(name, width, height, rgba);

    /// <summary>Puts new RGBA pixels in a texture made here, when the sizes match.</summary>
    public static bool RemplacerPixels(IGameTexture texture, byte[] rgba) => texture is MonoTexture mono && mono.Replace(rgba);

    public override bool TryReadPixels(IGameTexture texture, out byte[] pixels, out int width, out int height)
    {
        width = height = 0;
        pixels = [];

        if (texture?.GetTexture<Texture2D>() is not { } xna)
        {
            return false;
        }

        Flush();
        pixels = new byte[xna.Width * xna.Height * 4];
        xna.GetData(pixels);
        width = xna.Width;
        height = xna.Height;

        return true;
    }

    internal void CountUpload() => CompterUnEnvoi();

    internal void CountTexture() => CompterUneTexture();

    /// <summary>Draws what is batched (needed before a render texture is itself drawn or read).</summary>
    public void Flush()
    {
        if (_open)
        {
            _batch.End();
            _open = false;
        }
    }

    /// <summary>Clears a render texture (the batch moves off it first).</summary>
    internal void Clear(MonoRenderTexture target, Color color)
    {
        Flush();
        GraphicsDevice.SetRenderTarget(target.Target);
        GraphicsDevice.Clear(Xna(color));
        _target = target.Target;
    }

    /// <summary>
    /// Ce qui se dessine à l'écran passe dans la toile des cimes, vide, jusqu'à <see cref="FinirCimes"/> :
    /// le feuillage s'y pose, puis les trouées y sont découpées.
    /// </summary>
    public bool CommencerCimes()
    {
        Flush();
        var (largeur, hauteur) = (GraphicsDevice.PresentationParameters.BackBufferWidth, GraphicsDevice.PresentationParameters.BackBufferHeight);
        if (_cimes == null || _cimes.Width != largeur || _cimes.Height != hauteur)
        {
            _cimes?.Dispose();
            _cimes = new RenderTarget2D(GraphicsDevice, largeur, hauteur);
            CompterUneTexture();
        }

        GraphicsDevice.SetRenderTarget(_cimes);
        GraphicsDevice.Clear(XnaColor.Transparent);
        _target = _cimes;
        _dansLesCimes = true;

        return true;
    }

    /// <summary>La toile des cimes, trouée, revient sur l'écran.</summary>
    public void FinirCimes()
    {
        if (!_dansLesCimes || _cimes == null)
        {
            return;
        }

        Flush();
        _dansLesCimes = false;
        GraphicsDevice.SetRenderTarget(null);
        _target = null;
        _batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
        _batch.Draw(_cimes, XnaVector2.Zero, XnaColor.White);
        _batch.End();
        CompterUnDessin();
    }

    private void Prepare(IGameRenderTexture? renderTarget, GameBlendModes blend, FloatRect? clip = null)
    {
        var target = (renderTarget as MonoRenderTexture)?.Target ?? (_dansLesCimes ? _cimes : null);

        // Sur l'écran, la vue ; dans une toile, les coordonnées sont déjà celles de la vue.
        var matrix = renderTarget == null
            ? Matrix.CreateTranslation(-_view.X, -_view.Y, 0) * Matrix.CreateScale(Scale, Scale, 1)
            : Matrix.CreateScale(Scale, Scale, 1);

        XnaRectangle? scissor = null;

        // Le découpage vaut pour l'écran : celui du renderer, resserré par celui du texte.
        if (renderTarget == null && (ClipRectangle != null || clip != null))
        {
            var zone = GraphicsDevice.PresentationParameters.Bounds;

            if (ClipRectangle is { } rectangle)
            {
                zone = XnaRectangle.Intersect(zone, new XnaRectangle(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height));
            }

            if (clip is { } texte)
            {
                zone = XnaRectangle.Intersect(zone, new XnaRectangle((int)texte.X, (int)texte.Y, (int)texte.Width, (int)texte.Height));
            }

            scissor = zone;
        }

        if (_open && target == _target && blend == _blend && LinearFiltering == _linear && scissor == _scissor && matrix == _matrix)
        {
            return;
        }

        Flush();

        if (target != _target)
        {
            GraphicsDevice.SetRenderTarget(target);
            _target = target;
        }

        _blend = blend;
        _linear = LinearFiltering;
        _scissor = scissor;
        _matrix = matrix;
        _lastTexture = null;

        if (scissor is { } découpe)
        {
            GraphicsDevice.ScissorRectangle = découpe;
        }

        _batch.Begin(
            SpriteSortMode.Deferred,
            blend switch
            {
                GameBlendModes.Add => BlendState.Additive,
                GameBlendModes.Alpha => BlendState.AlphaBlend,
                GameBlendModes.Cutout => Cutout,
                GameBlendModes.Multiply => Multiply,
                _ => BlendState.NonPremultiplied,
            },
            _linear ? SamplerState.LinearClamp : SamplerState.PointClamp,
            DepthStencilState.None,
            scissor == null ? RasterizerState.CullNone : Scissored,
            null,
            matrix
        );
        _open = true;
        CompterUnLot();
    }

    internal static XnaColor Xna(Color color) => new(color.R, color.G, color.B, color.A);

    private static Texture2D Pixel(GraphicsDevice device, XnaColor color)
    {
        var pixel = new Texture2D(device, 1, 1);
        pixel.SetData([color]);

        return pixel;
    }
}
