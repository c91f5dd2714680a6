/*
 * Server packet that opens the casino with a currency item and bet range, or closes it.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class CasinoPacket : IntersectPacket
{
    [Key(0)]
    public Guid CurrencyItemId { get; set; }

    /// <summary>
    /// MinBet and MaxBet have no defaults here, unlike OpenCasinoCommand's 10 and 1000, so the
    /// sender must fill them.
    /// </summary>
    [Key(1)]
    public int MinBet { get; set; }

    [Key(2)]
    public int MaxBet { get; set; }

    [Key(3)]
    public bool Close { get; set; }

    public CasinoPacket() { }

    public CasinoPacket(Guid currencyItemId, int minBet, int maxBet, bool close)
    {
        CurrencyItemId = currencyItemId;
        MinBet = minBet;
        MaxBet = maxBet;
        Close = close;
    }
}
