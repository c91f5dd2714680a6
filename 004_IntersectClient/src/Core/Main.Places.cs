using Intersect.Client.Dungeons;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Housing;

namespace Intersect.Client.Core;

public static partial class Main
{
    /// <summary>L'heure de l'image précédente, pour le pas des figurants.</summary>
    private static long _imagePrecedente;

    static partial void OnWorldUpdatedPlaces()
    {
        var maintenant = Timing.Global.Milliseconds;
        Figurants.NouvelleImage(TimeSpan.FromMilliseconds(_imagePrecedente == 0 ? 0 : maintenant - _imagePrecedente));
        _imagePrecedente = maintenant;

        // Tenue, l'action se répète : les maisons et les donjons ont leur propre délai.
        if (Globals.Me is { IsBusy: false } moi &&
            (Controls.Controls.IsGameControlPressed(Control.Interact) || Controls.Controls.IsGameControlPressed(Control.AttackInteract)))
        {
            _ = Houses.TryInteract(moi) || Dungeon.TryInteract(moi);
        }
    }
}
