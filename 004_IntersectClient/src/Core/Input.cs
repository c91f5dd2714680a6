using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Input;
using Intersect.Client.MonoGame.Input;

namespace Intersect.Client.Core;

/// <summary>
/// The keys and the mouse as the game sees them: each change goes first to the interface (its
/// canvas), and what the interface leaves goes to the game: each key pressed, with the modifier
/// held, is handed to whoever listens (the screens that take keys of their own).
/// </summary>
public static partial class Input
{
    public delegate void HandleKeyEvent(Keys modifier, Keys key);

    public static event HandleKeyEvent KeyDown;

    private static readonly HashSet<MouseButton> TakenByInterface = [];

    /// <summary>True while a text field of the interface has the keyboard: keys type, they don't play.</summary>
    public static bool TextInputFocused => InputHandler.KeyboardFocus is TextBox { IsVisibleInTree: true };

    /// <summary>True while the button went down on the interface: it doesn't play in the world.</summary>
    public static bool IsTakenByInterface(MouseButton button) => TakenByInterface.Contains(button);

    /// <summary>The modifier a key is read with: Shift before Control before Alt.</summary>
    public static Keys Modifier(bool shift, bool control, bool alt) =>
        shift ? Keys.Shift : control ? Keys.Control : alt ? Keys.Alt : Keys.None;

    public static void OnKeyDown(Keys modifier, Keys key) => KeyDown?.Invoke(modifier, key);

    /// <summary>Routes what the devices report, each frame, to the interface and then to the game.</summary>
    public static void Attach(MonoInput input)
    {
        input.KeyPressed += (modifier, key) =>
        {
            if (Canvas() is not { } canvas || !InputHandler.OnKeyEvent(canvas, key, true))
            {
                OnKeyDown(modifier, key);
            }
        };

        input.KeyReleased += (_, key) =>
        {
            if (Canvas() is { } canvas)
            {
                InputHandler.OnKeyEvent(canvas, key, false);
            }
        };

        input.CharacterTyped += character =>
        {
            if (Canvas() is { } canvas)
            {
                InputHandler.OnCharacter(canvas, character);
            }
        };

        input.MouseMoved += (x, y, dx, dy) =>
        {
            if (Canvas() is { } canvas)
            {
                var scale = Math.Max(0.01f, canvas.Scale);
                InputHandler.OnMouseMoved(canvas, (int)(x / scale), (int)(y / scale), (int)(dx / scale), (int)(dy / scale));
            }
        };

        input.MouseButtonChanged += (button, down) =>
        {
            var taken = Canvas() is { } canvas && InputHandler.OnMouseButton(canvas, button, down);

            if (down && taken)
            {
                TakenByInterface.Add(button);
            }
            else if (!down)
            {
                TakenByInterface.Remove(button);
            }
        };

        input.MouseWheeled += notches =>
        {
            if (Canvas() is { } canvas)
            {
                InputHandler.OnMouseWheel(canvas, notches);
            }
        };
    }

    private static Canvas? Canvas()
    {
        Canvas? canvas = null;
        InterfaceCanvas(ref canvas);

        return canvas;
    }

    /// <summary>The canvas the interface shows now, that takes the input first (written with the interface).</summary>
    static partial void InterfaceCanvas(ref Canvas? canvas);
}
