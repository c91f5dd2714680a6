using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Framework.Gwen.Renderer;

/// <summary>
/// The interface's renderer over the game's <see cref="GameRenderer"/>: every rectangle, texture
/// and text of the controls goes through it, scaled to the screen and cut to the clip.
/// </summary>
public class IntersectRenderer : Base
{
    private readonly GameRenderer _renderer;

    public IntersectRenderer(GameRenderer renderer)
    {
        _renderer = renderer;
    }

    /// <summary>How the next drawings blend with what is under them.</summary>
    public GameBlendModes BlendMode { get; set; } = GameBlendModes.None;

    public override void StartClip() => _renderer.ClipRectangle = ScreenClip;

    public override void EndClip() => _renderer.ClipRectangle = null;

    public override void End() => _renderer.ClipRectangle = null;

    public override void DrawFilledRect(Rectangle rect)
    {
        if (rect.Width <= 0 || rect.Height <= 0 || DrawColor.A == 0)
        {
            return;
        }

        _renderer.DrawTexture(
            _renderer.WhitePixel,
            0,
            0,
            1,
            1,
            TranslateX(rect.X),
            TranslateY(rect.Y),
            rect.Width * Scale,
            rect.Height * Scale,
            DrawColor,
            null,
            BlendMode
        );
    }

    public override void DrawTexturedRect(
        IGameTexture? texture,
        Rectangle targetRect,
        Color color,
        float u1 = 0,
        float v1 = 0,
        float u2 = 1,
        float v2 = 1
    )
    {
        if (texture == null)
        {
            DrawColor = color;
            DrawFilledRect(targetRect);
            return;
        }

        if (targetRect.Width <= 0 || targetRect.Height <= 0 || color.A == 0)
        {
            return;
        }

        _renderer.DrawTexture(
            texture,
            u1 * texture.Width,
            v1 * texture.Height,
            (u2 - u1) * texture.Width,
            (v2 - v1) * texture.Height,
            TranslateX(targetRect.X),
            TranslateY(targetRect.Y),
            targetRect.Width * Scale,
            targetRect.Height * Scale,
            color,
            null,
            BlendMode
        );
    }

    /// <summary>Draws a texture turned by some degrees about its centre, in <see cref="Base.DrawColor"/>.</summary>
    public void DrawTextureRotated(IGameTexture? texture, float x, float y, float width, float height, float degrees)
    {
        if (texture != null)
        {
            DrawTextureBand(texture, 0, 0, texture.Width, texture.Height, x, y, width, height, degrees);
        }
    }

    /// <summary>
    /// Draws a part of a texture given in texels to a local rectangle given in fractions of
    /// units, in <see cref="Base.DrawColor"/>, turned by some degrees about its centre: the bands
    /// that shape a portrait line by line.
    /// </summary>
    public void DrawTextureBand(
        IGameTexture? texture,
        float sourceX,
        float sourceY,
        float sourceWidth,
        float sourceHeight,
        float x,
        float y,
        float width,
        float height,
        float degrees = 0f
    )
    {
        if (texture == null || width <= 0 || height <= 0)
        {
            return;
        }

        _renderer.DrawTexture(
            texture,
            sourceX,
            sourceY,
            sourceWidth,
            sourceHeight,
            TranslateX(x),
            TranslateY(y),
            width * Scale,
            height * Scale,
            DrawColor,
            null,
            BlendMode,
            null,
            degrees
        );
    }

    public override void RenderText(IFont? font, int fontSize, Point position, string? text) =>
        RenderTextPrecise(font, fontSize, position.X, position.Y, text);

    /// <summary>Writes a text at a local position that may fall between pixels.</summary>
    public void RenderTextPrecise(IFont? font, int fontSize, float x, float y, string? text)
    {
        if (font == null || string.IsNullOrEmpty(text) || DrawColor.A == 0)
        {
            return;
        }

        _renderer.DrawString(text, font, fontSize, TranslateX(x), TranslateY(y), Scale, DrawColor, false);
    }

    public override Point MeasureText(IFont? font, int fontSize, string? text)
    {
        if (font == null || string.IsNullOrEmpty(text))
        {
            return new Point(0, 0);
        }

        var size = _renderer.MeasureText(text, font, fontSize, 1f);
        return new Point((int)MathF.Ceiling(size.X), (int)MathF.Ceiling(size.Y));
    }
}
