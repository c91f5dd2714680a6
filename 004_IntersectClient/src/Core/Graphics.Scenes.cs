using Intersect.Client.Interface.Game;

namespace Intersect.Client.Core;

/// <summary>
/// Ce qui se dessine sur la vue du monde, par-dessus lui : la fin de Namek, que /namek joue (ses fissures
/// au sol, ses personnages, son voile et son cadre), et la carte des environs tant que sa touche est tenue.
/// </summary>
public static partial class Graphics
{
    static partial void OnGroundDrawnScenes() => NamekFinal.DrawSol();

    static partial void OnEntitiesDrawnScenes() => NamekFinal.DrawMonde();

    static partial void OnWorldDrawnScenes()
    {
        NamekFinal.DrawVoile();
        NamekFinal.Draw();
        LocalMap.Draw();
    }
}
