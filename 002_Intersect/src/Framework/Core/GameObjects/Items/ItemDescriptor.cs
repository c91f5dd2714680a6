using Intersect.Framework.Core.GameObjects.Conditions;
using Intersect.Framework.Core.GameObjects.Housing;
using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Items;

/// <summary>An item model: what it is, what it gives, what it costs and how it looks.</summary>
public class ItemDescriptor : DatabaseObject<ItemDescriptor>, IFolderable
{
    [JsonConstructor]
    public ItemDescriptor(Guid id) : base(id)
    {
    }

    public ItemDescriptor()
    {
    }

    public ItemType ItemType { get; set; }

    public string Description { get; set; } = string.Empty;

    public string Icon { get; set; } = string.Empty;

    /// <summary>The tint the icon is drawn with.</summary>
    public Color Color { get; set; } = Color.White;

    public string MalePaperdoll { get; set; } = string.Empty;

    public string FemalePaperdoll { get; set; } = string.Empty;

    public int Rarity { get; set; }

    public long Price { get; set; }

    /// <summary>The weight of one item; a negative weight takes the default of its kind.</summary>
    public int Poids { get; set; } = -1;

    public bool CanDrop { get; set; } = true;

    public bool CanTrade { get; set; } = true;

    public bool CanSell { get; set; } = true;

    public bool Stackable { get; set; }

    public int MaxInventoryStack { get; set; } = 1000000;

    /// <summary>True when several items of this model share one slot.</summary>
    [JsonIgnore]
    public bool IsStackable =>
        (ItemType == ItemType.Currency || Stackable) && ItemType != ItemType.Equipment && ItemType != ItemType.Bag;

    /// <summary>The equipment slot, an index in the equipment options' slots; -1 for none.</summary>
    public int EquipmentSlot { get; set; } = -1;

    public EquipmentProperties EquipmentProperties { get; set; } = new();

    /// <summary>The flat bonus to each stat, by stat, and the bonus in percent.</summary>
    public int[] StatsGiven { get; set; } = new int[5];

    public int[] PercentageStatsGiven { get; set; } = new int[5];

    /// <summary>The bonus to each vital's maximum, by vital.</summary>
    public long[] VitalsGiven { get; set; } = new long[2];

    public List<EffectData> Effects { get; set; } = [];

    public ConsumableData Consumable { get; set; } = new();

    /// <summary>The time before the item may be used again, in milliseconds.</summary>
    public int Cooldown { get; set; }

    /// <summary>The slots of a bag.</summary>
    public int SlotCount { get; set; }

    /// <summary>The furniture this item places in a house; null for none.</summary>
    public FurnitureDescriptor Furniture { get; set; }

    public ConditionLists UsageRequirements { get; set; } = new();

    public string Folder { get; set; } = string.Empty;
}
