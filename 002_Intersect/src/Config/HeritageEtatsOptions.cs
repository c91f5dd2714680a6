namespace Intersect.Config;

/// <summary>The states of the heritage melee: throws, sweeps, recoil and the hit thread.</summary>
public class HeritageEtatsOptions
{
    public bool Actifs { get; set; } = true;

    /// <summary>A kick in the air lands as a critical hit on the target's side.</summary>
    public bool CritiqueSurFlanc { get; set; } = true;

    /// <summary>The distance and time of a long throw.</summary>
    public int LancerLongPx { get; set; } = 96;

    public int LancerLongMs { get; set; } = 420;

    /// <summary>The reach of a sweep around the striker.</summary>
    public int FaucheRayonPx { get; set; } = 40;

    /// <summary>The longest recoil a lunge keeps room for.</summary>
    public int EcartReculMaxPx { get; set; } = 24;

    /// <summary>How far the striker closes back in on the series' target.</summary>
    public int RecollePx { get; set; } = 16;

    /// <summary>How long hits on one target still count as one thread.</summary>
    public int FilMs { get; set; } = 1500;

    internal void Borner()
    {
        LancerLongPx = Math.Max(0, LancerLongPx);
        LancerLongMs = Math.Max(0, LancerLongMs);
        FaucheRayonPx = Math.Max(0, FaucheRayonPx);
        EcartReculMaxPx = Math.Max(0, EcartReculMaxPx);
        RecollePx = Math.Max(0, RecollePx);
        FilMs = Math.Max(0, FilMs);
    }
}
