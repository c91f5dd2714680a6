namespace Intersect.Config;

public class CombatOptions
{
    public HeritageOptions Heritage { get; set; } = new();

    public ClashOptions Clash { get; set; } = new();

    public GardeOptions Garde { get; set; } = new();

    public PassifsOptions Passifs { get; set; } = new();

    /// <summary>The hits of a combo, and the time allowed between two of them.</summary>
    public int ComboHits { get; set; } = 3;

    public int ComboWindow { get; set; } = 1000;
}
