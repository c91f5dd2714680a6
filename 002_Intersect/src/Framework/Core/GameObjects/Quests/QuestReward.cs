/*
 * Builds quest reward summaries of zeni, experience, items and spells, either by scanning an
 * event's commands for fixed grants or by merging several rewards. Both paths merge items by id,
 * summing their quantities, and keep spell ids unique, so each item and spell appears once in a
 * result. Clone gives a copy with new item objects and new lists, so editing the copy leaves the
 * source untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Intersect.Framework.Core.GameObjects.Events;
using Intersect.Framework.Core.GameObjects.Events.Commands;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Quests;

/// <summary>
/// A quest's reward summary: zenis, experience, items and spells,
/// read from event commands or combined from several parts.
/// </summary>
public class QuestReward
{
    /// <summary>Everything granted by several rewards, combined.</summary>
    public static QuestReward Combine(params QuestReward[] parts)
    {
        var total = new QuestReward();
        foreach (var part in parts)
        {
            if (part == null)
            {
                continue;
            }

            // Negative amounts are clamped to zero so a part can never lower the total; parts with
            // Zeni 50 and -20 give 50.
            total.Zeni += Math.Max(0, part.Zeni);
            total.Experience += Math.Max(0, part.Experience);
            foreach (var item in part.Items)
            {
                // Items with no id or a quantity of zero or less are skipped rather than
                // subtracted.
                if (item.ItemId == Guid.Empty || item.Quantity <= 0)
                {
                    continue;
                }

                var existing = total.Items.FirstOrDefault(i => i.ItemId == item.ItemId);
                if (existing == null)
                {
                    // A new object is stored instead of the part's own item, so the later += never
                    // changes an input part.
                    total.Items.Add(new QuestRewardItem { ItemId = item.ItemId, Quantity = item.Quantity });
                }
                else
                {
                    existing.Quantity += item.Quantity;
                }
            }

            foreach (var spell in part.Spells)
            {
                if (!total.Spells.Contains(spell))
                {
                    total.Spells.Add(spell);
                }
            }
        }

        return total;
    }

    public QuestReward Clone() => new()
    {
        Zeni = Zeni,
        Experience = Experience,
        Items = Items.Select(item => new QuestRewardItem { ItemId = item.ItemId, Quantity = item.Quantity }).ToList(),
        Spells = Spells.ToList(),
    };

    /// <summary>Reads the first page's first command list; only fixed amounts count,
    /// variable-driven amounts are not a fixed reward.</summary>
    public static QuestReward FromEvent(EventDescriptor descriptor)
    {
        var reward = new QuestReward();
        // Only the first page is read; a null descriptor, null pages or no pages gives an empty
        // reward.
        var page = descriptor?.Pages?.FirstOrDefault();
        if (page?.CommandLists == null || page.CommandLists.Count == 0)
        {
            return reward;
        }

        // Only the command list under the first enumerated key is scanned; commands in any other
        // list are ignored.
        if (!page.CommandLists.TryGetValue(page.CommandLists.Keys.First(), out var commands))
        {
            return reward;
        }

        foreach (var command in commands)
        {
            switch (command)
            {
                case GiveExperienceCommand exp:
                    if (!exp.UseVariable && exp.Exp > 0)
                    {
                        reward.Experience += exp.Exp;
                    }

                    break;
                case ChangeItemsCommand items:
                    // Only additions with a fixed id and a positive quantity count; removals and
                    // variable quantities are skipped, and repeated grants sum, so grants of 3 and
                    // 2 of one item give a single entry of 5.
                    if (items.Add && !items.UseVariable && items.ItemId != Guid.Empty && items.Quantity > 0)
                    {
                        var existing = reward.Items.FirstOrDefault(i => i.ItemId == items.ItemId);
                        if (existing == null)
                        {
                            reward.Items.Add(new QuestRewardItem { ItemId = items.ItemId, Quantity = items.Quantity });
                        }
                        else
                        {
                            existing.Quantity += items.Quantity;
                        }
                    }

                    break;
                case ChangeSpellsCommand spells:
                    // Repeated grants of the same spell collapse to one id.
                    if (spells.Add && spells.SpellId != Guid.Empty && !reward.Spells.Contains(spells.SpellId))
                    {
                        reward.Spells.Add(spells.SpellId);
                    }

                    break;
            }
        }

        return reward;
    }

    /// <summary>Zenis granted.</summary>
    public long Zeni { get; set; }

    public long Experience { get; set; }

    /// <summary>
    /// Computed and kept out of JSON; items with a quantity of zero or less count as nothing, so a
    /// reward holding only such items is empty.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        Zeni <= 0 && Experience <= 0 && Items.All(item => item.Quantity <= 0) && Spells.Count == 0;

    public List<QuestRewardItem> Items { get; set; } = [];

    /// <summary>Learned spells, referenced by database id.</summary>
    public List<Guid> Spells { get; set; } = [];
}
