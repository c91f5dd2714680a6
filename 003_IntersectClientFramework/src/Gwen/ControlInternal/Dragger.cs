using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Input;

namespace Intersect.Client.Framework.Gwen.ControlInternal;

/// <summary>
/// A handle that moves its <see cref="Target"/> while the left button holds it: a window's title
/// bar, a scroll bar's thumb, a slider's knob.
/// </summary>
public class Dragger : Base
{
    private Point _holdPosition;

    public Dragger(Base? parent, string? name = null) : base(parent, name)
    {
        MouseInputEnabled = true;
    }

    /// <summary>The control moved; the dragger itself when unset.</summary>
    public Base? Target { get; set; }

    protected bool IsHeld { get; private set; }

    /// <summary>Raised each time the target moved under the pointer.</summary>
    public event GwenEventHandler<EventArgs>? Dragged;

    protected override void OnMouseDown(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseDown(mouseButton, mousePosition, userAction);
        if (mouseButton != MouseButton.Left || IsDisabled)
        {
            return;
        }

        IsHeld = true;
        _holdPosition = (Target ?? this).CanvasPosToLocal(mousePosition);
    }

    protected override void OnMouseUp(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseUp(mouseButton, mousePosition, userAction);
        if (mouseButton == MouseButton.Left)
        {
            IsHeld = false;
        }
    }

    protected override void OnMouseMoved(int x, int y, int dx, int dy)
    {
        base.OnMouseMoved(x, y, dx, dy);
        if (!IsHeld || IsDisabled)
        {
            return;
        }

        var target = Target ?? this;
        var position = new Point(x - _holdPosition.X, y - _holdPosition.Y);
        if (target.Parent is { } parent)
        {
            position = parent.CanvasPosToLocal(position);
        }

        MoveTarget(target, position.X, position.Y);
        Dragged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Moves the target to a point of its parent; a thumb keeps to its track.</summary>
    protected virtual void MoveTarget(Base target, int x, int y) => target.SetPosition(x, y);
}
