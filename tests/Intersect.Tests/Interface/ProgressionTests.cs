using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Recompenses;
using Intersect.Client.Networking;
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

    public void Dispose()
    {
        Globals.DailyRewardCanClaim = false;
        _game.Dispose();
    }

    [Fact]
    public void TheDaysRewardIsClaimedOnceWhileTheServerAllowsItByItsButtonOrEnter()
    {
        PacketHandler.HandlePacket(new DailyRewardsPacket(
            [new DailyRewardEntry { Day = 1, Zeni = 100 }, new DailyRewardEntry { Day = 2, Zeni = 250 }], 2, true, 1
        ));
        _game.Press(Keys.U);
        var window = _game.Canvas.Children.OfType<FenetreRecompenses>().Single();
        Assert.True(window.IsOpen);

        // Enter claims while the window is open, and once only.
        _game.Press(Keys.Return);
        _game.Sent<DailyRewardClaimPacket>();
        Assert.False(Globals.DailyRewardCanClaim);
        Assert.Throws<InvalidOperationException>(() => _game.ClickZone(window, "reclamer"));
        Assert.Single(_game.Requests<DailyRewardClaimPacket>());
        Assert.False(_game.Game.ChatFocussed);

        // The menu key closes the window in front; Enter then goes to the chat.
        _game.Press(Keys.Escape);
        Assert.False(window.IsOpen);
        _game.Press(Keys.Return);
        Assert.True(_game.Game.ChatFocussed);
    }
}
