/*
 * Byte-backed listing states numbered 0 through 3, with Active as the default.
 */
namespace Intersect.Framework.Core.Market;

public enum MarketListingState : byte
{
    Active = 0,
    Expired = 1,
    Sold = 2,

    InCollection = 3,
}
