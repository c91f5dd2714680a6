using Intersect.Configuration;
using Intersect.Core;
using Intersect.Network;

namespace Intersect.Client.Networking;

/// <summary>
/// The client's link to the game server, at the host and port of its settings: connects, sends,
/// and hands each packet received to the <see cref="PacketHandler"/> on the game loop.
/// </summary>
public static class Network
{
    /// <summary>
    /// How long to wait before trying again after a failed or lost connection.
    /// </summary>
    public const int ReconnectDelayMs = 3000;

    private static ClientNetwork? _connection;

    private static long _retryAt;

    public static bool IsConnected => _connection?.IsConnected ?? false;

    public static bool Connecting => _connection?.IsConnecting ?? false;

    public static NetworkStatus Status => _connection?.Status ?? NetworkStatus.Unknown;

    /// <summary>
    /// Starts connecting to the server of the settings, if not already connected or connecting.
    /// </summary>
    public static void Connect()
    {
        if (_connection == null)
        {
            var configuration = ClientConfiguration.Instance;
            _connection = new ClientNetwork(configuration.Host, configuration.Port, ApplicationContext.Context.Value?.Logger);
            _connection.PacketReceived += PacketHandler.HandlePacket;
            _connection.Disconnected += _ => _retryAt = Environment.TickCount64 + ReconnectDelayMs;
        }

        _connection.Connect();
    }

    /// <summary>
    /// Sends a packet to the server; false when not connected.
    /// </summary>
    public static bool SendPacket(IntersectPacket packet) => _connection?.Send(packet) ?? false;

    /// <summary>
    /// Called each frame: connects (again, after a pause when the link was lost) and hands on what
    /// arrived.
    /// </summary>
    public static void Update()
    {
        if (_connection == null || (!IsConnected && !Connecting && Environment.TickCount64 >= _retryAt))
        {
            Connect();
        }

        _connection?.Update();
    }

    public static void Close()
    {
        _connection?.Disconnect();
        _connection?.Dispose();
        _connection = null;
    }
}
