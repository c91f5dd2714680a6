namespace Intersect.Config;

/// <summary>How the heritage techniques are shown: the ball, the kiai, the beam and their numbers.</summary>
public class HeritageTechniquesVuOptions
{
    public bool Actif { get; set; } = true;

    public bool OndeRefaite { get; set; } = true;

    public bool BouleTrainee { get; set; } = true;

    public int BouleAttenteMs { get; set; } = 150;

    public int BouleArretMs { get; set; } = 60;

    public int BouleSecousseDixiemes { get; set; } = 20;

    public int BouleSecousseMs { get; set; } = 150;

    /// <summary>The size of the ball's burst, in whole times the sprite; 1 or less draws none.</summary>
    public int BouleEclatEchelle { get; set; } = 2;

    public int KiaiArretMs { get; set; } = 60;

    public int KiaiSecousseDixiemes { get; set; } = 20;

    public int KiaiSecousseMs { get; set; } = 150;

    public bool ChargeCouronne { get; set; } = true;

    public int ChiffreBoulePt { get; set; } = 15;

    public int ChiffreKiaiPt { get; set; } = 15;

    public int ChiffreRayonPt { get; set; } = 17;

    public int ChiffreRayonVieMs { get; set; } = 900;

    /// <summary>The beam shows one number for all its hits.</summary>
    public bool RayonUnSeulChiffre { get; set; } = true;

    /// <summary>The beam's thickness at each tier; 0 keeps the beam's own.</summary>
    public int RayonEpaisseur1Px { get; set; }

    public int RayonEpaisseur2Px { get; set; }

    public int RayonEpaisseur3Px { get; set; }

    /// <summary>The dark ring drawn around the beam, in tenths of a pixel; 0 for none.</summary>
    public int RayonCerneDixiemes { get; set; } = 10;

    internal void Borner()
    {
        BouleAttenteMs = Math.Max(0, BouleAttenteMs);
        BouleArretMs = Math.Max(0, BouleArretMs);
        BouleSecousseDixiemes = Math.Max(0, BouleSecousseDixiemes);
        BouleSecousseMs = Math.Max(0, BouleSecousseMs);
        BouleEclatEchelle = Math.Clamp(BouleEclatEchelle, 0, 8);
        KiaiArretMs = Math.Max(0, KiaiArretMs);
        KiaiSecousseDixiemes = Math.Max(0, KiaiSecousseDixiemes);
        KiaiSecousseMs = Math.Max(0, KiaiSecousseMs);
        ChiffreBoulePt = Math.Max(0, ChiffreBoulePt);
        ChiffreKiaiPt = Math.Max(0, ChiffreKiaiPt);
        ChiffreRayonPt = Math.Max(0, ChiffreRayonPt);
        ChiffreRayonVieMs = Math.Max(0, ChiffreRayonVieMs);
    }
}
