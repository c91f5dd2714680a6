namespace Intersect.Config;

public class PlayerOptions
{
    public int MaxInventory { get; set; } = 35;

    public int HotbarSlotCount { get; set; } = 10;

    public int MaxStat { get; set; } = 255;

    public int DragonBallCount { get; set; } = 7;

    /// <summary>The zenis asked per level to take back the stat points already spent.</summary>
    public long ZenisParNiveauPourReprendreLesPoints { get; set; } = 100;
}
