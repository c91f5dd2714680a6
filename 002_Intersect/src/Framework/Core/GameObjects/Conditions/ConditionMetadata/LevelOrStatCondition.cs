using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Events;

namespace Intersect.Framework.Core.GameObjects.Conditions.ConditionMetadata;

/// <summary>Compares the player's level, or one of the player's stats, with a value.</summary>
public class LevelOrStatCondition : Condition
{
    public override ConditionType Type { get; } = ConditionType.LevelOrStat;

    /// <summary>True compares the level; false compares <see cref="Stat"/>.</summary>
    public bool ComparingLevel { get; set; }

    public Stat Stat { get; set; }

    public VariableComparator Comparator { get; set; } = VariableComparator.Equal;

    public int Value { get; set; }
}
