using Intersect.Client.Entities;

namespace Intersect.Client.Core;

/// <summary>
/// Les passes du monde où sa vie dessine : au sol l'eau de la récolte, le désert, les bêtes des prés et le
/// cristal du colosse ; devant les corps l'artisanat, les éclats de la récolte et le halo du colosse ; au-dessus
/// du décor ce qui vole ; par-dessus tout les butins et la fête d'un niveau de métier ; après la nuit ce qui y
/// brille.
/// </summary>
public static partial class Graphics
{
    static partial void OnGroundDrawnLife()
    {
        Recolte.DessinerSol();
        DesertLife.DrawGround();
        Wildlife.DrawGround();
        BossWorld.DrawGround();
    }

    static partial void OnEntitiesDrawnLife()
    {
        Artisanat.Dessiner();
        Recolte.Dessiner();
        BossWorld.DrawAir();
    }

    static partial void OnUpperLayersDrawnLife()
    {
        DesertLife.DrawAir();
        Wildlife.DrawAir();
    }

    static partial void OnWorldDrawnLife()
    {
        LootFeedback.Draw();
        ProfessionLevelUp.Draw();
    }

    static partial void OnAfterDarkLife()
    {
        DesertLife.DrawAfterDark();
    }
}
