using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.NPCs;

public class NPCDescriptor : DatabaseObject<NPCDescriptor>, IFolderable
{
    [JsonConstructor]
    public NPCDescriptor(Guid id) : base(id)
    {
    }

    public NPCDescriptor()
    {
    }

    public string Folder { get; set; } = string.Empty;
}
