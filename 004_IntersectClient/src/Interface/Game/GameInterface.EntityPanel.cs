using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Hotbar;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The HUD's player pieces: the life and ki base, the hotbar under it, and the party's cards.
/// </summary>
public sealed partial class GameInterface
{
    public PanneauVieEtKi? PanneauVieEtKi { get; private set; }

    public HotbarWindow? Hotbar { get; private set; }

    public PartyFrames? PartyFrames { get; private set; }

    private void CreateEntityPanels()
    {
        PanneauVieEtKi = new PanneauVieEtKi(GameCanvas);
        Hotbar = new HotbarWindow(GameCanvas);
        PartyFrames = new PartyFrames(GameCanvas);
    }

    private void UpdateEntityPanels()
    {
        PanneauVieEtKi?.Update();
        Hotbar?.Update();
        PartyFrames?.Update();
    }
}
