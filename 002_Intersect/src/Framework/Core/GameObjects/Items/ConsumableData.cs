namespace Intersect.Framework.Core.GameObjects.Items;

/// <summary>What a consumable restores: a pool, an amount and a share of the pool, in percent.</summary>
public class ConsumableData
{
    public ConsumableType Type { get; set; }

    public long Value { get; set; }

    public int Percentage { get; set; }
}
