/*
 * Byte-backed market outcome codes: the first twenty-three take implicit values 0 through 22, and
 * the rest have explicit ones.
 */
namespace Intersect.Framework.Core.Market;

public enum MarketResult : byte
{
    Listed = 0,
    Bought,
    Cancelled,
    Collected,
    ItemsReturned,
    SoldNotice,
    ProceedsWaiting,
    NothingToCollect,
    Disabled,
    NoCurrency,
    NotEnoughCurrency,
    InventoryFull,
    InvalidItem,
    NotTradable,
    Equipped,
    TooManyListings,
    InvalidPrice,
    InvalidQuantity,
    ListingUnavailable,
    OwnListing,
    Error,
    LinkedAccount,
    AccountTooYoung,

    /// <summary>
    /// AccountTooYoung takes 22 implicitly, so the explicit 23 here continues the run with no gap
    /// or duplicate value.
    /// </summary>
    BoughtLimited = 23,

    BoundToAccount = 24,

    CollectedPartially = 25,

    CurrencyItemId = 26,

    Empty = 27,

    LinkedToken = 28,

    MyListingExpired = 29,

    MyListingSold = 30,

    Pending = 31,

    Returned = 32,

    Sold = 33,

    TokenTooYoung = 34,
}
