using Intersect.Client.Entities;

namespace Intersect.Client.Core;

/// <summary>
/// Les passes du monde où sa vie dessine : l'artisanat devant les corps.
/// </summary>
public static partial class Graphics
{
    static partial void OnEntitiesDrawnLife()
    {
        Artisanat.Dessiner();
    }
}
