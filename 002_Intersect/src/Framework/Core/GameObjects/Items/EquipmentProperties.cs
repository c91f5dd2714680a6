using Intersect.Enums;
using Intersect.GameObjects.Ranges;

namespace Intersect.Framework.Core.GameObjects.Items;

/// <summary>What an equipment model rolls when an item of it is made.</summary>
public class EquipmentProperties
{
    /// <summary>The range each rolled stat is drawn from.</summary>
    public Dictionary<Stat, ItemRange> StatRanges { get; set; } = new();
}
