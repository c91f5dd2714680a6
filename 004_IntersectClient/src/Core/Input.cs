using Intersect.Client.Framework.GenericClasses;

namespace Intersect.Client.Core;

/// <summary>
/// The keys as the game sees them: each key pressed this frame, with the modifier held, is handed
/// to whoever listens (the screens that take keys of their own).
/// </summary>
public static class Input
{
    public delegate void HandleKeyEvent(Keys modifier, Keys key);

    public static event HandleKeyEvent KeyDown;

    /// <summary>True while a text field of the interface has the keyboard: keys type, they don't play.</summary>
    public static bool TextInputFocused { get; set; }

    /// <summary>The modifier a key is read with: Shift before Control before Alt.</summary>
    public static Keys Modifier(bool shift, bool control, bool alt) =>
        shift ? Keys.Shift : control ? Keys.Control : alt ? Keys.Alt : Keys.None;

    public static void OnKeyDown(Keys modifier, Keys key) => KeyDown?.Invoke(modifier, key);
}
