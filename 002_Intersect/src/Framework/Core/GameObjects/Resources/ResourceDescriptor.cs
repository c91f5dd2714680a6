using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Resources;

public class ResourceDescriptor : DatabaseObject<ResourceDescriptor>, IFolderable
{
    [JsonConstructor]
    public ResourceDescriptor(Guid id) : base(id)
    {
    }

    public ResourceDescriptor()
    {
    }

    public string Folder { get; set; } = string.Empty;
}
