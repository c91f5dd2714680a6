namespace Intersect.Framework.Core.GameObjects.Conditions;

/// <summary>A requirement that a player must meet; each kind is a subclass.</summary>
public abstract class Condition
{
    public abstract ConditionType Type { get; }

    /// <summary>When true the requirement is met by NOT meeting the condition.</summary>
    public bool Negated { get; set; }
}
