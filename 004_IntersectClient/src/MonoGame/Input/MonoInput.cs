using System.Runtime.InteropServices;

using Intersect.Client.Core.Controls;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using ClientInput = Intersect.Client.Core.Input;
using Keys = Intersect.Client.Framework.GenericClasses.Keys;
using XnaKeys = Microsoft.Xna.Framework.Input.Keys;

namespace Intersect.Client.MonoGame.Input;

/// <summary>
/// The keyboard and the mouse, read once a frame: what is held, and each key and button that went
/// down or up since the last frame, handed on to the game and to the interface.
/// </summary>
public sealed class MonoInput : GameInput
{
    private readonly HashSet<Keys> _held = [];

    private readonly HashSet<Keys> _heldBefore = [];

    private readonly Queue<char> _typed = new();

    /// <summary>Keys the window saw go down since the last frame, even those already up again.</summary>
    private readonly HashSet<Keys> _downSinceUpdate = [];

    /// <summary>
    /// The mouse buttons SDL saw go down since the last frame, even those already up again (one bit a
    /// <see cref="MouseButton"/>): MonoGame reads the buttons as a state once a frame, and a click shorter
    /// than a frame (a long one, as when a window opens) would be lost.
    /// </summary>
    private static int _pressedSinceUpdate;

    /// <summary>The watch SDL calls, kept alive while it does.</summary>
    private static SdlEventWatch? _buttonWatch;

    /// <summary>Those of them this frame holds.</summary>
    private int _pressedThisFrame;

    private MouseState _mouse;

    private MouseState _mouseBefore;

    private readonly Dictionary<MouseButton, bool> _buttons = [];

    private readonly Dictionary<MouseButton, bool> _buttonsBefore = [];

    /// <summary>The fractions of a pixel the gamepad moved the pointer by and that are still to be played.</summary>
    private float _cursorRestX;

    private float _cursorRestY;

    /// <summary>Where the gamepad put the pointer this frame: the mouse did not move it there.</summary>
    private Microsoft.Xna.Framework.Point? _cursorPlaced;

    public MonoInput(GameWindow? window)
    {
        _buttonWatch ??= WatchButtons();
        if (window != null)
        {
            window.TextInput += (_, e) => _typed.Enqueue(e.Character);
            window.KeyDown += (_, e) => _downSinceUpdate.Add(Convert(e.Key));
        }
    }

    /// <summary>Pressed keys the frame adds on top of the keyboard (the gamepad's).</summary>
    public List<Keys> ExtraKeys { get; } = [];

    public bool ExtraLeft { get; set; }

    public bool ExtraRight { get; set; }

    public int ExtraWheel { get; set; }

    public event Action<Keys, Keys>? KeyPressed;

    public event Action<Keys, Keys>? KeyReleased;

    public event Action<MouseButton, bool>? MouseButtonChanged;

    public event Action<int, int, int, int>? MouseMoved;

    public event Action<int>? MouseWheeled;

    public event Action<char>? CharacterTyped;

    /// <summary>False while the window is in the background: nothing is read then.</summary>
    public bool Active { get; set; } = true;

    public override Pointf GetMousePosition() => new(_mouse.X, _mouse.Y);

    /// <summary>
    /// Held now; the modifiers answer for either side (<see cref="Keys.Shift"/> is either Shift key).
    /// </summary>
    public override bool IsKeyDown(Keys key) => key switch
    {
        Keys.Shift or Keys.ShiftKey => _held.Contains(Keys.LShiftKey) || _held.Contains(Keys.RShiftKey) || _held.Contains(Keys.ShiftKey),
        Keys.Control or Keys.ControlKey => _held.Contains(Keys.LControlKey) || _held.Contains(Keys.RControlKey) || _held.Contains(Keys.ControlKey),
        Keys.Alt or Keys.Menu => _held.Contains(Keys.LMenu) || _held.Contains(Keys.RMenu) || _held.Contains(Keys.Menu),
        _ => _held.Contains(key),
    };

    public override bool IsMouseButtonDown(MouseButton button) => button switch
    {
        MouseButton.Left => _mouse.LeftButton == ButtonState.Pressed || ExtraLeft || PressedThisFrame(button),
        MouseButton.Right => _mouse.RightButton == ButtonState.Pressed || ExtraRight || PressedThisFrame(button),
        MouseButton.Middle => _mouse.MiddleButton == ButtonState.Pressed || PressedThisFrame(button),
        _ => false,
    };

    private bool PressedThisFrame(MouseButton button) => (_pressedThisFrame & (1 << (int)button)) != 0;

    public override bool WasMouseButtonDown(MouseButton button) => _buttonsBefore.GetValueOrDefault(button);

    /// <summary>The modifier held now, as a binding reads it.</summary>
    public Keys Modifier => ClientInput.Modifier(IsKeyDown(Keys.Shift), IsKeyDown(Keys.Control), IsKeyDown(Keys.Alt));

    /// <summary>
    /// What the gamepad plays this frame (<see cref="Manette.Lire"/>), before <see cref="Update"/>: its keys, its
    /// clicks and wheel notches, and the pointer moved by its stick.
    /// </summary>
    public void ApplyGamePad(Manette.Sortie sortie)
    {
        ExtraKeys.Clear();
        ExtraKeys.AddRange(sortie.Touches);
        ExtraLeft = sortie.Gauche;
        ExtraRight = sortie.Droit;
        ExtraWheel = sortie.Molette;

        _cursorRestX += sortie.CurseurX;
        _cursorRestY += sortie.CurseurY;
        var dx = (int)_cursorRestX;
        var dy = (int)_cursorRestY;

        if (dx != 0 || dy != 0)
        {
            _cursorRestX -= dx;
            _cursorRestY -= dy;
            var mouse = Mouse.GetState();
            _cursorPlaced = new Microsoft.Xna.Framework.Point(mouse.X + dx, mouse.Y + dy);
            Mouse.SetPosition(mouse.X + dx, mouse.Y + dy);
        }
    }

    /// <summary>Reads this frame's state and raises what changed.</summary>
    public override void Update()
    {
        var active = Active;

        _heldBefore.Clear();
        _heldBefore.UnionWith(_held);
        _held.Clear();

        if (active)
        {
            foreach (var key in Keyboard.GetState().GetPressedKeys())
            {
                _held.Add(Convert(key));
            }

            // A key pressed and let go between two frames is held for this one.
            _held.UnionWith(_downSinceUpdate);
        }

        _downSinceUpdate.Clear();

        // A physical key pressed: the keyboard takes the hand back from the gamepad.
        var typed = _held.Any(key => !_heldBefore.Contains(key) && !ExtraKeys.Contains(key));

        foreach (var key in ExtraKeys)
        {
            // The gamepad plays a binding's modifier by its flag: it is held as the modifier's own key.
            _held.Add(key switch { Keys.Shift => Keys.ShiftKey, Keys.Control => Keys.ControlKey, Keys.Alt => Keys.Menu, _ => key });
        }

        _mouseBefore = _mouse;
        _mouse = active ? Mouse.GetState() : default;

        // A button pressed and let go between two frames is held for this one.
        var pressed = Interlocked.Exchange(ref _pressedSinceUpdate, 0);
        _pressedThisFrame = active ? pressed : 0;

        var placed = _cursorPlaced;
        _cursorPlaced = null;

        if (active && (typed || _mouse.ScrollWheelValue != _mouseBefore.ScrollWheelValue ||
                       (_mouse.LeftButton == ButtonState.Pressed && _mouseBefore.LeftButton != ButtonState.Pressed) ||
                       (_mouse.RightButton == ButtonState.Pressed && _mouseBefore.RightButton != ButtonState.Pressed) ||
                       (_mouse.Position != _mouseBefore.Position && _mouse.Position != placed)))
        {
            Manette.ClavierOuSouris();
        }

        var modifier = Modifier;

        foreach (var key in _held)
        {
            if (!_heldBefore.Contains(key))
            {
                KeyPressed?.Invoke(modifier, key);
            }
        }

        foreach (var key in _heldBefore)
        {
            if (!_held.Contains(key))
            {
                KeyReleased?.Invoke(modifier, key);
            }
        }

        var position = GetMousePosition();

        if (_mouse.X != _mouseBefore.X || _mouse.Y != _mouseBefore.Y)
        {
            MouseMoved?.Invoke((int)position.X, (int)position.Y, _mouse.X - _mouseBefore.X, _mouse.Y - _mouseBefore.Y);
        }

        _buttonsBefore.Clear();

        foreach (var (button, down) in _buttons)
        {
            _buttonsBefore[button] = down;
        }

        Button(MouseButton.Left);
        Button(MouseButton.Right);
        Button(MouseButton.Middle);

        var wheel = (_mouse.ScrollWheelValue - _mouseBefore.ScrollWheelValue) / 120 + ExtraWheel;

        if (wheel != 0 && active)
        {
            MouseWheeled?.Invoke(wheel);
        }

        while (_typed.TryDequeue(out var character))
        {
            CharacterTyped?.Invoke(character);
        }
    }

    private void Button(MouseButton button)
    {
        var now = IsMouseButtonDown(button);

        if (_buttons.GetValueOrDefault(button) != now)
        {
            _buttons[button] = now;
            MouseButtonChanged?.Invoke(button, now);
        }
    }

    private delegate int SdlEventWatch(IntPtr userData, IntPtr sdlEvent);

    private delegate void SdlAddEventWatch(SdlEventWatch watch, IntPtr userData);

    /// <summary>Watches SDL's events (the library MonoGame runs on) for the mouse's buttons going down.</summary>
    private static SdlEventWatch? WatchButtons()
    {
        var name = OperatingSystem.IsWindows() ? "SDL2.dll" : OperatingSystem.IsMacOS() ? "libSDL2-2.0.0.dylib" : "libSDL2-2.0.so.0";
        if (!NativeLibrary.TryLoad(name, typeof(Game).Assembly, null, out var sdl) ||
            !NativeLibrary.TryGetExport(sdl, "SDL_AddEventWatch", out var addEventWatch))
        {
            return null;
        }

        SdlEventWatch watch = (_, sdlEvent) =>
        {
            // SDL_MOUSEBUTTONDOWN, whose button (1 left, 2 middle, 3 right) is its 17th byte.
            if (Marshal.ReadInt32(sdlEvent) == 0x401 && Marshal.ReadByte(sdlEvent, 16) is >= 1 and <= 3 and var button)
            {
                var pressed = button switch { 1 => MouseButton.Left, 2 => MouseButton.Middle, _ => MouseButton.Right };
                Interlocked.Or(ref _pressedSinceUpdate, 1 << (int)pressed);
            }

            return 1;
        };
        Marshal.GetDelegateForFunctionPointer<SdlAddEventWatch>(addEventWatch)(watch, IntPtr.Zero);
        return watch;
    }

    /// <summary>MonoGame's keys carry the same virtual-key codes as the game's.</summary>
    public static Keys Convert(XnaKeys key) => (Keys)(int)key;
}
