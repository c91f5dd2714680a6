using Intersect.Client.Framework.Gwen.Control;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The window of an event's dialogue (<see cref="General.Globals.EventDialogs"/>), the one on screen.
/// No packet of this program opens an event's dialogue: none stands, and <see cref="Current"/> stays empty.
/// </summary>
public sealed class EventWindow : WindowControl
{
    private EventWindow(Base parent) : base(parent)
    {
    }

    public static EventWindow? Current { get; private set; }
}
