using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Core;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Maps;

/// <summary>
/// Les pixels d'une planche, lus dans la source PNG plutot qu'a la carte graphique.
/// </summary>
internal static class PixelsPlanche
{
    /// <summary>
    /// Lit les pixels de la planche depuis son PNG ; a defaut, les demande a la carte graphique.
    /// </summary>
    public static bool Lire(IGameTexture texture, out Color[] pixels)
    {
        pixels = [];
        if (texture is null)
        {
            return false;
        }

        try
        {
            using var flux = texture.OuvrirSource();
            // The PNG is used only if it decodes and matches the texture's size; otherwise the
            // graphics card copy is read instead.
            if (flux is not null && PngBrut.Lire(flux) is (var px, var l, var h) && l == texture.Width && h == texture.Height)
            {
                var couleurs = new Color[l * h];
                for (var i = 0; i < couleurs.Length; i++)
                {
                    var o = i * 4;
                    // The decoder gives bytes in R, G, B, A order, while this Color constructor
                    // takes alpha first.
                    couleurs[i] = new Color(px[o + 3], px[o], px[o + 1], px[o + 2]);
                }

                pixels = couleurs;
                return true;
            }
        }
        catch (Exception exception)
        {
            // A decode failure is only logged; the fallback below still runs.
            ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Planche {Planche} illisible sans la carte graphique", texture.Name);
        }

        return texture.TryGetPixels(out pixels);
    }
}
