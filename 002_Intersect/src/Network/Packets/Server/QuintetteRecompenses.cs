/*
 * Defines two MessagePack messages for daily rewards: one carries the full reward list with the
 * player's day, claim flag and total claimed, the other reports a single granted reward by day and
 * label.
 */
using MessagePack;
using Intersect.Framework.Core.GameObjects.DailyRewards;
using Intersect.Network;

namespace Intersect.Network.Packets.Server;

/// <summary>Les récompenses quotidiennes et l'avancée du joueur.</summary>
[MessagePackObject]
public class DailyRewardsPacket : IntersectPacket
{
    public DailyRewardsPacket()
    {
    }

    /// <summary>
    /// The array is stored as given, not copied, and a null argument replaces the empty default.
    /// </summary>
    public DailyRewardsPacket(DailyRewardEntry[] rewards, int day, bool canClaim, long totalClaimed)
    {
        Rewards = rewards;
        Day = day;
        CanClaim = canClaim;
        TotalClaimed = totalClaimed;
    }

    [Key(0)]
    public DailyRewardEntry[] Rewards { get; set; } = System.Array.Empty<DailyRewardEntry>();

    [Key(1)]
    public int Day { get; set; }

    [Key(2)]
    public bool CanClaim { get; set; }

    [Key(3)]
    public long TotalClaimed { get; set; }
}

/// <summary>Une récompense quotidienne accordée.</summary>
[MessagePackObject]
public class DailyRewardGrantedPacket : IntersectPacket
{
    public DailyRewardGrantedPacket()
    {
    }

    /// <summary>
    /// A null label likewise overrides the empty-string default.
    /// </summary>
    public DailyRewardGrantedPacket(int day, string label)
    {
        Day = day;
        Label = label;
    }

    /// <summary>
    /// Keys give each field's fixed position in the serialized form.
    /// </summary>
    [Key(0)]
    public int Day { get; set; }

    [Key(1)]
    public string Label { get; set; } = string.Empty;
}
