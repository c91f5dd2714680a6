using System.Net;
using System.Net.Sockets;

using Intersect.Client.Core;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Networking;
using Intersect.Configuration;
using Intersect.Enums;
using Intersect.Network;
using Intersect.Network.Packets.Server;

using Xunit;

using ClientNetwork = Intersect.Client.Networking.Network;
using Ui = Intersect.Client.Interface.Interface;

namespace Intersect.Tests.Interface;

/// <summary>
/// The game as the windows' tests play it: a server on this machine that keeps what the client
/// sends, the local player the server announced, and the game's interface opened over a test screen.
/// </summary>
internal sealed class InGame : IDisposable
{
    private readonly TestScreen _screen = new("hero.png");

    private readonly ServerNetwork _server;

    public InGame()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }

        _server = new ServerNetwork("127.0.0.1", port);
        _server.PacketReceived += (_, packet) => Received.Add(packet);
        _server.Start();
        ClientConfiguration.Instance.Port = (ushort)port;
        ClientNetwork.Close();
        ClientNetwork.Connect();
        Pump(() => ClientNetwork.IsConnected);

        Globals.ClearWorld();
        PacketHandler.HandlePacket(new JoinGamePacket());
        PacketHandler.HandlePacket(new EntityPacket(
            MeId, EntityType.Player, true, "Sangoku", "hero.png", "", 3, Guid.NewGuid(), 3, 4, Direction.Down,
            [250, 80], [320, 120], [10, 10, 10, 10, 10], Guid.Empty, Guid.Empty, Gender.Male, [], 0
        ));
        // The interface keeps the skin it first drew with: this screen's canvas gets one over this screen.
        typeof(Ui).GetProperty(nameof(Ui.Skin))!.SetValue(null, null);
        Ui.OpenGame();
        Frames(3);
    }

    public Guid MeId { get; } = Guid.NewGuid();

    /// <summary>What the client sent the server.</summary>
    public List<IntersectPacket> Received { get; } = [];

    public Canvas Canvas => Ui.GameUi!.GameCanvas;

    /// <summary>Runs the frames (network, interface) until <paramref name="done"/> or 5 seconds.</summary>
    public void Pump(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!done() && DateTime.UtcNow < deadline)
        {
            ClientNetwork.Update();
            _server.Update();
            Ui.Update(0.016f);
            Thread.Sleep(5);
        }
    }

    public void Frames(int count)
    {
        for (var frame = 0; frame < count; frame++)
        {
            ClientNetwork.Update();
            _server.Update();
            Ui.Update(0.016f);
        }
    }

    /// <summary>Waits for the first packet of this kind the server receives.</summary>
    public T Sent<T>() where T : IntersectPacket
    {
        Pump(() => Received.OfType<T>().Any());
        return Assert.Single(Received.OfType<T>());
    }

    /// <summary>The texts the interface draws on a frame.</summary>
    public List<string> Drawn()
    {
        _screen.Clear(Color.Black);
        Ui.Draw();
        return [.. _screen.Texts];
    }

    /// <summary>A left click at a point of the screen, as the devices report it.</summary>
    public void Click(int x, int y)
    {
        InputHandler.OnMouseMoved(Canvas, x, y, 0, 0);
        InputHandler.OnMouseButton(Canvas, MouseButton.Left, true);
        InputHandler.OnMouseButton(Canvas, MouseButton.Left, false);
        Frames(1);
    }

    /// <summary>A left click in the middle of a control.</summary>
    public void Click(Base control)
    {
        var at = control.ToCanvas(new Point(control.Width / 2, control.Height / 2));
        Click(at.X, at.Y);
    }

    public void Dispose()
    {
        Ui.OpenMenu();
        Globals.ClearWorld();
        Globals.GameState = GameStates.Menu;
        ClientNetwork.Close();
        _server.Dispose();
        _screen.Dispose();
    }
}
