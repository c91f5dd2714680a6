using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Input;

namespace Intersect.Client.Framework.Gwen.Input;

/// <summary>
/// Routes the player's input to the controls. The client calls the <c>On...</c> methods each frame
/// with what its devices report (canvas coordinates come from screen pixels divided by the canvas
/// scale); each returns true when the interface took the input, so the game leaves it alone.
/// </summary>
public static class InputHandler
{
    /// <summary>Two presses closer than this, on one control, make a double click.</summary>
    public const long DoubleClickMs = 500;

    private static Base? _lastPressed;

    private static MouseButton _lastPressedButton;

    private static long _lastPressedAt;

    /// <summary>The control under the pointer.</summary>
    public static Base? HoveredControl { get; private set; }

    /// <summary>The control that has the keyboard.</summary>
    public static Base? KeyboardFocus { get; private set; }

    /// <summary>The control a button went down on, which gets the pointer until the button is up.</summary>
    public static Base? MouseFocus { get; private set; }

    /// <summary>The pointer, in canvas coordinates.</summary>
    public static Point MousePosition { get; private set; }

    public static bool IsLeftMouseDown { get; private set; }

    public static bool IsRightMouseDown { get; private set; }

    /// <summary>The pointer moved to a point of the canvas.</summary>
    public static bool OnMouseMoved(Canvas canvas, int x, int y, int dx, int dy)
    {
        MousePosition = new Point(x, y);
        UpdateHoveredControl(canvas);
        var target = MouseFocus ?? HoveredControl;
        target?.InputMouseMoved(x, y, dx, dy);
        return HoveredControl != null || MouseFocus != null;
    }

    /// <summary>The pointer moved to a point of the canvas, from where it last was.</summary>
    public static bool OnMouseMoved(Canvas canvas, int x, int y) =>
        OnMouseMoved(canvas, x, y, x - MousePosition.X, y - MousePosition.Y);

    /// <summary>A mouse button went down or up.</summary>
    public static bool OnMouseButton(Canvas canvas, MouseButton button, bool down)
    {
        switch (button)
        {
            case MouseButton.Left:
                IsLeftMouseDown = down;
                break;
            case MouseButton.Right:
                IsRightMouseDown = down;
                break;
        }

        UpdateHoveredControl(canvas);
        var hovered = HoveredControl;
        return down ? MouseDown(canvas, hovered, button) : MouseUp(hovered, button);
    }

    private static bool MouseDown(Canvas canvas, Base? hovered, MouseButton button)
    {
        canvas.CloseMenus(hovered);
        if (hovered == null)
        {
            SetKeyboardFocus(null);
            return false;
        }

        // The window pressed comes in front of the others.
        for (var control = hovered; control != null; control = control.Parent)
        {
            if (control is WindowControl window)
            {
                window.BringToFront();
                break;
            }
        }

        if (KeyboardFocus != null && KeyboardFocus != hovered)
        {
            SetKeyboardFocus(null);
        }

        if (hovered.IsDisabled)
        {
            return true;
        }

        MouseFocus = hovered;
        hovered.InputMouseDown(button, MousePosition);
        if (hovered.KeyboardInputEnabled)
        {
            SetKeyboardFocus(hovered);
        }

        var now = Environment.TickCount64;
        if (_lastPressed == hovered && _lastPressedButton == button && now - _lastPressedAt < DoubleClickMs)
        {
            _lastPressed = null;
            hovered.InputMouseDoubleClicked(button, MousePosition);
        }
        else
        {
            _lastPressed = hovered;
            _lastPressedButton = button;
            _lastPressedAt = now;
        }

        return true;
    }

    private static bool MouseUp(Base? hovered, MouseButton button)
    {
        var pressed = MouseFocus;
        if (!IsLeftMouseDown && !IsRightMouseDown)
        {
            MouseFocus = null;
        }

        if (pressed == null)
        {
            return hovered != null;
        }

        pressed.InputMouseUp(button, MousePosition);
        // A click is a press and a release on the same control.
        if (pressed == hovered && !pressed.IsDisabled && !pressed.IsDisposed)
        {
            pressed.InputMouseClicked(button, MousePosition);
        }

        return true;
    }

    /// <summary>The wheel turned by some notches, positive upward.</summary>
    public static bool OnMouseWheel(Canvas canvas, int delta)
    {
        UpdateHoveredControl(canvas);
        return HoveredControl?.InputMouseWheeled(delta) ?? false;
    }

    /// <summary>A key went down or up: it goes to the control that has the keyboard; Tab, unused, moves the keyboard on.</summary>
    public static bool OnKeyEvent(Canvas canvas, Keys key, bool down)
    {
        if (KeyboardFocus is not { } focus || !focus.IsVisibleInTree || focus.Canvas != canvas || focus.IsDisabled)
        {
            return false;
        }

        if (focus.InputKey(key, down))
        {
            return true;
        }

        if (key == Keys.Tab && down)
        {
            FocusNextTabable(canvas, focus);
            return true;
        }

        return false;
    }

    /// <summary>A character was typed: it goes to the control that has the keyboard.</summary>
    public static bool OnCharacter(Canvas canvas, char character)
    {
        if (KeyboardFocus is not { } focus || !focus.IsVisibleInTree || focus.Canvas != canvas || focus.IsDisabled)
        {
            return false;
        }

        return focus.InputChar(character);
    }

    /// <summary>Gives the keyboard to a control, or takes it from every control.</summary>
    public static void SetKeyboardFocus(Base? control)
    {
        if (KeyboardFocus == control)
        {
            return;
        }

        var previous = KeyboardFocus;
        KeyboardFocus = control;
        previous?.InputLostKeyboardFocus();
        // A lost-focus handler may already have given the keyboard elsewhere.
        if (KeyboardFocus == control)
        {
            control?.InputKeyboardFocus();
        }
    }

    /// <summary>Puts the pointer, as the interface sees it, in the middle of a control.</summary>
    internal static void MoveMouseOver(Base control)
    {
        MousePosition = control.ToCanvas(new Point(control.Width / 2, control.Height / 2));
        if (control.Canvas is { } canvas)
        {
            UpdateHoveredControl(canvas);
        }
    }

    /// <summary>Once a frame: what moved or changed under a still pointer is hovered in turn.</summary>
    internal static void OnCanvasThink(Canvas canvas) => UpdateHoveredControl(canvas);

    private static void UpdateHoveredControl(Canvas canvas)
    {
        var hovered = canvas.GetControlAt(MousePosition.X, MousePosition.Y);
        if (hovered == HoveredControl)
        {
            return;
        }

        var previous = HoveredControl;
        HoveredControl = hovered;
        previous?.InputMouseLeft();
        hovered?.InputMouseEntered();
    }

    private static void FocusNextTabable(Canvas canvas, Base from)
    {
        var tabables = new List<Base>();
        CollectTabables(canvas, tabables);
        if (tabables.Count == 0)
        {
            return;
        }

        var index = tabables.IndexOf(from);
        SetKeyboardFocus(tabables[(index + 1) % tabables.Count]);
    }

    private static void CollectTabables(Base control, List<Base> tabables)
    {
        if (control.IsHidden)
        {
            return;
        }

        if (control.IsTabable && control.KeyboardInputEnabled && !control.IsDisabled)
        {
            tabables.Add(control);
        }

        foreach (var child in control.OwnChildren)
        {
            CollectTabables(child, tabables);
        }
    }

    internal static bool IsWithin(Base? control, Base ancestor)
    {
        for (; control != null; control = control.Parent)
        {
            if (control == ancestor)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>A control hidden gives up the pointer and the keyboard it had, its children's too.</summary>
    internal static void OnHidden(Base control)
    {
        if (IsWithin(KeyboardFocus, control))
        {
            SetKeyboardFocus(null);
        }

        if (IsWithin(MouseFocus, control))
        {
            MouseFocus = null;
        }

        if (IsWithin(HoveredControl, control))
        {
            var previous = HoveredControl;
            HoveredControl = null;
            previous?.InputMouseLeft();
        }
    }

    /// <summary>A control disposed of is forgotten.</summary>
    internal static void Forget(Base control)
    {
        OnHidden(control);
        if (_lastPressed == control)
        {
            _lastPressed = null;
        }
    }
}
