using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Enums;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;

namespace Intersect.Client.Interface.Game.Inventaire;

/// <summary>
/// Ce que la fenêtre retient d'une image à l'autre : l'onglet, le sac lu, la bulle, la saisie en
/// cours, et les repères de sa mise en page (en unités du dessin, avant l'échelle).
/// </summary>
internal sealed partial class FenetreInventaire
{
    // La vitrine du guerrier, à gauche.
    private const float GuerrierX = 16f;

    private const float GuerrierLargeur = 256f;

    private const float SceneHauteur = 282f;

    // Le panneau de droite : le sac, les caractéristiques ou l'apparence.
    private const float PanneauX = 288f;

    private const float PanneauLargeur = 376f;

    // La grille du sac : 8 cases par rangée, 7 rangées en vue.
    private const float GrilleX = 292f;

    private const float GrilleY = 138f;

    private const float TailleCase = 42f;

    private const float PasCase = 46f;

    private const float BasDuSacY = 466f;

    /// <summary>Chance de critique gagnée par point de Maîtrise, en pour cent.</summary>
    private const double CritiqueParPointDeMaitrise = 0.1;

    /// <summary>Dégâts critiques gagnés par point de Maîtrise, en pour cent.</summary>
    private const double DegatsCritiquesParPointDeMaitrise = 0.5;

    /// <summary>Le temps laissé pour confirmer la réinitialisation des points.</summary>
    private const long ReinitialiserConfirmationMs = 3000;

    private Onglet _onglet = Onglet.Sac;

    // Le sac lu : sa signature, l'équipement porté et ses apports.
    private bool _lu;

    private int _signature;

    private int[]? _equipementLu;

    private PersonnageScreen.Apports _apports = new([], [], []);

    private bool _apportsLus;

    // La vue du sac : la catégorie, la recherche, le rangement et le défilement.
    private Categorie _categorie = Categorie.Tout;

    private TextBox _recherche = null!;

    private bool _cherche;

    private bool _range;

    private int _rangeeHaut;

    private Rectangle _zoneSac;

    // La bulle montrée et ce qui l'a fait naître.
    private Bulle? _bulle;

    private (Pointe, int, Guid, bool, string?)? _bulleCle;

    // L'objet saisi et glissé.
    private bool _glisse;

    private Point _appuiPosition;

    private bool _clicApresDouble;

    private long _eclatA;

    private long _refusA;

    // La rangée du guerrier : le côté qu'il montre.
    private int _rangee;

    // Les points : le bouton « + » tenu, la saisie dans une case, la validation, la réinitialisation.
    private Stat? _plusTenu;

    private long _plusDepuis;

    private long _plusProchain;

    private int _avantSaisie;

    private bool _majCase;

    private long _echapA;

    private long _valideA;

    private long _reinitialiserDemandeA;

    // L'avis sous la fenêtre.
    private string? _avis;

    private long _avisA;

    // Les sons : la montée des points, le survol.
    private int _montee;

    private long _monteeA;

    private string? _survolSon;

    private long _survolSonA;
}
