using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Interface.Menu;
using Intersect.Client.Maps;

namespace Intersect.Client.Core;

public static partial class Main
{
    /// <summary>Le tour du monde à chaque image : les cartes reçues s'installent, puis tout bouge.</summary>
    static partial void UpdateWorld()
    {
        Meteo.HorsDuJeu();
        if (Globals.GameState != GameStates.InGame)
        {
            return;
        }

        InstallMaps();

        if (Globals.NeedsMaps && Globals.Me != null && Globals.GridMaps.ContainsKey(Globals.Me.MapId))
        {
            Globals.NeedsMaps = false;
            Player.FetchNewMaps();
        }

        foreach (var map in MapInstance.Lookup.Values.ToArray())
        {
            map.Update();
        }

        var fige = false;
        MondeFige(ref fige);
        foreach (var entity in fige ? [] : Globals.Entities.Values.ToArray())
        {
            if (!entity.Update() && entity != Globals.Me)
            {
                Globals.Entities.Remove(entity.Id);
            }
        }

        MenuLastPlaces.Track();
        UpdateWeather();
        OnWorldUpdated();
        OnWorldUpdatedLife();
    }

    /// <summary>Les corps restent figés le temps d'un arrêt sur un coup (écrit avec le combat).</summary>
    static partial void MondeFige(ref bool fige);

    /// <summary>Ce que les traits du monde font à chaque image, après les entités.</summary>
    static partial void OnWorldUpdated();

    /// <summary>Ce que la vie du monde fait à chaque image, après le combat.</summary>
    static partial void OnWorldUpdatedLife();
}
