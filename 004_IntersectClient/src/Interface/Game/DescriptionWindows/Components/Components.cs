/*
 * Builds the pieces stacked inside a description window: controls that take no mouse input, whose
 * width is set by their owner and whose height grows with their content. The shared Text helper
 * makes a wrapped label at a given width, sizes it to its text and centres it when asked.
 * DescriptionComponent and RowContainerComponent place each new label at their current Height and
 * then grow to its bottom, so successive calls stack downward in call order. HeaderComponent
 * instead re-lays out all its labels whenever one is replaced. Every piece reads Width when
 * content is added, so its width must already be set.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Interface.Game.Techniques;

namespace Intersect.Client.Interface.Game.DescriptionWindows.Components;

/// <summary>A piece of a description window: it fills the window's width and takes the height of what it holds.</summary>
public abstract class ComponentBase : Base
{
    protected ComponentBase(Base parent, string name) : base(parent, name)
    {
        MouseInputEnabled = false;
    }

    /// <summary>A label of the window's body text, wrapped to <paramref name="width"/>.</summary>
    protected static Label Text(Base parent, string text, Color color, int size, int width, bool centered)
    {
        var label = new Label(parent)
        {
            Font = TechniqueArt.Body,
            FontSize = size,
            WrappingBehavior = WrappingBehavior.Wrap,
            TextAlign = centered ? Framework.Gwen.Pos.CenterH : Framework.Gwen.Pos.Left,
            MouseInputEnabled = false,
        };
        label.SetTextColor(color);
        // The width is set before the text so the label wraps at that width; the height is only a
        // starting value, since SizeToContents then resizes the label to its wrapped text.
        label.SetSize(width, size + 6);
        label.Text = text;
        label.SizeToContents();
        if (centered)
        {
            // Centring uses the label's sized width: for a width of 240 and a label 100 wide, X
            // becomes 70.
            label.SetPosition((width - label.Width) / 2, label.Y);
        }

        return label;
    }
}

/// <summary>Paragraphs of text, one under the other.</summary>
public sealed class DescriptionComponent : ComponentBase
{
    private readonly bool _centered;

    public DescriptionComponent(Base parent, string name, bool centered) : base(parent, name)
    {
        _centered = centered;
    }

    public void AddText(string text, Color? color = null)
    {
        // Width is read now, so the component needs its width before the first AddText;
        // DescriptionWindowBase's Add gives it one when the piece is created.
        var label = Text(this, text, color ?? TechniqueArt.Soft, 11, Width, _centered);
        // The paragraph goes at the current Height, under everything added so far; the first one
        // of an empty component sits at 0.
        label.SetPosition(label.X, Height);
        // The 2-pixel gap under the label becomes the Y of the next paragraph.
        SetSize(Width, label.Y + label.Height + 2);
    }
}

/// <summary>A thin line between two pieces.</summary>
public sealed class DividerComponent : ComponentBase
{
    public DividerComponent(Base parent, string name) : base(parent, name)
    {
    }

    /// <summary>
    /// A 1-pixel line at half the height; dividers made by DescriptionWindowBase are 9 or 3 high,
    /// so the line sits at y 4 or 1.
    /// </summary>
    protected override void Render(Framework.Gwen.Skin.Base skin) =>
        TechniqueArt.Fill(skin.Renderer, new Framework.GenericClasses.Rectangle(0, Height / 2, Width, 1), TechniqueArt.Line2);
}

/// <summary>The head of the window: an icon, a title, a line under it and a short text.</summary>
public sealed class HeaderComponent : ComponentBase
{
    private const int IconSize = 32;

    private readonly ImagePanel _icon;

    private readonly bool _centered;

    private Label? _title;

    private Label? _subtitle;

    private Label? _description;

    public HeaderComponent(Base parent, string name, bool centered) : base(parent, name)
    {
        _centered = centered;
        _icon = new ImagePanel(this, "Icon") { MouseInputEnabled = false };
        _icon.SetSize(IconSize, IconSize);
    }

    /// <summary>
    /// Text starts 40 pixels in (32 for the icon plus 8) while the icon shows, at 0 when it is
    /// hidden.
    /// </summary>
    private int TextLeft => _icon.IsHidden ? 0 : IconSize + 8;

    public void SetIcon(Framework.Graphics.IGameTexture? texture, Color color)
    {
        _icon.Texture = texture;
        _icon.RenderColor = color;
        // A null texture hides the icon, which moves the text to x 0 and drops the 32-pixel
        // minimum height at the next Replace.
        _icon.IsHidden = texture == null;
    }

    public void HideIcon() => _icon.IsHidden = true;

    public void SetTitle(string title, Color? color = null) => Replace(ref _title, title, color ?? TechniqueArt.Text, 14);

    public void SetSubtitle(string subtitle, Color? color = null) => Replace(ref _subtitle, subtitle, color ?? TechniqueArt.Dim, 10);

    public void SetDescription(string description, Color? color = null) => Replace(ref _description, description, color ?? TechniqueArt.Soft, 10);

    private void Replace(ref Label? label, string text, Color color, int size)
    {
        label?.Dispose();
        // Empty or null text removes the line instead of keeping an empty label; text is centred
        // only when the header is centred and has no icon.
        label = string.IsNullOrEmpty(text) ? null : Text(this, text, color, size, Width - TextLeft, _centered && _icon.IsHidden);
        var y = 0;
        // Every present line is re-stacked in the fixed order title, subtitle, description,
        // whichever one was just set, so the setters can be called in any order.
        foreach (var line in new[] { _title, _subtitle, _description })
        {
            if (line != null)
            {
                line.SetPosition(TextLeft + (_centered && _icon.IsHidden ? (Width - TextLeft - line.Width) / 2 : 0), y);
                y = line.Y + line.Height;
            }
        }

        // Height is at least 32 while the icon shows: a header whose only title is 18 pixels tall
        // is still 32 high.
        SetSize(Width, Math.Max(y, _icon.IsHidden ? 0 : IconSize));
    }
}

/// <summary>Rows of a name and its value, the value on the right.</summary>
public sealed class RowContainerComponent : ComponentBase
{
    public RowContainerComponent(Base parent, string name) : base(parent, name)
    {
    }

    public void AddKeyValueRow(string key, string value, Color? valueColor = null)
    {
        // Both the name and the value wrap at half the width; the value is right-aligned by
        // placing it at Width minus its own width.
        var name = Text(this, key, TechniqueArt.Dim, 10, Width / 2, false);
        var amount = Text(this, value, valueColor ?? TechniqueArt.Text, 10, Width / 2, false);
        name.SetPosition(0, Height);
        amount.SetPosition(Width - amount.Width, Height);
        // The row is as tall as its taller half, so a wrapped name pushes the next row down; rows
        // have no gap between them.
        SetSize(Width, Math.Max(name.Y + name.Height, amount.Y + amount.Height));
    }
}
