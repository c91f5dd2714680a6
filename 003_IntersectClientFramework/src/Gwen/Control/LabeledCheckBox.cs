/*
 * Draws a small square box at the control's left edge, with a label filling the rest, and flips a
 * boolean on each left click. Both clicks and direct assignments go through the IsChecked setter.
 * That setter raises CheckChanged only when the value really changes. Rendering reads the stored
 * flag, so the inner mark follows the state on the next draw.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Input;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>A box the player ticks or clears with a click, and its text beside it.</summary>
public class LabeledCheckBox : Base
{
    private const int BoxSize = 14;

    private bool _isChecked;

    public LabeledCheckBox(Base? parent, string? name = null) : base(parent, name)
    {
        SetSize(200, 20);
        // The label fills the whole control. Its left padding of BoxSize + 6 = 20 starts the text
        // past the box, which is drawn from x 0 to 14.
        Label = new Label(this, "Label")
        {
            Dock = Pos.Fill,
            AutoSizeToContents = false,
            TextAlign = Pos.Left | Pos.CenterV,
            Padding = new Padding(BoxSize + 6, 0, 0, 0),
        };
    }

    public Label Label { get; }

    public string Text
    {
        get => Label.Text;
        set => Label.Text = value;
    }

    public event GwenEventHandler<EventArgs>? CheckChanged;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Assigning the current value returns early, so listeners never see an event without a
            // change.
            if (_isChecked == value)
            {
                return;
            }

            _isChecked = value;
            CheckChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseClicked(mouseButton, mousePosition, userAction);
        if (mouseButton == MouseButton.Left)
        {
            IsChecked = !IsChecked;
        }
    }

    protected override void Render(Skin.Base skin)
    {
        base.Render(skin);
        var renderer = skin.Renderer;
        // Centres the box vertically: at the default height of 20, top = (20 - 14) / 2 = 3.
        var top = (Height - BoxSize) / 2;
        renderer.DrawColor = skin.BorderColor;
        renderer.DrawFilledRect(new Rectangle(0, top, BoxSize, BoxSize));
        renderer.DrawColor = IsHovered ? skin.ControlColorHovered : skin.TextBoxColor;
        renderer.DrawFilledRect(new Rectangle(1, top + 1, BoxSize - 2, BoxSize - 2));
        if (_isChecked)
        {
            renderer.DrawColor = skin.TextColor;
            // The mark is inset 4 units on each side, so with BoxSize 14 it is a 6 by 6 square.
            renderer.DrawFilledRect(new Rectangle(4, top + 4, BoxSize - 8, BoxSize - 8));
        }
    }
}
