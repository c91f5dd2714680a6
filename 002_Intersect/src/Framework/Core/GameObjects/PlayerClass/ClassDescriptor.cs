using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.PlayerClass;

public class ClassDescriptor : DatabaseObject<ClassDescriptor>, IFolderable
{
    [JsonConstructor]
    public ClassDescriptor(Guid id) : base(id)
    {
    }

    public ClassDescriptor()
    {
    }

    public string Folder { get; set; } = string.Empty;
}
