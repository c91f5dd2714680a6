namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>A window whose content area lays out docked children inside <see cref="WindowControl.InnerPanelPadding"/>.</summary>
public class Window : WindowControl
{
    public Window(Base? parent, string? title = "", bool modal = false, string? name = null)
        : base(parent, title, modal, name)
    {
    }
}
