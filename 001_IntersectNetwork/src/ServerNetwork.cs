/*
 * Runs the server end of the LiteNetLib transport, where each client is known only by its peer id,
 * which the ClientConnected, ClientDisconnected and PacketReceived events carry. Start binds the
 * sockets, Send and Disconnect look peers up by id, and Update polls the manager so that every
 * handler, including the decoding of incoming frames, runs on the thread that calls it.
 */
using LiteNetLib;

using Microsoft.Extensions.Logging;

namespace Intersect.Network;

/// <summary>
/// The server side of the transport: accepts clients that give <see cref="ClientNetwork.ConnectionKey"/>
/// and exchanges packets with each, known by its peer id. Events are raised from <see cref="Update"/>.
/// </summary>
public sealed class ServerNetwork : IDisposable
{
    private readonly EventBasedNetListener _listener = new();

    private readonly ILogger? _logger;

    private readonly NetManager _manager;

    public ServerNetwork(string host, int port, ILogger? logger = null, MessagePacker? packer = null)
    {
        Host = host;
        Port = port;
        _logger = logger;
        Packer = packer ?? MessagePacker.Instance;

        _manager = new NetManager(_listener) { AutoRecycle = true, DisconnectTimeout = 10000 };
        HeritageDelaiDEssai.Poser(_manager, serveur: true, host);

        // AcceptIfKey rejects a request whose key differs, which the client sees as
        // ConnectionRejected and shows as HandshakeFailure.
        _listener.ConnectionRequestEvent += request => request.AcceptIfKey(ClientNetwork.ConnectionKey);
        _listener.PeerConnectedEvent += peer => ClientConnected?.Invoke(peer.Id);
        _listener.PeerDisconnectedEvent += (peer, _) => ClientDisconnected?.Invoke(peer.Id);
        _listener.NetworkReceiveEvent += OnReceive;
        _listener.NetworkErrorEvent += (endPoint, error) => _logger?.LogWarning("network error with {EndPoint}: {Error}", endPoint, error);
    }

    public string Host { get; }

    public int Port { get; }

    public MessagePacker Packer { get; }

    public event Action<int>? ClientConnected;

    public event Action<int>? ClientDisconnected;

    public event Action<int, IntersectPacket>? PacketReceived;

    /// <summary>
    /// Starts listening; false when the address cannot be bound.
    /// </summary>
    public bool Start()
    {
        // Host must be a literal IP address; IPAddress.Parse throws FormatException for anything
        // else, such as a host name, rather than Start returning false.
        var address = System.Net.IPAddress.Parse(Host);

        // IPv4 is bound to Host, while IPv6 is bound to loopback only, whatever Host is.
        return _manager.Start(address, System.Net.IPAddress.IPv6Loopback, Port);
    }

    public bool Send(int clientId, IntersectPacket packet)
    {
        // An unknown id, or a peer still connecting or already leaving, sends nothing and returns
        // false.
        if (!_manager.TryGetPeerById(clientId, out var peer) || peer.ConnectionState != ConnectionState.Connected)
        {
            return false;
        }

        // Encode throws ArgumentException when the packet's type is not in the registry.
        peer.Send(Packer.Encode(packet), DeliveryMethod.ReliableOrdered);

        return true;
    }

    public void Disconnect(int clientId)
    {
        if (_manager.TryGetPeerById(clientId, out var peer))
        {
            _manager.DisconnectPeer(peer);
        }
    }

    /// <summary>
    /// Nothing is raised until this is called, so the server loop must call it regularly.
    /// </summary>
    public void Update() => _manager.PollEvents();

    public void Dispose() => _manager.Stop();

    private void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
    {
        IntersectPacket packet;
        try
        {
            // A frame that fails to decode is logged and dropped; the peer stays connected.
            packet = Packer.Decode(reader.GetRemainingBytes());
        }
        catch (InvalidDataException exception)
        {
            _logger?.LogWarning(exception, "packet refused from client {Id}", peer.Id);
            return;
        }

        PacketReceived?.Invoke(peer.Id, packet);
    }
}
