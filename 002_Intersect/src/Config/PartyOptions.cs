namespace Intersect.Config;

public class PartyOptions
{
    public int MaximumMembers { get; set; } = 4;

    /// <summary>The distance, in tiles, within which members share experience.</summary>
    public int SharedXpRange { get; set; } = 40;

    public int BonusExperiencePercentPerMember { get; set; } = 10;
}
