/*
 * Three NPC combat behaviors with fixed, explicit integer values.
 */
namespace Intersect.Framework.Core.GameObjects.NPCs;

public enum NpcAiBehavior
{
    Melee = 0,

    Ranged = 1,

    Flee = 2,
}
