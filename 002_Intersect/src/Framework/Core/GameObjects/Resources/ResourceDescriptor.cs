using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Resources;

/// <summary>A resource on the map (tree, rock, herb, fishing spot): the tool it needs and what it gives.</summary>
public class ResourceDescriptor : DatabaseObject<ResourceDescriptor>, IFolderable
{
    /// <summary>The tools, numbered as the professions that use them; gathering by hand is 2.</summary>
    public static class ResourceTool
    {
        public const int None = -1;

        public const int Axe = 0;

        public const int Pickaxe = 1;

        public const int FishingRod = 3;
    }

    [JsonConstructor]
    public ResourceDescriptor(Guid id) : base(id)
    {
    }

    public ResourceDescriptor()
    {
    }

    /// <summary>The tool it needs, one of <see cref="ResourceTool"/>.</summary>
    public int Tool { get; set; } = ResourceTool.None;

    /// <summary>The profession that harvests it: its tool's.</summary>
    [JsonIgnore]
    public int Profession => Tool;

    public int ProfessionLevel { get; set; }

    public long ProfessionExperience { get; set; }

    public List<Drop> Drops { get; set; } = [];

    /// <summary>What harvesting it gives: its drops.</summary>
    [JsonIgnore]
    public List<Drop> Harvest => Drops;

    public string Folder { get; set; } = string.Empty;
}
