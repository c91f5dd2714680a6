using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Interface.Menu;

namespace Intersect.Client.Interface;

public static partial class Interface
{
    /// <summary>The main menu, while no character is in the game.</summary>
    public static MainMenu? MenuUi => _menu as MainMenu;

    /// <summary>The menu is built again at the next frame, on the screen its scene comes back to.</summary>
    public static void ReopenMenu() => _menuShown = false;

    static partial void CreateMenu(Canvas menuCanvas) => _menu = new MainMenu(menuCanvas);

    static partial void UpdateMenu(float elapsedSeconds) => MenuUi?.Update(elapsedSeconds);

    static partial void DrawMenu() => MenuUi?.Draw();

    static partial void ShowMenuMessage(string message) => MenuUi?.ShowMessage(message);
}
