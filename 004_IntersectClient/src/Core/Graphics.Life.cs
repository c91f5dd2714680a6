using Intersect.Client.Entities;

namespace Intersect.Client.Core;

/// <summary>
/// Les passes du monde où sa vie dessine : au sol l'eau de la récolte, le désert et les bêtes des prés ; devant
/// les corps l'artisanat et les éclats de la récolte ; au-dessus du décor ce qui vole ; après la nuit ce qui y
/// brille.
/// </summary>
public static partial class Graphics
{
    static partial void OnGroundDrawnLife()
    {
        Recolte.DessinerSol();
        DesertLife.DrawGround();
        Wildlife.DrawGround();
    }

    static partial void OnEntitiesDrawnLife()
    {
        Artisanat.Dessiner();
        Recolte.Dessiner();
    }

    static partial void OnUpperLayersDrawnLife()
    {
        DesertLife.DrawAir();
        Wildlife.DrawAir();
    }

    static partial void OnAfterDarkLife()
    {
        DesertLife.DrawAfterDark();
    }
}
