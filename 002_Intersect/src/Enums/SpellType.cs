/*
 * Kinds of spell; combat spell is the only one, numbered zero.
 */
namespace Intersect.Enums;

public enum SpellType
{
    CombatSpell = 0,
}
