namespace Intersect.Framework.Core.GameObjects.Conditions;

/// <summary>Conditions that must all hold.</summary>
public class ConditionList
{
    public string Name { get; set; } = string.Empty;

    public List<Condition> Conditions { get; set; } = [];
}
