/*
 * A dungeon definition stored in the database. Its list-valued parts (rooms, chest rewards and the
 * per-difficulty settings) are kept out of column mapping and persisted as JSON text through the
 * matching *Json string properties. Plain JSON import and export use the list properties
 * themselves. Difficulties repairs itself: whenever the held list is missing or does not have
 * exactly three entries, the getter swaps in DungeonRules.DefaultDifficulties(this). Settings then
 * picks one entry by difficulty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Intersect.Models;
using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Dungeons;

/// <summary>
/// A replayable dungeon: its entrance, its rooms in order, its chest and the
/// settings of each difficulty.
/// </summary>
public class DungeonDescriptor : DatabaseObject<DungeonDescriptor>, IFolderable
{
    /// <summary>
    /// May be null or hold the wrong number of entries, for example after DifficultiesJson receives
    /// blank text. The Difficulties getter repairs it on the next read.
    /// </summary>
    private List<DungeonDifficultySettings> _difficulties;

    [JsonConstructor]
    public DungeonDescriptor(Guid id) : base(id)
    {
        Name = "Nouveau donjon";
    }

    public DungeonDescriptor()
    {
        Name = "Nouveau donjon";
    }

    public string Zone { get; set; } = string.Empty;

    public int LevelMin { get; set; } = 1;

    public int LevelMax { get; set; } = 10;

    public string Image { get; set; } = string.Empty;

    public Guid EntranceMapId { get; set; }

    public int EntranceX { get; set; }

    public int EntranceY { get; set; }

    /// <summary>
    /// [NotMapped] keeps the list itself out of the schema; RoomsJson carries it to the "Rooms"
    /// column. Replace makes Newtonsoft assign a fresh list instead of appending to the default
    /// empty one.
    /// </summary>
    [NotMapped]
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<DungeonRoom> Rooms { get; set; } = [];

    public int Beans { get; set; } = 3;

    public int SoloHealthPercent { get; set; } = 60;

    public int HealthPercentPerExtraPlayer { get; set; } = 25;

    /// <summary>
    /// Mapped the same way as Rooms, through ChestJson and the "Chest" column.
    /// </summary>
    [NotMapped]
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<DungeonReward> Chest { get; set; } = [];

    public long ChestZeni { get; set; }

    public long ChestExperience { get; set; }

    public Guid TitleId { get; set; }

    /// <summary>
    /// Replace matters here. Without it, Newtonsoft would read the getter first, which creates
    /// three defaults, and then append the three saved entries, leaving six.
    /// </summary>
    [NotMapped]
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<DungeonDifficultySettings> Difficulties
    {
        get
        {
            List<DungeonDifficultySettings> difficulties = _difficulties;
            // True for null and for any count other than 3. A stored two-entry list is thrown away
            // and replaced by defaults, not padded.
            if (difficulties is not { Count: 3 })
                _difficulties = DungeonRules.DefaultDifficulties(this);
            // Returns the held instance, so edits made to the returned list persist.
            return _difficulties;
        }
        // Accepts anything, including null; the getter does the checking on the next read.
        set { _difficulties = value; }
    }

    [Column("Difficulties")]
    [JsonIgnore]
    public string DifficultiesJson
    {
        // Serializes through the getter, so a missing list is saved as the three defaults.
        get => Newtonsoft.Json.JsonConvert.SerializeObject(Difficulties);
        // Blank text stores null, which makes the next Difficulties read rebuild the defaults.
        set => _difficulties = string.IsNullOrWhiteSpace(value)
            ? null
            : Newtonsoft.Json.JsonConvert.DeserializeObject<List<DungeonDifficultySettings>>(value);
    }

    /// <summary>
    /// The clamp turns an out-of-range difficulty into the nearest end. For example, a value of 5
    /// reads index 2 and -1 reads index 0.
    /// </summary>
    public DungeonDifficultySettings Settings(DungeonDifficulty difficulty) => Difficulties[Math.Clamp((int)difficulty, 0, 2)];

    [Column("Rooms")]
    [JsonIgnore]
    public string RoomsJson
    {
        get => Newtonsoft.Json.JsonConvert.SerializeObject(Rooms);
        // Blank text, or JSON that deserializes to null, leaves an empty list rather than null.
        set => Rooms = string.IsNullOrWhiteSpace(value) ? [] : Newtonsoft.Json.JsonConvert.DeserializeObject<List<DungeonRoom>>(value) ?? [];
    }

    [Column("Chest")]
    [JsonIgnore]
    public string ChestJson
    {
        get => Newtonsoft.Json.JsonConvert.SerializeObject(Chest);
        // Same rule as RoomsJson: the result is never null.
        set => Chest = string.IsNullOrWhiteSpace(value)
            ? []
            : JsonConvert.DeserializeObject<List<DungeonReward>>(value) ?? [];
    }

    public int TargetSeconds { get; set; }

    /// <inheritdoc />
    public string Folder { get; set; } = string.Empty;
}
