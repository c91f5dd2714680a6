namespace Intersect.Framework.Core.GameObjects.Items;

/// <summary>An item a monster or a resource may give, its chance in percent and its amount.</summary>
public class Drop
{
    public Guid ItemId { get; set; }

    public double Chance { get; set; }

    public int Quantity { get; set; } = 1;

    /// <summary>True when only hunting the monster gives it.</summary>
    public bool Hunting { get; set; }
}
