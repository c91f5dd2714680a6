namespace Intersect.Client.Interface.Game;

/// <summary>The map events' dialogues: the event window, created the first time a dialogue opens.</summary>
public sealed partial class GameInterface
{
    public EventWindow? EventWindow { get; private set; }

    /// <summary>A dialogue arrived (in <see cref="General.Globals.EventDialogs"/>): the window shows the first one.</summary>
    public void OpenEventWindow() => (EventWindow ??= new EventWindow(GameCanvas)).Refresh();
}
