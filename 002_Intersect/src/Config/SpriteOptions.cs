namespace Intersect.Config;

/// <summary>How character sprites are cut: frames per strip and rows of directions.</summary>
public class SpriteOptions
{
    public int NormalFrames { get; set; } = 4;

    public int IdleFrames { get; set; } = 4;

    public int IdleFrameDuration { get; set; } = 200;

    public int Directions { get; set; } = 4;
}
