using Intersect.Client.Framework.Items;
using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Client.Items;

/// <summary>Une case du sac : l'objet, combien, et ses propriétés propres.</summary>
public sealed class Item : IItem
{
    public Guid ItemId { get; set; }

    public int Quantity { get; set; }

    /// <summary>Le sac que l'objet ouvre, quand c'en est un.</summary>
    public Guid? BagId { get; set; }

    public ItemProperties ItemProperties { get; set; } = new();

    public ItemDescriptor? Descriptor => ItemDescriptor.TryGet(ItemId, out var descriptor) ? descriptor : null;
}
