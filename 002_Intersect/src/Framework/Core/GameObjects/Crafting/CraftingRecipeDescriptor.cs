using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Crafting;

/// <summary>A recipe: what it consumes, what it makes, how long it takes and which trade it is.</summary>
public class CraftingRecipeDescriptor : DatabaseObject<CraftingRecipeDescriptor>, IFolderable
{
    [JsonConstructor]
    public CraftingRecipeDescriptor(Guid id) : base(id)
    {
    }

    public CraftingRecipeDescriptor()
    {
    }

    public List<CraftingRecipeIngredient> Ingredients { get; set; } = [];

    /// <summary>The item made, and how many.</summary>
    public Guid ItemId { get; set; }

    public int Quantity { get; set; } = 1;

    /// <summary>The time it takes, in milliseconds.</summary>
    public int Time { get; set; }

    /// <summary>The trade of the recipe (see MetiersArtisanat), the level it needs and the experience it gives.</summary>
    public int Profession { get; set; } = -1;

    public int ProfessionLevel { get; set; }

    public long ProfessionExperience { get; set; }

    /// <summary>The workshop that offers the recipe.</summary>
    public Guid CraftingTableId { get; set; }

    public string Folder { get; set; } = string.Empty;
}
