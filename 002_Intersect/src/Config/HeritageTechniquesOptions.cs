namespace Intersect.Config;

/// <summary>The techniques of the heritage melee: the ki ball, the beam's tiers and links.</summary>
public class HeritageTechniquesOptions
{
    /// <summary>The spell that is the heritage ki ball, as a GUID text; empty for none.</summary>
    public string BouleSortId { get; set; } = string.Empty;

    /// <summary>Whether a technique may follow a strike, and how soon and for how long.</summary>
    public bool Lien { get; set; } = true;

    public int LienDepartMs { get; set; } = 120;

    public int LienMemoireMs { get; set; } = 600;

    /// <summary>Whether the moments (ball, kiai, wave, signature) are played.</summary>
    public bool Moments { get; set; } = true;

    /// <summary>How long a moment stays acquired.</summary>
    public int MomentAcquisMs { get; set; } = 400;

    /// <summary>The charge times of the beam's second and third tiers; 0 keeps the beam's own.</summary>
    public int RayonPalier2Ms { get; set; } = 900;

    public int RayonPalier3Ms { get; set; } = 1800;

    /// <summary>The charge after which the beam leaves by force; 0 keeps the beam's own.</summary>
    public int RayonDepartForceMs { get; set; }

    /// <summary>How far the beam pushes its caster back; 0 for none.</summary>
    public int RayonReculPx { get; set; }

    /// <summary>Whether the vanish key cancels a beam still rising to its target.</summary>
    public bool RayonXAnnule { get; set; } = true;

    internal void Borner()
    {
        LienDepartMs = Math.Max(0, LienDepartMs);
        LienMemoireMs = Math.Max(0, LienMemoireMs);
        MomentAcquisMs = Math.Max(0, MomentAcquisMs);
        RayonPalier2Ms = Math.Max(0, RayonPalier2Ms);
        RayonPalier3Ms = Math.Max(RayonPalier2Ms, RayonPalier3Ms);
        RayonDepartForceMs = Math.Max(0, RayonDepartForceMs);
        RayonReculPx = Math.Max(0, RayonReculPx);
    }
}
