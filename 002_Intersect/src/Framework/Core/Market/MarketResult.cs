namespace Intersect.Framework.Core.Market;

/// <summary>
/// Only Listed is numbered; all later codes follow by position, so new results belong at the end.
/// </summary>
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
}
