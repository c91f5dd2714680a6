/*
 * Opens the rankings with N and answers its page request through the packet handler. It then
 * clicks the first podium place to ask for that player's sheet, uses the sheet's invite and friend
 * actions, and checks each request sent.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Interface.Game.Rankings;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Rankings;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The rankings, opened by their key: a page asked for, a player's sheet and its actions.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class RankingsTests : IDisposable
{
    private readonly InGame _game = new();

    public void Dispose() => _game.Dispose();

    [Fact]
    public void OpeningAsksForThePageAndAPlayerPickedIsAskedForThenInvitedOrBefriended()
    {
        var me = _game.EnterAsPlayer();
        _game.Press(Keys.N);
        // The query sent is kept and echoed in the answer below; the window opens on the power
        // board.
        var query = _game.Sent<RankingRequestPacket>().Query;
        Assert.Equal(RankingBoard.Power, query.Board);

        var vegeta = Guid.NewGuid();
        // Vegeta ranks first and the local player second, two entries in all.
        PacketHandler.HandlePacket(new RankingPacket
        {
            Query = query,
            Entries =
            [
                new RankingEntryInfo { Rank = 1, Id = vegeta, Name = "Vegeta", Level = 40, Value = 9001 },
                new RankingEntryInfo { Rank = 2, Id = me, Name = "Sangoku", Level = 3, Value = 120 },
            ],
            Total = 2,
            Ready = true,
        });
        var window = _game.Canvas.Children.OfType<FenetreClassements>().Single();
        Assert.Contains("Vegeta", _game.Drawn());

        // Podium place 0 is rank 1, so it is Vegeta's id that is asked for.
        _game.ClickZone(window, "podium-0");
        Assert.Equal(vegeta, _game.Sent<RankingProfileRequestPacket>().PlayerId);
        PacketHandler.HandlePacket(new RankingProfilePacket { PlayerId = vegeta, Found = true, Name = "Vegeta", Online = true });

        // The invite goes out by id, the friend request by name.
        _game.ClickZone(window, "inviter");
        Assert.Equal(vegeta, _game.Sent<PartyInvitePacket>().TargetId);
        _game.ClickZone(window, "ami");
        Assert.Equal("Vegeta", _game.Sent<AddFriendPacket>().Name);
    }
}
