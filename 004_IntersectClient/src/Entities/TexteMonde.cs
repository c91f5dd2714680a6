using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Entities;

/// <summary>
/// Le texte dessiné en pixels du monde, à la netteté de l'échelle du rendu.
/// </summary>
internal static class TexteMonde
{
    // L'échelle du monde la plus petite prise en compte.
    private const float MINIMUM_ECHANTILLONNE = 0.25f;

    /// <summary>Les unités du monde par pixel d'écran.</summary>
    public static float Echelle => 1f / MathF.Max(MINIMUM_ECHANTILLONNE, Core.Graphics.WorldScale);

    /// <summary>La taille en points rastérisés de <paramref name="points"/> points de monde.</summary>
    public static int Taille(int points) => Math.Max(1, (int)MathF.Round(points * MathF.Max(MINIMUM_ECHANTILLONNE, Core.Graphics.WorldScale)));

    /// <summary>
    /// Exécute <paramref name="dessin"/> avec le filtrage linéaire, puis rétablit le filtrage précédent.
    /// </summary>
    public static void Lisse(Action dessin)
    {
        var renderer = Core.Graphics.Renderer;

        if (renderer == null)
        {
            return;
        }

        var filtrage = renderer.LinearFiltering;
        renderer.LinearFiltering = true;

        try
        {
            dessin();
        }
        finally
        {
            // The previous filtering is restored even if the drawing throws.
            renderer.LinearFiltering = filtrage;
        }
    }

    /// <summary>
    /// La taille du texte, en unités du monde.
    /// </summary>
    public static System.Numerics.Vector2 Mesurer(string texte, IFont? police, int taille)
    {
        var renderer = Core.Graphics.Renderer;

        // Measuring at Echelle returns world units for text rasterised at screen size.
        return renderer == null || string.IsNullOrEmpty(texte) ? default : renderer.MeasureText(texte, police, taille, Echelle);
    }

    /// <summary>La coordonnée <paramref name="monde"/> calée sur un nombre entier de pixels d'écran depuis <paramref name="origine"/>.</summary>
    public static float Caler(float monde, float origine)
    {
        // Scales below 0.25 are treated as 0.25, which caps rasterising at 4 screen pixels per
        // world unit.
        var echelle = MathF.Max(MINIMUM_ECHANTILLONNE, Core.Graphics.WorldScale);

        // Snapping is relative to the view origin; at scale 2, origin 0, 10.3 becomes 10.5.
        return origine + MathF.Round((monde - origine) * echelle) / echelle;
    }

    /// <summary>La coordonnée X <paramref name="monde"/> calée sur la vue (<see cref="Caler" />).</summary>
    public static float CalerX(float monde) => Caler(monde, Core.Graphics.CurrentView.X);

    /// <summary>La coordonnée Y <paramref name="monde"/> calée sur la vue (<see cref="Caler" />).</summary>
    public static float CalerY(float monde) => Caler(monde, Core.Graphics.CurrentView.Y);

    /// <summary>
    /// Écrit le texte à une position du monde, calée sur les pixels d'écran, avec un contour facultatif.
    /// </summary>
    public static void Ecrire(string texte, IFont? police, int taille, float x, float y, Color couleur, Color? contour = null)
    {
        var renderer = Core.Graphics.Renderer;

        if (renderer == null || string.IsNullOrEmpty(texte))
        {
            return;
        }

        // Rien à écrire d'une couleur transparente.
        if (couleur.A <= 0)
        {
            return;
        }

        var vue = Core.Graphics.CurrentView;

        renderer.DrawString(
            texte,
            police,
            taille,
            CalerX(x) - vue.X,
            CalerY(y) - vue.Y,
            Echelle,
            couleur,
            true,
            null,
            new FloatRect(0, 0, renderer.ScreenWidth, renderer.ScreenHeight),
            contour != null && contour.A > 0 ? contour : null
        );
    }
}
