/*
 * Checks two progression windows fed through the packet handler. The daily reward window opens
 * with U and claims on Enter. Escape then closes it, and Enter falls back to the chat. The
 * achievements window opens with Y, groups a chain's steps into one card and filters done from
 * ongoing. A third test checks which unlocks raise the banner.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Game.Recompenses;
using Intersect.Client.Interface.Game.Succes;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Achievements;
using Intersect.Framework.Core.GameObjects.DailyRewards;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The progression's windows, opened by their keys: the day's reward and the achievements.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class ProgressionTests : IDisposable
{
    private readonly InGame _game = new();

    public ProgressionTests() => _game.EnterAsPlayer();

    /// <summary>
    /// The globals outlive each test, so the claim flag and the achievement list are reset before
    /// the game is disposed.
    /// </summary>
    public void Dispose()
    {
        Globals.DailyRewardCanClaim = false;
        Globals.Achievements = [];
        _game.Dispose();
    }

    [Fact]
    public void TheDaysRewardIsClaimedOnceWhileTheServerAllowsItByItsButtonOrEnter()
    {
        // Two days of rewards, 100 then 250 zeni; the other arguments are passed as they stand.
        PacketHandler.HandlePacket(new DailyRewardsPacket(
            [new DailyRewardEntry { Day = 1, Zeni = 100 }, new DailyRewardEntry { Day = 2, Zeni = 250 }], 2, true, 1
        ));
        _game.Press(Keys.U);
        var window = _game.Canvas.Children.OfType<FenetreRecompenses>().Single();
        Assert.True(window.IsOpen);

        // Enter claims while the window is open, and once only.
        _game.Press(Keys.Return);
        _game.Sent<DailyRewardClaimPacket>();
        // The claim clears the global flag at once. The claim zone is then gone, so clicking it
        // throws and the request count stays at one.
        Assert.False(Globals.DailyRewardCanClaim);
        Assert.Throws<InvalidOperationException>(() => _game.ClickZone(window, "reclamer"));
        Assert.Single(_game.Requests<DailyRewardClaimPacket>());
        // Enter went to the window, not to the chat.
        Assert.False(_game.Game.ChatFocussed);

        // The menu key closes the window in front; Enter then goes to the chat.
        _game.Press(Keys.Escape);
        Assert.False(window.IsOpen);
        _game.Press(Keys.Return);
        Assert.True(_game.Game.ChatFocussed);
    }

    [Fact]
    public void AChainIsOneCardAtItsFirstStepLeftAndTheFiltersSplitDoneFromOngoing()
    {
        PacketHandler.HandlePacket(new AchievementsPacket
        {
            Achievements =
            [
                new AchievementProgress { Id = "loups-3", Name = "Loups III", Chain = "loups", ChainName = "Chasseur de loups", Points = 30, Objective = 50, Category = "Combat" },
                new AchievementProgress { Id = "loups-1", Name = "Loups I", Chain = "loups", ChainName = "Chasseur de loups", Points = 10, Objective = 5, Value = 5, Completed = true, Category = "Combat" },
                new AchievementProgress { Id = "loups-2", Name = "Loups II", Chain = "loups", ChainName = "Chasseur de loups", Points = 20, Objective = 20, Value = 7, Category = "Combat" },
                new AchievementProgress { Id = "pecheur", Name = "Premier poisson", Points = 5, Objective = 1, Value = 1, Completed = true, Category = "Combat" },
            ],
        });
        _game.Press(Keys.Y);
        var window = _game.Canvas.Children.OfType<FenetreSucces>().Single();
        _game.ClickZone(window, "rail-Combat");
        // The chain's steps, sent out of order, make one card under its name, at its first step left.
        var drawn = _game.Drawn();
        Assert.Single(drawn, text => text == "Chasseur de loups");
        Assert.Contains("Loups II :", drawn);
        Assert.DoesNotContain("Loups III :", drawn);
        Assert.Contains("Premier poisson", drawn);

        // Filter 2 keeps the done ones: the fish shows, and the unfinished chain does not.
        _game.ClickZone(window, "filtre-2");
        drawn = _game.Drawn();
        Assert.DoesNotContain("Chasseur de loups", drawn);
        Assert.Contains("Premier poisson", drawn);

        // Filter 1 keeps the ongoing ones, which is the reverse.
        _game.ClickZone(window, "filtre-1");
        drawn = _game.Drawn();
        Assert.Contains("Chasseur de loups", drawn);
        Assert.DoesNotContain("Premier poisson", drawn);
    }

    [Fact]
    public void AnAchievementJustEarnedIsAnnouncedButAGoldenCapsuleLeavesItToItsChainAndTheBannerIsWhatTheGameReports()
    {
        // The capsule achievement's Chain carries the "variable:" prefix; the fish has no chain.
        PacketHandler.HandlePacket(new AchievementsPacket
        {
            Achievements =
            [
                new AchievementProgress { Id = "capsule-1", Name = "Première capsule", Chain = "variable:eb5709da217cb7e24d49782e70e18830", Points = 5, Objective = 1 },
                new AchievementProgress { Id = "pecheur", Name = "Premier poisson", Points = 5, Objective = 1 },
            ],
        });

        PacketHandler.HandlePacket(new AchievementUnlockedPacket("capsule-1", "Première capsule", 5));
        // After 100 ms of frames the capsule's unlock has raised no banner, neither in the
        // announcements nor in what the game reports.
        _game.Wait(100);
        Assert.False(Annonces.EstAffichee);
        Assert.False(_game.Game.IsAnnouncementShowing);

        PacketHandler.HandlePacket(new AchievementUnlockedPacket("pecheur", "Premier poisson", 5));
        // The fish's unlock does raise one. The 400 ms let it come in, and its name is drawn in
        // capitals.
        _game.Wait(400);
        Assert.True(Annonces.EstAffichee);
        // The quest arrow keeps clear of the banner that the game interface reports.
        Assert.True(_game.Game.IsAnnouncementShowing);
        Assert.Contains("PREMIER POISSON", _game.Drawn());
    }
}
