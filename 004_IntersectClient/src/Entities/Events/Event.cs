using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Events;

namespace Intersect.Client.Entities.Events;

/// <summary>
/// Un événement de la carte : un personnage ou un objet posé sur une case, qu'on active ou qui parle. Il vit
/// avec sa carte (<see cref="Maps.MapInstance.LocalEntities"/>).
/// </summary>
public partial class Event : Entity
{
    private EventGraphic? _graphic;

    public Event(Guid id, Guid mapId) : base(id, EntityType.Event)
    {
        MapId = mapId;
        Bleeds = false;
    }

    /// <summary>Ce qui le montre : une planche de personnage, ou un morceau de planche de tuiles.</summary>
    public EventGraphic? Graphic
    {
        get => _graphic;
        set
        {
            _graphic = value;
            Sprite = value?.Type == EventGraphicType.Sprite ? value.Filename ?? string.Empty : string.Empty;
            LoadTextures();
        }
    }

    /// <summary>On passe à travers.</summary>
    public bool Passable { get; set; }

    public bool HideName { get; set; }

    /// <summary>Le repère de quête au-dessus de lui : 0 aucun, 1 une quête à prendre, 2 une quête à rendre.</summary>
    public int QuestMarker { get; set; }

    /// <summary>Il se montre : il a une image.</summary>
    public override bool ShouldDraw => !IsHidden && Graphic is { Type: not EventGraphicType.None };

    protected override bool ShowsName => !HideName && IsHovered && base.ShowsName;

    protected override bool BlocksTile(bool ignoreAliveResources, bool ignoreDeadResources, bool projectileTrigger) => !Passable;

    public override void LoadTextures()
    {
        if (Graphic?.Type == EventGraphicType.Tileset)
        {
            AnimatedTextures.Clear();
            Texture = Globals.ContentManager?.GetTexture(TextureType.Tileset, Graphic.Filename ?? string.Empty);

            return;
        }

        base.LoadTextures();
    }

    /// <summary>La hauteur où s'écrit une étiquette au-dessus de lui.</summary>
    public float GetLabelLocation(LabelType type)
    {
        var top = GetTop();

        return type == LabelType.Name ? top - 10 : top;
    }

    public override void Draw()
    {
        if (!ShouldDraw || Graphic is not { } graphic)
        {
            return;
        }

        if (graphic.Type != EventGraphicType.Tileset)
        {
            base.Draw();

            return;
        }

        if (Texture is not { } tileset || (MapInstance ?? LatestMap) is not { } map)
        {
            return;
        }

        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;
        var width = Math.Max(1, graphic.Width + 1) * tileWidth;
        var height = Math.Max(1, graphic.Height + 1) * tileHeight;
        var source = new FloatRect(graphic.X * tileWidth, graphic.Y * tileHeight, width, height);
        var destination = new FloatRect(
            map.X + X * tileWidth + OffsetX + (tileWidth - width) / 2f,
            map.Y + (Y + 1) * tileHeight + OffsetY - height,
            width,
            height
        );
        Graphics.DrawGameTexture(tileset, source, destination, Color);
    }
}
