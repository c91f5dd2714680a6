namespace Intersect.Config;

public class ItemOptions
{
    /// <summary>The rarity names, by rarity number.</summary>
    public List<string> RarityTiers { get; set; } = ["None", "Common", "Uncommon", "Rare", "Epic", "Legendary"];

    /// <summary>
    /// For each rarity ceiling, the stat quality (in percent) each further star needs, e.g. 25, 50
    /// and 75 under a ceiling of 4.
    /// </summary>
    public Dictionary<int, List<double>> RarityRollBands { get; set; } = new()
    {
        [2] = [50],
        [3] = [33, 66],
        [4] = [25, 50, 75],
    };

    public bool TryGetRarityName(int rarity, out string name)
    {
        name = rarity >= 0 && rarity < RarityTiers.Count ? RarityTiers[rarity] : null;
        return name != null;
    }
}
