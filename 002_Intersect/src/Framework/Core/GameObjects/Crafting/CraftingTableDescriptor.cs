using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Crafting;

/// <summary>A workshop: the recipes it offers.</summary>
public class CraftingTableDescriptor : DatabaseObject<CraftingTableDescriptor>, IFolderable
{
    [JsonConstructor]
    public CraftingTableDescriptor(Guid id) : base(id)
    {
    }

    public CraftingTableDescriptor()
    {
    }

    /// <summary>The ids of the recipes offered.</summary>
    public List<Guid> Crafts { get; set; } = [];

    public string Folder { get; set; } = string.Empty;
}
