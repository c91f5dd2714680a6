namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>A plain area filled with <see cref="BackgroundColor"/> when it draws its background.</summary>
public class Panel : Base
{
    public Panel(Base? parent, string? name = null) : base(parent, name)
    {
    }

    public Color BackgroundColor { get; set; } = Color.Transparent;

    /// <summary>Whether the children are cut to the panel.</summary>
    public bool ClipContents
    {
        get => ShouldClip;
        set => ShouldClip = value;
    }

    protected override void Render(Skin.Base skin)
    {
        base.Render(skin);
        if (!ShouldDrawBackground || BackgroundColor.A == 0)
        {
            return;
        }

        skin.Renderer.DrawColor = BackgroundColor;
        skin.Renderer.DrawFilledRect(RenderBounds);
    }
}
