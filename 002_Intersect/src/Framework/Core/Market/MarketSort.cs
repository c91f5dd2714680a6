/*
 * Byte-backed sort orders 0 through 4, with PriceAscending as the zero default.
 */
namespace Intersect.Framework.Core.Market;

public enum MarketSort : byte
{
    PriceAscending = 0,
    PriceDescending = 1,
    Newest = 2,
    Name = 3,
    BestRoll = 4,
}
