namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>The state a control is drawn in: its texture and text colour follow it.</summary>
public enum ComponentState
{
    Normal,

    Hovered,

    /// <summary>Held down under the pointer.</summary>
    Active,

    Disabled,

    Clicked = Active,

    Pressed = Active,
}
