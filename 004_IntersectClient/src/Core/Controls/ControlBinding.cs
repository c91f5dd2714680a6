using Intersect.Client.Framework.Input;
using Keys = Intersect.Client.Framework.GenericClasses.Keys;

namespace Intersect.Client.Core.Controls;

/// <summary>One key (with its modifier) or mouse button that plays a game control.</summary>
public sealed class ControlBinding
{
    public ControlBinding(Keys modifier, Keys key)
    {
        Modifier = modifier;
        Key = key;
    }

    public Keys Modifier { get; }

    public Keys Key { get; }

    public bool IsMouseKey => Key.TryGetMouseButton(out _);

    public override string ToString() => $"{Modifier}+{Key}";
}

/// <summary>The bindings of one control: a primary and a secondary.</summary>
public sealed class ControlMapping
{
    public ControlMapping(params ControlBinding[] bindings)
    {
        Bindings = [.. bindings];
    }

    public List<ControlBinding> Bindings { get; }
}

public static class KeysExtensions
{
    /// <summary>The mouse button a key code stands for (LButton, RButton, MButton).</summary>
    public static bool TryGetMouseButton(this Keys key, out MouseButton button)
    {
        switch (key)
        {
            case Keys.LButton:
                button = MouseButton.Left;
                return true;
            case Keys.RButton:
                button = MouseButton.Right;
                return true;
            case Keys.MButton:
                button = MouseButton.Middle;
                return true;
            default:
                button = MouseButton.None;
                return false;
        }
    }
}
