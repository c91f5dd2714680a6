namespace Intersect.Config;

/// <summary>
/// What a body thrown into the scenery takes: a share per material, in percent, times a global
/// share, in percent, of one straight punch's damage.
/// </summary>
public class HeritageDecorOptions
{
    public int PartGlobalePourcent { get; set; } = 100;

    public int PartArbre { get; set; } = 50;

    public int PartRocher { get; set; } = 80;

    public int PartFalaise { get; set; } = 100;

    public int PartCorps { get; set; } = 40;

    public int PartPetit { get; set; } = 20;

    public int PartSol { get; set; } = 30;

    /// <summary>Two marks closer than this on the ground are neighbours.</summary>
    public int EmpreintePx { get; set; } = 12;

    internal void Borner()
    {
        PartGlobalePourcent = Math.Clamp(PartGlobalePourcent, 0, 1000);
        PartArbre = Math.Clamp(PartArbre, 0, 1000);
        PartRocher = Math.Clamp(PartRocher, 0, 1000);
        PartFalaise = Math.Clamp(PartFalaise, 0, 1000);
        PartCorps = Math.Clamp(PartCorps, 0, 1000);
        PartPetit = Math.Clamp(PartPetit, 0, 1000);
        PartSol = Math.Clamp(PartSol, 0, 1000);
        EmpreintePx = Math.Max(0, EmpreintePx);
    }
}
