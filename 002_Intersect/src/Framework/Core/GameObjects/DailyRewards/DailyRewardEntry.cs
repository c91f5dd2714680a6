using MessagePack;

namespace Intersect.Framework.Core.GameObjects.DailyRewards;

/// <summary>
/// MessagePack keys 0–8 are the wire contract for the calendar entries.
/// </summary>
[MessagePackObject]
public class DailyRewardEntry
{
    /// <summary>Le jour que ce palier récompense.</summary>
    [Key(0)]
    public int Day { get; set; }

    /// <summary>Zeni remis dès la récupération.</summary>
    [Key(1)]
    public long Zeni { get; set; }

    /// <summary>Expérience remise dès la récupération.</summary>
    [Key(2)]
    public long Experience { get; set; }

    /// <summary>Objet donné — vide pour un palier sans objet.</summary>
    [Key(3)]
    public string ItemName { get; set; } = string.Empty;

    /// <summary>
    /// The quantity defaults to 1 and is only meaningful when ItemName is non-empty.
    /// </summary>
    [Key(4)]
    public int ItemQuantity { get; set; } = 1;

    /// <summary>
    /// The bonus percentage and BonusMinutes go together, and a value of 0 means no timed bonus.
    /// </summary>
    [Key(5)]
    public int BonusPercent { get; set; }

    [Key(6)]
    public int BonusMinutes { get; set; }

    [Key(7)]
    public string Label { get; set; } = string.Empty;

    /// <summary>Palier marquant du calendrier.</summary>
    [Key(8)]
    public bool Milestone { get; set; }
}
