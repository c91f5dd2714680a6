using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Maps;

namespace Intersect.Client.Core;

public static partial class Graphics
{
    /// <summary>
    /// Le monde, caméra posée : le sol des cartes visibles, les entités de la plus lointaine à la plus proche,
    /// les calques du milieu et du haut, puis ce qui flotte au-dessus des entités.
    /// </summary>
    static partial void DrawWorld()
    {
        if (Globals.Me is not { } me || Globals.GameState != GameStates.InGame)
        {
            return;
        }

        var maps = VisibleMaps(me);
        var layers = Options.Instance.Map.Layers;
        TuilesAnimees.Relire();
        SolsPeints.Servir();

        foreach (var map in maps)
        {
            map.DrawLayers(layers.LowerLayers);
        }

        DrawMapsGround(maps);
        OnGroundDrawn();
        OnGroundDrawnLife();
        OnKiGroundDrawn();
        OnGroundDrawnScenes();

        var entities = VisibleEntities(maps);
        PrepareCasseRows(me);
        foreach (var entity in entities)
        {
            DrawCasseRowBefore(me, entity);
            OnEntityDrawingLife(entity);
            entity.Draw();
        }

        DrawCasseRowsLeft();
        OnEntitiesDrawn();
        OnEntitiesDrawnLife();
        OnKiEntitiesDrawn();
        OnEntitiesDrawnScenes();

        foreach (var map in maps)
        {
            map.DrawLayers(layers.MiddleLayers);
        }

        var foliageOpen = Feuillage.Commencer();
        foreach (var map in maps)
        {
            map.DrawLayers(layers.UpperLayers);
        }

        Feuillage.Finir(foliageOpen);
        DrawMapsSky(maps);
        OnUpperLayersDrawn();
        OnUpperLayersDrawnLife();
        OnKiUpperLayersDrawn();

        foreach (var entity in entities)
        {
            entity.DrawOverhead();
        }

        foreach (var map in maps)
        {
            foreach (var message in map.ActionMessages.OfType<ActionMessage>())
            {
                message.Draw();
            }
        }

        OnWorldDrawn();
        OnWorldDrawnLife();
        OnKiWorldDrawn();
        OnWorldDrawnScenes();
    }

    /// <summary>Après l'éclairage : ce qui brille dans la nuit (fenêtres, pluie, reflets, éclairs).</summary>
    static partial void DrawAfterDark()
    {
        if (Globals.Me != null && Globals.GameState == GameStates.InGame)
        {
            Meteo.DessinerApresNuit();
            OnAfterDarkLife();
        }
    }

    /// <summary>Après le sol, avant les entités (les ombres, les marques au sol).</summary>
    static partial void OnGroundDrawn();

    /// <summary>Après les entités, avant les calques du milieu.</summary>
    static partial void OnEntitiesDrawn();

    /// <summary>Après les calques du haut (la météo, les cimes).</summary>
    static partial void OnUpperLayersDrawn();

    /// <summary>Après tout le monde.</summary>
    static partial void OnWorldDrawn();

    /// <summary>
    /// Les mêmes passes pour la vie du monde (récolte, artisanat, métiers, donjons, maisons, figurants), après
    /// celles du combat.
    /// </summary>
    static partial void OnGroundDrawnLife();

    /// <summary>Juste avant chaque entité : ce qui se range avec elle (les maisons et leurs meubles, par rangée).</summary>
    static partial void OnEntityDrawingLife(Entity entity);

    static partial void OnEntitiesDrawnLife();

    static partial void OnUpperLayersDrawnLife();

    static partial void OnWorldDrawnLife();

    /// <summary>Après l'éclairage, ce que la vie du monde fait briller dans la nuit.</summary>
    static partial void OnAfterDarkLife();

    /// <summary>Le ki, le vol et les formes au sol, avant les entités.</summary>
    static partial void OnKiGroundDrawn();

    /// <summary>Le ki, le vol et les formes devant les entités.</summary>
    static partial void OnKiEntitiesDrawn();

    /// <summary>Le ki, le vol et les formes au-dessus du décor : ce qui vole, le ciel.</summary>
    static partial void OnKiUpperLayersDrawn();

    /// <summary>Le ki, le vol et les formes par-dessus tout le monde : les voiles, les repères.</summary>
    static partial void OnKiWorldDrawn();

    /// <summary>Les scènes jouées dans le monde (la fin de Namek), au sol, parmi les entités, par-dessus tout.</summary>
    static partial void OnGroundDrawnScenes();

    static partial void OnEntitiesDrawnScenes();

    static partial void OnWorldDrawnScenes();

    /// <summary>La caméra suit le joueur de ce client.</summary>
    static partial void CameraCenter(ref float x, ref float y)
    {
        if (Globals.Me is not { MapInstance: { } map } me)
        {
            return;
        }

        // La caméra traîne un instant derrière le joueur (CameraFollow), et s'arrête aux bords que la carte
        // retient : haut, bas, gauche, droite.
        var center = me.Center;
        var (lagX, lagY) = CameraFollow.Lag(me);
        var bounds = map.Bounds;
        var holds = map.CameraHolds;
        x = Hold(center.X - lagX, CurrentView.Width / 2f, bounds.X, bounds.X + bounds.Width, Held(holds, 2), Held(holds, 3));
        y = Hold(center.Y - lagY, CurrentView.Height / 2f, bounds.Y, bounds.Y + bounds.Height, Held(holds, 0), Held(holds, 1));
    }

    private static bool Held(bool[] holds, int side) => side < holds.Length && holds[side];

    /// <summary>
    /// Le centre de la vue sur un axe, retenu par les bords tenus : la vue ne passe pas un bord tenu, et se
    /// centre sur la carte quand elle est plus grande qu'elle entre deux bords tenus.
    /// </summary>
    public static float Hold(float center, float halfView, float start, float end, bool holdStart, bool holdEnd)
    {
        if (holdStart && holdEnd && end - start <= halfView * 2f)
        {
            return (start + end) / 2f;
        }

        if (holdStart && center - halfView < start)
        {
            center = start + halfView;
        }

        if (holdEnd && center + halfView > end)
        {
            center = end - halfView;
        }

        return center;
    }

    /// <summary>Les cartes chargées de la grille autour de celle du joueur, que la vue touche.</summary>
    public static List<MapInstance> VisibleMaps(Player me)
    {
        var maps = new List<MapInstance>();
        if (me.MapInstance is not { } here)
        {
            return maps;
        }

        var view = CurrentView;
        for (var x = here.GridX - 1; x <= here.GridX + 1; x++)
        {
            for (var y = here.GridY - 1; y <= here.GridY + 1; y++)
            {
                var map = x == here.GridX && y == here.GridY ? here : MapInstance.Get(Globals.MapAt(x, y));
                if (map is { IsLoaded: true } && map.Bounds.IntersectsWith(view))
                {
                    maps.Add(map);
                }
            }
        }

        return maps;
    }

    /// <summary>Les entités des cartes visibles, rangées de la plus haute à la plus basse à l'écran.</summary>
    public static List<Entity> VisibleEntities(IReadOnlyCollection<MapInstance> maps)
    {
        var ids = maps.Select(map => map.Id).ToHashSet();
        return Globals.Entities.Values
            .Where(entity => !entity.IsDisposed && ids.Contains(entity.MapId))
            .Concat(maps.SelectMany(map => map.LocalEntities.Values))
            .Concat(maps.SelectMany(map => map.LocalCritters.Values))
            .OrderBy(entity => entity.SortY)
            .ThenBy(entity => entity.Origin.X)
            .ToList();
    }
}
