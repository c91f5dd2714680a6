/*
 * Drives the market window as the server would, by handing packets to the packet handler, then
 * checks what the window draws and which client packets it sends. Each test gets its own InGame,
 * entered as a player in the constructor and released in Dispose. Open builds the window from an
 * open packet and returns it. Bag rewrites every inventory slot in one packet, so a test can set
 * the bag either before or after opening.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Hdv;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.Market;
using Intersect.GameObjects.Ranges;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

using static Intersect.Tests.Interface.ShopsTests;

namespace Intersect.Tests.Interface;

/// <summary>
/// The market's counter (FenetreHdv) as the server opens it: selling from the bag, the bounds of a
/// purchase, the search, its categories and sorts, and the player's own listings.
/// </summary>
[Collection(InterfaceCollection.Name)]
public sealed class MarketTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has a harness of its own.
    /// </summary>
    private readonly InGame _game = new();

    private readonly Guid _zeni = Descriptor("ItemDescriptor", """ "Name":"Zeni","ItemType":3 """);

    /// <summary>
    /// Stackable to 10 at a price of 80. The sale expects 3 × 80 = 240 as its advised price, and
    /// the purchase counts the room left in a stack against the 10.
    /// </summary>
    private readonly Guid _potion = Descriptor("ItemDescriptor", """ "Name":"Potion","ItemType":2,"Stackable":true,"MaxInventoryStack":10,"Price":80 """);

    /// <summary>
    /// Entering first gives Globals.Me, whose inventory length Bag reads.
    /// </summary>
    public MarketTests() => _game.EnterAsPlayer();

    public void Dispose() => _game.Dispose();

    private FenetreHdv Open()
    {
        PacketHandler.HandlePacket(new MarketOpenPacket(true, false));
        return _game.Game.Hdv!;
    }

    /// <summary>The bag as the server sends it: the slots given, the others holding <paramref name="rest"/>.</summary>
    private static void Bag(Guid rest, params (int Slot, Guid Item, int Quantity)[] slots)
    {
        // ToDictionary throws if the same slot is given twice.
        var given = slots.ToDictionary(slot => slot.Slot);
        // Sends one slot packet per inventory slot. A given slot keeps its item and quantity; any
        // other slot holds one of rest, or nothing with quantity 0 when rest is Guid.Empty. For
        // example, Bag(rock, (1, _potion, 10)) leaves no slot free.
        PacketHandler.HandlePacket(new InventoryPacket(
            Enumerable.Range(0, Globals.Me!.Inventory.Length)
                .Select(slot => given.TryGetValue(slot, out var one)
                    ? new InventorySlotPacket(slot, one.Item, one.Quantity)
                    : new InventorySlotPacket(slot, rest, rest == Guid.Empty ? 0 : 1))
                .ToArray()
        ));
    }

    [Fact]
    public void ASlotIsSoldAtItsAdvisedPriceOrJustUnderTheCheapestWithWhatComesBackAfterTheTax()
    {
        var sword = Descriptor("ItemDescriptor", """ "Name":"Sabre","ItemType":1,"Price":300 """);
        Bag(Guid.Empty, (0, sword, 1), (1, _zeni, 50), (2, _potion, 3));
        // Equipment entry 0 points at bag slot 0, so the sabre counts as worn.
        Globals.Me!.MyEquipment[0] = 0;
        var market = Open();
        _game.ClickZone(market, "mode:Vendre");

        // The worn sabre and the currency are not for sale, and say why.
        _game.ClickZone(market, "sac:0");
        Assert.Contains("Équipé : retire-le d'abord", _game.Drawn());
        _game.ClickZone(market, "sac:1");
        Assert.Contains("Cet objet ne s'échange pas", _game.Drawn());
        // Neither refused slot makes the window ask the server for market prices.
        Assert.Empty(_game.Requests<MarketPricesPacket>());

        // The potions: the whole stack at their advised price, and the market's prices asked.
        _game.ClickZone(market, "sac:2");
        var asked = _game.Sent<MarketPricesPacket>();
        Assert.Equal(2, asked.Slot);
        Assert.Equal([_potion], asked.ItemIds);
        // This is the whole stack of 3 at the advised 80 each.
        Assert.Contains("240", _game.Drawn());

        // One zeni under the cheapest: 3 at 99 make 297, 14 of it is the 5 % tax, 283 come back.
        PacketHandler.HandlePacket(new MarketPricesResultPacket([new MarketPriceInfo { ItemId = _potion, Cheapest = 100, Median = 110 }], 2, 5));
        _game.ClickZone(market, "indice:moinscher");
        var shown = _game.Drawn();
        Assert.Contains("297", shown);
        Assert.Contains("- 14", shown);
        Assert.Contains("283", shown);

        _game.ClickZone(market, "vendre");
        var sell = _game.Sent<MarketSellPacket>();
        // The sale carries the chosen slot, the whole stack and the unit price the hint set.
        Assert.Equal((2, 3, 99L), (sell.Slot, sell.Quantity, sell.UnitPrice));

        // Listed: the player's listings are asked again, and the slot is no longer chosen.
        PacketHandler.HandlePacket(new MarketResultPacket(MarketResult.Listed, _potion, 3, 99));
        // There are two requests: one the window made before the sale, and one after the Listed
        // result.
        Assert.Equal(2, _game.Requests<MarketMyListingsPacket>().Count);
        // The net 283 disappears because no slot is chosen any more.
        Assert.DoesNotContain("283", _game.Drawn());
    }

    [Fact]
    public void TheAdvisedPriceFollowsTheRollFromThreeQuartersToFiveQuartersOfThePrice()
    {
        var sabre = new ItemDescriptor { Price = 100 };
        // Attack rolls from 0 to 100. The advised price is 3/4 of the price at the lowest roll,
        // the price itself at 50, and 5/4 at the highest.
        sabre.EquipmentProperties.StatRanges[Stat.Attack] = new ItemRange(0, 100);
        // The first of the five modifiers is the roll read against the attack's range here.
        ItemProperties Roll(int attack) => new() { StatModifiers = [attack, 0, 0, 0, 0] };

        Assert.Equal(75, FenetreHdv.ValeurConseillee(sabre, Roll(0)));
        Assert.Equal(100, FenetreHdv.ValeurConseillee(sabre, Roll(50)));
        Assert.Equal(125, FenetreHdv.ValeurConseillee(sabre, Roll(100)));
        // Without a roll the price stands; a free item is still worth one.
        Assert.Equal(100, FenetreHdv.ValeurConseillee(sabre, null));
        Assert.Equal(1, FenetreHdv.ValeurConseillee(new ItemDescriptor { Price = 0 }, null));
    }

    [Fact]
    public void APurchaseIsBoundByTheRoomInTheBagAndOneIsAskedWhenNothingFits()
    {
        var rock = Descriptor("ItemDescriptor", """ "Name":"Caillou","ItemType":0 """);
        // There is enough money that only the bag can bound the quantity.
        Globals.Me!.Zeni = 100_000;
        // One free slot and a stack of 4 of 10: room for 16.
        Bag(rock, (0, Guid.Empty, 0), (1, _potion, 4));
        var market = Open();
        var listing = new MarketListingInfo { Id = Guid.NewGuid(), ItemId = _potion, Quantity = 50, UnitPrice = 10, SellerName = "Chaozu" };
        PacketHandler.HandlePacket(new MarketListingsPacket([listing], 0, 1, 1, _zeni, 5));

        _game.ClickZone(market, "acheter");
        var quantity = QuantityWindow.Current!;
        Assert.Contains("Limité par la place dans ton sac", Texts(quantity));
        // Typing 99 asks for more than fits, and the confirmed purchase is cut to 16.
        _game.Type("99");
        quantity.Confirm();
        Assert.Equal(16, _game.Sent<MarketBuyPacket>().Quantity);

        // A full bag: one is asked, so that the server's refusal is told.
        _game.Received.Clear();
        // Slot 0 is no longer given, so it holds a rock like the others, and the potion stack is
        // full: there is no room left.
        Bag(rock, (1, _potion, 10));
        _game.ClickZone(market, "acheter");
        Assert.Null(QuantityWindow.Current);
        Assert.Equal(1, _game.Sent<MarketBuyPacket>().Quantity);
    }

    [Fact]
    public void TheSearchGoesWhenTypingStopsAndTheCategoryAndTheSortStartAgainFromTheFirstPage()
    {
        var market = Open();
        _game.Wait(50);
        _game.Click(Descendants(market).OfType<TextBox>().Single(field => field.Name == "HdvRecherche"));
        _game.Type("pot");
        _game.Wait(100);
        // 100 ms after the last key, only the search sent before typing has gone out.
        Assert.Single(_game.Received.OfType<MarketSearchPacket>());
        _game.Wait(400);
        // After 500 ms of quiet, the search for "pot" has gone at page 0.
        Assert.Equal(("pot", 0), (_game.Received.OfType<MarketSearchPacket>().Last().Query, _game.Received.OfType<MarketSearchPacket>().Last().Page));

        // This answer lets the next-page click move to page 1, as the first expected search shows.
        PacketHandler.HandlePacket(new MarketListingsPacket([], 0, 3, 60, _zeni, 5));
        _game.ClickZone(market, "page:suivante");
        _game.ClickZone(market, "categorie:Equipment");
        // Five clicks step the sort through the five other values shown and back to
        // PriceAscending.
        for (var click = 0; click < 5; click++)
        {
            _game.ClickZone(market, "tri");
        }

        // The first two searches, at opening and after typing, are left out.
        var searches = _game.Requests<MarketSearchPacket>().Skip(2).Select(search => (search.Query, search.Category, search.Sort, search.Page));
        Assert.Equal(
            [
                ("pot", MarketCategory.All, MarketSort.PriceAscending, 1),
                ("pot", MarketCategory.Equipment, MarketSort.PriceAscending, 0),
                ("pot", MarketCategory.Equipment, MarketSort.PriceDescending, 0),
                ("pot", MarketCategory.Equipment, MarketSort.Newest, 0),
                ("pot", MarketCategory.Equipment, MarketSort.Name, 0),
                ("pot", MarketCategory.Equipment, MarketSort.BestRoll, 0),
                ("pot", MarketCategory.Equipment, MarketSort.PriceAscending, 0),
            ],
            searches
        );
    }

    [Fact]
    public void OnlyTheActiveListingsCountAndASoldOneIsCollectedButNotTakenBack()
    {
        var market = Open();
        _game.ClickZone(market, "mode:Ventes");
        // The expiry is five hours from now, so the listing is still running.
        var inHours = DateTimeOffset.UtcNow.AddHours(5).ToUnixTimeMilliseconds();
        var active = new MarketListingInfo { Id = Guid.NewGuid(), ItemId = _potion, Quantity = 3, UnitPrice = 90, State = MarketListingState.Active, ExpiresAt = inHours, IsMine = true };
        var sold = new MarketListingInfo { Id = Guid.NewGuid(), ItemId = _potion, Quantity = 0, UnitPrice = 90, State = MarketListingState.Sold, PendingProceeds = 1_500, IsMine = true };
        PacketHandler.HandlePacket(new MarketMyListingsResultPacket([active, sold], _zeni, 5, 20));

        var shown = _game.Drawn();
        // Only the active listing counts against the 20; the sold one does not.
        Assert.Contains("1 / 20", shown);
        // These are the sold listing's pending proceeds of 1 500, drawn with a space between the
        // thousands.
        Assert.Contains("+1 500", shown);
        _game.ClickZone(market, "encaisser");
        Assert.Single(_game.Requests<MarketCollectPacket>());

        _game.ClickZone(market, $"vente:{sold.Id}");
        _game.ClickZone(market, "retirer");
        // A sold listing cannot be taken back, so no confirmation card opens.
        Assert.Null(ConfirmCardWindow.Current);

        _game.ClickZone(market, $"vente:{active.Id}");
        _game.ClickZone(market, "retirer");
        // An active listing asks on the card first, and only confirming sends the cancel with its
        // id.
        ConfirmCardWindow.Current!.Confirm();
        Assert.Equal(active.Id, _game.Sent<MarketCancelPacket>().ListingId);
    }
}
