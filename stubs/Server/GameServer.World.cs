using System.Text;

using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core.Entities;
using Intersect.Framework.Core.GameObjects.Casse;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Intersect.Server;

/// <summary>
/// A map of the data, with what stands on it.
/// </summary>
public sealed class MapData
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public int GridX { get; set; }

    public int GridY { get; set; }

    public int Width { get; set; } = 32;

    public int Height { get; set; } = 26;

    /// <summary>
    /// The blocked tiles, as [x, y] pairs.
    /// </summary>
    public List<int[]> Blocked { get; set; } = [];

    public List<Placement> Entities { get; set; } = [];

    public List<Trigger> Triggers { get; set; } = [];

    public string Music { get; set; } = string.Empty;

    public int Brightness { get; set; } = 100;

    public bool IsIndoors { get; set; }

    /// <summary>0 where players may fight each other, 1 in a safe zone (the client's MapZone).</summary>
    public int ZoneType { get; set; }

    public int Revision { get; set; } = 1;

    /// <summary>
    /// The tileset whose first tile covers the ground layer.
    /// </summary>
    public Guid Ground { get; set; }

    /// <summary>
    /// Attributes of tiles other than blocked ones (house plots...), as the client reads them:
    /// X, Y, Type and the attribute's own fields.
    /// </summary>
    public List<JObject> Attributes { get; set; } = [];

    /// <summary>
    /// Rectangles of the ground covered with the first tile of another tileset (a pond's water...).
    /// </summary>
    public List<Area> Areas { get; set; } = [];

    /// <summary>
    /// The breakables standing on it, in the order of the client's casse.json for this map.
    /// </summary>
    public List<Decor> Decor { get; set; } = [];
}

/// <summary>
/// A breakable (the client's Casse): the block of its tileset's cells laid on a layer from (X, Y), and
/// its genre, whose points and time to come back are the settings' (Options' Casse).
/// </summary>
public sealed class Decor
{
    public Guid Tileset { get; set; }

    public string Layer { get; set; } = "Mask 1";

    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; } = 1;

    public int Height { get; set; } = 1;

    public CasseGenre Genre { get; set; }
}

public sealed class Area
{
    public Guid Tileset { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; } = 1;

    public int Height { get; set; } = 1;
}

/// <summary>
/// Someone who stands on a map: an NPC of the data, a resource, an event, or another player.
/// </summary>
public sealed class Placement
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public EntityType Type { get; set; } = EntityType.Npc;

    /// <summary>
    /// The NPC or resource descriptor; empty for another player.
    /// </summary>
    public Guid DescriptorId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Sprite { get; set; } = string.Empty;

    public int Level { get; set; } = 1;

    public int X { get; set; }

    public int Y { get; set; }

    public Direction Direction { get; set; } = Direction.Down;

    public long[] Vital { get; set; } = [100, 100];

    public long[] MaxVital { get; set; } = [100, 100];

    /// <summary>
    /// What an event says when the player acts on it.
    /// </summary>
    public EventDialogue? Dialogue { get; set; }

    /// <summary>
    /// The quest an event offers, and the one whose turn-in it takes.
    /// </summary>
    public Guid Gives { get; set; }

    public Guid Ends { get; set; }
}

/// <summary>
/// What a tile, or striking an entity, opens: one of the stand-in's commands (see the chat).
/// </summary>
public sealed class Trigger
{
    public int X { get; set; } = -1;

    public int Y { get; set; } = -1;

    /// <summary>
    /// The entity whose strike opens it, instead of a tile.
    /// </summary>
    public Guid EntityId { get; set; }

    public string Open { get; set; } = string.Empty;
}

/// <summary>
/// The world: entering and leaving it, maps, moving, striking and chatting.
/// </summary>
public sealed partial class GameServer
{
    private List<MapData>? _maps;

    public List<MapData> Maps => _maps ??= Data.Raw("Maps")?.ToObject<List<MapData>>() ?? [];

    public MapData? MapOf(Guid id) => Maps.FirstOrDefault(map => map.Id == id);

    private void RegisterWorldHandlers()
    {
        On<MovePacket>(OnMove);
        On<DirectionPacket>(OnDirection);
        On<AttackPacket>(OnAttack);
        On<ChatMsgPacket>(OnChat);
        On<GetObjectData<MapDescriptor>>(OnNeedMaps);
    }

    /// <summary>
    /// The character enters the game: the client learns of it, of what it carries, of the maps
    /// around it and of who stands there; the others on its map learn of it.
    /// </summary>
    public void EnterGame(Session session, Character character)
    {
        session.Character = character;
        if (MapOf(character.MapId) == null && Maps.Count > 0)
        {
            var start = Data.Section<StartData>("Start");
            (character.MapId, character.X, character.Y) = MapOf(start.MapId) != null ? (start.MapId, start.X, start.Y) : (Maps[0].Id, 1, 1);
        }

        Send(session, new JoinGamePacket());
        Send(session, EntityOf(character, isLocal: true));
        SendPlayerState(session);
        SendMapArea(session);
        SendToMap(character.MapId, EntityOf(character, isLocal: false), session);
        ShowFamiliar(session, character.MapId);
        SendToPlayers(new JoueursEnLignePacket(Players.Count()));
    }

    public void LeaveGame(Session session)
    {
        if (session.Character is not { } character)
        {
            return;
        }

        session.Character = null;
        _runs.Remove(character.Id);
        SendToMap(character.MapId, new EntityLeftPacket(character.Id, character.MapId));
        if (_progress.GetValueOrDefault(character.Id)?.Familiar is { } familiar)
        {
            SendToMap(character.MapId, new EntityLeftPacket(familiar.Id, character.MapId));
        }

        SendToPlayers(new JoueursEnLignePacket(Players.Count()));
    }

    /// <summary>
    /// Everything the client shows of its own player.
    /// </summary>
    public void SendPlayerState(Session session)
    {
        var character = session.Character!;
        Send(session, new InventoryPacket(character.Inventory.Select((slot, index) => new InventorySlotPacket(index, slot.ItemId, slot.Quantity, slot.Properties)).ToArray()));
        Send(session, new EquipmentPacket(character.Id, character.Equipment.ToArray(), EquippedItems(character)));
        SendSpells(session, Enumerable.Range(0, character.Spells.Length).ToArray());
        Send(session, new HotbarPacket(character.Hotbar.ToArray()));
        Send(session, new ExperiencePacket(character.Level, character.Experience, ExperienceToNext(character), character.StatPoints));
        Send(session, new WalletPacket(character.Zeni, CurrencyItemId));
        SendQuests(session);
        SendFriends(session);
        SendParty(session);
        SendGuild(session);
        SendProgress(session);
    }

    public Guid CurrencyItemId => Data.Raw("CurrencyItemId")?.ToObject<Guid>() ?? Guid.Empty;

    public static long ExperienceToNext(Character character) => 100L * character.Level * character.Level;

    public Guid[] EquippedItems(Character character) =>
        character.Equipment.Select(slot => slot >= 0 && slot < character.Inventory.Length ? character.Inventory[slot].ItemId : Guid.Empty).ToArray();

    public EntityPacket EntityOf(Character character, bool isLocal) =>
        new(
            character.Id,
            EntityType.Player,
            isLocal,
            character.Name,
            character.Sprite,
            character.Face,
            character.Level,
            character.MapId,
            character.X,
            character.Y,
            character.Direction,
            character.Vitals,
            MaxVitalsOf(character),
            StatsOf(character),
            Guid.Empty,
            character.ClassId,
            character.Gender,
            EquippedItems(character),
            AccessOf(character)
        ) { FlightMode = character.FlightMode };

    /// <summary>
    /// The access level that the data's "AccessLevels" gives the character's account by its name, 0 for none.
    /// </summary>
    public int AccessOf(Character character) =>
        Accounts.FirstOrDefault(account => account.Characters.Contains(character)) is { } account &&
        (Data.Raw("AccessLevels") as JObject)?.GetValue(account.Name, StringComparison.OrdinalIgnoreCase) is { } level
            ? level.Value<int>()
            : 0;

    /// <summary>
    /// Someone of the data as the character sees it: an event marks the quest it takes the turn-in of while the
    /// character runs it, else the quest it offers while the character has not taken it.
    /// </summary>
    public EntityPacket EntityOf(Placement placement, Guid mapId, Character? viewer = null) =>
        new(
            placement.Id,
            placement.Type,
            false,
            placement.Name,
            placement.Sprite,
            string.Empty,
            placement.Level,
            mapId,
            placement.X,
            placement.Y,
            placement.Direction,
            placement.Vital,
            placement.MaxVital,
            [],
            placement.DescriptorId,
            Guid.Empty,
            Gender.Male,
            [],
            0
        )
        {
            Aggression = (NpcAggression)(Data.Find(Kinds.Npc, placement.DescriptorId)?.Value<int?>("Aggression") ?? 0),
            QuestMarker = viewer == null ? 0
                : viewer.Quests.TryGetValue(placement.Ends, out var quest) && !quest.Completed ? 2
                : placement.Gives != Guid.Empty && !viewer.Quests.ContainsKey(placement.Gives) ? 1 : 0,
        };

    /// <summary>
    /// The maps that touch this one side by side, and those that touch them: one grid of the world.
    /// </summary>
    public List<MapData> GroupOf(MapData start)
    {
        var group = new List<MapData> { start };
        for (var index = 0; index < group.Count; index++)
        {
            var map = group[index];
            group.AddRange(
                Maps.Where(other => !group.Contains(other) && Math.Abs(other.GridX - map.GridX) + Math.Abs(other.GridY - map.GridY) == 1).ToList()
            );
        }

        return group;
    }

    /// <summary>
    /// The grid of the player's map, then who stands on the maps around it. The client asks for
    /// the maps themselves.
    /// </summary>
    public void SendMapArea(Session session)
    {
        var character = session.Character!;
        if (MapOf(character.MapId) is not { } current)
        {
            return;
        }

        var group = GroupOf(current);
        var (left, top) = (group.Min(map => map.GridX), group.Min(map => map.GridY));
        var grid = new Guid[group.Max(map => map.GridX) - left + 1, group.Max(map => map.GridY) - top + 1];
        foreach (var map in group)
        {
            grid[map.GridX - left, map.GridY - top] = map.Id;
        }

        Send(session, new MapGridPacket(grid));
        foreach (var map in group.Where(map => Math.Abs(map.GridX - current.GridX) <= 1 && Math.Abs(map.GridY - current.GridY) <= 1))
        {

            var entities = map.Entities.Select(placement => EntityOf(placement, map.Id, character))
                .Concat(Players.Where(other => other != session && other.Character!.MapId == map.Id).Select(other => EntityOf(other.Character!, false)))
                .Concat(
                    Players.Where(other => other.Character!.MapId == map.Id && ProgressOf(other).Familiar != null)
                        .Select(other => FamiliarEntity(ProgressOf(other).Familiar!, map.Id))
                )
                .ToArray();
            Send(session, new MapEntitiesPacket(map.Id, entities));
        }
    }

    /// <summary>
    /// Each map asked for, unless the client's cached copy is of its revision.
    /// </summary>
    private void OnNeedMaps(Session session, GetObjectData<MapDescriptor> packet)
    {
        foreach (var key in packet.Keys ?? [])
        {
            if (MapOf(key.Id.Guid) is { } map && key.Version != map.Revision)
            {
                Send(session, MapPacketOf(map));
            }
        }
    }

    public MapPacket MapPacketOf(MapData map)
    {
        var (width, height) = (map.Width, map.Height);
        var ground = new Tile[width, height];
        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < height; y++)
            {
                ground[x, y] = new Tile { TilesetId = map.Areas.LastOrDefault(area => x >= area.X && y >= area.Y && x < area.X + area.Width && y < area.Y + area.Height)?.Tileset ?? map.Ground };
            }
        }

        var layers = new Dictionary<string, Tile[,]> { ["Ground"] = ground };
        foreach (var decor in map.Decor)
        {
            if (!layers.TryGetValue(decor.Layer, out var tiles))
            {
                layers[decor.Layer] = tiles = new Tile[width, height];
            }

            for (var x = 0; x < decor.Width; x++)
            {
                for (var y = 0; y < decor.Height; y++)
                {
                    tiles[decor.X + x, decor.Y + y] = new Tile { TilesetId = decor.Tileset, X = x, Y = y };
                }
            }
        }

        var tileData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(layers));
        var attributes = map.Blocked.Where(tile => tile.Length == 2)
            .Select(tile => new JObject { ["X"] = tile[0], ["Y"] = tile[1], ["Type"] = (int)MapAttributeType.Blocked })
            .Concat(map.Attributes);
        var group = GroupOf(map);
        return new MapPacket
        {
            MapId = map.Id,
            GridX = map.GridX - group.Min(other => other.GridX),
            GridY = map.GridY - group.Min(other => other.GridY),
            Revision = map.Revision,
            CacheVersion = map.Revision,
            CameraHolds = [!group.Any(other => other.GridX == map.GridX && other.GridY == map.GridY - 1), !group.Any(other => other.GridX == map.GridX && other.GridY == map.GridY + 1),
                           !group.Any(other => other.GridX == map.GridX - 1 && other.GridY == map.GridY), !group.Any(other => other.GridX == map.GridX + 1 && other.GridY == map.GridY)],
            Data = new JObject
            {
                ["Name"] = map.Name, ["Music"] = map.Music, ["Brightness"] = map.Brightness, ["IsIndoors"] = map.IsIndoors, ["Revision"] = map.Revision,
                ["ZoneType"] = map.ZoneType, ["CasseSignature"] = CasseDonnees.Signature(tileData),
            }.ToString(Formatting.None),
            TileData = tileData,
            AttributeData = Encoding.UTF8.GetBytes(new JArray(attributes).ToString(Formatting.None)),
        };
    }

    private void OnMove(Session session, MovePacket packet)
    {
        var character = session.Character!;
        var map = MapOf(packet.MapId);
        var blocked = map == null ||
                      packet.X < 0 || packet.Y < 0 || packet.X >= map.Width || packet.Y >= map.Height ||
                      map.Blocked.Any(tile => tile.Length == 2 && tile[0] == packet.X && tile[1] == packet.Y);
        if (blocked)
        {
            // Back where the server holds it.
            Send(session, new EntityMovePacket(character.Id, character.MapId, character.X, character.Y, character.Direction, true));
            return;
        }

        var changedMap = character.MapId != packet.MapId;
        if (changedMap)
        {
            SendToMap(character.MapId, new EntityLeftPacket(character.Id, character.MapId), session);
        }

        var (fromMapId, fromX, fromY) = (character.MapId, character.X, character.Y);
        (character.MapId, character.X, character.Y, character.Direction) = (packet.MapId, packet.X, packet.Y, packet.Direction);
        if (changedMap)
        {
            ShowFamiliar(session, fromMapId);
            SendMapArea(session);
            SendToMap(character.MapId, EntityOf(character, false), session);
        }
        else
        {
            SendToMap(character.MapId, new EntityMovePacket(character.Id, character.MapId, character.X, character.Y, character.Direction, false), session);
            FollowOwner(session, fromX, fromY);
        }

        foreach (var trigger in map!.Triggers.Where(trigger => trigger.X == packet.X && trigger.Y == packet.Y))
        {
            RunCommand(session, trigger.Open);
        }
    }

    private void OnDirection(Session session, DirectionPacket packet)
    {
        var character = session.Character!;
        character.Direction = packet.Direction;
        SendToMap(character.MapId, new EntityDirectionPacket(character.Id, packet.Direction), session);
        if (ProgressOf(session).Familiar is { } familiar && Math.Abs(familiar.X - character.X) + Math.Abs(familiar.Y - character.Y) == 1 &&
            CorpsACorps.DirectionVers(familiar.X - character.X, familiar.Y - character.Y) == packet.Direction)
        {
            // The owner turns to face its familiar: it makes way.
            FollowOwner(session, character.X, character.Y);
        }
    }

    /// <summary>
    /// A strike is shown to the others; striking an entity the data names opens what it names,
    /// striking a resource harvests it, as a strike at nobody does the fishing spot it casts at, and
    /// striking the world boss wounds it.
    /// </summary>
    private void OnAttack(Session session, AttackPacket packet)
    {
        var character = session.Character!;
        // A plain strike comes back to its striker too: the echo of its move keeps it going.
        SendToMap(
            character.MapId,
            new EntityAttackPacket(character.Id, packet.Target, 400) { Coup = packet.Coup },
            packet.Geste == GesteDeCoup.Ordinaire ? null : session
        );
        if (packet.Target == Guid.Empty)
        {
            if (MapOf(character.MapId) is { } here && FishingSpotFacing(character, here) is { } spot)
            {
                Harvest(session, here, spot);
            }

            return;
        }

        foreach (var trigger in MapOf(character.MapId)?.Triggers.Where(trigger => trigger.EntityId == packet.Target) ?? [])
        {
            RunCommand(session, trigger.Open);
        }

        if (MapOf(character.MapId) is { } map && map.Entities.FirstOrDefault(placement => placement.Id == packet.Target && placement.Type == EntityType.Resource) is { } resource)
        {
            Harvest(session, map, resource);
        }
        else if (_boss != null && packet.Target == _boss.Id && MapOf(character.MapId) is { } arena && arena.Entities.Contains(_boss))
        {
            StrikeBoss(session, arena);
        }
    }

    /// <summary>
    /// A line starting with / is one of the stand-in's commands; any other goes to its channel.
    /// </summary>
    private void OnChat(Session session, ChatMsgPacket packet)
    {
        var character = session.Character!;
        var message = packet.Message?.Trim() ?? string.Empty;
        if (message.Length == 0)
        {
            return;
        }

        if (message.StartsWith('/'))
        {
            RunCommand(session, message[1..]);
            return;
        }

        if (!string.IsNullOrWhiteSpace(packet.Target))
        {
            var target = Players.FirstOrDefault(other => string.Equals(other.Character!.Name, packet.Target.Trim(), StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                Tell(session, $"{packet.Target} n'est pas en ligne.", ChatMessageType.StatusChannels);
                return;
            }

            Send(target, new ChatMessagePacket(message, ChatMessageType.Local, character.Name));
            Send(session, new ChatMessagePacket(message, ChatMessageType.Local, character.Name));
            return;
        }

        var line = new ChatMessagePacket(message, CanalDeTchat.Genre(packet.Channel) ?? ChatMessageType.Global, character.Name);
        switch (line.Type)
        {
            case ChatMessageType.Local:
                SendToMap(character.MapId, line);
                break;
            case ChatMessageType.Party:
                foreach (var member in PartyOf(session))
                {
                    Send(member, line);
                }

                break;
            case ChatMessageType.Guild:
                foreach (var member in Players.Where(other => GuildOf(other) is { } guild && guild == GuildOf(session)))
                {
                    Send(member, line);
                }

                break;
            default:
                SendToPlayers(line);
                break;
        }
    }

    /// <summary>
    /// A line of the game's own in the player's chat.
    /// </summary>
    public void Tell(Session session, string message, ChatMessageType type = ChatMessageType.StatusChannels) =>
        Send(session, new ChatMessagePacket(message, type, string.Empty));
}
