/*
 * Server message giving a long Zeni amount and the Guid of the item used as currency.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class WalletPacket : IntersectPacket
{
    public WalletPacket()
    {
    }

    public WalletPacket(long zeni, Guid currencyItemId)
    {
        Zeni = zeni;
        CurrencyItemId = currencyItemId;
    }

    [Key(0)]
    public long Zeni { get; set; }

    [Key(1)]
    public Guid CurrencyItemId { get; set; }
}
