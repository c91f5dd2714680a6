using Intersect.Client.Interface.Game.Inventaire;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The player's own windows: the bag with its stats and looks tabs, and (GameInterface.Techniques.cs)
/// the techniques, the teachings tree and the master's trial HUD.
/// </summary>
public sealed partial class GameInterface
{
    private FenetreInventaire? _fenetreInventaire;

    internal FenetreInventaire FenetreInventaire => _fenetreInventaire ??= new FenetreInventaire(GameCanvas);

    /// <summary>Opens the bag window on a tab, or closes it when that tab is the one shown.</summary>
    internal void ToggleInventaire(FenetreInventaire.Onglet onglet) => FenetreInventaire.Basculer(onglet);

    /// <summary>Opens or closes the techniques window.</summary>
    internal void ToggleTechniques() => ToggleFenetreTechniques();

    /// <summary>The techniques' and teachings' part (GameInterface.Techniques.cs), once their files are in the build.</summary>
    partial void ToggleFenetreTechniques();

    partial void ToggleEnseignements();

    partial void CreateTechniquesPieces();

    partial void UpdateTechniquesWindows();

    private void CreateCharacterPieces() => CreateTechniquesPieces();

    private void UpdateCharacterWindows()
    {
        _fenetreInventaire?.Update();
        UpdateTechniquesWindows();
    }
}
