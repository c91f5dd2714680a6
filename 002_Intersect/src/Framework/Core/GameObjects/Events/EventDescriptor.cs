/*
 * A stored event: its pages, each holding command lists by id, and its folder.
 */
using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Events;

public class EventDescriptor : DatabaseObject<EventDescriptor>, IFolderable
{
    /// <summary>
    /// Newtonsoft builds loaded events through this constructor, keeping their id.
    /// </summary>
    [JsonConstructor]
    public EventDescriptor(Guid id) : base(id)
    {
    }

    public EventDescriptor()
    {
    }

    public List<EventPage> Pages { get; set; } = [];

    public string Folder { get; set; } = string.Empty;
}
