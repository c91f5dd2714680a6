using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Framework.Gwen.Renderer;

/// <summary>
/// How the controls draw. Coordinates given to the drawing methods are local to the control being
/// drawn: <see cref="RenderOffset"/> places them on the canvas, <see cref="ClipRegion"/> (canvas
/// coordinates) cuts them, and <see cref="Scale"/> turns canvas units into screen pixels.
/// </summary>
public abstract class Base
{
    public Color DrawColor { get; set; } = Color.White;

    /// <summary>Where the control being drawn sits on the canvas.</summary>
    public Point RenderOffset { get; set; }

    /// <summary>The part of the canvas drawing may reach, applied by <see cref="StartClip"/>.</summary>
    public Rectangle ClipRegion { get; set; }

    /// <summary>Screen pixels per canvas unit.</summary>
    public float Scale { get; set; } = 1f;

    internal bool ClipRegionVisible => ClipRegion.Width > 0 && ClipRegion.Height > 0;

    public virtual void Begin()
    {
    }

    public virtual void End()
    {
    }

    /// <summary>Starts cutting the drawing to <see cref="ClipRegion"/>.</summary>
    public virtual void StartClip()
    {
    }

    /// <summary>Stops cutting the drawing.</summary>
    public virtual void EndClip()
    {
    }

    internal void AddRenderOffset(Rectangle offset) =>
        RenderOffset = new Point(RenderOffset.X + offset.X, RenderOffset.Y + offset.Y);

    /// <summary>Narrows the clip to a local rectangle.</summary>
    internal void AddClipRegion(Rectangle rect) =>
        ClipRegion = Intersect(
            ClipRegion,
            new Rectangle(rect.X + RenderOffset.X, rect.Y + RenderOffset.Y, rect.Width, rect.Height)
        );

    /// <summary>The screen rectangle of a local one.</summary>
    protected Rectangle Translate(Rectangle rect) => new(
        (int)MathF.Floor((rect.X + RenderOffset.X) * Scale),
        (int)MathF.Floor((rect.Y + RenderOffset.Y) * Scale),
        (int)MathF.Ceiling(rect.Width * Scale),
        (int)MathF.Ceiling(rect.Height * Scale)
    );

    /// <summary>The screen position of a local x.</summary>
    protected float TranslateX(float x) => (x + RenderOffset.X) * Scale;

    /// <summary>The screen position of a local y.</summary>
    protected float TranslateY(float y) => (y + RenderOffset.Y) * Scale;

    /// <summary>The clip region in screen pixels.</summary>
    protected Rectangle ScreenClip => new(
        (int)MathF.Floor(ClipRegion.X * Scale),
        (int)MathF.Floor(ClipRegion.Y * Scale),
        (int)MathF.Ceiling(ClipRegion.Width * Scale),
        (int)MathF.Ceiling(ClipRegion.Height * Scale)
    );

    protected static Rectangle Intersect(Rectangle a, Rectangle b)
    {
        var left = Math.Max(a.X, b.X);
        var top = Math.Max(a.Y, b.Y);
        var right = Math.Min(a.X + a.Width, b.X + b.Width);
        var bottom = Math.Min(a.Y + a.Height, b.Y + b.Height);
        return right <= left || bottom <= top
            ? new Rectangle(left, top, 0, 0)
            : new Rectangle(left, top, right - left, bottom - top);
    }

    /// <summary>Fills a local rectangle with <see cref="DrawColor"/>.</summary>
    public abstract void DrawFilledRect(Rectangle rect);

    /// <summary>Draws the part u1,v1 to u2,v2 (0 to 1) of a texture into a local rectangle.</summary>
    public abstract void DrawTexturedRect(
        IGameTexture? texture,
        Rectangle targetRect,
        Color color,
        float u1 = 0,
        float v1 = 0,
        float u2 = 1,
        float v2 = 1
    );

    /// <summary>Writes a text in <see cref="DrawColor"/>, its top left at a local point.</summary>
    public abstract void RenderText(IFont? font, int fontSize, Point position, string? text);

    /// <summary>The size a text takes, in canvas units.</summary>
    public abstract Point MeasureText(IFont? font, int fontSize, string? text);
}
