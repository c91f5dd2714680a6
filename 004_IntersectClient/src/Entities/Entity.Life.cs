using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Entities;

/// <summary>
/// Ce que la vie du monde fait au dessin de chaque corps : le geste d'un métier (la pêche, la roche, l'établi)
/// sur la planche d'attaque et l'élan qui l'accompagne, la canne derrière et devant lui, et la flambée d'un
/// niveau de métier à ses pieds.
/// </summary>
public partial class Entity
{
    partial void OnDrawingLife(int row, ref IGameTexture texture, ref FloatRect source, ref FloatRect destination)
    {
        var image = Recolte.PoseDePeche(this) ?? Recolte.ImageDeFrappe(this) ?? Artisanat.ImageDeTravail(this, SpriteFrames);
        if (image is { } geste)
        {
            PoseDeGeste(row, geste, ref texture, ref source, ref destination);
        }

        destination = Recolte.PoseElan(this, destination);
        destination = Artisanat.PoseElan(this, destination);

        OnDrawingPlaces(texture, source, destination);
        ProfessionLevelUp.DrawAura(this, destination);
        Recolte.DessinerCanne(this, texture, source, destination, false);
    }

    partial void OnDrawnLife(IGameTexture texture, FloatRect source, FloatRect destination)
    {
        Recolte.DessinerCanne(this, texture, source, destination, true);
        OnDrawnPlaces(texture, source, destination);
    }

    /// <summary>Le colosse d'un donjon : ses pas, sa lueur derrière lui, ses yeux devant (Entity.Places.cs).</summary>
    partial void OnDrawingPlaces(IGameTexture texture, FloatRect source, FloatRect destination);

    partial void OnDrawnPlaces(IGameTexture texture, FloatRect source, FloatRect destination);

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
