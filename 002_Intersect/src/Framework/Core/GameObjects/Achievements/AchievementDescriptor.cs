/*
 * Holds an achievement definition as a database object: display text and category, a points value,
 * a condition kind with a variable id and a dungeon condition, an objective count, and rewards of
 * experience, items, a title and an ornament. The dungeon condition and the item list are kept in
 * memory as objects and are stored through JSON string columns. Each column getter serializes the
 * current object and each setter rebuilds it, so the column text and the object always describe
 * the same value.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Achievements;

/// <summary>Un succes : un nom, un objectif, et des recompenses en points, experience,
/// objets, titre et ornement.</summary>
public class AchievementDescriptor : DatabaseObject<AchievementDescriptor>, IFolderable
{
    [JsonConstructor]
    public AchievementDescriptor(System.Guid id) : base(id)
    {
        // Both constructors give the same default name; this one also passes the supplied id to
        // the base class.
        Name = "New Achievement";
    }

    public AchievementDescriptor()
    {
        Name = "New Achievement";
    }

    public string Description { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public int Points { get; set; } = 10;

    /// <summary>La condition de donjon du succes.</summary>
    [NotMapped]
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public AchievementDungeonCondition DungeonCondition { get; set; } = new();

    public AchievementConditionKind ConditionKind { get; set; }

    [JsonIgnore]
    [Column("DungeonCondition")]
    public string DungeonConditionJson
    {
        get => JsonConvert.SerializeObject(DungeonCondition, Formatting.None);
        // Blank or whitespace text, or JSON that deserializes to null, produces a fresh default
        // condition, so this setter never leaves DungeonCondition null.
        set => DungeonCondition = string.IsNullOrWhiteSpace(value)
            ? new AchievementDungeonCondition()
            : JsonConvert.DeserializeObject<AchievementDungeonCondition>(value) ?? new AchievementDungeonCondition();
    }

    public System.Guid ConditionVariableId { get; set; }

    /// <summary>Experience accordee au deblocage du succes.</summary>
    public long ExperienceReward { get; set; }

    [JsonIgnore]
    [Column("ItemRewards")]
    public string ItemRewardsJson
    {
        get => JsonConvert.SerializeObject(ItemRewards, Formatting.None);
        // A null column value is read as "[]", which gives an empty list rather than null.
        protected set => ItemRewards = JsonConvert.DeserializeObject<List<AchievementRewardItem>>(value ?? "[]") ?? new();
    }

    [NotMapped]
    public List<AchievementRewardItem> ItemRewards { get; set; } = new();

    [Column("TitleReward")]
    public System.Guid TitleRewardId { get; set; }

    [Column("OrnamentReward")]
    public System.Guid OrnamentRewardId { get; set; }

    /// <summary>
    /// Defaults to 1, so a new achievement completes after a single unit of progress.
    /// </summary>
    public long Objective { get; set; } = 1;

    public string Folder { get; set; } = string.Empty;
}
