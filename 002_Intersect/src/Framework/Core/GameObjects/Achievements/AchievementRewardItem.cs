/*
 * One item reward, an item id with a quantity that defaults to 1, serialized under MessagePack
 * keys 0 and 1.
 */
using MessagePack;

namespace Intersect.Framework.Core.GameObjects.Achievements;

[MessagePackObject]
public class AchievementRewardItem
{
    [Key(0)]
    public System.Guid ItemId { get; set; }

    [Key(1)]
    public int Quantity { get; set; } = 1;
}
