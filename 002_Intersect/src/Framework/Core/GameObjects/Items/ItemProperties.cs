namespace Intersect.Framework.Core.GameObjects.Items;

/// <summary>What one item rolled when it was made: a bonus to each stat.</summary>
public class ItemProperties
{
    public ItemProperties()
    {
    }

    public ItemProperties(ItemProperties other)
    {
        StatModifiers = (int[])(other?.StatModifiers ?? []).Clone();
    }

    /// <summary>The rolled bonus of each stat, by stat.</summary>
    public int[] StatModifiers { get; set; } = new int[5];
}
