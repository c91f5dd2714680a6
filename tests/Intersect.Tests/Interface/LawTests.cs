/*
 * Tests the law windows, each opened by handling its server packet: the wanted board, the bounty
 * desk, the tracking radar, the Red Ribbon posters, and detention with its bail. Buttons are found
 * by Name among a window's descendants and clicked through InGame. The test then checks what the
 * server received, or confirms that it received nothing.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Networking;
using Intersect.Config;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

using static Intersect.Tests.Interface.ShopsTests;

namespace Intersect.Tests.Interface;

/// <summary>
/// The law's windows as their packets open them: the wanted board, the bounty desk, the tracking
/// radar, and detention with its bail.
/// </summary>
[Collection(InterfaceCollection.Name)]
public sealed class LawTests : IDisposable
{
    private readonly InGame _game = new();

    public LawTests() => _game.EnterAsPlayer();

    public void Dispose() => _game.Dispose();

    /// <summary>
    /// Single fails when the window has no button of that name, or more than one.
    /// </summary>
    private static Button Named(Base window, string name) => Descendants(window).OfType<Button>().Single(button => button.Name == name);

    [Fact]
    public void OnlyAnHonestPlayerTakesACriminalsContractFromTheBoard()
    {
        var criminal = new WantedCriminalEntryPacket { Id = Guid.NewGuid(), Name = "Tao Pai Pai", Level = 3, Bounty = 12000 };
        var board = new WantedBoardPacket { Criminals = [criminal], MaxContracts = 3 };

        // With a neutral karma tier, the contract button is disabled and says why.
        Globals.Me!.KarmaTier = KarmaTier.Neutral;
        PacketHandler.HandlePacket(board);
        _game.Wait(50);
        var contract = Named(WantedBoardWindow.Current!, "Contract");
        Assert.Equal(("Réservé aux honnêtes gens", true), (contract.Text, contract.IsDisabled));
        // Closing the board lets the same packet open it again, now with the Hero tier.
        WantedBoardWindow.Current!.CloseBoard();

        Globals.Me.KarmaTier = KarmaTier.Hero;
        PacketHandler.HandlePacket(board);
        _game.Wait(50);
        _game.Click(Named(WantedBoardWindow.Current!, "Contract"));

        var taken = _game.Sent<WantedContractPacket>();
        Assert.Equal((WantedContractKind.Criminal, criminal.Id, true), (taken.Kind, taken.TargetId, taken.Take));
    }

    [Fact]
    public void TheBountyDeskClaimsOnceAndShowsThePayment()
    {
        PacketHandler.HandlePacket(new WantedTurnInPacket
        {
            Entries = [new WantedTurnInEntryPacket { NpcId = Guid.NewGuid(), Name = "Pilaf", Zeni = 900, Reputation = 10 }],
        });
        _game.Wait(50);
        var desk = WantedTurnInWindow.Current!;
        var cashIn = Named(desk, "CashIn");

        _game.Click(cashIn);
        // The second click must not send a second claim.
        _game.Click(cashIn);
        Assert.Single(_game.Requests<WantedTurnInClaimPacket>());

        // A paid result turns the button's text into "Encaissé !".
        PacketHandler.HandlePacket(new WantedTurnInResultPacket { Paid = true, Zeni = 900, ReputationBefore = 0, ReputationAfter = 10 });
        Assert.Equal("Encaissé !", cashIn.Text);
    }

    [Fact]
    public void TheRadarLocatesTheOnlineTargetChosenAndNeverAnOfflineOne()
    {
        // Only Away is marked offline (false); There is online.
        var away = new TrackingRadarEntryPacket(Guid.NewGuid(), "Colonel Silver", 22, 4500, false, 60, string.Empty, string.Empty);
        var there = new TrackingRadarEntryPacket(Guid.NewGuid(), "Général Blue", 30, 7000, true, -1, string.Empty, string.Empty);
        PacketHandler.HandlePacket(new TrackingRadarPacket { Entries = [away, there], Radars = 2 });
        _game.Wait(50);
        var radar = TrackingRadarWindow.Current!;
        var rows = Descendants(radar).OfType<Button>().Where(button => button.Name == "Row").ToList();

        // Row 0 is Away, the offline target, so Locate sends nothing.
        _game.Click(rows[0]);
        _game.Click(Named(radar, "Locate"));
        Assert.Empty(_game.Requests<TrackingRadarLocatePacket>());

        _game.Click(Descendants(radar).OfType<Button>().Where(button => button.Name == "Row").ElementAt(1));
        _game.Click(Named(radar, "Locate"));
        // The request names the online target chosen in row 1.
        Assert.Equal(there.Id, _game.Sent<TrackingRadarLocatePacket>().TargetId);
    }

    [Fact]
    public void TheRadarClosesWithTheMenuKeyAndWithItsCross()
    {
        var radar = new TrackingRadarPacket { Entries = [], Radars = 2 };
        PacketHandler.HandlePacket(radar);
        // Escape closes the radar window.
        _game.Press(Keys.Escape);
        Assert.Null(TrackingRadarWindow.Current);

        PacketHandler.HandlePacket(radar);
        _game.Wait(50);
        _game.Click(Named(TrackingRadarWindow.Current!, "Close"));
        Assert.Null(TrackingRadarWindow.Current);
        // Closing with the cross asks for no confirmation.
        Assert.Null(ConfirmCardWindow.Current);
    }

    [Fact]
    public void AnOpenRedRibbonContractIsTakenFromItsPoster()
    {
        PacketHandler.HandlePacket(new RubanRougePacket
        {
            Reputation = 150,
            Contracts = [new RibbonContractEntryPacket { Key = "contrebande-1", Kind = RibbonContractKind.Smuggling, Grade = 1, Online = true }],
        });
        _game.Wait(50);
        var take = Named(RubanRougeWindow.Current!, "ContractButton");
        // An online contract of grade 1 can be taken with 150 reputation, so the button is
        // enabled.
        Assert.Equal(("Prendre", false), (take.Text, take.IsDisabled));

        _game.Click(take);
        var taken = _game.Sent<RibbonContractPacket>();
        Assert.Equal(("contrebande-1", true), (taken.Key, taken.Take));
    }

    [Fact]
    public void DetentionShowsItsSentenceAndTheBailIsPaidOnlyWithTheMoneyForIt()
    {
        // A nonzero time in Hell marks the player as detained and shows the panel.
        PacketHandler.HandlePacket(new HellStatusPacket(90_000, 2500, DetentionPlace.Hell));
        _game.Wait(50);
        Assert.True(Globals.Me!.IsDetained);
        Assert.False(_game.Game.HellPanel!.Fenetre.IsHidden);
        Assert.Contains(Texts(_game.Canvas), text => text.StartsWith("Enfers : encore 01:"));

        PacketHandler.HandlePacket(new HellBailOfferPacket(2500, DetentionPlace.Hell));
        // 1000 zeni is less than the 2500 bail, so confirming sends nothing.
        Globals.Me.Zeni = 1000;
        HellBailWindow.Current!.Confirm();
        Assert.Empty(_game.Requests<PayHellBailPacket>());

        // With 3000 zeni, which covers the bail, confirming sends one request.
        Globals.Me.Zeni = 3000;
        HellBailWindow.Current!.Confirm();
        Assert.Single(_game.Requests<PayHellBailPacket>());

        // A zero time ends detention and hides the panel.
        PacketHandler.HandlePacket(new HellStatusPacket(0, 0, DetentionPlace.Hell));
        _game.Wait(50);
        Assert.False(Globals.Me.IsDetained);
        Assert.True(_game.Game.HellPanel!.Fenetre.IsHidden);
    }

    [Fact]
    public void TheMenuKeyLeavesTheBailOfferThatClosesOnlyThroughItsButtonsAndAsksNoQuit()
    {
        PacketHandler.HandlePacket(new HellStatusPacket(90_000, 2500, DetentionPlace.Hell));
        PacketHandler.HandlePacket(new HellBailOfferPacket(2500, DetentionPlace.Hell));
        // Escape with the bail offer open neither hides the offer nor opens the quit card.
        _game.Press(Keys.Escape);
        Assert.False(HellBailWindow.Current!.IsHidden);
        Assert.Null(ConfirmCardWindow.Current);
    }
}
