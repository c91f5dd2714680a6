namespace Intersect.Framework.Core.GameObjects.Items;

/// <summary>One bonus an item gives, in percent.</summary>
public class EffectData
{
    public EffectData()
    {
    }

    public EffectData(ItemEffect type, int percentage)
    {
        Type = type;
        Percentage = percentage;
    }

    public ItemEffect Type { get; set; }

    public int Percentage { get; set; }
}
