namespace Intersect.Framework.Core.GameObjects.Conditions;

/// <summary>Requirements met when any one of the lists holds.</summary>
public class ConditionLists
{
    public List<ConditionList> Lists { get; set; } = [];
}
