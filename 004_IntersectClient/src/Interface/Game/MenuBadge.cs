/*
 * Enumerates eight menu badge values as a plain enum without extra behaviour.
 */
namespace Intersect.Client.Interface.Game;

public enum MenuBadge
{
    Quests,
    Friends,
    Party,
    Guild,
    Market,
    Progression,
    Character,
    Teachings,
}
