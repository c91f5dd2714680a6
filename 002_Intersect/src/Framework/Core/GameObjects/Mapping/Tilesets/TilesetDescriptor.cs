/*
 * A tileset record, found by id through DatabaseObject's shared Lookup and filed by the editor in
 * a folder.
 */
using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Mapping.Tilesets;

public class TilesetDescriptor : DatabaseObject<TilesetDescriptor>, IFolderable
{
    [JsonConstructor]
    public TilesetDescriptor(Guid id) : base(id)
    {
    }

    public TilesetDescriptor()
    {
    }

    public string Folder { get; set; } = string.Empty;
}
