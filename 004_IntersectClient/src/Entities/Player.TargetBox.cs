using Intersect.Client.Interface.Game.EntityPanel;

namespace Intersect.Client.Entities;

public partial class Player
{
    /// <summary>The frame of the player's target on the HUD, while the HUD shows one.</summary>
    public EntityBox? TargetBox { get; set; }
}
