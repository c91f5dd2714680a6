using Intersect.Client.Core;
using Intersect.Client.Networking;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Rankings;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Interface.Game.Rankings;

/// <summary>
///     Client-side cache for rankings: the UIs react to packets arriving rather than querying live.
///     Each query's reply replaces the current snapshot.
/// </summary>
internal static class RankingState
{
    /// <summary>
    /// Five minutes, in the same milliseconds as Timing.Global.MillisecondsUtc.
    /// </summary>
    private const long ProfileLifetimeMs = 300000;

    /// <summary>
    /// Each profile is stored with its arrival time so RequestProfile can judge its age.
    /// </summary>
    private static readonly Dictionary<Guid, (Network.Packets.Server.RankingProfilePacket Profile, long At)>
        Profiles = [];

    private static readonly HashSet<Guid> Pending = [];

    private static long _lastRequestAt;

    private static string _lastKey = string.Empty;

    public static Network.Packets.Server.RankingPacket? Current { get; private set; }

    /// <summary>When the current snapshot arrived — lets panels tell fresh from stale.</summary>
    public static long ReceivedAt { get; private set; }

    /// <summary>Bumped whenever the cache changes, so open panels know to redraw.</summary>
    public static int Version { get; private set; }

    /// <summary>
    ///     The local player's own position on the power ranking. Refreshed whenever a ranking
    ///     snapshot containing that place arrives.
    /// </summary>
    public static int PowerPlace { get; private set; }

    /// <summary>Ask the server for a ranking snapshot, de-duplicated over a short window.</summary>
    public static void Request(RankingQuery query, bool force = false)
    {
        var now = Timing.Global.MillisecondsUtc;

        // A repeat of the same query key within 1000 ms is dropped; a different key or force
        // always sends and restarts the window.
        if (!force && query.Key == _lastKey && now - _lastRequestAt < 1000)
        {
            return;
        }

        // The key and time are recorded before sending, so a request is counted even if no reply
        // ever comes.
        _lastKey = query.Key;
        _lastRequestAt = now;
        PacketSender.SendRankingRequest(query);
    }

    /// <summary>Ask the server for a player's public profile, unless it's cached or already in flight.</summary>
    public static void RequestProfile(Guid playerId)
    {
        var now = Timing.Global.MillisecondsUtc;

        // Skips the empty id, a request already in flight, and a profile younger than five
        // minutes; an expired entry is refetched but stays readable until the reply replaces it.
        if (playerId == Guid.Empty || Pending.Contains(playerId) ||
            Profiles.TryGetValue(playerId, out var cached) && now - cached.At < ProfileLifetimeMs)
        {
            return;
        }

        Pending.Add(playerId);
        PacketSender.SendRankingProfileRequest(playerId);
    }

    /// <summary>The cached profile, or <c>null</c> when it hasn't arrived yet.</summary>
    public static Network.Packets.Server.RankingProfilePacket? ProfileOf(Guid playerId)
    {
        return Profiles.TryGetValue(playerId, out var cached) ? cached.Profile : null;
    }

    public static void OnRanking(RankingPacket packet)
    {
        // The whole snapshot is replaced rather than merged, so only the latest query's reply is
        // ever shown.
        Current = packet;
        ReceivedAt = Timing.Global.MillisecondsUtc;
        Version++;

        // Remember the local player's power-ranking place. Only the all-time power board counts;
        // should that row be absent, the last known place is kept.
        var power = packet.Places.FirstOrDefault(place =>
            place.Query.Board == RankingBoard.Power && place.Query.Period == RankingPeriod.AllTime);

        if (power is not null)
        {
            PowerPlace = power.Rank;
        }
    }

    public static void OnProfile(RankingProfilePacket packet)
    {
        // Clearing the pending mark lets a later RequestProfile go out once the cache entry ages
        // past its lifetime.
        Pending.Remove(packet.PlayerId);
        Profiles[packet.PlayerId] = (packet, Timing.Global.MillisecondsUtc);
        Version++;
    }

}
