/*
 * Checks the dock's dropdowns and badges, the escape menu, logout during combat, ranking request
 * throttling and the gamepad wheel. It feeds packets to the handler, presses keys and clicks
 * through the InGame harness, then reads what is drawn or sent. Globals.DailyRewardCanClaim is
 * static, so Dispose clears it after the test that sets it. Tests that need a player enter one
 * themselves; the others use the harness's game as it starts.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.Database;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Interface.Game.Rankings;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Rankings;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The menus that open the others: the dock with its dropdowns, and the gamepad's wheel.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class MenuDockTests : IDisposable
{
    private readonly InGame _game = new();

    public void Dispose()
    {
        Globals.DailyRewardCanClaim = false;
        _game.Dispose();
    }

    [Fact]
    public void ANewFriendOrQuestStepLightsItsBadgeUntilItsWindowIsOpenedButTheListsAtTheEntryDoNot()
    {
        // The entered character is kept so the last step can bring the same one back.
        var character = _game.EnterAsPlayer();
        var menu = _game.Game.GameMenu;
        var quest = Guid.NewGuid();
        PacketHandler.HandlePacket(new FriendsPacket([new FriendEntryPacket { Name = "Krilin" }]));
        PacketHandler.HandlePacket(new QuestProgressPacket([new QuestProgressEntryPacket(quest, false, Guid.NewGuid(), 0)], []));
        // These first lists come with the entry, so they set what is known and light no badge.
        Assert.False(menu.HasNews(MenuBadge.Friends) || menu.HasNews(MenuBadge.Quests));

        PacketHandler.HandlePacket(new FriendsPacket([new FriendEntryPacket { Name = "Krilin" }, new FriendEntryPacket { Name = "Yamcha" }]));
        // A friend beyond the known list is news.
        Assert.True(menu.HasNews(MenuBadge.Friends));
        _game.Press(Keys.O);
        // O opens the friends window, which clears its badge.
        Assert.False(menu.HasNews(MenuBadge.Friends));

        // The same quest arriving with other values counts as news.
        PacketHandler.HandlePacket(new QuestProgressPacket([new QuestProgressEntryPacket(quest, true, Guid.Empty, 0)], []));
        Assert.True(menu.HasNews(MenuBadge.Quests));
        // L opens the quests window and clears its badge.
        _game.Press(Keys.L);
        Assert.False(menu.HasNews(MenuBadge.Quests));

        // The same character back in the game, its friends closed: the lists of its entry are no news either.
        _game.Press(Keys.O);
        _game.EnterAsPlayer(character);
        // One friend fewer than last time, sent as the entry's list, still lights nothing.
        PacketHandler.HandlePacket(new FriendsPacket([new FriendEntryPacket { Name = "Krilin" }]));
        Assert.False(menu.HasNews(MenuBadge.Friends));
    }

    /// <summary>
    /// Finds a dock case by its icon; Single fails unless exactly one dock and one such case exist.
    /// </summary>
    private MenuDockCase Case(string icon) =>
        _game.Canvas.Children.Single(child => child.Name == "MenuDock").Children.OfType<MenuDockCase>().Single(dockCase => dockCase.Icon == icon);

    [Fact]
    public void TheProgressionCaseOpensItsMenuAboveItWithTheDaysRewardAndThePowerPlace()
    {
        Globals.DailyRewardCanClaim = true;
        // This is place 7 on the all-time power board, drawn later as the menu's place line.
        PacketHandler.HandlePacket(new RankingPacket
        {
            Places = [new RankingPlaceInfo { Query = new RankingQuery { Board = RankingBoard.Power, Period = RankingPeriod.AllTime }, Rank = 7 }],
        });

        var progression = Case("progression");
        _game.Click(progression);

        var menu = _game.Game.ProgressionMenu!;
        Assert.False(menu.IsHidden);
        // The menu's bottom edge is at or above the case's top in canvas coordinates, so the menu
        // opens above the case.
        Assert.True(menu.Y + menu.Height <= progression.ToCanvas(new(0, 0)).Y);
        Assert.True(progression.IsOpen);
        var drawn = _game.Drawn();
        // This text is drawn because DailyRewardCanClaim was set.
        Assert.Contains(Strings.DropdownMenus.Available.ToString(), drawn);
        Assert.Contains(Strings.Rankings.MenuPlace.ToString(7), drawn);

        // A click on the social case closes it and opens the other.
        _game.Click(Case("social"));
        Assert.True(menu.IsHidden);
        Assert.False(_game.Game.SocialMenu!.IsHidden);
    }

    [Fact]
    public void TheMenuKeyClosesAnOpenDropdownElseShowsTheGamesMenuWhoseEntriesReachTheirResults()
    {
        _game.Click(Case("progression"));
        // The first Escape only closes the open dropdown: no quit card appears.
        _game.Press(Keys.Escape);
        Assert.True(_game.Game.ProgressionMenu!.IsHidden);
        Assert.Null(ConfirmCardWindow.Current);

        _game.Press(Keys.Escape);
        // The second Escape opens the escape menu, whose rows are clicked by index: 0 options, 1
        // layout, 2 character change, 4 quit.
        var menu = _game.Canvas.Children.OfType<EscapeMenu>().Single();
        var rows = menu.Children.OfType<DropdownPanel>().Single();
        Assert.False(menu.IsHidden);

        // Options: the settings window over the game; the menu key closes it.
        _game.ClickRow(rows, 0);
        var settings = _game.Canvas.Children.OfType<SettingsWindow>().Single();
        Assert.True(menu.IsHidden && settings.IsVisibleInTree);
        _game.Press(Keys.Escape);
        Assert.False(settings.IsVisibleInTree);

        // Disposition: the layout editor; the menu key closes it and its layout is kept on disk.
        var database = Globals.Database;
        // Preferences go to a fresh file in a temp directory so the saved layout can be read back;
        // the previous database is restored at the end.
        var file = Path.Combine(Directory.CreateTempSubdirectory("layout").FullName, JsonDatabase.FileName);
        Globals.Database = new JsonDatabase(file);
        // This reopens the escape menu, which is hidden while settings are shown.
        _game.Press(Keys.Escape);
        _game.ClickRow(rows, 1);
        Assert.True(Disposition.EnEdition);
        Disposition.Masquer(Disposition.Piece.Police, true);
        _game.Press(Keys.Escape);
        Assert.False(Disposition.EnEdition);
        // A second database over the same file reads the saved line, so the layout reached the
        // disk.
        Assert.StartsWith("Police;", new JsonDatabase(file).LoadPreference("DispositionInterface"));
        // Showing the piece again keeps the hidden state from carrying over.
        Disposition.Remettre(Disposition.Piece.Police);
        Globals.Database = database;

        // Quitter: the quit card.
        _game.Press(Keys.Escape);
        _game.ClickRow(rows, 4);
        Assert.NotNull(ConfirmCardWindow.Current);
        _game.Press(Keys.Escape);

        // Changer de personnage: out of the game, the server asked for the character list.
        _game.Press(Keys.Escape);
        _game.ClickRow(rows, 2);
        // Changing character logs out, asking for the character list, and leaves the game for the
        // menu.
        Assert.True(_game.Sent<LogoutPacket>().ReturnToCharacterSelect);
        Assert.Equal(GameStates.Menu, Globals.GameState);
    }

    [Fact]
    public void InCombatALogoutAsksOnTheCardFirst()
    {
        _game.EnterAsPlayer();
        // Sixty seconds of combat are left from now.
        Globals.Me!.CombatTimer = Timing.Global.Milliseconds + 60_000;

        _game.Game.GameMenu.Logout(false);
        // In combat the logout only opens the card: nothing is sent and the game goes on.
        Assert.Empty(_game.Requests<LogoutPacket>());
        Assert.Equal(GameStates.InGame, Globals.GameState);

        ConfirmCardWindow.Current!.Confirm();
        // Confirming sends the logout without a return to character select, matching
        // Logout(false).
        Assert.False(_game.Sent<LogoutPacket>().ReturnToCharacterSelect);
        Assert.Equal(GameStates.Menu, Globals.GameState);
    }

    [Fact]
    public void ARankingPageAskedAgainWithinASecondIsNotSentTwiceUnlessForced()
    {
        var query = new RankingQuery { Board = RankingBoard.Level };
        RankingState.Request(query, force: true);
        // The forced first request is sent; the same query again within a second is dropped.
        RankingState.Request(query);
        Assert.Single(_game.Requests<RankingRequestPacket>());

        // Another period is another query, so it is sent; forcing then sends the first again, for
        // 3 in all.
        RankingState.Request(new RankingQuery { Board = RankingBoard.Level, Period = RankingPeriod.AllTime });
        RankingState.Request(query, force: true);
        Assert.Equal(3, _game.Requests<RankingRequestPacket>().Count);
    }

    [Fact]
    public void TheWheelAimsBySliceUnfoldsAGroupAndStepsBackOutOfIt()
    {
        var wheel = _game.Game.RoueDesMenus!;
        wheel.Ouvrir();

        // Seven entries: pushing left lands on the sixth, the progression group; a small push keeps the aim.
        wheel.Viser(-1, 0);
        wheel.Viser(0.3f, 0.2f);
        Assert.Contains(Strings.MenuWheel.HelpOpenGroup.ToString(), _game.Drawn());
        Assert.Contains(Strings.GameMenu.Progression.ToString().ToUpperInvariant(), _game.Drawn());

        // Releasing on a group unfolds it instead of closing the wheel.
        wheel.Relacher();
        Assert.True(wheel.EstOuverte);
        var drawn = _game.Drawn();
        Assert.Contains(Strings.MenuWheel.HelpGroup.ToString(), drawn);
        Assert.Contains(Strings.MenuWheel.Rewards.ToString(), drawn);

        // One step back returns to the top level; a second step closes the wheel.
        wheel.Retour();
        Assert.Contains(Strings.MenuWheel.HelpOpenGroup.ToString(), _game.Drawn());
        wheel.Retour();
        Assert.False(wheel.EstOuverte);
    }
}
