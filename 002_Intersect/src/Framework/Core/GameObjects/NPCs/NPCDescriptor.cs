using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.NPCs;

/// <summary>A monster or non-player character: its look, its level and what it drops.</summary>
public class NPCDescriptor : DatabaseObject<NPCDescriptor>, IFolderable
{
    [JsonConstructor]
    public NPCDescriptor(Guid id) : base(id)
    {
    }

    public NPCDescriptor()
    {
    }

    public string Sprite { get; set; } = string.Empty;

    public int Level { get; set; } = 1;

    public List<Drop> Drops { get; set; } = [];

    /// <summary>Game is hunted: the hunter's level it needs and the experience it gives.</summary>
    public bool IsGame { get; set; }

    public int HunterLevel { get; set; }

    public long HunterExperience { get; set; }

    public string Folder { get; set; } = string.Empty;
}
