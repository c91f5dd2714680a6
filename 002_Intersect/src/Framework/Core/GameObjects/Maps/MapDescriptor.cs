/*
 * A map record, found by id through DatabaseObject's shared Lookup and filed by the editor in a
 * folder.
 */
using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Maps;

public class MapDescriptor : DatabaseObject<MapDescriptor>, IFolderable
{
    [JsonConstructor]
    public MapDescriptor(Guid id) : base(id)
    {
    }

    public MapDescriptor()
    {
    }

    public string Folder { get; set; } = string.Empty;
}
