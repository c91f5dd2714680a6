using Intersect.Client.Dungeons;
using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Housing;

namespace Intersect.Client.Core;

/// <summary>
/// Les passes des lieux : au sol la ville, les entrées des donjons et les maisons, avec les lumières des
/// fenêtres et des donjons ; les capsules et les meubles rangés avec les corps ; au-dessus du décor les oiseaux
/// de la ville ; par-dessus tout l'éclat d'une maison achetée ; après la nuit les fenêtres et les donjons.
/// </summary>
public static partial class Graphics
{
    /// <summary>La prochaine rangée de maisons à dessiner dans cette image.</summary>
    private static int _rangeeDesMaisons;

    static partial void OnGroundDrawnPlaces()
    {
        CityLife.DrawGround();
        DungeonWorld.DrawGround();
        HouseWorld.DrawGround();
        _rangeeDesMaisons = 0;

        CityLife.AddLights();
        CityLife.DrawLightMap();
        DungeonWorld.AddLights();
    }

    static partial void OnEntityDrawingPlaces(Entity entity)
    {
        // Ce qui se tient sur les rangées jusqu'à la sienne passe derrière elle, comptées comme celles de la casse.
        if (Globals.Me?.MapInstance is not { } ici)
        {
            return;
        }

        var rangee = (int)MathF.Floor((entity.SortY - ici.Y - 1) / Options.Instance.Map.TileHeight) + Options.Instance.Map.MapHeight * 2;
        for (; _rangeeDesMaisons <= rangee; _rangeeDesMaisons++)
        {
            HouseWorld.DrawRow(_rangeeDesMaisons);
        }
    }

    static partial void OnEntitiesDrawnPlaces()
    {
        for (var fin = Options.Instance.Map.MapHeight * 4; _rangeeDesMaisons < fin; _rangeeDesMaisons++)
        {
            HouseWorld.DrawRow(_rangeeDesMaisons);
        }
    }

    static partial void OnUpperLayersDrawnPlaces() => CityLife.DrawAir();

    static partial void OnWorldDrawnPlaces() => HouseWorld.DrawOverlay();

    static partial void OnAfterDarkPlaces()
    {
        CityLife.DrawAfterDark();
        DungeonWorld.DrawAfterDark();
    }
}
