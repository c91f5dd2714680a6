using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Client.Framework.Items;

/// <summary>An item held in a slot: of the inventory, a bag, the bank...</summary>
public interface IItem
{
    Guid ItemId { get; }

    int Quantity { get; }

    /// <summary>The bag the item is, when it is one, or null.</summary>
    Guid? BagId { get; }

    /// <summary>What this item rolled when it was made, or null.</summary>
    ItemProperties? ItemProperties { get; }
}
