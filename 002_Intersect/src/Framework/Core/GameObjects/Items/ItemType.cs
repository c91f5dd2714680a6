/*
 * The kind of an item model; stacking depends on Currency, Equipment and Bag.
 */
namespace Intersect.Framework.Core.GameObjects.Items;

public enum ItemType
{
    None = 0,

    Equipment = 1,

    Consumable = 2,

    Currency = 3,

    Spell = 4,

    Event = 5,

    Bag = 6,

    Quest = 7,

    Enchant = 8,

    BagRule = 9,
}
