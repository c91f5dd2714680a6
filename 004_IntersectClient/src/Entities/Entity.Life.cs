using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Entities;

namespace Intersect.Client.Entities;

/// <summary>
/// Ce que la vie du monde fait au dessin de chaque corps : le geste d'un métier sur la planche d'attaque, et
/// l'élan qui l'accompagne.
/// </summary>
public partial class Entity
{
    partial void OnDrawingLife(int row, ref IGameTexture texture, ref FloatRect source, ref FloatRect destination)
    {
        if (Artisanat.ImageDeTravail(this, SpriteFrames) is { } image)
        {
            PoseDeGeste(row, image, ref texture, ref source, ref destination);
        }

        destination = Artisanat.PoseElan(this, destination);
    }

    /// <summary>
    /// Le geste d'un métier se joue sur la planche d'attaque, à l'image donnée, les pieds à la même place.
    /// </summary>
    private void PoseDeGeste(int row, int image, ref IGameTexture texture, ref FloatRect source, ref FloatRect destination)
    {
        var (animation, frame) = (SpriteAnimation, SpriteFrame);
        SpriteAnimation = SpriteAnimations.Attack;
        SpriteFrame = image;
        if (TryGetFrame(row, out var planche, out var cadre) && planche != null)
        {
            texture = planche;
            source = cadre;
            destination = new FloatRect(
                destination.X + (destination.Width - cadre.Width) / 2f,
                destination.Y + destination.Height - cadre.Height,
                cadre.Width,
                cadre.Height
            );
        }

        (SpriteAnimation, SpriteFrame) = (animation, frame);
    }
}
