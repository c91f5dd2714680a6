using Intersect.Client.Core;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Menu;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.MonoGame.Graphics;

using Base = Intersect.Client.Framework.Gwen.Control.Base;

namespace Intersect.Client.Interface;

/// <summary>
/// The interface's owners: the main menu before the game, the game interface in it. One of them
/// holds the Gwen canvas the windows hang on; the frame updates and draws it.
/// </summary>
public static partial class Interface
{
    /// <summary>The in-game interface, while a character is in the game.</summary>
    public static GameInterface? GameUi { get; private set; }

    /// <summary>The owner shown now: its root is the canvas the windows are created on.</summary>
    public static IInterfaceOwner? CurrentInterface => GameUi as IInterfaceOwner ?? _menu;

    public static bool HasInGameUI => GameUi != null;

    /// <summary>Modal controls: while one is shown, the game takes no keys or clicks of its own.</summary>
    public static List<Base> InputBlockingComponents { get; } = [];

    /// <summary>Text fields: while one holds the keyboard, keys type instead of playing.</summary>
    public static List<Base> FocusComponents { get; } = [];

    /// <summary>What the canvases draw with: the Gwen renderer over the game's, and the default font.</summary>
    public static Framework.Gwen.Skin.Base? Skin { get; private set; }

    /// <summary>The main menu's owner, set by the menu's part (Interface.Menu.cs).</summary>
    private static IInterfaceOwner? _menu;

    private static bool _menuShown;

    /// <summary>
    /// Called each frame: opens the owner that fits the game's state, then updates it.
    /// </summary>
    public static void Update(float elapsedSeconds)
    {
        if (Graphics.Renderer is not { } renderer)
        {
            return;
        }

        if (Globals.GameState == GameStates.InGame)
        {
            // The menu stays on screen, its loading overlay up, until the overlay lets go.
            if (GameUi == null && (_menu == null || MenuLoadingScreen.ReadyToEnter(Globals.Me?.MapInstance?.Name ?? string.Empty)))
            {
                OpenGame();
            }
        }
        else if (!_menuShown)
        {
            OpenMenu();
        }

        var canvas = CurrentInterface?.Root;
        if (canvas != null && (canvas.Width != renderer.ScreenWidth || canvas.Height != renderer.ScreenHeight))
        {
            canvas.SetSize(renderer.ScreenWidth, renderer.ScreenHeight);
        }

        if (GameUi != null)
        {
            GameUi.Update(elapsedSeconds);
        }
        else
        {
            UpdateMenu(elapsedSeconds);
        }
    }

    /// <summary>Draws the owner shown now, over the world.</summary>
    public static void Draw()
    {
        if (Graphics.Renderer == null)
        {
            return;
        }

        if (GameUi != null)
        {
            GameUi.Draw();
        }
        else
        {
            DrawMenu();
        }
    }

    /// <summary>Back to the main menu: the game interface and every window it held go.</summary>
    public static void OpenMenu()
    {
        Close();
        _menuShown = true;
        CreateMenu(CreateCanvas("MenuCanvas"));
    }

    /// <summary>Into the game: the menu goes, the game interface and its HUD come.</summary>
    public static void OpenGame()
    {
        Close();
        GameUi = new GameInterface(CreateCanvas("GameCanvas"));
    }

    private static void Close()
    {
        InputBlockingComponents.Clear();
        FocusComponents.Clear();
        if (_menu is IDisposable menu)
        {
            menu.Dispose();
        }

        _menu = null;
        _menuShown = false;
        GameUi?.Dispose();
        GameUi = null;
    }

    private static Canvas CreateCanvas(string name)
    {
        var renderer = Graphics.Renderer;
        Skin ??= new Framework.Gwen.Skin.Base(new IntersectRenderer(renderer), (renderer as MonoRenderer)?.DefaultFont);
        var canvas = new Canvas(Skin, name);
        canvas.SetSize(renderer.ScreenWidth, renderer.ScreenHeight);
        return canvas;
    }

    /// <summary>Whether a text field of the interface holds the keyboard.</summary>
    public static bool HasInputFocus() =>
        InputHandler.KeyboardFocus is TextBox { IsVisibleInTree: true } ||
        FocusComponents.Any(component => component.HasFocus && component.IsVisibleInTree);

    /// <summary>Whether the cursor is over a control of the interface rather than the bare canvas.</summary>
    public static bool DoesMouseHitInterface() => FindComponentUnderCursor() is { } control && control is not Canvas;

    /// <summary>The control under the cursor, the deepest first; null outside the interface.</summary>
    public static Base? FindComponentUnderCursor(NodeFilter filters = default)
    {
        var root = CurrentInterface?.Root;
        if (root == null)
        {
            return null;
        }

        var mouse = InputHandler.MousePosition;
        var control = root.GetControlAt(mouse.X, mouse.Y);
        if (filters.HasFlag(NodeFilter.IncludeMouseInputDisabled))
        {
            return control;
        }

        while (control != null && !control.MouseInputEnabled)
        {
            control = control.Parent;
        }

        return control;
    }

    /// <summary>Shows a notice card over whatever is on screen.</summary>
    public static void ShowAlert(string message, string? title = null, AlertType alertType = AlertType.Error)
    {
        if (GameUi != null)
        {
            GameUi.ShowAlert(message, title, alertType);
        }
        else
        {
            ShowMenuMessage(message);
        }
    }

    /// <summary>The main menu on its canvas (Interface.Menu.cs).</summary>
    static partial void CreateMenu(Canvas menuCanvas);

    static partial void UpdateMenu(float elapsedSeconds);

    static partial void DrawMenu();

    static partial void ShowMenuMessage(string message);
}

/// <summary>An owner of the interface: what holds the canvas windows are created on.</summary>
public interface IInterfaceOwner
{
    Canvas Root { get; }
}

/// <summary>What an alert is about.</summary>
public enum AlertType
{
    Information,

    Warning,

    Error,
}

/// <summary>Which controls a search under the cursor may stop on.</summary>
[Flags]
public enum NodeFilter
{
    None = 0,

    /// <summary>Controls that take no mouse input count too.</summary>
    IncludeMouseInputDisabled = 1,
}
