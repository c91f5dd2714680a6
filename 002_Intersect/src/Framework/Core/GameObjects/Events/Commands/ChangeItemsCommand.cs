namespace Intersect.Framework.Core.GameObjects.Events.Commands;

public class ChangeItemsCommand : EventCommand
{
    public override EventCommandType Type { get; } = EventCommandType.ChangeItems;

    /// <summary>True gives the items, false takes them.</summary>
    public bool Add { get; set; }

    public Guid ItemId { get; set; }

    public int Quantity { get; set; }

    /// <summary>When true the quantity comes from a variable, not from <see cref="Quantity"/>.</summary>
    public bool UseVariable { get; set; }
}
