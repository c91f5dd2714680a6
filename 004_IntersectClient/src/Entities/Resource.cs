using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Resources;

namespace Intersect.Client.Entities;

/// <summary>
/// Une ressource à récolter (un arbre, une roche, un coin de pêche) : une image posée sur sa case, que les
/// coups épuisent.
/// </summary>
public partial class Resource : Entity
{
    public Resource(Guid id, Guid descriptorId) : base(id, EntityType.Resource)
    {
        DescriptorId = descriptorId;
        Bleeds = false;
    }

    public Guid DescriptorId { get; set; }

    public ResourceDescriptor? Descriptor => ResourceDescriptor.TryGet(DescriptorId, out var descriptor) ? descriptor : null;

    /// <summary>La ressource que le joueur est allé récolter d'un clic.</summary>
    public bool CibleDeRecolteAuClic => Globals.Me is { } me && me.RecolteAuClic == Id;

    /// <summary>La couleur du liseré de la ressource survolée ou visée.</summary>
    public Color CouleurDuLisere => CibleDeRecolteAuClic ? new Color(255, 255, 214, 90) : new Color(255, 255, 255, 255);

    protected override bool ShowsName => false;

    protected override bool BlocksTile(bool ignoreAliveResources, bool ignoreDeadResources, bool projectileTrigger) =>
        IsDead ? !ignoreDeadResources : !ignoreAliveResources;

    /// <summary>Toute l'image de la ressource.</summary>
    public FloatRect RenderSource => Texture == null ? default : new FloatRect(0, 0, Texture.Width, Texture.Height);

    /// <summary>Où la ressource est dessinée dans le monde.</summary>
    public FloatRect RenderDestination => DestinationPour(RenderSource, EstAbaissee);

    /// <summary>
    /// Une ressource plus haute qu'une case se tient sur le bas de sa case ; une plus petite remplit sa case
    /// depuis le haut.
    /// </summary>
    public bool EstAbaissee => Texture != null && Texture.Height > Options.Instance.Map.TileHeight;

    /// <summary>Où dessiner une image de la taille de <paramref name="source"/> pour cette ressource.</summary>
    public FloatRect DestinationPour(FloatRect source, bool abaissee)
    {
        var map = MapInstance ?? LatestMap;
        if (map == null)
        {
            return default;
        }

        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;
        var left = map.X + X * tileWidth + (tileWidth - source.Width) / 2f;
        var top = abaissee ? map.Y + (Y + 1) * tileHeight - source.Height : map.Y + Y * tileHeight;

        return new FloatRect(MathF.Round(left), MathF.Round(top), source.Width, source.Height);
    }

    /// <summary>Le survol de la souris : la ressource est survolée quand le pointeur est sur son image.</summary>
    public void SurvolerLeCoinDePeche()
    {
        if (Globals.InputManager == null)
        {
            IsHovered = false;

            return;
        }

        var mouse = Graphics.ConvertToWorldPoint(Globals.InputManager.GetMousePosition());
        var destination = RenderDestination;
        IsHovered = mouse.X >= destination.X && mouse.X < destination.X + destination.Width &&
                    mouse.Y >= destination.Y && mouse.Y < destination.Y + destination.Height;
    }

    public override void LoadTextures()
    {
        AnimatedTextures.Clear();
        Texture = string.IsNullOrWhiteSpace(Sprite) ? null : Globals.ContentManager?.GetTexture(TextureType.Entity, Sprite);
    }

    public override float SortY => RenderDestination.Y + RenderDestination.Height;

    public override void Draw()
    {
        if (IsHidden || IsDisposed || Texture is not { } texture)
        {
            return;
        }

        Graphics.DrawGameTexture(texture, RenderSource, RenderDestination, Color);
    }
}
