/*
 * Turns a quest reward into display strings in a fixed order: currency, experience, items, then
 * spells. The currency line combines the reward's Zeni with any item entries that match the local
 * player's currency item. Those entries are then left out of the item lines so they are not
 * counted twice. Every number is formatted through Amount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Quests;
using Intersect.GameObjects;

namespace Intersect.Client.Interface.Game;

public static class QuestRewardText
{
    public static List<string> Parts(QuestReward? reward)
    {
        var parts = new List<string>();
        // A null reward and an empty reward both return an empty list.
        if (reward is not { IsEmpty: false })
        {
            return parts;
        }

        // Without a local player the id is empty, so no item counts as currency and each item gets
        // its own line.
        var currencyId = Globals.Me?.CurrencyItemId ?? Guid.Empty;
        var zeni = ZeniOf(reward, currencyId);
        if (zeni > 0)
        {
            parts.Add(Strings.QuestLog.RewardZeni.ToString(Amount(zeni)));
        }

        if (reward.Experience > 0)
        {
            parts.Add(Strings.QuestLog.RewardExperience.ToString(Amount(reward.Experience)));
        }

        foreach (var item in reward.Items)
        {
            // Items with no positive quantity or with an unknown descriptor are dropped silently.
            if (item.Quantity > 0
                && !IsCurrency(item.ItemId, currencyId)
                && ItemDescriptor.TryGet(item.ItemId, out var descriptor))
            {
                parts.Add(Strings.QuestLog.RewardItem.ToString(descriptor.Name, Amount(item.Quantity)));
            }
        }

        foreach (var spellId in reward.Spells)
        {
            if (SpellDescriptor.TryGet(spellId, out var descriptor))
            {
                parts.Add(descriptor.Name);
            }
        }

        return parts;
    }

    /// <summary>
    /// Negative values are clamped to 0 and quantities are summed as long. For example, Zeni 100
    /// plus a currency item of 50 gives 150.
    /// </summary>
    public static long ZeniOf(QuestReward reward, Guid currencyId) =>
        Math.Max(0, reward.Zeni) + reward.Items.Where(item => IsCurrency(item.ItemId, currencyId)).Sum(item => (long)Math.Max(0, item.Quantity));

    public static bool IsCurrency(Guid itemId, Guid currencyId) => currencyId != Guid.Empty && itemId == currencyId;

    /// <summary>
    /// For example, 1234567 formats as "1,234,567" in the invariant culture and then becomes "1 234
    /// 567".
    /// </summary>
    public static string Amount(long value) => value.ToString("N0", CultureInfo.InvariantCulture).Replace(',', ' ');
}
