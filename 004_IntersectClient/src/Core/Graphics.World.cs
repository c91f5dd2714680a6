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

        var entities = VisibleEntities(maps);
        PrepareCasseRows(me);
        foreach (var entity in entities)
        {
            DrawCasseRowBefore(me, entity);
            entity.Draw();
        }

        DrawCasseRowsLeft();
        OnEntitiesDrawn();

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
    }

    /// <summary>Après l'éclairage : ce qui brille dans la nuit (fenêtres, pluie, reflets, éclairs).</summary>
    static partial void DrawAfterDark()
    {
        if (Globals.Me != null && Globals.GameState == GameStates.InGame)
        {
            Meteo.DessinerApresNuit();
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

    /// <summary>La caméra suit le joueur de ce client.</summary>
    static partial void CameraCenter(ref float x, ref float y)
    {
        if (Globals.Me is not { } me || me.MapInstance == null)
        {
            return;
        }

        // La caméra traîne un instant derrière le joueur (CameraFollow).
        var center = me.Center;
        var (lagX, lagY) = CameraFollow.Lag(me);
        x = center.X - lagX;
        y = center.Y - lagY;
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

    /// <summary>
    /// La taille d'un texte du monde, en pixels du monde : la police est tirée à la taille de l'écran, pour
    /// rester nette sous le zoom de la vue.
    /// </summary>
    public static System.Numerics.Vector2 MeasureWorldText(string text, int size)
    {
        var zoom = Math.Max(0.01f, ZoomDeLaVue);

        return Renderer?.MeasureText(text, ActionMsgFont, (int)MathF.Round(size * zoom), 1f / zoom) ?? default;
    }

    /// <summary>Écrit un texte dans le monde, net sous le zoom de la vue, son coin haut gauche en (x, y).</summary>
    public static void DrawWorldText(string text, int size, float x, float y, Color color, Color? border)
    {
        var zoom = Math.Max(0.01f, ZoomDeLaVue);
        Renderer?.DrawString(
            text,
            ActionMsgFont,
            (int)MathF.Round(size * zoom),
            MathF.Round(x * zoom) / zoom,
            MathF.Round(y * zoom) / zoom,
            1f / zoom,
            color,
            false,
            null,
            null,
            border
        );
    }
}
