using Intersect.Client.Entities;

namespace Intersect.Client.Core;

/// <summary>
/// Les passes du monde où le combat dessine : le sang et les traces au sol sous les corps, les chocs, les
/// charges et les étincelles devant eux, puis les mots, les chiffres et le voile de la mort par-dessus tout ;
/// et la secousse et le coup de zoom des coups sur la vue.
/// </summary>
public static partial class Graphics
{
    static partial void OnGroundDrawn()
    {
        Blood.DrawGround();
        Echanges.DrawGround();
    }

    static partial void OnEntitiesDrawn()
    {
        Blood.Draw();
        Echanges.DrawFront();
        Echanges.DrawUnderCanopy();
        CombatFeedback.DrawUnderCanopy();
    }

    static partial void OnWorldDrawn()
    {
        CombatFeedback.Draw();
        Mort.DessinerVoile();
        Mort.DessinerBlanc();
    }

    static partial void CameraDuCombat(ref float x, ref float y)
    {
        var (secousseX, secousseY) = CombatFeedback.ShakeOffset;
        x += secousseX;
        y += secousseY;
    }

    static partial void ZoomDuCombat(ref float zoom) => zoom *= CombatFeedback.ZoomFactor;
}
