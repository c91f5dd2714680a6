using Intersect.Network;
using Intersect.Network.Packets.Server;

using Microsoft.Extensions.Logging;

namespace Intersect.Server;

/// <summary>
/// One connected client: its account once logged in, its character once in the game.
/// </summary>
public sealed class Session
{
    public Session(int id)
    {
        Id = id;
    }

    public int Id { get; }

    public Account? Account { get; set; }

    public Character? Character { get; set; }

    public bool InGame => Character != null;

    /// <summary>When the beam held last began its charge (Environment.TickCount64).</summary>
    public long BeamChargedAt { get; set; }
}

/// <summary>
/// The stand-in's server: its sessions, its accounts, and a handler for each request packet. The
/// handlers live in the partial files by area.
/// </summary>
public sealed partial class GameServer : IDisposable
{
    private readonly Dictionary<Type, Action<Session, IntersectPacket>> _handlers = [];

    private readonly ILogger _logger;

    private readonly ServerNetwork _network;

    private readonly Dictionary<int, Session> _sessions = [];

    private readonly List<(DateTime At, Action Run)> _later = [];

    public GameServer(string host, int port, GameData data, ILogger logger)
    {
        Data = data;
        _logger = logger;
        _network = new ServerNetwork(host, port, logger);
        _network.ClientConnected += id =>
        {
            _sessions[id] = new Session(id);
            _logger.LogInformation("client {Id} connected", id);

            // The settings first: the menu reads some of them before the login.
            Send(_sessions[id], new ConfigPacket(Options.ToJson(Options.Instance)));
        };
        _network.ClientDisconnected += OnDisconnected;
        _network.PacketReceived += OnPacket;

        RegisterAccountHandlers();
        RegisterWorldHandlers();
        RegisterItemHandlers();
        RegisterSocialHandlers();
        RegisterShopHandlers();
        RegisterPoliceHandlers();
        RegisterProgressHandlers();
        RegisterCombatHandlers();
        RegisterHouseHandlers();
        RegisterDungeonHandlers();
        RegisterWindowHandlers();
        RegisterEventHandlers();
    }

    public GameData Data { get; }

    public List<Account> Accounts { get; } = [];

    public Random Random { get; } = new();

    public IEnumerable<Session> Players => _sessions.Values.Where(session => session.InGame);

    public bool Start() => _network.Start();

    public void Update()
    {
        _network.Update();
        foreach (var due in _later.Where(due => due.At <= DateTime.UtcNow).ToList())
        {
            _later.Remove(due);
            due.Run();
        }
    }

    /// <summary>
    /// What the server does on its own a while after a request (a guard let down, a run's exit).
    /// </summary>
    public void Later(TimeSpan delay, Action run) => _later.Add((DateTime.UtcNow + delay, run));

    public void Dispose() => _network.Dispose();

    public void Send(Session session, IntersectPacket packet) => _network.Send(session.Id, packet);

    /// <summary>
    /// Sends to every player in the game, but one.
    /// </summary>
    public void SendToPlayers(IntersectPacket packet, Session? except = null)
    {
        foreach (var session in Players.Where(session => session != except))
        {
            Send(session, packet);
        }
    }

    /// <summary>
    /// Sends to every player standing on a map, but one.
    /// </summary>
    public void SendToMap(Guid mapId, IntersectPacket packet, Session? except = null)
    {
        foreach (var session in Players.Where(session => session != except && session.Character!.MapId == mapId))
        {
            Send(session, packet);
        }
    }

    private void On<T>(Action<Session, T> handler) where T : IntersectPacket =>
        _handlers[typeof(T)] = (session, packet) => handler(session, (T)packet);

    private void OnPacket(int id, IntersectPacket packet)
    {
        if (!_sessions.TryGetValue(id, out var session))
        {
            return;
        }

        if (!_handlers.TryGetValue(packet.GetType(), out var handler))
        {
            _logger.LogInformation("client {Id}: {Packet} has no answer here", id, packet.GetType().Name);
            return;
        }

        // What the client sent is put back within bounds first, as a server does.
        packet.Sanitize();

        // A request that needs a character is ignored until the client is in the game.
        var needsGame = packet.GetType().Namespace == typeof(Network.Packets.Client.MovePacket).Namespace &&
                        !OutOfGame.Contains(packet.GetType());
        if (needsGame && !session.InGame)
        {
            _logger.LogInformation("client {Id}: {Packet} ignored outside the game", id, packet.GetType().Name);
            return;
        }

        try
        {
            handler(session, packet);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "client {Id}: {Packet} failed", id, packet.GetType().Name);
        }
    }

    private void OnDisconnected(int id)
    {
        if (_sessions.Remove(id, out var session))
        {
            LeaveGame(session);
        }

        _logger.LogInformation("client {Id} disconnected", id);
    }
}
