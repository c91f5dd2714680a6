/*
 * Draws clan emblems: a shield texture tinted with a palette colour, with one pictogram cut from a
 * horizontal strip of frames laid over it. Dessiner draws both layers through GalvoriaHud for the
 * interface, and DessinerPicto draws the pictogram alone. DessinerMonde draws the same pair
 * directly with the game renderer using additive blending. Every method clamps the emblem index,
 * so out-of-range values reuse the first or last frame.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;

using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;

namespace Intersect.Client.Interface.Game.Clan;

/// <summary>Emblèmes de clan : écusson teinté et pictogramme.</summary>
internal static class ClanEmbleme
{
    /// <summary>8 couleurs d'écusson.</summary>
    public static readonly Color[] Couleurs =
    [
        new(255, 255, 148, 42),
        new(255, 232, 72, 72),
        new(255, 74, 136, 255),
        new(255, 86, 204, 110),
        new(255, 176, 96, 240),
        new(255, 255, 206, 72),
        new(255, 72, 214, 228),
        new(255, 214, 220, 232),
    ];

    /// <summary>
    /// Frame count of the pictogram strip; the UV ranges below divide the strip width by this
    /// value.
    /// </summary>
    public const int Pictos = 12;

    /// <summary>
    /// Clamping keeps any index valid, so -3 gives the first colour and 20 gives the last (index
    /// 7).
    /// </summary>
    public static Color Couleur(int index) => Couleurs[System.Math.Clamp(index, 0, Couleurs.Length - 1)];

    /// <summary>Écusson teinté + pictogramme.</summary>
    public static void Dessiner(Base renderer, Rectangle rect, int embleme, int couleur, Color? teinteEcusson = null, float alpha = 1f)
    {
        // High-resolution files are tried only for targets wider than 48 pixels, and the standard
        // file is the fallback if one is missing.
        bool hd = rect.Width > 48;
        var ecusson = TechniqueArt.Tex(hd ? "clan_ecusson_hd.png" : "clan_ecusson.png") ?? TechniqueArt.Tex("clan_ecusson.png");
        var emblemeTex = TechniqueArt.Tex(hd ? "clan_emblemes_hd.png" : "clan_emblemes.png") ?? TechniqueArt.Tex("clan_emblemes.png");
        // An explicit tint overrides the palette colour, and alpha is applied to whichever is
        // used.
        var teinte = TechniqueArt.Alpha(teinteEcusson ?? Couleur(couleur), alpha);
        // A missing shield still lets the pictogram be drawn.
        if (ecusson != null)
        {
            GalvoriaHud.Draw(renderer, ecusson, rect.X, rect.Y, rect.Width, rect.Height, teinte);
        }

        if (emblemeTex == null)
        {
            return;
        }

        var idx = System.Math.Clamp(embleme, 0, Pictos - 1);
        // The pictogram is a square 56% of the width, centred horizontally with its centre at 44%
        // of the height; for a 64x64 rect at (0,0): dim 36, x 14, y 28-18=10.
        var dim = (int)System.Math.Round(rect.Width * 0.56f);
        var x = rect.X + ((rect.Width - dim) / 2);
        var y = rect.Y + (int)System.Math.Round(rect.Height * 0.44f) - (dim / 2);
        // The U range idx/12 to (idx+1)/12 selects one frame, e.g. idx 3 gives 0.25 to 0.333.
        GalvoriaHud.Draw(
            renderer,
            emblemeTex,
            x,
            y,
            dim,
            dim,
            TechniqueArt.Alpha(TechniqueArt.White, alpha),
            idx / (float)Pictos,
            0,
            (idx + 1) / (float)Pictos,
            1
        );
    }

    /// <summary>Pictogramme seul.</summary>
    public static void DessinerPicto(Base renderer, Rectangle rect, int embleme, Color teinte)
    {
        // The pictogram fills the whole rect with the caller's tint, with no shield behind it.
        var tex = TechniqueArt.Tex("clan_emblemes_hd.png") ?? TechniqueArt.Tex("clan_emblemes.png");
        if (tex == null)
        {
            return;
        }

        var idx = System.Math.Clamp(embleme, 0, Pictos - 1);
        GalvoriaHud.Draw(
            renderer,
            tex,
            rect.X,
            rect.Y,
            rect.Width,
            rect.Height,
            teinte,
            idx / (float)Pictos,
            0,
            (idx + 1) / (float)Pictos,
            1
        );
    }

    /// <summary>Emblème dessiné dans le monde.</summary>
    public static void DessinerMonde(float x, float y, float cote, int embleme, int couleur)
    {
        var ecusson = TechniqueArt.Tex("clan_ecusson.png");
        var emblemeTex = TechniqueArt.Tex("clan_emblemes.png");
        // Nothing is drawn unless both textures and the renderer exist.
        if (ecusson == null || emblemeTex == null || Graphics.Renderer == null)
        {
            return;
        }

        Graphics.DrawGameTexture(
            ecusson,
            new FloatRect(0, 0, ecusson.Width, ecusson.Height),
            new FloatRect(x, y, cote, cote),
            Couleur(couleur),
            null,
            GameBlendModes.Add
        );
        var idx = System.Math.Clamp(embleme, 0, Pictos - 1);
        var dim = cote * 0.56f;
        // Frames are taken as squares whose side equals the texture height, so frame idx starts at
        // idx*height pixels; placement matches Dessiner but stays in unrounded floats.
        Graphics.DrawGameTexture(
            emblemeTex,
            new FloatRect(idx * emblemeTex.Height, 0, emblemeTex.Height, emblemeTex.Height),
            new FloatRect(x + ((cote - dim) / 2), y + (cote * 0.44f) - (dim / 2), dim, dim),
            Color.White,
            null,
            GameBlendModes.Add
        );
    }
}
