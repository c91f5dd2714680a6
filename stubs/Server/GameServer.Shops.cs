/*
 * Keeps the casino, market and auction-house state in memory, loading each from a data section on
 * first use and shifting its listings' expiry times onto the current clock. RegisterShopHandlers
 * wires chat commands that open each window and handlers that check a request, move items and
 * currency through GiveItem, TakeItem, Spend and Earn, and then reply with a result and a
 * refreshed view. A market sale credits the seller's proceeds, less the sale tax, under the id of
 * the first entry in People whose name matches the listing's seller (an empty Guid if none), and
 * those proceeds wait until that player collects them. The auction house records who sold each
 * completed sale in a separate map, and SalesOf uses that map to show players only their own
 * sales.
 */
using Intersect.Enums;
using Intersect.Framework.Core.Market;
using Intersect.GameObjects.AuctionHouse;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

namespace Intersect.Server;

public sealed class CasinoData
{
    public int MinBet { get; set; } = 10;

    public int MaxBet { get; set; } = 1000;

    /// <summary>
    /// What three alike of each symbol pay, as a multiple of the bet: one entry a symbol of the reels.
    /// </summary>
    public int[] Payouts { get; set; } = [3, 5, 10, 25, 50];
}

public sealed class MarketData
{
    public int SaleTaxPercent { get; set; } = 5;

    public int MaxListings { get; set; } = 10;

    /// <summary>
    /// The listings of the data, whose ExpiresAt there is the time each has left when the stand-in
    /// starts, in milliseconds.
    /// </summary>
    public List<MarketListingInfo> Listings { get; set; } = [];
}

public sealed class AuctionData
{
    public List<AuctionListingData> Listings { get; set; } = [];

    public List<CompletedSaleData> CompletedSales { get; set; } = [];
}

/// <summary>
/// The casino, the market (hôtel des ventes) and the older auction house.
/// </summary>
public sealed partial class GameServer
{
    /// <summary>
    /// The rows FenetreHdv shows in buy mode.
    /// </summary>
    private const int MarketPageSize = 8;

    private AuctionData? _auction;

    private CasinoData? _casino;

    private MarketData? _market;

    private readonly Dictionary<Guid, long> _proceeds = [];

    private readonly Dictionary<Guid, MarketSearchPacket> _lastSearch = [];

    private CasinoData Casino => _casino ??= Data.Section<CasinoData>("Casino");

    private MarketData Market => _market ??= Redated(Data.Section<MarketData>("Market"));

    /// <summary>
    /// The auction house of the data, its listings put up when the stand-in starts, each for as
    /// long as the data gives it.
    /// </summary>
    private AuctionData Auction => _auction ??= Redated(Data.Section<AuctionData>("AuctionHouse"));

    /// <summary>
    /// Who sold each finished sale of the auction house, by the sale's id.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _auctionSellers = [];

    private static MarketData Redated(MarketData market)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        market.Listings.ForEach(listing => listing.ExpiresAt += now);
        return market;
    }

    private static AuctionData Redated(AuctionData auction)
    {
        var now = DateTime.UtcNow.Ticks;
        foreach (var listing in auction.Listings)
        {
            (listing.ListedAt, listing.ExpiresAt) = (now, now + listing.ExpiresAt - listing.ListedAt);
        }

        return auction;
    }

    /// <summary>
    /// The finished sales of the auction house that the player sold.
    /// </summary>
    private CompletedSaleData[] SalesOf(Session session) =>
        Auction.CompletedSales.Where(sale => _auctionSellers.GetValueOrDefault(sale.Id) == session.Character!.Id).ToArray();

    private void RegisterShopHandlers()
    {
        Command("casino", "ouvre la machine à sous", (session, _) => Send(session, new CasinoPacket(CurrencyItemId, Casino.MinBet, Casino.MaxBet, false)));
        On<CasinoBetPacket>(OnCasinoBet);
        On<CloseCasinoPacket>((session, _) => Send(session, new CasinoPacket(CurrencyItemId, Casino.MinBet, Casino.MaxBet, true)));

        Command("hdv", "ouvre l'hôtel des ventes", (session, _) => Send(session, new MarketOpenPacket { Open = true }));
        On<MarketSearchPacket>(OnMarketSearch);
        On<MarketBuyPacket>(OnMarketBuy);
        On<MarketSellPacket>(OnMarketSell);
        On<MarketCancelPacket>(OnMarketCancel);
        On<MarketCollectPacket>(OnMarketCollect);
        On<MarketMyListingsPacket>((session, _) => SendMyListings(session));
        On<MarketPricesPacket>(OnMarketPrices);

        Command("encheres", "ouvre l'ancienne salle des enchères", (session, _) => SendAuctionHouse(session, false));
        On<AuctionHouseActionPacket>(OnAuctionHouseAction);
        On<CloseAuctionHousePacket>((session, _) => SendAuctionHouse(session, true));
    }

    /// <summary>
    /// Three reels drawn at random among the symbols of the payout table: three alike pay the bet
    /// times their entry. A bet out of bounds or above the wallet is refused (negative reels).
    /// </summary>
    private void OnCasinoBet(Session session, CasinoBetPacket packet)
    {
        if (packet.BetAmount < Casino.MinBet || packet.BetAmount > Casino.MaxBet || !Spend(session, packet.BetAmount))
        {
            Send(session, new CasinoResultPacket([-1, -1, -1], 0, session.Character!.Zeni));
            return;
        }

        var reels = Enumerable.Range(0, 3).Select(_ => Random.Next(Math.Max(1, Casino.Payouts.Length))).ToArray();
        var winnings = reels.Distinct().Count() == 1 ? packet.BetAmount * Casino.Payouts[reels[0]] : 0;
        session.Character!.Zeni += winnings;
        Send(session, new CasinoResultPacket(reels, winnings, session.Character.Zeni));
        SendWallet(session);
    }

    private static string Seller(Session session) => session.Character!.Name;

    private MarketCategory CategoryOf(Guid itemId)
    {
        var type = Item(itemId)?["ItemType"]?.ToString() ?? string.Empty;
        return type switch
        {
            "Equipment" or "1" => MarketCategory.Equipment,
            "Consumable" or "2" => MarketCategory.Consumables,
            _ => MarketCategory.Resources,
        };
    }

    private MarketListingInfo Shown(MarketListingInfo listing, Session session)
    {
        listing.IsMine = listing.SellerName == Seller(session);
        return listing;
    }

    private void OnMarketSearch(Session session, MarketSearchPacket packet)
    {
        _lastSearch[session.Character!.Id] = packet;
        var found = Market.Listings.Where(listing => listing.State == MarketListingState.Active && listing.Quantity > 0)
            .Where(listing => string.IsNullOrWhiteSpace(packet.Query) || ItemName(listing.ItemId).Contains(packet.Query.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(listing => packet.Category == MarketCategory.All || CategoryOf(listing.ItemId) == packet.Category);
        found = packet.Sort switch
        {
            MarketSort.PriceDescending => found.OrderByDescending(listing => listing.UnitPrice),
            MarketSort.Newest => found.OrderByDescending(listing => listing.ExpiresAt),
            MarketSort.Name => found.OrderBy(listing => ItemName(listing.ItemId)),
            _ => found.OrderBy(listing => listing.UnitPrice),
        };
        var all = found.ToList();
        var pages = Math.Max(1, (all.Count + MarketPageSize - 1) / MarketPageSize);
        var page = Math.Clamp(packet.Page, 0, pages - 1);
        Send(
            session,
            new MarketListingsPacket
            {
                Listings = all.Skip(page * MarketPageSize).Take(MarketPageSize).Select(listing => Shown(listing, session)).ToArray(),
                Page = page,
                PageCount = pages,
                TotalCount = all.Count,
                CurrencyItemId = CurrencyItemId,
                SaleTaxPercent = Market.SaleTaxPercent,
            }
        );
    }

    private void MarketResult(Session session, MarketResult result, Guid itemId = default, int quantity = 0, long amount = 0) =>
        Send(session, new MarketResultPacket { Result = result, ItemId = itemId, Quantity = quantity, Amount = amount });

    /// <summary>
    /// What is bought leaves the listing and costs its price; the seller's share waits for them.
    /// </summary>
    private void OnMarketBuy(Session session, MarketBuyPacket packet)
    {
        var listing = Market.Listings.FirstOrDefault(listing => listing.Id == packet.ListingId && listing.State == MarketListingState.Active);
        if (listing == null || listing.UnitPrice != packet.UnitPrice || packet.Quantity <= 0 || packet.Quantity > listing.Quantity)
        {
            MarketResult(session, Framework.Core.Market.MarketResult.ListingUnavailable);
            return;
        }

        if (listing.SellerName == Seller(session))
        {
            MarketResult(session, Framework.Core.Market.MarketResult.OwnListing);
            return;
        }

        var cost = listing.UnitPrice * packet.Quantity;
        if (session.Character!.Zeni < cost)
        {
            MarketResult(session, Framework.Core.Market.MarketResult.NotEnoughCurrency);
            return;
        }

        if (!GiveItem(session, listing.ItemId, packet.Quantity))
        {
            MarketResult(session, Framework.Core.Market.MarketResult.InventoryFull);
            return;
        }

        Spend(session, cost);
        listing.Quantity -= packet.Quantity;
        if (listing.Quantity == 0)
        {
            listing.State = MarketListingState.Sold;
        }

        var seller = People.FirstOrDefault(person => person.Name == listing.SellerName)?.Id ?? Guid.Empty;
        _proceeds[seller] = _proceeds.GetValueOrDefault(seller) + cost * (100 - Market.SaleTaxPercent) / 100;
        MarketResult(session, Framework.Core.Market.MarketResult.Bought, listing.ItemId, packet.Quantity, cost);
        if (_lastSearch.TryGetValue(session.Character.Id, out var search))
        {
            OnMarketSearch(session, search);
        }
    }

    private void OnMarketSell(Session session, MarketSellPacket packet)
    {
        var character = session.Character!;
        if (packet.UnitPrice <= 0)
        {
            MarketResult(session, Framework.Core.Market.MarketResult.InvalidPrice);
            return;
        }

        if (Market.Listings.Count(listing => listing.SellerName == Seller(session) && listing.State == MarketListingState.Active) >= Market.MaxListings)
        {
            MarketResult(session, Framework.Core.Market.MarketResult.TooManyListings);
            return;
        }

        if (packet.Slot >= 0 && packet.Slot < character.Inventory.Length && Array.IndexOf(character.Equipment, packet.Slot) >= 0)
        {
            MarketResult(session, Framework.Core.Market.MarketResult.Equipped);
            return;
        }

        var itemId = packet.Slot >= 0 && packet.Slot < character.Inventory.Length ? character.Inventory[packet.Slot].ItemId : Guid.Empty;
        if (!TakeItem(session, packet.Slot, packet.Quantity))
        {
            MarketResult(session, Framework.Core.Market.MarketResult.InvalidQuantity);
            return;
        }

        Market.Listings.Add(
            new MarketListingInfo
            {
                Id = Guid.NewGuid(),
                ItemId = itemId,
                Quantity = packet.Quantity,
                UnitPrice = packet.UnitPrice,
                SellerName = Seller(session),
                ExpiresAt = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeMilliseconds(),
                State = MarketListingState.Active,
            }
        );
        MarketResult(session, Framework.Core.Market.MarketResult.Listed, itemId, packet.Quantity, packet.UnitPrice * packet.Quantity);
        SendMyListings(session);
    }

    private void OnMarketCancel(Session session, MarketCancelPacket packet)
    {
        var listing = Market.Listings.FirstOrDefault(
            listing => listing.Id == packet.ListingId && listing.SellerName == Seller(session) && listing.State == MarketListingState.Active
        );
        if (listing == null)
        {
            MarketResult(session, Framework.Core.Market.MarketResult.ListingUnavailable);
            return;
        }

        if (!GiveItem(session, listing.ItemId, listing.Quantity))
        {
            MarketResult(session, Framework.Core.Market.MarketResult.InventoryFull);
            return;
        }

        Market.Listings.Remove(listing);
        MarketResult(session, Framework.Core.Market.MarketResult.Cancelled, listing.ItemId, listing.Quantity);
        SendMyListings(session);
    }

    private void OnMarketCollect(Session session, MarketCollectPacket packet)
    {
        var owed = _proceeds.GetValueOrDefault(session.Character!.Id);
        Market.Listings.RemoveAll(listing => listing.SellerName == Seller(session) && listing.State == MarketListingState.Sold);
        if (owed <= 0)
        {
            MarketResult(session, Framework.Core.Market.MarketResult.NothingToCollect);
            return;
        }

        _proceeds.Remove(session.Character.Id);
        Earn(session, owed);
        MarketResult(session, Framework.Core.Market.MarketResult.Collected, Guid.Empty, 0, owed);
        SendMyListings(session);
    }

    private void SendMyListings(Session session)
    {
        var mine = Market.Listings.Where(listing => listing.SellerName == Seller(session)).Select(listing => Shown(listing, session)).ToArray();
        foreach (var sold in mine.Where(listing => listing.State == MarketListingState.Sold))
        {
            sold.PendingProceeds = _proceeds.GetValueOrDefault(session.Character!.Id);
        }

        Send(
            session,
            new MarketMyListingsResultPacket
            {
                Listings = mine, CurrencyItemId = CurrencyItemId, SaleTaxPercent = Market.SaleTaxPercent, MaxListings = Market.MaxListings,
            }
        );
    }

    /// <summary>
    /// The prices of the items asked, from what stands on the market.
    /// </summary>
    private void OnMarketPrices(Session session, MarketPricesPacket packet)
    {
        var prices = (packet.ItemIds ?? []).Distinct()
            .Select(
                itemId =>
                {
                    var listed = Market.Listings.Where(listing => listing.ItemId == itemId && listing.State == MarketListingState.Active)
                        .Select(listing => listing.UnitPrice)
                        .OrderBy(price => price)
                        .ToList();
                    var median = listed.Count == 0 ? 0 : listed[listed.Count / 2];
                    return new MarketPriceInfo
                    {
                        ItemId = itemId,
                        Median = median,
                        Cheapest = listed.FirstOrDefault(),
                        Listings = listed.Count,
                        CheapestSameRollOrBetter = listed.FirstOrDefault(),
                        PerfectRollMedian = median,
                    };
                }
            )
            .ToArray();
        Send(session, new MarketPricesResultPacket { Prices = prices, Slot = packet.Slot, SaleTaxPercent = Market.SaleTaxPercent });
    }

    private void SendAuctionHouse(Session session, bool close) =>
        Send(
            session,
            new AuctionHousePacket
            {
                Listings = Auction.Listings.ToArray(),
                CompletedSales = SalesOf(session),
                CurrencyItemId = CurrencyItemId,
                Close = close,
            }
        );

    private void OnAuctionHouseAction(Session session, AuctionHouseActionPacket packet)
    {
        var character = session.Character!;
        var now = DateTime.UtcNow.Ticks;
        switch (packet.Action)
        {
            case AuctionHouseAction.Create:
                var itemId = packet.InventorySlot >= 0 && packet.InventorySlot < character.Inventory.Length ? character.Inventory[packet.InventorySlot].ItemId : Guid.Empty;
                // The price typed is the unit price; the listing's is the lot's.
                if (packet.Price > 0 && TakeItem(session, packet.InventorySlot, Math.Max(1, packet.Quantity)))
                {
                    Auction.Listings.Add(
                        new AuctionListingData
                        {
                            Id = Guid.NewGuid(), SellerId = character.Id, SellerName = character.Name, ItemId = itemId, Quantity = Math.Max(1, packet.Quantity),
                            Price = packet.Price * Math.Max(1, packet.Quantity), ListedAt = now, ExpiresAt = now + TimeSpan.FromDays(7).Ticks,
                        }
                    );
                }

                break;
            case AuctionHouseAction.Buy:
                if (Auction.Listings.FirstOrDefault(listing => listing.Id == packet.ListingId && listing.SellerId != character.Id) is not { } bought)
                {
                    break;
                }

                if (character.Zeni < bought.Price)
                {
                    Tell(session, "Vous n'avez pas assez de zeni.", ChatMessageType.StatusChannels);
                }
                else if (GiveItem(session, bought.ItemId, bought.Quantity))
                {
                    Spend(session, bought.Price);
                    Auction.Listings.Remove(bought);
                    Auction.CompletedSales.Add(
                        new CompletedSaleData
                        {
                            Id = bought.Id, BuyerName = character.Name, ItemId = bought.ItemId, Quantity = bought.Quantity, Price = bought.Price, SoldAt = now,
                        }
                    );
                    _auctionSellers[bought.Id] = bought.SellerId;
                }

                break;
            case AuctionHouseAction.Cancel:
                if (Auction.Listings.FirstOrDefault(listing => listing.Id == packet.ListingId && listing.SellerId == character.Id) is { } cancelled &&
                    GiveItem(session, cancelled.ItemId, cancelled.Quantity))
                {
                    Auction.Listings.Remove(cancelled);
                }

                break;
            case AuctionHouseAction.CollectSale:
                if (SalesOf(session).FirstOrDefault(sale => sale.Id == packet.ListingId && !sale.Collected) is { } sale)
                {
                    sale.Collected = true;
                    Earn(session, sale.Price);
                }

                break;
        }

        Send(
            session,
            new AuctionHousePacket
            {
                Listings = Auction.Listings.Where(
                        listing => packet.Action != AuctionHouseAction.Search ||
                                   string.IsNullOrWhiteSpace(packet.SearchTerm) ||
                                   ItemName(listing.ItemId).Contains(packet.SearchTerm.Trim(), StringComparison.OrdinalIgnoreCase)
                    )
                    .ToArray(),
                CompletedSales = SalesOf(session),
                CurrencyItemId = CurrencyItemId,
            }
        );
    }
}
