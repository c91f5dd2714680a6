/*
 * How a condition compares a player's level or stat with a value.
 */
namespace Intersect.Framework.Core.GameObjects.Events;

public enum VariableComparator
{
    Equal = 0,

    GreaterOrEqual = 1,

    LesserOrEqual = 2,

    Greater = 3,

    Less = 4,

    NotEqual = 5,
}
