using Intersect.Client.Entities;

namespace Intersect.Client.Core;

/// <summary>
/// Les passes du monde où sa vie dessine : au sol l'eau de la récolte, le désert, les bêtes des prés et le
/// cristal du colosse ; devant les corps l'artisanat, les éclats de la récolte et le halo du colosse ; au-dessus
/// du décor ce qui vole ; par-dessus tout les butins et la fête d'un niveau de métier ; après la nuit ce qui y
/// brille. Les lieux (la ville, les donjons, les maisons) y ajoutent les leurs (Graphics.Places.cs).
/// </summary>
public static partial class Graphics
{
    static partial void OnGroundDrawnLife()
    {
        Recolte.DessinerSol();
        DesertLife.DrawGround();
        Wildlife.DrawGround();
        BossWorld.DrawGround();
        OnGroundDrawnPlaces();
    }

    static partial void OnEntityDrawingLife(Entity entity) => OnEntityDrawingPlaces(entity);

    static partial void OnEntitiesDrawnLife()
    {
        OnEntitiesDrawnPlaces();
        Artisanat.Dessiner();
        Recolte.Dessiner();
        BossWorld.DrawAir();
    }

    static partial void OnUpperLayersDrawnLife()
    {
        DesertLife.DrawAir();
        Wildlife.DrawAir();
        OnUpperLayersDrawnPlaces();
    }

    static partial void OnWorldDrawnLife()
    {
        OnWorldDrawnPlaces();
        LootFeedback.Draw();
        ProfessionLevelUp.Draw();
    }

    static partial void OnAfterDarkLife()
    {
        DesertLife.DrawAfterDark();
        OnAfterDarkPlaces();
    }

    /// <summary>La ville, les entrées des donjons et les maisons au sol, avec leurs lumières.</summary>
    static partial void OnGroundDrawnPlaces();

    /// <summary>Les capsules et les meubles des rangées jusqu'à celle de l'entité.</summary>
    static partial void OnEntityDrawingPlaces(Entity entity);

    /// <summary>Les rangées de maisons qui restent.</summary>
    static partial void OnEntitiesDrawnPlaces();

    /// <summary>Ce qui vole au-dessus de la ville.</summary>
    static partial void OnUpperLayersDrawnPlaces();

    /// <summary>L'éclat d'une maison achetée et la pièce qu'on pose en décorant.</summary>
    static partial void OnWorldDrawnPlaces();

    /// <summary>Ce qui brille la nuit en ville et dans les donjons.</summary>
    static partial void OnAfterDarkPlaces();
}
