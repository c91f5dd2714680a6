namespace Intersect.Framework.Core.GameObjects.Events.Commands;

public class GiveExperienceCommand : EventCommand
{
    public override EventCommandType Type { get; } = EventCommandType.GiveExperience;

    public long Exp { get; set; }

    /// <summary>When true the amount comes from a variable, not from <see cref="Exp"/>.</summary>
    public bool UseVariable { get; set; }
}
