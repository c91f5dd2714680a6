/*
 * Builds the friends, party and guild rows of the social dropdown from the current player's state
 * each time rows are requested. Each row pairs its window's keybinding and news badge with an
 * action that toggles that window on the game menu. A missing player or menu leaves rows without
 * info or badge rather than failing.
 */
using System.Collections.Generic;
using System.Linq;

using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Localization;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// Menu dropdown des rubriques sociales : les amis en ligne en vert,
/// l'effectif du groupe et la guilde en doré.
/// </summary>
public sealed class SocialMenu : AnchoredMenu
{
    public SocialMenu(Canvas gameCanvas) : base(gameCanvas, nameof(SocialMenu), Strings.GameMenu.Social, 270)
    {
    }

    /// <summary>
    /// An iterator, so the player's counts are read when the rows are enumerated, not when the menu
    /// is built.
    /// </summary>
    protected override IEnumerable<DropdownRow> BuildRows()
    {
        var player = Globals.Me;
        var menu = Interface.GameUi?.GameMenu;

        // Falls back to 0 without a player, which then hides the online text.
        var online = player?.Friends.Count(friend => friend.Online) ?? 0;
        // The action looks the game menu up again when clicked instead of reusing the menu read
        // above.
        yield return new DropdownRow
        {
            Label = Strings.GameMenu.Friends,
            Icon = "galvoria_carte_icone_ami.png",
            Info = online > 0 ? Strings.DropdownMenus.Online.ToString(online) : default,
            InfoKind = DropdownInfoKind.Good,
            Key = DropdownPanel.KeyOf(Control.Friends),
            HasNews = menu?.HasNews(MenuBadge.Friends) ?? false,
            Action = () => Interface.GameUi?.GameMenu?.ToggleFriendsWindow(),
        };
        var party = player?.Party;
        // The maximum is raised to at least 1, so a zero party limit never shows as the capacity.
        yield return new DropdownRow
        {
            Label = Strings.GameMenu.Party,
            Icon = "galvoria_carte_icone_groupe.png",
            Info = party != null && party.Count > 0
                ? Strings.DropdownMenus.Count.ToString(party.Count, System.Math.Max(1, Options.Instance.Party.MaximumMembers))
                : default,
            InfoKind = DropdownInfoKind.Soft,
            Key = DropdownPanel.KeyOf(Control.Party),
            HasNews = menu?.HasNews(MenuBadge.Party) ?? false,
            Action = () => Interface.GameUi?.GameMenu?.TogglePartyWindow(),
        };
        // Shows the guild's name only while the player belongs to one.
        yield return new DropdownRow
        {
            Label = Strings.Guilds.Guild,
            Icon = "galvoria_carte_icone_clan.png",
            Info = player != null && player.IsInGuild ? player.Guild : default,
            InfoKind = DropdownInfoKind.Gold,
            Key = DropdownPanel.KeyOf(Control.Guild),
            HasNews = menu?.HasNews(MenuBadge.Guild) ?? false,
            Action = () => Interface.GameUi?.GameMenu?.ToggleGuildWindow(),
        };
    }
}
