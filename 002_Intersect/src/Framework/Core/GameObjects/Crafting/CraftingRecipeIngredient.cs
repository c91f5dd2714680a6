namespace Intersect.Framework.Core.GameObjects.Crafting;

/// <summary>An item a recipe consumes, and how many.</summary>
public class CraftingRecipeIngredient
{
    public CraftingRecipeIngredient()
    {
    }

    public CraftingRecipeIngredient(Guid itemId, int quantity)
    {
        ItemId = itemId;
        Quantity = quantity;
    }

    public Guid ItemId { get; set; }

    public int Quantity { get; set; } = 1;
}
