/*
 * Lists the auction house request kinds a client packet can carry, each with a fixed numeric code.
 */
namespace Intersect.Network.Packets.Client;
    public enum AuctionHouseAction
    {
        Search = 0,
        CreateListing = 1,
        BuyListing = 2,
        CancelListing = 3,
        GetCompletedSales = 4,
        CollectSale = 5,
        Create = 7,
        Buy = 8,
        Cancel = 9,
        /// <summary>
        /// Explicit values make declaration order irrelevant: SearchSold is 6 despite being listed
        /// last.
        /// </summary>
        SearchSold = 6,
    }
