/*
 * The kind each Condition subclass reports; LevelOrStatCondition reports LevelOrStat.
 */
namespace Intersect.Framework.Core.GameObjects.Conditions;

public enum ConditionType
{
    LevelOrStat = 0,

    HasFamiliar = 1,
}
