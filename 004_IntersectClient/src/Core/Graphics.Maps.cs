using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Framework.Core;

namespace Intersect.Client.Core;

/// <summary>Les passes de dessin des traits des cartes : le sol, les rangées de la casse, l'air, le ciel et la nuit.</summary>
public static partial class Graphics
{
    /// <summary>Sur le sol des cartes, avant les entités : la météo au sol, les sillons et les tas de la casse.</summary>
    private static void DrawMapsGround(List<MapInstance> maps)
    {
        var now = Timing.Global.Milliseconds;
        Meteo.DessinerSol();
        foreach (var map in maps)
        {
            Casse.NoterVue(map.Id, now);
            Casse.DessinerSillons(map);
            Casse.DessinerTas(map);
        }

        Meteo.DessinerTracesDesRayons();
        Meteo.DessinerRafales();
    }

    /// <summary>La dernière rangée de décors de la casse : cinq hauteurs de carte autour du joueur.</summary>
    private static int LastCasseRow => Options.Instance.Map.MapHeight * 5 - 1;

    /// <summary>Les décors debout de la casse se rangent par rangée autour de la carte du joueur.</summary>
    private static void PrepareCasseRows(Player me)
    {
        if (me.MapInstance is MapInstance here)
        {
            Casse.PreparerLesRangees(LastCasseRow, here.GridX, here.GridY);
        }
    }

    /// <summary>Les décors debout de la casse qui passent derrière cette entité, juste avant elle.</summary>
    private static void DrawCasseRowBefore(Player me, Entity entity)
    {
        if (me.MapInstance is not MapInstance here)
        {
            return;
        }

        // La rangée se compte en cases depuis le haut de la carte du joueur, deux cartes plus haut comptées.
        var row = (int)MathF.Floor((entity.SortY - here.Y - 1) / Options.Instance.Map.TileHeight) + Options.Instance.Map.MapHeight * 2;
        Casse.DessinerDansLaRangee(Math.Clamp(row, 0, LastCasseRow), entity.SortY);
    }

    /// <summary>Les décors debout qui restent, après toutes les entités.</summary>
    private static void DrawCasseRowsLeft() => Casse.DessinerDansLaRangee(LastCasseRow, float.MaxValue);

    /// <summary>Après les calques du haut : le dessus des sillons, ce qui vole de la casse, le ciel, et les lumières.</summary>
    private static void DrawMapsSky(List<MapInstance> maps)
    {
        foreach (var map in maps)
        {
            Casse.DessinerSillonsDessus(map);
        }

        Casse.DessinerAir();
        Meteo.DessinerCiel();
        // Each adds the lights of every visible map itself (the player's lamp among them): once a frame, for the player's map.
        if (Globals.Me?.MapInstance is MapInstance here)
        {
            Meteo.AjouterLumieres(here);
            Meteo.AjouterLampadaires(here);
        }

        Casse.DessinerDansLaLumiere();
    }
}
