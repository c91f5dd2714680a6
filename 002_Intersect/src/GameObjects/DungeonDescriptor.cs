using System.ComponentModel.DataAnnotations.Schema;

using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.GameObjects;

/// <summary>
/// Template that defines a dungeon.
/// </summary>
public class DungeonDescriptor : DatabaseObject<DungeonDescriptor>, IFolderable
{
    [JsonConstructor]
    public DungeonDescriptor(Guid id) : base(id)
    {
        Name = "New Dungeon";
    }

    public DungeonDescriptor()
    {
        Name = "New Dungeon";
    }

    /// <summary>
    /// The rooms of the dungeon.
    /// </summary>
    [NotMapped]
    public List<DungeonRoom> Rooms { get; set; } = new();

    /// <summary>
    /// Rooms is stored as one JSON text column; the getter serializes the whole list on every read,
    /// so edits to Rooms are saved without touching this property.
    /// </summary>
    [Column("RoomsData")]
    [JsonIgnore]
    public string RoomsJson
    {
        get => JsonConvert.SerializeObject(Rooms);
        // A null or empty column, or JSON that deserializes to null, yields an empty room list, so
        // Rooms is never null after loading.
        set => Rooms = string.IsNullOrEmpty(value)
            ? []
            : JsonConvert.DeserializeObject<List<DungeonRoom>>(value) ?? [];
    }

    /// <summary>Whether the key is consumed when entering.</summary>
    public bool ConsumeKey { get; set; } = true;

    /// <summary>Max players per instance.</summary>
    public int MaxPlayers { get; set; } = 4;

    /// <summary>
    /// Empty folder places the dungeon at the root of the editor tree.
    /// </summary>
    public string Folder { get; set; } = string.Empty;

    /// <summary>Map where loot appears after clearing the last room.</summary>
    public Guid LootRoomMapId { get; set; }

    /// <summary>
    /// Tile position on LootRoomMapId where players are placed.
    /// </summary>
    public int LootRoomSpawnX { get; set; }

    public int LootRoomSpawnY { get; set; }

    /// <summary>Map where portal leads after looting.</summary>
    public Guid ExitMapId { get; set; }

    /// <summary>Spawn X on exit map where player appears.</summary>
    public int ExitSpawnX { get; set; }

    /// <summary>Spawn Y on exit map where player appears.</summary>
    public int ExitSpawnY { get; set; }

    /// <summary>Item required to enter.</summary>
    public Guid KeyItemId { get; set; }
}

/// <summary>
/// Defines a room (or staging area) within a dungeon.
/// </summary>
public class DungeonRoom
{
    /// <summary>
    /// Room order in the list is the order players move through them.
    /// </summary>
    [JsonProperty]
    public Guid MapId { get; set; }

    [JsonProperty]
    public int SpawnX { get; set; }

    [JsonProperty]
    public int SpawnY { get; set; }

    /// <summary>When true, players leave their current instance and enter a new one for this room.</summary>
    [JsonProperty]
    public bool ChangeInstance { get; set; }

    /// <summary>Instance type for when ChangeInstance is true. Defaults to Shared.</summary>
    [JsonProperty]
    public MapInstanceType InstanceType { get; set; } = MapInstanceType.Shared;
}
