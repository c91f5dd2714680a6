/*
 * Byte-backed market categories, with All as the zero default.
 */
namespace Intersect.Framework.Core.Market;

public enum MarketCategory : byte
{
    All = 0,
    Equipment = 1,
    Consumables = 2,
    Resources = 3,
}
