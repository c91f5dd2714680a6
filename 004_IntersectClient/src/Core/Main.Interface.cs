using Intersect.Client.General;
using Intersect.Client.Networking;

namespace Intersect.Client.Core;

public static partial class Main
{
    private static readonly System.Diagnostics.Stopwatch InterfaceClock = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>The interface's turn: its owner for the game's state, its windows and the menu scene.</summary>
    static partial void UpdateInterface()
    {
        var elapsed = (float)InterfaceClock.Elapsed.TotalSeconds;
        InterfaceClock.Restart();
        Interface.Interface.Update(Math.Min(elapsed, 0.25f));
    }

    /// <summary>
    /// Leaves the game or the account: the server is told, the world is let go and the main menu
    /// comes back, on the character list when <paramref name="characterSelect"/> (the server sends
    /// it again), on its main screen otherwise.
    /// </summary>
    /// <param name="skipFade">The menu shows at once; there is no fade to wait for.</param>
    public static void Logout(bool characterSelect, bool skipFade = false)
    {
        PacketSender.SendLogout(characterSelect);
        Globals.WaitingOnServer = characterSelect;
        Globals.JoiningGame = false;
        if (Globals.GameState == GameStates.InGame)
        {
            Globals.ClearWorld();
        }
        else
        {
            // From the menu itself the state does not change: the menu is built again.
            Interface.Interface.ReopenMenu();
        }

        Globals.GameState = GameStates.Menu;
    }
}
