using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// Le halo de l’après-vie : un globe de lumière au-dessus de la tête d’un mort.
/// </summary>
public static class Aureole
{
    /// <summary>La texture du halo, posée au-dessus de la tête.</summary>
    private const string Fichier = "aureole.png";

    /// <summary>
    /// Null both before the lookup and when the file is absent; _cherchee tells these two cases
    /// apart.
    /// </summary>
    private static IGameTexture? _texture;
    /// <summary>On ne cherche qu’une fois : l’absence du fichier ne change pas en cours de route.</summary>
    private static bool _cherchee;

    /// <summary>
    /// Le dessin du halo d’un joueur qui se trouve dans l’au-delà.
    /// </summary>
    public static void Dessiner(Entity entity, IGameTexture? sprite, FloatRect source, FloatRect corps, byte alpha)
    {
        if (entity is not Player ||
            alpha == 0 || sprite == null ||
            !MapInstance.TryGet(entity.MapId, out var map) ||
            !Intersect.Client.Maps.Meteo.EstAuDela(map))
        {
            return;
        }

        // The lookup happens once, even when it returns null, so a missing texture is not searched
        // for again every frame.
        if (!_cherchee)
        {
            _cherchee = true;
            _texture = Globals.ContentManager?.GetTexture(TextureType.Misc, Fichier);
        }
        var texture = _texture;

        if (texture == null)
        {
            return;
        }

        // Une onde lente dans la lumière, comme un figurant qui respire.
        var ondulation = MathF.Round(MathF.Sin((Timing.Global.Milliseconds / 420f) + (entity.Id.GetHashCode() & 0xFF)));
        // The halo is centred on the body and rounded to whole pixels so it does not shimmer.
        var x = MathF.Round(corps.X + corps.Width / 2f - texture.Width / 2f);
        // It rests 2 pixels above the first opaque row of the frame, and ondulation moves it by at
        // most one pixel either way.
        var y = MathF.Round(corps.Y + HautDuDessin(sprite, source) - texture.Height - 2 + ondulation);
        Core.Graphics.DrawGameTexture(
            texture,
            new FloatRect(0, 0, texture.Width, texture.Height),
            new FloatRect(x, y, texture.Width, texture.Height),
            new Color((int) alpha, 255, 255, 255),
            blendMode: GameBlendModes.Add
        );
    }

    /// <summary>
    /// Le premier pixel opaque du cadre, mesuré dans la texture du joueur et mis en cache par cadre.
    /// </summary>
    private static readonly Dictionary<(string, int, int, int, int), int> Hauts = [];

    private static int HautDuDessin(IGameTexture sprite, FloatRect source)
    {
        // The cache key is the texture name plus the integer source rectangle, so each animation
        // frame is measured once.
        var cle = (sprite.Name ?? string.Empty, (int) source.X, (int) source.Y, (int) source.Width, (int) source.Height);
        if (Hauts.TryGetValue(cle, out var memorise))
        {
            return memorise;
        }

        var haut = 0;
        var (_, sx, sy, sw, sh) = cle;
        // The frame is only scanned when it lies fully inside the texture and the pixel buffer
        // covers the whole sheet; otherwise the result stays 0.
        if (sx >= 0 && sy >= 0 && sw > 0 && sh > 0 && sx + sw <= sprite.Width && sy + sh <= sprite.Height &&
            PixelsPlanche.Lire(sprite, out var pixels) && pixels.Length >= sprite.Width * sprite.Height)
        {
            for (var y = 0; y < sh && haut == 0; y++)
            {
                for (var x = 0; x < sw; x++)
                {
                    // A pixel counts as part of the drawing from alpha 128 upward, so faint edges
                    // do not lift the halo.
                    if (pixels[(sy + y) * sprite.Width + sx + x].A >= 128)
                    {
                        haut = y;
                        break;
                    }
                }
            }
        }

        // Failures are cached too, so a frame that cannot be read is not scanned again.
        Hauts[cle] = haut; // si incertain, 0 : le halo se pose au haut du cadre
        return haut;
    }
}
