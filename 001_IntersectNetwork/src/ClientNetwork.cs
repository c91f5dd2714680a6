using LiteNetLib;

using Microsoft.Extensions.Logging;

namespace Intersect.Network;

/// <summary>
/// The client's connection to the game server over LiteNetLib. Events are raised from
/// <see cref="Update"/>, on the thread that calls it (the game loop).
/// </summary>
public sealed class ClientNetwork : IDisposable
{
    /// <summary>
    /// The key a client gives when it connects; the server accepts no other.
    /// </summary>
    public const string ConnectionKey = "Intersect";

    private readonly EventBasedNetListener _listener = new();

    private readonly ILogger? _logger;

    private readonly NetManager _manager;

    private NetPeer? _peer;

    public ClientNetwork(string host, int port, ILogger? logger = null, MessagePacker? packer = null)
    {
        Host = host;
        Port = port;
        _logger = logger;
        Packer = packer ?? MessagePacker.Instance;

        _manager = new NetManager(_listener) { AutoRecycle = true, DisconnectTimeout = 10000 };
        HeritageDelaiDEssai.Poser(_manager, serveur: false, host);

        _listener.PeerConnectedEvent += _ =>
        {
            Status = NetworkStatus.Online;
            Connected?.Invoke();
        };
        _listener.PeerDisconnectedEvent += OnPeerDisconnected;
        _listener.NetworkReceiveEvent += OnReceive;
        _listener.NetworkLatencyUpdateEvent += (peer, _) => HeritageDelaiDEssai.DireLaMesure(peer.RoundTripTime / 2);
        _listener.NetworkErrorEvent += (endPoint, error) => _logger?.LogWarning("network error with {EndPoint}: {Error}", endPoint, error);
    }

    public string Host { get; }

    public int Port { get; }

    public MessagePacker Packer { get; }

    public bool IsConnected => _peer?.ConnectionState == ConnectionState.Connected;

    public bool IsConnecting => _peer?.ConnectionState == ConnectionState.Outgoing;

    /// <summary>
    /// Where the connection stands: set when connecting, when connected and when the link is lost.
    /// </summary>
    public NetworkStatus Status { get; private set; } = NetworkStatus.Unknown;

    /// <summary>
    /// The measured round trip to the server, in milliseconds.
    /// </summary>
    public int RoundTripTime => _peer?.RoundTripTime ?? 0;

    public event Action? Connected;

    public event Action<DisconnectReason>? Disconnected;

    public event Action<IntersectPacket>? PacketReceived;

    /// <summary>
    /// Starts connecting to the server; <see cref="Connected"/> or <see cref="Disconnected"/> tells how it went.
    /// </summary>
    public void Connect()
    {
        if (IsConnected || IsConnecting)
        {
            return;
        }

        if (!_manager.IsRunning)
        {
            _manager.Start();
        }

        _logger?.LogInformation("connecting to {Host}:{Port}", Host, Port);
        Status = NetworkStatus.Connecting;
        _peer = _manager.Connect(Host, Port, ConnectionKey);
    }

    /// <summary>
    /// Sends a packet, reliably and in order; false when not connected.
    /// </summary>
    public bool Send(IntersectPacket packet)
    {
        if (_peer is not { ConnectionState: ConnectionState.Connected } peer)
        {
            return false;
        }

        peer.Send(Packer.Encode(packet), DeliveryMethod.ReliableOrdered);

        return true;
    }

    /// <summary>
    /// Raises the events of what arrived since the last call.
    /// </summary>
    public void Update()
    {
        if (_manager.IsRunning)
        {
            _manager.PollEvents();
        }
    }

    public void Disconnect()
    {
        if (_peer != null)
        {
            _manager.DisconnectPeer(_peer);
        }
    }

    public void Dispose()
    {
        _manager.Stop();
        _peer = null;
    }

    private void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        _logger?.LogInformation("disconnected from {Host}:{Port}: {Reason}", Host, Port, info.Reason);
        Status = info.Reason switch
        {
            DisconnectReason.ConnectionRejected => NetworkStatus.HandshakeFailure,
            DisconnectReason.ConnectionFailed or DisconnectReason.Timeout => NetworkStatus.Failed,
            _ => NetworkStatus.Offline,
        };
        Disconnected?.Invoke(info.Reason);
    }

    private void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
    {
        IntersectPacket packet;
        try
        {
            packet = Packer.Decode(reader.GetRemainingBytes());
        }
        catch (InvalidDataException exception)
        {
            _logger?.LogWarning(exception, "packet refused from the server");
            return;
        }

        PacketReceived?.Invoke(packet);
    }
}
