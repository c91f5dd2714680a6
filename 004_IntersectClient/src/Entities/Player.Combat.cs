using Intersect.Config;

namespace Intersect.Client.Entities;

/// <summary>
/// Ce que le joueur retient de ses coups : la cible du coup en cours, l'ennemi de la série, l'appui qui attend.
/// </summary>
public partial class Player
{
    /// <summary>La cible du coup en cours.</summary>
    public Guid CibleDuCoupEnCours { get; set; }

    /// <summary>L'ennemi que la série de coups en cours frappe.</summary>
    public Guid EnnemiDeLaSerieHeritage { get; set; }

    /// <summary>Le moment de l'appui qui attend la fin du coup en cours, 0 sans appui.</summary>
    public long AppuiQuiAttendHeritage { get; set; }

    /// <summary>Le dernier coup demandé a été refusé par le serveur.</summary>
    public bool DernierCoupRefuseHeritage { get; set; }

    /// <summary>Le pas du coup en cours dans sa série.</summary>
    public int PasDuCoup { get; set; }

    /// <summary>Le joueur tient un rayon de ki.</summary>
    public bool IsBeaming { get; set; }

    /// <summary>La couleur du nom : celle de son karma.</summary>
    public Color NamePlateColor() => KarmaTier switch
    {
        KarmaTier.Hero => new Color(255, 120, 200, 255),
        KarmaTier.Suspect => new Color(255, 255, 170, 60),
        KarmaTier.Criminal => new Color(255, 230, 60, 60),
        _ => Color.White,
    };

    /// <summary>La hauteur du corps sous la plaque du nom, en pixels de la planche.</summary>
    public int NamePlateBodyHeight => (int)MathF.Round(BodyWorldPos.Height);

    protected override Color NameColor => NamePlateColor();
}
