using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.GameObjects;

public class QuestDescriptor : DatabaseObject<QuestDescriptor>, IFolderable
{
    [JsonConstructor]
    public QuestDescriptor(Guid id) : base(id)
    {
    }

    public QuestDescriptor()
    {
    }

    public string Folder { get; set; } = string.Empty;
}
