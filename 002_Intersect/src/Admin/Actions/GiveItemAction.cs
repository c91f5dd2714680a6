/*
 * Carries a give-item admin request (a name, an item id and a quantity), serialized by MessagePack
 * with each property at a fixed integer key.
 */
using MessagePack;

namespace Intersect.Admin.Actions;


[MessagePackObject]
public class GiveItemAction : AdminAction
{

    public GiveItemAction()
    {
    }

    public GiveItemAction(string name, Guid itemId, int quantity) : this()
    {
        Name = name;
        ItemId = itemId;
        Quantity = quantity;
    }

    /// <summary>
    /// Get-only with an initializer, so every instance reports GiveItem.
    /// </summary>
    [Key(1)] public override Intersect.Enums.AdminAction Action { get; } = Intersect.Enums.AdminAction.GiveItem;

    [Key(2)] public string Name { get; set; }

    [Key(3)] public Guid ItemId { get; set; }

    [Key(4)] public int Quantity { get; set; }


}
