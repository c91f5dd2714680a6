namespace Intersect;

/// <summary>The colours a name is drawn with.</summary>
public class LabelColor
{
    public LabelColor()
    {
    }

    public LabelColor(Color name)
    {
        Name = name;
    }

    public Color Name { get; set; } = Color.White;
}
