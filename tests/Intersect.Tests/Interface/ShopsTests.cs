/*
 * Tests the casino and market windows that server packets open, and shares helpers with other test
 * classes. Descriptor sends a JSON descriptor through the packet handler, and Descendants and
 * Texts read the labels of a window's whole tree. The casino test checks the bet's bounds and the
 * draw shown. The market test walks from the open packet through a listing and the quantity window
 * to the buy request, and the last test checks when a market answer reaches the chat.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Networking;
using Intersect.Framework.Core.Market;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>
/// The shops as the server opens them: the slot machine and the market, through the packet handler
/// and the game interface.
/// </summary>
[Collection(InterfaceCollection.Name)]
public sealed class ShopsTests : IDisposable
{
    private readonly InGame _game = new();

    public ShopsTests() => _game.EnterAsPlayer();

    public void Dispose() => _game.Dispose();

    /// <summary>
    /// Depth first, with each child before its own descendants; the root itself is left out.
    /// </summary>
    internal static IEnumerable<Base> Descendants(Base root) => root.Children.SelectMany(child => Descendants(child).Prepend(child));

    /// <summary>The texts a window's labels show.</summary>
    internal static List<string> Texts(Base window) => Descendants(window).OfType<Label>().Select(label => label.Text).ToList();

    /// <summary>
    /// Wraps the fragment into an object with a fresh Id, sends it as one descriptor of the given
    /// kind and returns the Id, so the test can refer to what it made.
    /// </summary>
    internal static Guid Descriptor(string kind, string json)
    {
        var id = Guid.NewGuid();
        PacketHandler.HandlePacket(new GameObjectPacket(kind, [$$"""{"Id":"{{id}}",{{json}}}"""]));
        return id;
    }

    [Fact]
    public void TheCasinoRefusesABetOutOfItsBoundsBetsWithinThemAndShowsTheDrawItIsSent()
    {
        var zeni = Descriptor("ItemDescriptor", """ "Name":"Zeni","ItemType":3 """);
        // Bounds of 10 and 2000 with the zeni item. The same packet with true as its last argument
        // hides the window at the end.
        PacketHandler.HandlePacket(new CasinoPacket(zeni, 10, 2000, false));
        var casino = _game.Game.CasinoWindow!;
        Assert.False(casino.IsHidden);
        _game.Wait(50);
        var bet = Descendants(casino).OfType<TextBoxNumeric>().Single();
        var lever = Descendants(casino).OfType<Button>().Single(button => button.Text == "Tirer le Levier!");

        // 5 is under the minimum of 10, so the message shows and no bet goes out.
        bet.SetText("5");
        _game.Click(lever);
        Assert.Contains("Mise entre 10 et 2000!", Texts(casino));
        Assert.Empty(_game.Requests<CasinoBetPacket>());

        bet.SetText("50");
        _game.Click(lever);
        Assert.Equal(50, _game.Sent<CasinoBetPacket>().BetAmount);

        // The reels stop one after the other, the last two seconds after the draw arrives.
        PacketHandler.HandlePacket(new CasinoResultPacket([2, 2, 2], 500, 1450));
        // 2200 ms covers the last reel's two seconds with some margin.
        _game.Wait(2200);
        Assert.Contains("GAGNE! +500!", Texts(casino));
        Assert.Contains("Solde: 1450 Zeni", Texts(casino));

        PacketHandler.HandlePacket(new CasinoPacket(zeni, 10, 2000, true));
        Assert.True(casino.IsHidden);
    }

    [Fact]
    public void OverTheCasinoAWindowKeyOpensNothingAndTheMenuKeyClosesIt()
    {
        var zeni = Descriptor("ItemDescriptor", """ "Name":"Zeni","ItemType":3 """);
        PacketHandler.HandlePacket(new CasinoPacket(zeni, 10, 2000, false));
        var casino = _game.Game.CasinoWindow!;

        _game.Press(Keys.I);
        Assert.Equal(casino, _game.Canvas.Children.Last(child => child.IsVisibleInTree));

        _game.Press(Keys.Escape);
        Assert.True(casino.IsHidden);
    }

    [Fact]
    public void TheMarketAsksItsListsAndBuysNoMoreThanThePurseAllowsThroughTheQuantityWindow()
    {
        var zeni = Descriptor("ItemDescriptor", """ "Name":"Zeni","ItemType":3 """);
        var potion = Descriptor("ItemDescriptor", """ "Name":"Potion","ItemType":2,"Stackable":true """);
        Globals.Me!.Zeni = 600;
        // Every inventory slot is sent empty.
        PacketHandler.HandlePacket(new InventoryPacket(
            Enumerable.Range(0, Globals.Me.Inventory.Length).Select(slot => new InventorySlotPacket(slot, Guid.Empty, 0)).ToArray()
        ));

        // Opening asks for the search results and for the player's own listings, once each.
        PacketHandler.HandlePacket(new MarketOpenPacket(true, false));
        var market = _game.Game.Hdv!;
        Assert.True(market.IsOpen);
        Assert.Single(_game.Requests<MarketSearchPacket>());
        Assert.Single(_game.Requests<MarketMyListingsPacket>());

        var listing = new MarketListingInfo { Id = Guid.NewGuid(), ItemId = potion, Quantity = 10, UnitPrice = 120, SellerName = "Chaozu" };
        PacketHandler.HandlePacket(new MarketListingsPacket([listing], 0, 1, 1, zeni, 5));
        Assert.Contains("Chaozu", _game.Drawn());
        _game.ClickZone(market, $"annonce:{listing.Id}");
        _game.ClickZone(market, "acheter");

        // 600 zeni buy five potions at 120: nine typed are brought back to five.
        var quantity = QuantityWindow.Current!;
        // 9 × 120 = 1080 is over the 600 zeni, and 600 / 120 = 5, so the quantity drops to 5 and
        // the limit is shown.
        _game.Type("9");
        Assert.Contains("Limité par tes Zeni", Texts(quantity));
        quantity.Confirm();

        var buy = _game.Sent<MarketBuyPacket>();
        Assert.Equal((listing.Id, 5, 120L), (buy.ListingId, buy.Quantity, buy.UnitPrice));
    }

    [Fact]
    public void AMarketAnswerIsToldInTheChatWhenItIsDoneOrWhenTheWindowIsShut()
    {
        var done = new MarketResultPacket(MarketResult.Cancelled, Guid.Empty, 2, 0);
        var refused = new MarketResultPacket(MarketResult.InvalidPrice, Guid.Empty, 0, 0);
        var disabled = new MarketResultPacket(MarketResult.Disabled, Guid.Empty, 0, 0);

        // A cancellation is told even with the window open, an invalid price only when it is shut,
        // and a disabled market not even then.
        Assert.True(MarketWindow.Describe(done, windowOpen: true).Notify);
        Assert.False(MarketWindow.Describe(refused, windowOpen: true).Notify);
        Assert.True(MarketWindow.Describe(refused, windowOpen: false).Notify);
        Assert.False(MarketWindow.Describe(disabled, windowOpen: false).Notify);

        // With no market open, the handler writes the refusal in the chat.
        PacketHandler.HandlePacket(refused);
        // The chat's last message equals the text that Describe gives for a shut window.
        Assert.Equal(MarketWindow.Describe(refused, false).Text, ChatboxMsg.GetMessages()[^1].Message);
    }
}
