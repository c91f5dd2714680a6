namespace Intersect.GameObjects.Ranges;

/// <summary>The range a rolled stat is drawn from, both ends included.</summary>
public class ItemRange
{
    public ItemRange()
    {
    }

    public ItemRange(int lowRange, int highRange)
    {
        LowRange = lowRange;
        HighRange = highRange;
    }

    public int LowRange { get; set; }

    public int HighRange { get; set; }
}
