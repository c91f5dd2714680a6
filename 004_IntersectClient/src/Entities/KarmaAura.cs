using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// Effets visuels liés au statut (<see cref="KarmaTier"/>) d'un joueur : couleurs de
/// l'éclat du coup d'épée et flammes d'un Criminel.
/// </summary>
public static class KarmaAura
{
    /// <summary>Nombre d'images de flamme dans la texture.</summary>
    private const int FlameFrames = 8;

    /// <summary>Temps d'une image de flamme, en millisecondes.</summary>
    private const long FlameFrameMs = 85;

    /// <summary>Largeur (en pixels) des sprites pour lesquels ces tailles ont été calibrées.</summary>
    private const float ReferenceSpriteWidth = 32f;

    /// <summary>
    /// Hauteur (en pixels d'origine) dont les flammes remontent depuis le pied du sprite,
    /// mise à l'échelle du sprite.
    /// </summary>
    private const float FlameFeetY = 32f;

    // Les deux couleurs de l'éclat du coup pour un joueur qui en a un : celle, forte,
    // de l'arête, celle, plus claire, du fil étincelant. Sinon, on reprend les
    // couleurs du coup lui-même
    private static readonly Color HeroSpark = new(255, 245, 190, 90);

    private static readonly Color HeroSparkLight = new(255, 255, 236, 180);

    private static readonly Color CriminalSpark = new(255, 165, 107, 232);

    private static readonly Color CriminalSparkLight = new(255, 214, 178, 255);

    /// <summary>
    /// Les couleurs de l'éclat du coup d'épée propres à <paramref name="entity"/>,
    /// quand il a un statut qui les marque — Héros ou Criminel — ; sinon, celles du
    /// coup lui-même (<paramref name="main"/>, <paramref name="light"/>).
    /// </summary>
    /// <returns>Deux couleurs : l'arête (forte) puis le fil étincelant (clair).</returns>
    public static (Color Main, Color Light) SparkColors(Entity entity, Color main, Color light)
    {
        if (entity is Player player)
        {
            switch (player.KarmaTier)
            {
                case KarmaTier.Hero:
                    return (HeroSpark, HeroSparkLight);
                case KarmaTier.Criminal:
                    return (CriminalSpark, CriminalSparkLight);
            }
        }

        // Every other tier, and every non-player entity, keeps the swing's own colours unchanged.
        return (main, light);
    }

    /// <summary>
    /// Dessine les flammes animées d'un joueur <see cref="KarmaTier.Criminal"/>.
    /// <paramref name="bounds"/> est les limites du sprite dans le monde ; les flammes
    /// sont centrées horizontalement sur le sprite, ancrées à son pied et mises à
    /// l'échelle de sa largeur.
    /// </summary>
    public static void DrawCriminalFlames(Entity entity, FloatRect bounds)
    {
        if (entity is not Player player || player.KarmaTier != KarmaTier.Criminal)
        {
            return;
        }

        // Without the flame texture, nothing is drawn and no error is raised.
        var flames = Globals.ContentManager.GetTexture(TextureType.Misc, "criminal_flames.png");
        if (flames is null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // Integer division, so any width that is not a multiple of 8 leaves its remainder columns
        // unused on the right.
        var flameWidth = flames.Width / FlameFrames;
        var flameHeight = flames.Height;

        // On cycle les 8 images toutes les ~85 ms, avec un décalage selon
        // l'id du joueur pour ne pas les faire danser toutes en lockstep
        var salt = entity.Id.GetHashCode() & 0x7FFF;
        // The salt is masked to 15 non-negative bits, so the sum stays non-negative for a
        // non-negative clock and the modulo yields 0..7. For example, now=1000 and salt=3 give
        // 1000/85=11, then 14 % 8 = frame 6.
        var frame = (int)(((now / FlameFrameMs) + salt) % FlameFrames);

        // On agrandit ou on rétrécit avec le sprite du joueur lui-même
        var scale = bounds.Width / ReferenceSpriteWidth;
        var width = flameWidth * scale;
        var height = flameHeight * scale;
        var centerX = bounds.X + (bounds.Width / 2f);
        var feetY = bounds.Y + bounds.Height;

        // The top edge sits FlameFeetY scaled pixels above the feet, so the flames overlap the
        // lower body. Additive blending only brightens what is underneath, so dark pixels in the
        // texture stay invisible.
        Graphics.DrawGameTexture(
            flames,
            new FloatRect(frame * flameWidth, 0, flameWidth, flameHeight),
            new FloatRect(centerX - width / 2f, feetY - FlameFeetY * scale, width, height),
            Color.White,
            blendMode: GameBlendModes.Add
        );
    }
}
