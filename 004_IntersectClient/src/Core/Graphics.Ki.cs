using Intersect.Client.Entities;
using Intersect.Client.Entities.Projectiles;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Framework.Core;

namespace Intersect.Client.Core;

/// <summary>
/// Les passes du monde où le ki, le vol et les formes dessinent : leurs marques au sol, les boules de ki entre
/// les corps rangée par rangée, leurs effets devant les corps et leurs lueurs, les corps en vol et le ciel
/// au-dessus du décor, puis les voiles et les repères par-dessus tout.
/// </summary>
public static partial class Graphics
{
    /// <summary>La dernière rangée de cases où une boule de ki se range : celle du bas de la carte sous le joueur.</summary>
    private static int _derniereRangee;

    /// <summary>La rangée jusqu'où les boules de ki sont passées devant les corps déjà dessinés.</summary>
    private static int _rangeeDesBoules;

    private static long _volDessineA;

    private static IGameTexture? _lueurDuKi;

    static partial void OnKiGroundDrawn()
    {
        KiBlast.DrawGround();
        Flight.DrawGround();
        Maitres.DrawGround();
        Transformation.DrawGround();
        Knockback.DrawGround();
        SandSteps.DrawGround();

        // Les boules de ki se rangent entre les corps : rangée de la carte au-dessus du joueur jusqu'à celle du dessous.
        _derniereRangee = Options.Instance.Map.MapHeight * 4 - 1;
        _rangeeDesBoules = 0;
        KiBlast.PreparerLesRangees(_derniereRangee);
    }

    /// <summary>
    /// Avant un corps : les boules de ki des rangées au-dessus de ses pieds passent derrière lui, et les chocs des
    /// rangées qu'il dépasse.
    /// </summary>
    internal static void AvantLeCorps(Entity corps)
    {
        var rangee = Math.Clamp(RangeeDe(corps.Origin.Y), 0, _derniereRangee);
        for (var r = _rangeeDesBoules; r <= rangee; r++)
        {
            KiBlast.DessinerDansLaRangee(r, corps.Origin.Y, corps.Id);
            if (r < rangee)
            {
                KiBlast.DrawClashes(r, _derniereRangee);
            }
        }

        _rangeeDesBoules = Math.Max(_rangeeDesBoules, rangee);
    }

    /// <summary>La rangée d'un point du monde, comptée comme celles des boules de ki (<see cref="KiBlast.PreparerLesRangees"/>).</summary>
    private static int RangeeDe(float y) =>
        Globals.Me?.MapInstance is { } ancre
            ? (int)MathF.Floor((y - ancre.Y - 1) / Options.Instance.Map.TileHeight) + Options.Instance.Map.MapHeight * 2
            : 0;

    static partial void OnKiEntitiesDrawn()
    {
        // Les boules et les chocs des rangées sans corps, jusqu'à la dernière.
        for (var r = _rangeeDesBoules; r <= _derniereRangee; r++)
        {
            KiBlast.DessinerDansLaRangee(r, float.MaxValue);
            KiBlast.DrawClashes(r, _derniereRangee);
        }

        _rangeeDesBoules = _derniereRangee + 1;

        KiBlast.DrawBehind();
        KiBlast.DrawFront();
        KiCharge.Draw();
        Maitres.Draw();
        Transformation.Draw();
        Knockback.DrawFront();
        DashAnime.Draw();
        SprintSkid.Draw();
        SprintDust.Draw();
        Afterimages.Draw();

        // Les lueurs du ki, ajoutées à celles de l'image.
        _lueurDuKi ??= Renderer.CreateTextureFromPixels("ki_lueur", KiLight.TextureSize, KiLight.TextureSize, KiLight.BuildTexture());
        var disque = new FloatRect(0, 0, KiLight.TextureSize, KiLight.TextureSize);
        foreach (var lueur in KiLight.Collect())
        {
            AddLightTexture(
                _lueurDuKi,
                disque,
                new FloatRect(lueur.X - lueur.Radius, lueur.Y - lueur.Radius, lueur.Radius * 2f, lueur.Radius * 2f),
                new Color((int)Math.Clamp(lueur.Intensity * 255f, 0f, 255f), lueur.Color.R, lueur.Color.G, lueur.Color.B)
            );
        }
    }

    static partial void OnKiUpperLayersDrawn()
    {
        Flight.DrawTrails();
        Maitres.DrawAir();
        WorldMarks.DrawAir();
        Flight.DessinerAltitude();

        // Les corps en vol passent par-dessus le décor.
        var maintenant = Timing.Global.Milliseconds;
        var ecoule = _volDessineA == 0 ? 0 : maintenant - _volDessineA;
        _volDessineA = maintenant;
        Entity.DessinAuVol = true;
        try
        {
            Flight.DrawAirborne(TimeSpan.FromMilliseconds(ecoule));
        }
        finally
        {
            Entity.DessinAuVol = false;
        }

        KiCharge.DrawSky();
        Transformation.DrawSky();
    }

    static partial void OnKiWorldDrawn()
    {
        Transformation.DrawVeil();
        Transformation.DrawFlash();
        LowHealth.Draw();
        PartyMarkers.Draw();
        QuestMarkers.Draw();
        ScouterReadout.Draw();
    }
}
