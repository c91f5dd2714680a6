using System.Collections;
using System.Reflection;

using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Network;
using Intersect.Network.Packets.Server;

using Xunit;

using Ui = Intersect.Client.Interface.Interface;

namespace Intersect.Tests.Interface;

/// <summary>
/// The game's interface as the program runs it, for the windows' tests: a character in the game,
/// the interface opened by its owner, the client talking to a server on this machine that keeps
/// each request it receives.
/// </summary>
internal sealed class InGame : TestClient
{
    public InGame()
    {
        Connect();
        // The interface keeps the skin it first drew with: this screen's renderer takes its place.
        typeof(Ui).GetProperty(nameof(Ui.Skin))!.SetValue(null, null);
        Globals.GameState = GameStates.InGame;
        Ui.OpenGame();
    }

    public GameInterface Game => Ui.GameUi!;

    public Canvas Canvas => Game.GameCanvas;

    public override void Dispose()
    {
        Globals.GameState = GameStates.Menu;
        Ui.OpenMenu();
        Globals.ClearWorld();
        base.Dispose();
    }

    /// <summary>The requests of one kind the server received, once they had the time to arrive.</summary>
    public List<T> Requests<T>() where T : IntersectPacket
    {
        Wait(150);
        return Received.OfType<T>().ToList();
    }

    /// <summary>A key as the devices report it: to the interface first, then to the game.</summary>
    public void Press(Keys key)
    {
        if (!InputHandler.OnKeyEvent(Canvas, key, true))
        {
            Input.OnKeyDown(Keys.None, key);
        }

        InputHandler.OnKeyEvent(Canvas, key, false);
        Wait(50);
    }

    public void Type(string text)
    {
        foreach (var character in text)
        {
            InputHandler.OnCharacter(Canvas, character);
        }
    }

    /// <summary>A left click on a control, where it stands on the canvas.</summary>
    public void Click(Base control)
    {
        var at = control.ToCanvas(new Point(control.Width / 2, control.Height / 2));
        Click(at.X, at.Y);
    }

    /// <summary>A left click at a point of the canvas.</summary>
    public void Click(int x, int y)
    {
        InputHandler.OnMouseMoved(Canvas, x, y);
        InputHandler.OnMouseButton(Canvas, MouseButton.Left, true);
        InputHandler.OnMouseButton(Canvas, MouseButton.Left, false);
        Wait(50);
    }

    /// <summary>A left click on a dropdown's row, where its last fitting laid it out.</summary>
    public void ClickRow(DropdownPanel panel, int row)
    {
        var tops = (List<int>)typeof(DropdownPanel).GetField("_tops", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(panel)!;
        var at = panel.ToCanvas(new Point(panel.Width / 2, tops[row] + panel.RowHeight / 2));
        Click(at.X, at.Y);
    }

    /// <summary>
    /// A left click on the zone of a full-screen charte screen that answers to <paramref name="key"/>,
    /// as its last drawing laid it out.
    /// </summary>
    public void ClickHit(CharteScreen screen, string key)
    {
        Drawn();
        var hits = (IEnumerable)typeof(CharteScreen).GetField("_hits", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(screen)!;
        var hit = hits.Cast<object>().Last(hit => (string)hit.GetType().GetProperty("Key")!.GetValue(hit)! == key);
        var rect = (Rectangle)hit.GetType().GetProperty("Rect")!.GetValue(hit)!;
        var at = screen.ToCanvas(new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
        Click(at.X, at.Y);
    }

    /// <summary>
    /// The local player as the server announces it: level 3, 250 of 320 life, 80 of 120 ki; the
    /// frames that follow show it.
    /// </summary>
    public Guid EnterAsPlayer(Guid? character = null)
    {
        var id = character ?? Guid.NewGuid();
        Globals.ClearWorld();
        PacketHandler.HandlePacket(new EntityPacket(
            id, EntityType.Player, true, "Sangoku", "hero.png", "", 3, Guid.NewGuid(), 3, 4, Direction.Down,
            [250, 80], [320, 120], [10, 10, 10, 10, 10], Guid.Empty, Guid.Empty, Gender.Male, [], 0
        ));
        Wait(50);
        return id;
    }

    /// <summary>The one request of this kind the server received, once it had the time to arrive.</summary>
    public T Sent<T>() where T : IntersectPacket
    {
        Pump(() => Received.OfType<T>().Any());
        return Assert.Single(Received.OfType<T>());
    }

    /// <summary>
    /// A left click on the zone of a charte window that answers to <paramref name="key"/>, as its
    /// last drawing laid it out.
    /// </summary>
    public void ClickZone(FenetreCharte window, string key)
    {
        Drawn();
        var zones = (System.Collections.IList)typeof(FenetreCharte).GetField("_zones", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        var zone = zones.Cast<object>().Last(zone => (string)zone.GetType().GetProperty("Cle")!.GetValue(zone)! == key);
        var rect = (Rectangle)zone.GetType().GetProperty("Rect")!.GetValue(zone)!;
        var at = window.ToCanvas(new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
        Click(at.X, at.Y);
    }
}
