using Intersect.Client.Framework.Gwen.ControlInternal;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>The bar on top of a window: it holds the title and the close button, and drags the window.</summary>
public class Titlebar : Dragger
{
    private readonly WindowControl _window;

    public Titlebar(WindowControl window) : base(window, "Titlebar")
    {
        _window = window;
        Target = window;
        Dock = Pos.Top;
        SetSize(window.Width, 24);

        CloseButton = new Button(this, "CloseButton")
        {
            Text = "×",
            Dock = Pos.Right,
            ShouldDrawBackground = false,
        };
        CloseButton.SetSize(24, 24);
        CloseButton.Clicked += (_, _) => window.Close();

        Label = new Label(this, "Title")
        {
            Dock = Pos.Fill,
            AutoSizeToContents = false,
            TextAlign = Pos.Left | Pos.CenterV,
            Padding = new Padding(8, 0, 0, 0),
        };
    }

    /// <summary>The title.</summary>
    public Label Label { get; }

    internal Button CloseButton { get; }

    /// <summary>The bar's plate, drawn on the windows that carry no image of their own.</summary>
    protected override void Render(Skin.Base skin)
    {
        base.Render(skin);
        if (!ShouldDrawBackground || _window.HasImage)
        {
            return;
        }

        skin.Renderer.DrawColor = skin.ControlColor;
        skin.Renderer.DrawFilledRect(RenderBounds);
    }
}
