namespace Intersect.Config;

/// <summary>
/// A monster's riposte: after some hits it turns tenacious for a while and warns of its counter
/// with an outline and a sound.
/// </summary>
public class HeritageRiposteOptions
{
    public bool Actif { get; set; } = true;

    /// <summary>The hits taken before the monster turns tenacious, and how long it stays so.</summary>
    public int CoupsAvant { get; set; } = 3;

    public int TenaceMs { get; set; } = 2000;

    /// <summary>How much the warning above the monster grows.</summary>
    public int AvertissementPoints { get; set; } = 4;

    /// <summary>The outline's width, and whether it stays lit through the wind-up.</summary>
    public int ContourPx { get; set; } = 2;

    public bool ContourTenu { get; set; } = true;

    public string Son { get; set; } = "eclair.wav";

    /// <summary>The sound's volume, in percent.</summary>
    public int VolumeDuSon { get; set; } = 40;

    internal void Borner()
    {
        CoupsAvant = Math.Max(0, CoupsAvant);
        TenaceMs = Math.Max(0, TenaceMs);
        AvertissementPoints = Math.Max(0, AvertissementPoints);
        ContourPx = Math.Max(0, ContourPx);
        VolumeDuSon = Math.Clamp(VolumeDuSon, 0, 100);
    }
}
