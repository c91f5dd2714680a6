using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Shared;
using Intersect.Client.MonoGame.Input;
using Intersect.Network;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Interface.Menu;

/// <summary>
/// The interface before the game: the menu scene drawn over its own canvas, which carries the text
/// fields and the windows opened over the menu (the options). The packet handler hands it the
/// server's answers to the menu's requests.
/// </summary>
public sealed class MainMenu : IInterfaceOwner, IDisposable
{
    private readonly MenuScene _scene;

    private SettingsWindow? _settings;

    public MainMenu(Canvas menuCanvas)
    {
        MenuCanvas = menuCanvas;
        _scene = new MenuScene(this, menuCanvas);
        if (Globals.InputManager is MonoInput input)
        {
            input.KeyPressed += OnKeyPressed;
        }
    }

    public Canvas MenuCanvas { get; }

    public Canvas Root => MenuCanvas;

    internal MenuScene Scene => _scene;

    /// <summary>The connection's state as the status chip shows it.</summary>
    public static NetworkStatus ActiveNetworkStatus { get; private set; } = NetworkStatus.Unknown;

    /// <summary>The server takes only its administrators.</summary>
    public static bool ServerAdminOnly { get; set; }

    public static int ServerOnlineCount { get; set; }

    /// <summary>The most players the server takes; 0 when not known.</summary>
    public static int ServerMaxCount { get; set; }

    /// <summary>Raised when the connection's state changes.</summary>
    public static event Action<NetworkStatus>? NetworkStatusChanged;

    /// <summary>A window of the engine (the options) is open over the menu.</summary>
    public bool IsEngineWindowOpen => _settings is { IsVisibleInTree: true };

    /// <summary>A password change is open over the menu; the menu has none of its own.</summary>
    public bool IsPasswordChangeOpen { get; private set; }

    public void OpenSettings()
    {
        _settings ??= new SettingsWindow(MenuCanvas);
        _settings.Show();
    }

    public void Update(float elapsedSeconds)
    {
        var status = Networking.Network.Connecting ? NetworkStatus.Connecting : Networking.Network.Status;
        if (status != ActiveNetworkStatus)
        {
            ActiveNetworkStatus = status;
            NetworkStatusChanged?.Invoke(status);
        }

        _scene.Update(elapsedSeconds);
        MenuCanvas.DoThink();
    }

    public void Draw()
    {
        _scene.Draw();
        MenuCanvas.RenderCanvas();
    }

    /// <summary>The account's characters, after login or a deletion.</summary>
    public void ShowCharacters(CharactersPacket packet)
    {
        Globals.WaitingOnServer = false;
        var previews = packet.Characters.Select(CharacterSelectionPreviewMetadata.From).ToList();
        if (packet.FreeSlot)
        {
            previews.Add(CharacterSelectionPreviewMetadata.FreeSlot);
        }

        _scene.ShowCharacters(previews, packet.Username);
    }

    /// <summary>Character creation, forced when the account has no character yet.</summary>
    public void ShowCreation(bool force)
    {
        Globals.WaitingOnServer = false;
        _scene.ShowCreation(force);
    }

    /// <summary>The account asked for has been sent what it takes to log in again.</summary>
    public void ShowPasswordResetSent()
    {
        Globals.WaitingOnServer = false;
        _scene.ShowPasswordResetSent();
    }

    /// <summary>A refusal of the server: on the panel that asked when it can, as an alert otherwise.</summary>
    public void ShowError(string header, string message)
    {
        Globals.WaitingOnServer = false;
        if (!_scene.TryShowErrorInline(message))
        {
            Interface.ShowAlert(message, header);
        }
    }

    /// <summary>The connection was lost or reset: nothing waits on the server any more.</summary>
    public void OnServerReset()
    {
        Globals.WaitingOnServer = false;
        _scene.OnServerReset();
    }

    /// <summary>Shown by an alert while the menu is up.</summary>
    internal void ShowMessage(string message) => _scene.ShowToast(message);

    /// <summary>
    /// A text field of the menu takes every key it is given, but the scene reads them all the same:
    /// Enter submits its form, Escape goes back, and its shortcuts look whether a field is typing.
    /// The keys the field left, the game's input hands on by itself.
    /// </summary>
    private void OnKeyPressed(Keys modifier, Keys key)
    {
        if (key != Keys.Tab &&
            InputHandler.KeyboardFocus is TextBox { IsVisibleInTree: true, IsDisabled: false } field &&
            field.Canvas == MenuCanvas)
        {
            Input.OnKeyDown(modifier, key);
        }
    }

    public void Dispose()
    {
        if (Globals.InputManager is MonoInput input)
        {
            input.KeyPressed -= OnKeyPressed;
        }

        _scene.Dispose();
        MenuCanvas.Dispose();
    }
}
