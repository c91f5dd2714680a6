using Intersect.Client.Framework.Input;

namespace Intersect.Client.Framework.Gwen.Control.EventArguments;

/// <summary>A click: which button, where on the canvas, and whether it went down or up.</summary>
public class MouseButtonState : EventArgs
{
    public MouseButtonState(MouseButton mouseButton, Point mousePosition, bool isPressed)
    {
        MouseButton = mouseButton;
        MousePosition = mousePosition;
        IsPressed = isPressed;
    }

    public MouseButton MouseButton { get; }

    public Point MousePosition { get; }

    public bool IsPressed { get; }
}
