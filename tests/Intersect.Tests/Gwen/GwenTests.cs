/*
 * Drives Gwen controls on a bare Canvas through the static InputHandler, feeding it mouse moves,
 * buttons, characters, keys and wheel turns. The tests then check layout, hit testing, focus and
 * events. MeasuringRenderer draws nothing and gives text a fixed size, so any layout that depends
 * on text comes out the same every run. InputHandler keeps focus and held buttons across canvases,
 * so NewCanvas clears both before each test. For the same reason the collection keeps these tests
 * from running in parallel.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Input;

using Xunit;

using Base = Intersect.Client.Framework.Gwen.Control.Base;

namespace Intersect.Tests.Gwen;

/// <summary>The input handler is static: the tests that feed it run one at a time.</summary>
[CollectionDefinition(nameof(InputHandler))]
public class GwenCollection
{
}

[Collection(nameof(InputHandler))]
public class GwenTests
{
    /// <summary>A renderer that draws nothing and measures 6 units a character, 10 a line.</summary>
    private sealed class MeasuringRenderer : Intersect.Client.Framework.Gwen.Renderer.Base
    {
        public override void DrawFilledRect(Rectangle rect)
        {
        }

        public override void DrawTexturedRect(IGameTexture? texture, Rectangle targetRect, Color color, float u1 = 0, float v1 = 0, float u2 = 1, float v2 = 1)
        {
        }

        public override void RenderText(IFont? font, int fontSize, Point position, string? text)
        {
        }

        /// <summary>
        /// For example, "Over" measures 24 by 10, and null text measures 0 wide.
        /// </summary>
        public override Point MeasureText(IFont? font, int fontSize, string? text) => new((text?.Length ?? 0) * 6, 10);
    }

    private static Canvas NewCanvas()
    {
        // Cleared before the canvas exists, so a control from an earlier test can't keep the
        // keyboard.
        InputHandler.SetKeyboardFocus(null);
        var canvas = new Canvas(new Intersect.Client.Framework.Gwen.Skin.Base(new MeasuringRenderer()));
        canvas.SetSize(800, 600);
        // Whatever an earlier test left held is let go on this canvas.
        InputHandler.OnMouseButton(canvas, MouseButton.Left, false);
        return canvas;
    }

    /// <summary>
    /// Moves first so the hovered control is the one under the point, then presses and releases in
    /// place. A release made elsewhere is not a click.
    /// </summary>
    private static void Click(Canvas canvas, int x, int y)
    {
        InputHandler.OnMouseMoved(canvas, x, y, 0, 0);
        InputHandler.OnMouseButton(canvas, MouseButton.Left, true);
        InputHandler.OnMouseButton(canvas, MouseButton.Left, false);
    }

    [Fact]
    public void DockedChildrenShareTheParentInsideItsPaddingAndTheirMargins()
    {
        var canvas = NewCanvas();
        var parent = new Base(canvas) { Padding = new Padding(10) };
        parent.SetBounds(0, 0, 200, 100);
        var top = new Base(parent) { Dock = Pos.Top, Margin = new Margin(2) };
        top.SetSize(50, 20);
        var left = new Base(parent) { Dock = Pos.Left };
        left.SetSize(30, 5);
        var fill = new Base(parent) { Dock = Pos.Fill, Margin = new Margin(0, 0, 4, 0) };
        var hidden = new Base(parent) { Dock = Pos.Top, IsHidden = true };
        hidden.SetSize(50, 40);

        // DoThink runs the layout; the bounds are only checked after it.
        canvas.DoThink();

        // Padding 10 leaves x 10 to 190 and y 10 to 90. Top spans that width less its margin of 2
        // (x 12, width 176), and its bottom margin puts the next row at 12 + 20 + 2 = 34.
        Assert.Equal(new Rectangle(12, 12, 176, 20), top.Bounds);
        // Left takes 30 wide and the rest of the height: 90 − 34 = 56.
        Assert.Equal(new Rectangle(10, 34, 30, 56), left.Bounds);
        // Fill starts after left at x 40 and stops 4 short of 190, for width 146. The hidden top
        // child took no room, or these would start lower.
        Assert.Equal(new Rectangle(40, 34, 146, 56), fill.Bounds);
    }

    [Fact]
    public void AClickGoesToTheTopmostVisibleControlThatTakesTheMouse()
    {
        var canvas = NewCanvas();
        var under = new Button(canvas, "Under");
        under.SetBounds(0, 0, 100, 40);
        var over = new Button(canvas, "Over");
        over.SetBounds(50, 0, 100, 40);
        var caption = new Label(canvas, "Caption") { Text = "over both" };
        caption.SetBounds(0, 0, 150, 40);
        var clicks = new List<string>();
        under.Clicked += (sender, _) => clicks.Add(sender.Name);
        over.Clicked += (sender, _) => clicks.Add(sender.Name);
        canvas.DoThink();

        // The label lets the pointer through; where the buttons overlap, the later one is on top.
        Click(canvas, 75, 20);
        Assert.Same(over, InputHandler.HoveredControl);
        // Brought to the front, under now takes the same click, which gives the second entry in
        // the list.
        under.BringToFront();
        Click(canvas, 75, 20);
        // A press on one button and a release on another clicks neither.
        InputHandler.OnMouseMoved(canvas, 10, 10, 0, 0);
        InputHandler.OnMouseButton(canvas, MouseButton.Left, true);
        InputHandler.OnMouseMoved(canvas, 140, 10, 0, 0);
        InputHandler.OnMouseButton(canvas, MouseButton.Left, false);

        // The press on under and release on over added no third entry.
        Assert.Equal(["Over", "Under"], clicks);
    }

    [Fact]
    public void AHiddenControlTakesNeitherTheMouseNorTheKeyboard()
    {
        var canvas = NewCanvas();
        var under = new Button(canvas, "Under");
        under.SetBounds(0, 0, 100, 40);
        var window = new WindowControl(canvas, "Window", false, "Window");
        window.SetBounds(0, 0, 200, 100);
        var field = new TextBox(window, "Field");
        field.SetBounds(0, 0, 100, 40);
        var underClicks = 0;
        var fieldHovers = 0;
        under.Clicked += (_, _) => underClicks++;
        field.HoverEnter += (_, _) => fieldHovers++;
        canvas.DoThink();
        // The window covers the button, so the click goes to the field inside it, which takes the
        // hover and the keyboard focus.
        Click(canvas, 10, 30);
        Assert.True(field.HasFocus);

        // Hiding the window takes the keyboard from its field: typing no longer reaches it.
        window.Hide();
        // OnCharacter returns false when no control took the character.
        Assert.False(InputHandler.OnCharacter(canvas, 'a'));
        // With the window hidden, both clicks reach the button and the field gets no new hover: 2
        // clicks, 1 hover.
        Click(canvas, 10, 30);
        Click(canvas, 12, 32);

        Assert.Equal(string.Empty, field.Text);
        Assert.Equal(1, fieldHovers);
        Assert.Equal(2, underClicks);
    }

    [Fact]
    public void AFocusedNumericBoxTakesDigitsOnlyAndEnterSubmitsIt()
    {
        var canvas = NewCanvas();
        var amount = new TextBoxNumeric(canvas, "Amount") { MaximumLength = 4 };
        amount.SetBounds(0, 0, 100, 20);
        // Emptied first, so the typed digits don't join whatever text the box starts with.
        amount.SetText(string.Empty);
        var name = new TextBox(canvas, "Name");
        name.SetBounds(0, 30, 100, 20);
        var submitted = 0;
        amount.SubmitPressed += (_, _) => submitted++;
        canvas.DoThink();

        Click(canvas, 50, 10);
        // Of "1a2-34 5", only "1234" stays: the non-digits are refused, and the final 5 meets the
        // 4-character cap.
        foreach (var character in "1a2-34 5")
        {
            InputHandler.OnCharacter(canvas, character);
        }

        Assert.Equal("1234", amount.Text);
        // Back removes the 4, Left moves before the 3 and Delete removes it, leaving "12". Return
        // then raises SubmitPressed once.
        InputHandler.OnKeyEvent(canvas, Keys.Back, true);
        InputHandler.OnKeyEvent(canvas, Keys.Left, true);
        InputHandler.OnKeyEvent(canvas, Keys.Delete, true);
        InputHandler.OnKeyEvent(canvas, Keys.Return, true);
        Assert.Equal("12", amount.Text);
        Assert.Equal(12, amount.Value);
        Assert.Equal(1, submitted);

        // Tab gives the keyboard to the next field, where letters go in.
        InputHandler.OnKeyEvent(canvas, Keys.Tab, true);
        InputHandler.OnCharacter(canvas, 'a');
        Assert.Equal("a", name.Text);
    }

    [Fact]
    public void AComboBoxListsItsItemsAndRaisesTheOneClicked()
    {
        var canvas = NewCanvas();
        var combo = new ComboBox(canvas, "Sort");
        combo.SetBounds(10, 10, 120, 20);
        // The third argument becomes the item's UserData, which is read back after the selection.
        combo.AddItem("Newest", "newest", "0");
        combo.AddItem("Cheapest", "price", "1");
        combo.AddItem("Name", "name", "2");
        var selected = new List<ItemSelectedEventArgs>();
        combo.ItemSelected += (_, args) => selected.Add(args);
        canvas.DoThink();
        // The first item added is selected at once, so the box shows its label.
        Assert.Equal("Newest", combo.Text);

        // The list opens under the box, an item a row.
        Click(canvas, 20, 20);
        // A think after the click lays out the opened list before the pointer moves over it.
        canvas.DoThink();
        // The box ends at y 30 and each row is 22 high, so y 30 + 22 + 11 is the middle of the
        // second row.
        InputHandler.OnMouseMoved(canvas, 20, 30 + 22 + 11);
        Assert.Equal("Cheapest", Assert.IsType<MenuItem>(InputHandler.HoveredControl).Text);
        Click(canvas, 20, 30 + 22 + 11);

        var args = Assert.Single(selected);
        Assert.Equal("1", args.SelectedItem?.UserData);
        Assert.Same(args.SelectedItem, combo.SelectedItem);
        Assert.Equal("Cheapest", combo.Text);
        // Chosen, the list closes: the point shows what lies under it again.
        InputHandler.OnMouseMoved(canvas, 20, 30 + 22 + 11);
        // Under this point lies nothing that takes the mouse, so nothing is hovered.
        Assert.Null(InputHandler.HoveredControl);
    }

    [Fact]
    public void AWindowDragsByItsTitleBarClosesByItsButtonAndItsListScrollsWithTheWheel()
    {
        var canvas = NewCanvas();
        var window = new WindowControl(canvas, "Title", false, "Window");
        window.SetBounds(100, 100, 300, 200);
        var list = new ScrollControl(window, "List") { Dock = Pos.Fill };
        for (var row = 0; row < 20; row++)
        {
            new Base(list, $"Row{row}") { Dock = Pos.Top }.SetSize(10, 20);
        }

        var closed = 0;
        window.Closed += (_, _) => closed++;
        canvas.DoThink();
        canvas.DoThink();

        // The press at (150, 110) is near the window's top edge, on its title bar. The 20, 30 move
        // carries the window from (100, 100) to (120, 130).
        InputHandler.OnMouseMoved(canvas, 150, 110, 0, 0);
        InputHandler.OnMouseButton(canvas, MouseButton.Left, true);
        InputHandler.OnMouseMoved(canvas, 170, 140, 20, 30);
        InputHandler.OnMouseButton(canvas, MouseButton.Left, false);
        Assert.Equal((120, 130), (window.X, window.Y));

        InputHandler.OnMouseMoved(canvas, 200, 250, 0, 0);
        // Wheel −1 scrolls down one WheelStep and returns true. Twenty 20-high rows exceed the
        // window, so the vertical bar shows.
        Assert.True(InputHandler.OnMouseWheel(canvas, -1));
        Assert.Equal(ScrollControl.WheelStep, list.VerticalScroll);
        Assert.False(list.VerticalScrollBar.IsHidden);

        // The close button sits 12 in from the moved window's right edge at 420 and 12 below its
        // top at 130.
        Click(canvas, 120 + 300 - 12, 130 + 12);
        Assert.True(window.IsHidden);
        Assert.Equal(1, closed);
    }
}
