/*
 * Achievement condition kinds: Variable is 0 and Dungeon is 1.
 */
namespace Intersect.Framework.Core.GameObjects.Achievements;

public enum AchievementConditionKind
{
    Variable,

    Dungeon,
}
