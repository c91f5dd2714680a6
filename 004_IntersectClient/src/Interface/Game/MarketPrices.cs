using Intersect.Client.Networking;
using Intersect.Framework.Core.Market;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// Client cache for per-item market prices (shop and bag buying-from-player).
/// <see cref="TryGet"/> returns ONLY what the server sent — the UI must treat a miss as
/// "unavailable" and say so. Never compute or display an actual sale/purchase price.
/// </summary>
public static class MarketPrices
{
    private const int MaxItemsPerRequest = 64;
    private static readonly Dictionary<Guid, MarketPriceInfo> _known = new();

    // Raised with each server result so open shop windows can re-render.
    public static event Action<MarketPricesResultPacket>? Received;

    /// <summary>Server sale-tax percentage.</summary>
    public static int SaleTaxPercent { get; private set; }

    public static bool TryGet(Guid itemId, out MarketPriceInfo info)
    {
        if (_known.TryGetValue(itemId, out var found))
        {
            info = found;
            return true;
        }

        // On a miss the out value is null.
        info = null!;
        return false;
    }

    public static void Request(IEnumerable<Guid> itemIds, int slot = -1)
    {
        // Null input counts as empty, and empty and duplicate ids are dropped before chunking.
        var ids = itemIds?.Where(itemId => itemId != Guid.Empty).Distinct().ToArray() ?? Array.Empty<Guid>();
        if (ids.Length == 0 && slot < 0)
        {
            return;
        }
        // The do-while sends at least one packet, so a slot with no ids still produces a request.
        var offset = 0;
        // One round-trip per chunk, never a full-inventory burst.
        // The first chunk carries the slot and holds one item id fewer than the others.
        do
        {
            // With a slot, 130 ids go out as chunks of 63, 64 and 3, so each packet stays within
            // 64 entries counting the slot.
            var take = offset == 0 && slot >= 0 ? MaxItemsPerRequest - 1 : MaxItemsPerRequest;
            PacketSender.SendMarketPrices(ids.Skip(offset).Take(take).ToArray(), offset == 0 ? slot : -1);
            offset += take;
        } while (offset < ids.Length);
    }

    internal static void OnResult(MarketPricesResultPacket packet)
    {
        // Every result overwrites the tax rate, even one carrying no prices.
        SaleTaxPercent = packet.SaleTaxPercent;
        foreach (var price in packet.Prices ?? Array.Empty<MarketPriceInfo>())
        {
            if (price != null && price.ItemId != Guid.Empty)
            {
                // A later reply replaces the earlier entry, and entries are never removed.
                _known[price.ItemId] = price;
            }
        }

        Received?.Invoke(packet);
    }
}
