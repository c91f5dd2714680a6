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

    public string Folder { get; set; } = string.Empty;
}
