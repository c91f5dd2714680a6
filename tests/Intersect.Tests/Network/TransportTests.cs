/*
 * Runs a real ServerNetwork and ClientNetwork over loopback and checks one exchange. On
 * connecting, the client sends a bet; the server answers each packet it receives with a result of
 * 42. The test pumps both Update methods until the reply arrives or ten seconds pass, then checks
 * both packets and that the client is online.
 */
using System.Net;
using System.Net.Sockets;

using Intersect.Network;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Network;

public class TransportTests
{
    [Fact]
    public void ClientAndServerExchangePacketsOverLoopback()
    {
        int port;
        // Binding to port 0 lets the system pick a free port. The probe is then closed so the
        // server can take that port.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }

        using var server = new ServerNetwork("127.0.0.1", port);
        using var client = new ClientNetwork("127.0.0.1", port);
        IntersectPacket? atServer = null, atClient = null;
        server.PacketReceived += (id, packet) =>
        {
            atServer = packet;
            server.Send(id, new CasinoResultPacket { Winnings = 42 });
        };
        client.PacketReceived += packet => atClient = packet;
        client.Connected += () => client.Send(new CasinoBetPacket(15));

        Assert.True(server.Start());
        client.Connect();
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Both sides are pumped every 5 ms; the loop stops as soon as the client has its reply, or
        // at the deadline.
        while (atClient == null && DateTime.UtcNow < deadline)
        {
            server.Update();
            client.Update();
            Thread.Sleep(5);
        }

        Assert.Equal(15, Assert.IsType<CasinoBetPacket>(atServer).BetAmount);
        Assert.Equal(42, Assert.IsType<CasinoResultPacket>(atClient).Winnings);
        Assert.Equal(NetworkStatus.Online, client.Status);
    }
}
