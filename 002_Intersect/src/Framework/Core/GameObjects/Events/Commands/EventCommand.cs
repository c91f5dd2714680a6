using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Events.Commands;

/// <summary>One step of an event; each kind of step is a subclass.</summary>
public abstract class EventCommand
{
    public abstract EventCommandType Type { get; }

    /// <summary>
    /// The command as JSON, for copying; a command with branches first adds its branches' lists to
    /// <paramref name="copyLists"/>.
    /// </summary>
    public virtual string GetCopyData(
        Dictionary<Guid, List<EventCommand>> commandLists,
        Dictionary<Guid, List<EventCommand>> copyLists
    ) => JsonConvert.SerializeObject(this, typeof(EventCommand), new JsonSerializerSettings
    {
        TypeNameHandling = TypeNameHandling.Auto,
    });

    /// <summary>Points the command's branches at new list ids after a paste; none by default.</summary>
    public virtual void FixBranchIds(Dictionary<Guid, Guid> idDict)
    {
    }
}
