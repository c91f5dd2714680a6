namespace Intersect.Framework.Core.GameObjects.Events.Commands;

public class ChangeSpellsCommand : EventCommand
{
    public override EventCommandType Type { get; } = EventCommandType.ChangeSpells;

    /// <summary>True teaches the spell, false makes the player forget it.</summary>
    public bool Add { get; set; }

    public Guid SpellId { get; set; }
}
