namespace Intersect.Config;

public class EquipmentOptions
{
    /// <summary>The equipment slots, by name; an item's EquipmentSlot indexes this list.</summary>
    public List<string> Slots { get; set; } = ["Helmet", "Armor", "Weapon", "Shield", "Boots"];

    public PaperdollOptions Paperdoll { get; set; } = new();
}
