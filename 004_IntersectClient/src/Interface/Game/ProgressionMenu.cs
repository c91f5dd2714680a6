/*
 * Builds the Progression dropdown, whose rows BuildRows produces on demand for daily rewards,
 * achievements, professions and rankings, in that order. Each row reads current client state to
 * fill an optional info badge, binds a shortcut key, and opens or closes the matching window
 * through the game UI when picked. If no game UI exists, picking a row does nothing.
 */
using System.Linq;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Localization;
using static Intersect.Client.Interface.Game.DropdownPanel;

namespace Intersect.Client.Interface.Game;

// Gameplay → Progression: Daily Reward, Achievements, Professions, Rankings.
public sealed class ProgressionMenu : AnchoredMenu
{
    public ProgressionMenu(Canvas gameCanvas) : base(gameCanvas, "ProgressionMenu", Strings.GameMenu.Progression, 340) { }

    /// <summary>
    /// This is an iterator, so each piece of state is read only when enumeration reaches its row,
    /// and the rows reflect values at that moment. A null Info hides the badge, so a row shows a
    /// badge only when it has something to report.
    /// </summary>
    protected override System.Collections.Generic.IEnumerable<DropdownRow> BuildRows()
    {
        // When a reward can be claimed, the row shows the Available badge and also sets HasNews.
        var dailyReward = Globals.DailyRewardCanClaim;
        yield return new DropdownRow
        {
            Label = Strings.DailyRewards.Title, Icon = "galvoria_menu_icone_cadeau.png",
            Info = dailyReward ? Strings.DropdownMenus.Available.ToString() : null, InfoKind = DropdownInfoKind.Good,
            Key = KeyOf(Control.OpenDailyRewardsDialogKey), HasNews = dailyReward,
            Action = () => Interface.GameUi?.ToggleDailyRewardWindow()
        };

        // With no achievements the count is hidden. Otherwise, for example, 3 completed out of 10
        // passes (3, 10) to the count format.
        var achievements = Globals.Achievements;
        yield return new DropdownRow
        {
            Label = Strings.Achievements.Title, Icon = "galvoria_star_gold.png",
            Info = achievements.Length > 0 ? Strings.DropdownMenus.Count.ToString(achievements.Count(achievement => achievement.Completed), achievements.Length) : null,
            InfoKind = DropdownInfoKind.Soft,
            Key = KeyOf(Control.OpenAchievementsDialogKey), Action = () => Interface.GameUi?.ToggleAchievementsWindow()
        };

        // Takes the highest ProfessionLevel over indices 0 through 8. Without a local player the
        // value is 0, which hides the level badge.
        var highestProfession = Globals.Me is { } me ? Enumerable.Range(0, 9).Max(me.ProfessionLevel) : 0;
        yield return new DropdownRow
        {
            Label = Strings.Professions.Title, Icon = "galvoria_menu_icone_metiers.png",
            Info = highestProfession > 0 ? Strings.DropdownMenus.LevelShort.ToString(highestProfession) : null, InfoKind = DropdownInfoKind.Soft,
            Key = KeyOf(Control.OpenProfessionsDialogKey), Action = () => Interface.GameUi?.ToggleProfessionsWindow()
        };

        // Only a positive place is shown, so 0 or below leaves the row without info.
        var rankingPlace = Rankings.RankingState.PowerPlace;
        yield return new DropdownRow
        {
            Label = Strings.Rankings.Title, Icon = "galvoria_menu_icone_classements.png",
            Info = rankingPlace > 0 ? Strings.Rankings.MenuPlace.ToString(rankingPlace) : null, InfoKind = DropdownInfoKind.Soft,
            Key = KeyOf(Control.OpenRankingsKey), Action = () => Interface.GameUi?.ToggleRankingsScreen()
        };
    }
}
