/*
 * Carries one achievement's definition together with its progress, serialized with MessagePack. It
 * copies the descriptor's text, points, rewards and objective, and adds the current Value, a
 * Completed flag, and optional chain data. Keys 0 to 13 set the serialized layout.
 */
using System.Collections.Generic;

using MessagePack;

namespace Intersect.Framework.Core.GameObjects.Achievements;

[MessagePackObject]
public class AchievementProgress
{
    [Key(0)]
    public string Id { get; set; } = string.Empty;

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    [Key(2)]
    public string Description { get; set; } = string.Empty;

    [Key(3)]
    public string Category { get; set; } = string.Empty;

    [Key(4)]
    public int Points { get; set; }

    [Key(5)]
    public long Objective { get; set; }

    /// <summary>
    /// Progress counted toward Objective; Completed is its own field and is not computed from these
    /// two.
    /// </summary>
    [Key(6)]
    public long Value { get; set; }

    [Key(7)]
    public bool Completed { get; set; }

    [Key(8)]
    public long ExperienceReward { get; set; }

    [Key(9)]
    public List<AchievementRewardItem> ItemRewards { get; set; } = new();

    [Key(10)]
    public System.Guid TitleRewardId { get; set; }

    [Key(11)]
    public System.Guid OrnamentRewardId { get; set; }

    /// <summary>Chaine a laquelle appartient le succes — vide pour un succes seul.</summary>
    [Key(12)]
    public string Chain { get; set; } = string.Empty;

    [Key(13)]
    public string ChainName { get; set; } = string.Empty;
}
