using Intersect.Client.Interface.Game.DescriptionWindows;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Hotbar;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The HUD's player pieces: the life and ki base, the hotbar under it, and the party's cards; and
/// the item description the windows' slots show.
/// </summary>
public sealed partial class GameInterface
{
    public PanneauVieEtKi? PanneauVieEtKi { get; private set; }

    public HotbarWindow? Hotbar { get; private set; }

    public PartyFrames? PartyFrames { get; private set; }

    /// <summary>The description of the item under the cursor, that the slots of the windows show and hide.</summary>
    public ItemDescriptionWindow? ItemDescriptionWindow { get; private set; }

    private void CreateEntityPanels()
    {
        PanneauVieEtKi = new PanneauVieEtKi(GameCanvas);
        Hotbar = new HotbarWindow(GameCanvas);
        PartyFrames = new PartyFrames(GameCanvas);
        ItemDescriptionWindow = new ItemDescriptionWindow(GameCanvas);
    }

    private void UpdateEntityPanels()
    {
        PanneauVieEtKi?.Update();
        Hotbar?.Update();
        PartyFrames?.Update();
    }
}
