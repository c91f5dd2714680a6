using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Framework.Gwen.Skin;

/// <summary>
/// What the controls draw with: the renderer, the default font, and the colours of the controls
/// that carry no texture of their own.
/// </summary>
public class Base
{
    public Base(Renderer.Base renderer, IFont? defaultFont = null)
    {
        Renderer = renderer;
        DefaultFont = defaultFont;
    }

    public Renderer.Base Renderer { get; }

    /// <summary>The font of every text that names none.</summary>
    public IFont? DefaultFont { get; set; }

    /// <summary>The font of the titles and buttons that name none; the default font when unset.</summary>
    public IFont? HeadingFont { get; set; }

    public Color TextColor { get; set; } = new(255, 242, 242, 242);

    public Color TextColorHovered { get; set; } = new(255, 255, 255, 255);

    public Color TextColorDisabled { get; set; } = new(255, 128, 128, 128);

    public Color ControlColor { get; set; } = new(255, 44, 48, 62);

    public Color ControlColorHovered { get; set; } = new(255, 62, 68, 86);

    public Color ControlColorActive { get; set; } = new(255, 30, 33, 44);

    public Color BorderColor { get; set; } = new(255, 92, 98, 120);

    public Color WindowColor { get; set; } = new(240, 18, 21, 30);

    public Color TextBoxColor { get; set; } = new(255, 12, 14, 20);

    public Color SelectionColor { get; set; } = new(160, 80, 120, 200);

    public Color ToolTipBackground { get; set; } = new(230, 10, 12, 18);

    public Color ModalBackground { get; set; } = new(120, 0, 0, 0);
}
