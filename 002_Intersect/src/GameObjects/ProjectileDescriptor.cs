using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.GameObjects;

public class ProjectileDescriptor : DatabaseObject<ProjectileDescriptor>, IFolderable
{
    [JsonConstructor]
    public ProjectileDescriptor(Guid id) : base(id)
    {
    }

    public ProjectileDescriptor()
    {
    }

    /// <summary>The tiles a shot flies before it ends.</summary>
    public int Range { get; set; } = 1;

    /// <summary>The time a shot takes to fly one tile, in milliseconds.</summary>
    public int Speed { get; set; } = 200;

    /// <summary>The animation that shows a shot in flight.</summary>
    public Guid AnimationId { get; set; }

    public string Folder { get; set; } = string.Empty;
}
