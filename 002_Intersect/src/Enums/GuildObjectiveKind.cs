/*
 * Guild objective kinds, numbered 0 to 6 by declaration order.
 */
namespace Intersect.Enums;

public enum GuildObjectiveKind
{
    Monsters,

    Monster,

    Quests,

    Gathering,
    Crafting,
    ClanExperience,

    Crafts,
}
