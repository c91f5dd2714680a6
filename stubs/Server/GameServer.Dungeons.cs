using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Newtonsoft.Json.Linq;

namespace Intersect.Server;

/// <summary>
/// A run through a dungeon, for one player.
/// </summary>
public sealed class DungeonRun
{
    public Guid Id { get; } = Guid.NewGuid();

    public JObject Dungeon { get; init; } = [];

    public DungeonDifficulty Difficulty { get; init; }

    public DateTime StartedAt { get; } = DateTime.UtcNow;

    public int Room { get; set; }

    public int Beans { get; set; }
}

/// <summary>
/// Dungeons: their statuses, entering and leaving a run, and (by command) its boss's telegraphs
/// and its end.
/// </summary>
public sealed partial class GameServer
{
    /// <summary>
    /// How long a finished run stays open before its players are put out.
    /// </summary>
    private const int ExitInSeconds = 30;

    private readonly Dictionary<Guid, DungeonRun> _runs = [];

    private readonly Dictionary<(Guid Character, Guid Dungeon, DungeonDifficulty Difficulty), int> _bestSeconds = [];

    private void RegisterDungeonHandlers()
    {
        Command("donjon", "l'état des donjons (/donjon telegraphe : le boss prépare un coup, /donjon fin : le donjon est fini)", OnDungeonCommand);
        On<DungeonEnterPacket>(OnDungeonEnter);
        On<DungeonLeavePacket>((session, _) => LeaveDungeon(session, DungeonResult.Left));
    }

    private static string NameOf(JObject dungeon) => dungeon.Value<string>("Name") ?? string.Empty;

    private static List<JObject> Rooms(JObject dungeon) => (dungeon["Rooms"] as JArray ?? []).OfType<JObject>().ToList();

    public void SendDungeonStatuses(Session session)
    {
        var character = session.Character!;
        Send(
            session,
            new DungeonStatusesPacket
            {
                Statuses = Data.Of(Kinds.Dungeon)
                    .Select(
                        dungeon =>
                        {
                            // Each tier's best time, 0 while it has not been cleared.
                            var dungeonId = GameData.IdOf(dungeon);
                            var bests = Enumerable.Range(0, DungeonRules.DifficultyCount)
                                .Select(tier => _bestSeconds.GetValueOrDefault((character.Id, dungeonId, (DungeonDifficulty)tier)))
                                .ToArray();
                            var best = bests.Where(seconds => seconds > 0).DefaultIfEmpty().Min();
                            return new DungeonStatusInfo
                            {
                                DungeonId = dungeonId,
                                BestSeconds = best,
                                BestByDifficulty = bests,
                                Completions = best > 0 ? 1 : 0,
                                ClearedMask = (byte)bests.Select((seconds, tier) => seconds > 0 ? DungeonRules.Bit((DungeonDifficulty)tier) : 0).Sum(),
                                RoomSprites = Rooms(dungeon).Select(room => room.Value<string>("NpcSprite") ?? string.Empty).ToArray(),
                                RoomBosses = Rooms(dungeon).Select(room => room.Value<string>("NpcName") ?? string.Empty).ToArray(),
                            };
                        }
                    )
                    .ToArray(),
            }
        );
    }

    private DungeonRunPacket RunPacket(DungeonRun run, bool finished) =>
        new()
        {
            RunId = run.Id,
            DungeonId = GameData.IdOf(run.Dungeon),
            RoomIndex = run.Room,
            Cleared = Rooms(run.Dungeon).Select((_, index) => index < run.Room || finished).ToArray(),
            BeansLeft = run.Beans,
            BeansMax = run.Dungeon.Value<int?>("Beans") ?? 3,
            ElapsedMs = (long)(DateTime.UtcNow - run.StartedAt).TotalMilliseconds,
            Remaining = Math.Max(0, Rooms(run.Dungeon).Count - run.Room),
            Players = 1,
            Finished = finished,
            Difficulty = run.Difficulty,
        };

    private void OnDungeonEnter(Session session, DungeonEnterPacket packet)
    {
        var character = session.Character!;
        if (Data.Find(Kinds.Dungeon, packet.DungeonId) is not { } dungeon || Rooms(dungeon).Count == 0)
        {
            Send(session, new DungeonResultPacket { Result = DungeonResult.Invalid });
            return;
        }

        if (_runs.ContainsKey(character.Id))
        {
            Send(session, new DungeonResultPacket { Result = DungeonResult.AlreadyInRun, Name = NameOf(dungeon) });
            return;
        }

        // The tier's level range, as the entry window shows it.
        var levelMin = dungeon.ToObject<DungeonDescriptor>()!.Settings(packet.Difficulty).LevelMin;
        if (character.Level < levelMin)
        {
            Tell(session, $"Il faut être niveau {levelMin} pour entrer dans {NameOf(dungeon)} à cette difficulté.", ChatMessageType.StatusChannels);
            return;
        }

        var run = new DungeonRun { Dungeon = dungeon, Difficulty = packet.Difficulty, Beans = dungeon.Value<int?>("Beans") ?? 3 };
        _runs[character.Id] = run;
        Send(session, new DungeonResultPacket { Result = DungeonResult.Entered, Name = NameOf(dungeon) });
        Send(session, RunPacket(run, false));
        var room = Rooms(dungeon)[0];
        if (Guid.TryParse(room.Value<string>("MapId"), out var mapId))
        {
            Warp(session, mapId, room.Value<int>("X"), room.Value<int>("Y"));
        }
    }

    /// <summary>
    /// The run ends: the player is back at the dungeon's entrance.
    /// </summary>
    private void LeaveDungeon(Session session, DungeonResult result)
    {
        var character = session.Character!;
        if (!_runs.Remove(character.Id, out var run))
        {
            return;
        }

        Send(session, new DungeonResultPacket { Result = result, Name = NameOf(run.Dungeon) });
        // The run is over: no run id.
        Send(session, new DungeonRunPacket { DungeonId = GameData.IdOf(run.Dungeon), Finished = true });
        if (Guid.TryParse(run.Dungeon.Value<string>("EntranceMapId"), out var entrance))
        {
            Warp(session, entrance, run.Dungeon.Value<int>("EntranceX"), run.Dungeon.Value<int>("EntranceY"));
        }

        SendDungeonStatuses(session);
    }

    private void OnDungeonCommand(Session session, string argument)
    {
        var character = session.Character!;
        _runs.TryGetValue(character.Id, out var run);
        switch (argument)
        {
            case "telegraphe" when run != null:
                var boss = Rooms(run.Dungeon)[Math.Min(run.Room, Rooms(run.Dungeon).Count - 1)];
                Send(
                    session,
                    new DungeonTelegraphPacket
                    {
                        MapId = character.MapId,
                        BossId = MapOf(character.MapId)?.Entities.FirstOrDefault(placement => placement.Type != EntityType.Player)?.Id ?? Guid.Empty,
                        Kind = 0,
                        DurationMs = 1500,
                        Shapes = [],
                        TargetId = character.Id,
                        Locked = boss.Value<string>("NpcName") != null,
                    }
                );
                break;
            case "fin" when run != null:
                CompleteDungeon(session, run);
                break;
            case "telegraphe" or "fin":
                Tell(session, "Vous n'êtes dans aucun donjon (entrez-y depuis sa porte).", ChatMessageType.StatusChannels);
                break;
            default:
                SendDungeonStatuses(session);
                break;
        }
    }

    /// <summary>
    /// Every room counts as cleared: the chest pays, the time is kept if it is the tier's best.
    /// </summary>
    private void CompleteDungeon(Session session, DungeonRun run)
    {
        var character = session.Character!;
        var dungeonId = GameData.IdOf(run.Dungeon);
        var seconds = Math.Max(1, (int)(DateTime.UtcNow - run.StartedAt).TotalSeconds);
        var best = _bestSeconds.GetValueOrDefault((character.Id, dungeonId, run.Difficulty));
        var record = best == 0 || seconds < best;
        if (record)
        {
            _bestSeconds[(character.Id, dungeonId, run.Difficulty)] = seconds;
        }

        // The chosen tier's chest and experience rate, as the entry window shows them.
        var settings = run.Dungeon.ToObject<DungeonDescriptor>()!.Settings(run.Difficulty);
        var zeni = settings.ChestZeni;
        var experience = settings.ChestExperience;
        Earn(session, zeni);
        GiveExperience(session, experience);
        run.Room = Rooms(run.Dungeon).Count;
        Send(
            session,
            new DungeonCompletePacket
            {
                DungeonId = dungeonId, Seconds = seconds, BestSeconds = record ? seconds : best, NewRecord = record, BeansLeft = run.Beans,
                BeansMax = run.Dungeon.Value<int?>("Beans") ?? 3, Kills = Rooms(run.Dungeon).Count, ChestOpened = true, Zeni = zeni,
                Experience = experience, FirstClear = best == 0, ExitInSeconds = ExitInSeconds, Difficulty = run.Difficulty, Players = 1, Items = [], Unlocked = [],
                Progress = [], ExperiencePercent = settings.ExperiencePercent,
            }
        );
        Send(session, RunPacket(run, true));

        // The exit the end window counts down to.
        Later(TimeSpan.FromSeconds(ExitInSeconds), () =>
        {
            if (session.Character == character && _runs.GetValueOrDefault(character.Id) == run)
            {
                LeaveDungeon(session, DungeonResult.Left);
            }
        });
    }
}
