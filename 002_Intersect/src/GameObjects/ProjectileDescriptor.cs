using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.GameObjects;

/// <summary>A projectile: how far it flies, how many are thrown, and how it aims.</summary>
public class ProjectileDescriptor : DatabaseObject<ProjectileDescriptor>, IFolderable
{
    [JsonConstructor]
    public ProjectileDescriptor(Guid id) : base(id)
    {
    }

    public ProjectileDescriptor()
    {
    }

    /// <summary>The distance it flies, in tiles.</summary>
    public int Range { get; set; } = 1;

    /// <summary>How many are thrown at once.</summary>
    public int Quantity { get; set; } = 1;

    /// <summary>It follows its target, or flies straight at where the target was.</summary>
    public bool HomingBehavior { get; set; }

    public bool DirectShotBehavior { get; set; }

    /// <summary>The time a shot takes to fly one tile, in milliseconds.</summary>
    public int Speed { get; set; } = 200;

    /// <summary>The animation that shows a shot in flight.</summary>
    public Guid AnimationId { get; set; }

    public string Folder { get; set; } = string.Empty;
}
