/*
 * Kinds of event step, with fixed numbers; each EventCommand subclass returns its kind from Type.
 */
namespace Intersect.Framework.Core.GameObjects.Events.Commands;

/// <summary>The kinds of event command.</summary>
public enum EventCommandType
{
    /// <summary>
    /// ChangeItemsCommand, ChangeSpellsCommand and GiveExperienceCommand report these first three
    /// kinds.
    /// </summary>
    ChangeItems = 0,

    ChangeSpells = 1,

    GiveExperience = 2,

    DiscoverWaypoint = 3,

    EnterDungeon = 4,

    GiveEmote = 5,

    GiveFamiliar = 6,

    GiveOrnament = 7,

    GiveTitle = 8,

    OpenAuctionHouse = 9,

    OpenCasino = 10,

    OpenMarket = 11,

    OpenWaypointMenu = 12,

    QuestDialog = 13,

    SetPlayerMount = 14,

    SetPlayerRespawn = 15,

    TeachingTrial = 16,
}
