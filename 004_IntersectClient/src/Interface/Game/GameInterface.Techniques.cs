using Intersect.Client.Interface.Game.Enseignements;
using Intersect.Client.Interface.Game.Techniques;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The techniques window (and the full-screen techniques screen that plays an evolution and owns the
/// mastery toast), the teachings tree, the master's trial HUD, and the announcements' banners the
/// toast gives way to (with the golden capsule's pillar).
/// </summary>
public sealed partial class GameInterface
{
    private FenetreTechniques? _fenetreTechniques;

    private EnseignementsScreen? _enseignements;

    /// <summary>
    /// The full-screen techniques screen: it plays the evolution cinematic and owns the mastery toast,
    /// so it stands from the HUD's creation.
    /// </summary>
    internal TechniquesWindow? TechniquesWindow { get; private set; }

    /// <summary>The banners at the top of the screen: a place entered, a quest done, a golden capsule...</summary>
    public Annonces? Annonces { get; private set; }

    private CapsulePilier? _capsulePilier;

    internal FenetreTechniques FenetreTechniques =>
        _fenetreTechniques ??= new FenetreTechniques(GameCanvas, TechniquesWindow ??= new TechniquesWindow(GameCanvas));

    internal EnseignementsScreen EnseignementsScreen => _enseignements ??= new EnseignementsScreen(GameCanvas);

    partial void ToggleFenetreTechniques()
    {
        if (FenetreTechniques.IsVisible())
        {
            FenetreTechniques.Hide();
        }
        else
        {
            FenetreTechniques.Show();
        }
    }

    partial void ToggleEnseignements() => EnseignementsScreen.Toggle();

    partial void CreateTechniquesPieces()
    {
        _capsulePilier = new CapsulePilier(GameCanvas);
        Annonces = new Annonces(GameCanvas);
        TechniquesWindow = new TechniquesWindow(GameCanvas);
    }

    partial void UpdateTechniquesWindows()
    {
        _fenetreTechniques?.Update();
        TechniquesWindow?.Update();
        _enseignements?.Update();
        TrialInterface.Update();
        Annonces?.Update();
        _capsulePilier?.Update();
    }
}
