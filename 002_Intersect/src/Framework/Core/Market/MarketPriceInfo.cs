using System;

using MessagePack;

namespace Intersect.Framework.Core.Market;

/// <summary>What a kind's active listings ask, computed server-side — the client renders it
/// and never derives pricing from listing rows. Zeni; <c>0</c> when nothing is listed.</summary>
[MessagePackObject]
public class MarketPriceInfo
{
    /// <summary>
    /// Field keys are the wire layout shared by client and server and must stay stable.
    /// </summary>
    [Key(0)]
    public Guid ItemId { get; set; }

    [Key(1)]
    public long Median { get; set; }

    [Key(2)]
    public long Cheapest { get; set; }

    /// <summary>
    /// Zero listings goes with Median and Cheapest both being 0.
    /// </summary>
    [Key(3)]
    public int Listings { get; set; }

    /// <summary>Cheapest unit carrying a roll at least as good as the asker's.</summary>
    [Key(4)]
    public long CheapestSameRollOrBetter { get; set; }

    /// <summary>Median unit price among the rolls at the kind's ceiling.</summary>
    [Key(5)]
    public long PerfectRollMedian { get; set; }
}
