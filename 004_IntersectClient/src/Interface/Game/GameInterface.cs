using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The interface in the game: the canvas the HUD and the windows hang on, the menu that opens
/// them, and one field and one Toggle for each window it owns. A window is created the first
/// time it is opened and kept for the rest of the session.
/// </summary>
public sealed partial class GameInterface : IInterfaceOwner, IDisposable
{
    public GameInterface(Canvas gameCanvas)
    {
        GameCanvas = gameCanvas;
        GameMenu = new GameMenu(this);
        CreateHud();
    }

    public Canvas GameCanvas { get; }

    public Canvas Root => GameCanvas;

    /// <summary>The buttons and keys that open the windows.</summary>
    public GameMenu GameMenu { get; }

    /// <summary>The chat's input field holds the keyboard.</summary>
    public bool ChatFocussed => Chatbox?.IsFocussed ?? false;

    /// <summary>A banner of the announcements is on screen.</summary>
    public bool IsAnnouncementShowing => Annonces?.IsShowing ?? false;

    /// <summary>Creates the HUD: the panels that stay on screen through the game.</summary>
    private void CreateHud()
    {
        CreateEntityPanels();
        CreateCharacterPieces();
        CreateSocialHud();
        CreateWorldHud();
        CreateQuestTracker();
    }

    /// <summary>
    /// The screen rectangles the HUD covers, so that markers drawn on the world keep clear of them.
    /// </summary>
    public void ZonesDeLInterface(List<FloatRect> zones)
    {
        zones.Clear();
        foreach (var child in GameCanvas.Children)
        {
            if (!child.IsHidden && child.MouseInputEnabled && child.Width > 0 && child.Height > 0)
            {
                var origin = child.ToCanvas(new Point(0, 0));
                zones.Add(new FloatRect(origin.X, origin.Y, child.Width, child.Height));
            }
        }
    }

    /// <summary>An alert in the game: a notice card over the game.</summary>
    public void ShowAlert(string message, string? title, AlertType alertType)
    {
        var heading = string.IsNullOrEmpty(title) ? Strings.ConfirmCard.GameName.ToString() : title;
        ConfirmCardWindow.OpenNotice(heading, heading, message);
    }

    /// <summary>
    /// A window is open over the game (a window, a charte window or a blocking card): the gamepad
    /// then drives the pointer rather than the player.
    /// </summary>
    public bool HasOpenWindows() =>
        GameCanvas.Children.Any(child => child is WindowControl or Techniques.FenetreCharte && child.IsVisibleInTree) ||
        Interface.InputBlockingComponents.Any(component => component.IsVisibleInTree);

    /// <summary>Puts a text in the chat's input field, ready to be finished and sent.</summary>
    public void SetChatboxText(string text) => Chatbox?.SetText(text);

    public void ToggleTeachingsScreen() => ToggleEnseignements();

    /// <summary>Each frame: the menu's keys, the windows' own updates, then the canvas.</summary>
    public void Update(float elapsedSeconds)
    {
        GameMenu.Update();
        UpdateEntityPanels();
        UpdateCharacterWindows();
        UpdateSocial(elapsedSeconds);
        UpdateWorldUi();
        EventWindow?.Update();
        GameCanvas.DoThink();
    }

    public void Draw()
    {
        GameCanvas.RenderCanvas();
    }

    public void Dispose()
    {
        GameMenu.Dispose();
        Core.Input.KeyDown -= OnSocialKey;
        GameCanvas.Dispose();
    }
}
