using Intersect.Framework.Core.GameObjects.Events.Commands;

namespace Intersect.Framework.Core.GameObjects.Events;

/// <summary>One page of an event: its command lists, by id.</summary>
public class EventPage
{
    public Dictionary<Guid, List<EventCommand>> CommandLists { get; set; } = new();
}
