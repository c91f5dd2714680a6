using Intersect.Client.Framework.Gwen.Control;

namespace Intersect.Client.Interface.Game.EntityPanel;

/// <summary>
/// An entity's frame on the HUD, by the window it is drawn in: for the local player, the frame of
/// its target (<see cref="Entities.Player.TargetBox"/>), which the dungeon's boss bar keeps under.
/// </summary>
public sealed class EntityBox
{
    public EntityBox(Base entityWindow) => EntityWindow = entityWindow;

    public Base EntityWindow { get; }
}
