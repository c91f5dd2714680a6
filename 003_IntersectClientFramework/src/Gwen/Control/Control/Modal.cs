namespace Intersect.Client.Framework.Gwen.Control.Control;

/// <summary>
/// The layer under a modal window: it covers its parent, darkens it and takes every click, for as
/// long as the window on it shows.
/// </summary>
public sealed class Modal : Base
{
    public Modal(Base parent) : base(parent, "Modal")
    {
        SetBounds(0, 0, parent.Width, parent.Height);
        ShouldClip = false;
    }

    private bool WindowShown => OwnChildren.Any(child => !child.IsHidden);

    public override void Think()
    {
        base.Think();
        if (Parent is { } parent && (Width != parent.Width || Height != parent.Height))
        {
            SetBounds(0, 0, parent.Width, parent.Height);
        }
    }

    public override Base? GetControlAt(int x, int y) => WindowShown ? base.GetControlAt(x, y) : null;

    protected override void Render(Skin.Base skin)
    {
        base.Render(skin);
        if (!WindowShown)
        {
            return;
        }

        skin.Renderer.DrawColor = skin.ModalBackground;
        skin.Renderer.DrawFilledRect(RenderBounds);
    }
}
