using System.Net;
using System.Net.Sockets;

using Intersect.Client.Framework.GenericClasses;
using Intersect.Configuration;
using Intersect.Network;

using Xunit;

using ClientNetwork = Intersect.Client.Networking.Network;
using Ui = Intersect.Client.Interface.Interface;

namespace Intersect.Tests.Interface;

/// <summary>
/// The client on a test screen, and a server on this machine that keeps each request it receives:
/// the frames run here, the interface draws on the screen.
/// </summary>
internal class TestClient : IDisposable
{
    private readonly TestScreen _screen = new("hero.png");

    private readonly ServerNetwork _server;

    public TestClient()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }

        _server = new ServerNetwork("127.0.0.1", port);
        _server.PacketReceived += (_, packet) => Received.Add(packet);
        Assert.True(_server.Start());
        ClientConfiguration.Instance.Port = (ushort)port;
    }

    /// <summary>Every request the server received.</summary>
    public List<IntersectPacket> Received { get; } = [];

    /// <summary>The client connects (again) to the server.</summary>
    public void Connect()
    {
        ClientNetwork.Close();
        ClientNetwork.Connect();
        Pump(() => ClientNetwork.IsConnected);
    }

    public virtual void Dispose()
    {
        ClientNetwork.Close();
        _server.Dispose();
        _screen.Dispose();
    }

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

    /// <summary>Runs the frames for a while: the panels come in, the answers arrive.</summary>
    public void Wait(int milliseconds)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        Pump(() => DateTime.UtcNow >= until);
    }

    /// <summary>Every text the interface draws now.</summary>
    public List<string> Drawn()
    {
        _screen.Clear(Color.Black);
        Ui.Draw();
        return _screen.Texts;
    }
}
