/*
 * Draws a character portrait clipped to a hexagon, in either a large framed size or a small one,
 * for an entity panel. Each render first rebuilds a cached list of textured layers and then draws
 * the background, the layers, and the frame, falling back to an icon or a silhouette when there
 * are no layers. Layers come from a face texture, or from a standing body frame plus equipment
 * paperdolls when an entity is set. If no entity is set, they come from the Sprite and Face
 * properties instead. A string key built from the inputs skips rebuilding while nothing relevant
 * has changed.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Content;
using Intersect.Utilities;
using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Client.Interface.Game.EntityPanel;

public sealed class HexPortrait : Base
{
    /// <summary>
    /// Only two values occur: 35 selects the large framed portrait, and 18 selects the small one.
    /// Layout and mask math branch on these values.
    /// </summary>
    private readonly int _radius;
    private readonly int _centerX;
    private readonly int _centerY;

    /// <summary>
    /// Cache key for the current layers. A null key forces a rebuild on the next render.
    /// </summary>
    private string _key;
    /// <summary>
    /// Drawn in list order, so later layers (paperdoll garments) cover earlier ones (the body).
    /// </summary>
    private readonly List<Layer> _layers = [];

    public IGameTexture Icon { get; set; }

    public Color SpriteTint { get; set; } = new(255, 255, 255, 255);

    /// <summary>Taille en points du dessin de l'icône dans le cadre.</summary>
    public int IconSize { get; set; } = 64;
    /// <summary>
    /// Tint applied to the glow and to the outer frame texture.
    /// </summary>
    public Color Accent { get; set; } = new(255, 255, 122, 26);

    public HexPortrait(Base parent, string name, int radius) : base(parent, name)
    {
        // Any requested radius below 30 becomes 18, and anything else becomes 35, so callers pick
        // a size class rather than an exact radius.
        _radius = radius < 30 ? 18 : 35;
        MouseInputEnabled = false;

        if (_radius == 35)
        {
            // The centre is exactly half the control size, so the background and frame textures
            // drawn at (left, top) always start at (0, 0).
            SetSize(84, 76);
            _centerX = 42;
            _centerY = 38;
        }
        else
        {
            SetSize(40, 36);
            _centerX = 20;
            _centerY = 18;
        }
    }

    public Entity Entity { get; set; }

    public string Sprite { get; set; }

    public string Face { get; set; }

    protected override bool ShouldClip => false;

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        base.Render(skin);

        var renderer = skin.Renderer;
        // Layers are rebuilt before drawing, so property or entity changes show up on the very
        // next frame.
        Refresh();
        var frame = _radius == 35;
        var (left, top) = frame ? (_centerX - 42, _centerY - 38) : (_centerX - 20, _centerY - 18);
        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture(frame ? "hud_joueur_portrait_fond.png" : "galvoria_hex18_fond.png"), left, top, GalvoriaHud.White);

        // With no layers, IconSize sets the drawn size of Icon around the centre. Only the large
        // portrait shows a silhouette when there is no icon either.
        if (_layers.Count == 0)
        {
            if (Icon != null)
            {
                GalvoriaHud.Draw(renderer, Icon, _centerX - IconSize / 2, _centerY - IconSize / 2, IconSize, IconSize, GalvoriaHud.White, 0f, 0f, 1f, 1f);
            }
            else if (frame)
            {
                GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_portrait_silhouette.png"), left, top, GalvoriaHud.White);
            }
        }
        else
        {
            // The glow and glass overlays bracket the layers and only appear on the large framed
            // portrait.
            if (frame)
            {
                GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("hud_joueur_portrait_lueur.png"), left, top, Accent);
            }

            foreach (var layer in _layers)
            {
                DrawLayer(renderer, layer);
            }

            if (frame)
            {
                GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("hud_joueur_portrait_verre.png"), left, top, GalvoriaHud.White);
            }
        }

        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture(frame ? "hud_joueur_portrait_cadre.png" : "galvoria_hex18_cadre.png"), left, top, Accent);
    }

    /// <summary>La composition suit l'entité : tenue, forme de métamorphose, sprit courant.</summary>
    private void Refresh()
    {
        var entity = Entity;
        // Without an entity, the portrait falls back to the Sprite, Face and SpriteTint
        // properties.
        if (entity == null)
        {
            RefreshFromSprite();
            return;
        }

        var equipment = EquipmentOf(entity);
        // Equipment item ids are part of the key, so equipping or removing an item rebuilds the
        // layers. Entity.Color is not in the key, so a colour change alone keeps the old tint.
        var key = $"{entity.Id}|{entity.Face}|{entity.Sprite}|{entity.TransformedSprite}|{entity.Texture?.Name}|{string.Join(",", equipment)}";
        if (key == _key && _layers.Count > 0)
        {
            return;
        }

        _key = key;
        _layers.Clear();

        // A face texture wins outright and becomes the single layer. The body and garments are
        // then skipped.
        var face = string.IsNullOrWhiteSpace(entity.Face) ? null : Globals.ContentManager.GetTexture(TextureType.Face, entity.Face);
        if (face != null)
        {
            _layers.Add(new Layer(face, new Framework.GenericClasses.Rectangle(0, 0, face.Width, face.Height), entity.Color, true));
            return;
        }

        var walk = entity.Texture == null
            ? null
            : SpriteSheets.StandingBody(entity.Sprite, entity.Texture.Name, 0);
        // Clearing the key means the lookup is retried on every render until a body frame becomes
        // available.
        if (walk == null || walk.Value.IsEmpty)
        {
            _key = null;
            return;
        }

        var body = walk.Value.Texture;
        var bodyFrame = new Framework.GenericClasses.Rectangle(walk.Value.Frame.Item1, walk.Value.Frame.Item2, walk.Value.Frame.Item3, walk.Value.Frame.Item4);
        _layers.Add(new Layer(body, bodyFrame, entity.Color, false));

        var slots = Options.Instance.Equipment.Slots;
        // Garments are layered in the slot order of the paperdoll direction at index 1. Slot names
        // missing from the equipment slot list, or slots holding no known item, are skipped.
        foreach (var slotName in Options.Instance.Equipment.Paperdoll.Directions[1])
        {
            var slot = slots.IndexOf(slotName);
            if (slot < 0 || slot >= equipment.Length || equipment[slot] == Guid.Empty || !ItemDescriptor.TryGet(equipment[slot], out var garment))
            {
                continue;
            }

            var paperdoll = entity.Gender == Gender.Male ? garment.MalePaperdoll : garment.FemalePaperdoll;
            // The gender-specific paperdoll name is passed through the class and form adjustments
            // before lookup.
            paperdoll = Paperdolls.ForForm(entity, Paperdolls.ForClass(paperdoll, (entity as Player)?.Class ?? Guid.Empty));
            if (string.IsNullOrWhiteSpace(paperdoll))
            {
                continue;
            }

            var outfit = SpriteSheets.StandingOutfit(entity.Sprite, paperdoll, walk.Value, 0);
            if (outfit == null || outfit.Value.IsEmpty)
            {
                continue;
            }

            // L'armure garde l'ancrage de la frame du corps.
            var layer = outfit.Value;
            // The body texture and frame are stored as the anchor, so DrawLayer crops this garment
            // from the body's head line rather than its own.
            _layers.Add(new Layer(
                layer.Texture,
                new Framework.GenericClasses.Rectangle(layer.Frame.Item1, layer.Frame.Item2, layer.Frame.Item3, layer.Frame.Item4),
                garment.Color,
                false,
                body,
                bodyFrame
            ));
        }
    }

    private void RefreshFromSprite()
    {
        // With both Sprite and Face blank, the portrait is emptied, and Render then shows the icon
        // or silhouette.
        if (string.IsNullOrWhiteSpace(Sprite) && string.IsNullOrWhiteSpace(Face))
        {
            _layers.Clear();
            _key = null;
            return;
        }

        // The tint is part of this key because it is baked into each layer when the layer is
        // built.
        var key = $"sprite|{Face}|{Sprite}|{SpriteTint.A},{SpriteTint.R},{SpriteTint.G},{SpriteTint.B}";
        if (key == _key && _layers.Count > 0)
        {
            return;
        }

        _key = key;
        _layers.Clear();

        var face = string.IsNullOrWhiteSpace(Face) ? null : Globals.ContentManager.GetTexture(TextureType.Face, Face);
        if (face != null)
        {
            _layers.Add(new Layer(face, new Framework.GenericClasses.Rectangle(0, 0, face.Width, face.Height), SpriteTint, true));
            return;
        }

        var walk = SpriteSheets.StandingBody(Sprite, null, 0);
        if (walk == null)
        {
            _key = null;
            return;
        }

        var layer = walk.Value;
        if (!layer.IsEmpty)
        {
            _layers.Add(new Layer(layer.Texture, new Framework.GenericClasses.Rectangle(layer.Frame.Item1, layer.Frame.Item2, layer.Frame.Item3, layer.Frame.Item4), SpriteTint, false));
        }
    }

    /// <summary>
    /// Anchor and AnchorFrame are set only for garments and are left at their defaults for faces
    /// and bodies.
    /// </summary>
    private readonly record struct Layer(
        IGameTexture Texture,
        Framework.GenericClasses.Rectangle Frame,
        Color Tint,
        bool IsFace,
        IGameTexture Anchor = null,
        Framework.GenericClasses.Rectangle AnchorFrame = default);

    /// <summary>La tenue exacte : l'inventaire du lecteur, sinon l'équipement envoyé.</summary>
    private static Guid[] EquipmentOf(Entity entity)
    {
        var equipment = entity.Equipment ?? [];
        // For the local player, equipment is derived from inventory slot indices rather than the
        // synced id list. An index outside 0 to MaxInventory minus 1 counts as an empty slot.
        if (entity is Player player && ReferenceEquals(player, Globals.Me))
        {
            equipment = new Guid[player.MyEquipment.Length];
            for (var slot = 0; slot < player.MyEquipment.Length; slot++)
            {
                var inventory = player.MyEquipment[slot];
                equipment[slot] = inventory > -1 && inventory < Options.Instance.Player.MaxInventory
                    ? player.Inventory[inventory].ItemId
                    : Guid.Empty;
            }
        }

        return equipment;
    }

    private void DrawLayer(Framework.Gwen.Renderer.Base renderer, Layer layer)
    {
        // Drawing needs DrawTextureBand, so with any other renderer the layer is silently skipped.
        if (renderer is not Framework.Gwen.Renderer.IntersectRenderer intersect)
        {
            return;
        }

        var radius = _radius;
        var texture = layer.Texture;
        var frame = layer.Frame;
        int scale;
        int srcY;
        int fit;
        int left;
        int top;

        if (layer.IsFace)
        {
            // Faces are scaled by a whole number that fits the hexagon, with a minimum of 1. For
            // example, with radius 35 and a 64×64 face, max(66/64, 58/64) floors to 1, so left =
            // 42 - 32 = 10.
            scale = Math.Max(1, (int)MathF.Floor(Math.Max((radius * 2f - 4f) / frame.Width, (radius * 2f - 12f) / frame.Height)));
            srcY = frame.Y;
            fit = frame.Height;
            left = _centerX - (frame.Width * scale) / 2;
            top = _centerY - (frame.Height * scale) / 2;
        }
        else
        {
            // Bodies are scaled by an integer based on width. For example, a 32-pixel-wide frame
            // gives 74/32 = 2 at radius 35, and 40/32 = 1 at radius 18.
            scale = Math.Max(1, ((radius * 2) + 4) / frame.Width);

            var head = layer.Anchor != null
                ? GalvoriaHud.TopMargin(layer.Anchor, layer.AnchorFrame)
                : GalvoriaHud.TopMargin(texture, frame);
            // The crop starts one row above the top margin reported for the anchor, or for the
            // layer itself, and never above the frame.
            srcY = frame.Y + Math.Max(0, head - 1);
            var visibleHeight = frame.Y + frame.Height - srcY;
            // Only a waist-to-crop band is shown. At radius 35, top = 38 - 24 = 14 and cropBottom
            // = 38 + 30 = 68, so fit = (68 - 14) / 2 = 27 source rows at scale 2, capped by the
            // visible height.
            var waist = _centerY - (int)(radius * 0.714f);
            var cropBottom = _centerY + (int)(radius * 0.886f);
            top = waist;
            fit = Math.Clamp((cropBottom - top) / scale, 1, Math.Max(1, visibleHeight));
            left = _centerX - (frame.Width * scale) / 2;
        }

        var width = frame.Width * scale;
        var height = fit * scale;
        if (width < 1 || height < 1)
        {
            return;
        }

        // The mask is shrunk inward by this inset, which is larger for the large portrait.
        var inset = radius >= 30 ? 1.5f : 1f;

        // Une bande par ligne du masque.
        intersect.DrawColor = layer.Tint;
        for (var row = 0; row < height; row++)
        {
            // Le masque se trace au centre du point.
            var y = top + row;
            var dy = MathF.Abs(y + 0.5f - _centerY);
            // Rows are tested at their pixel centres. The hexagon has flat top and bottom edges at
            // about 0.866 × radius from the centre.
            if (dy > radius * 0.866f - inset)
            {
                continue;
            }

            // The half-width narrows linearly from radius at the centre line to half the radius at
            // the flat edges. For example, at radius 35 and y = 14, dy = 23.5, which gives a
            // half-width of 33.5 - 13.57 ≈ 19.93.
            var halfSpan = radius - inset - dy / 1.732f;
            if (halfSpan <= 0)
            {
                continue;
            }

            // The visible span is converted to whole source columns. Continuing the example with
            // left = 10 and scale 2, column 0 is ceil(12.07 / 2) = 7 and column 1 is floor(51.93 /
            // 2) = 25, so 18 columns are drawn, starting at x = 24.
            var source0 = Math.Max(0, (int)MathF.Ceiling((_centerX - halfSpan - left) / scale));
            var source1 = Math.Min(frame.Width, (int)MathF.Floor((_centerX + halfSpan - left) / scale));
            if (source1 <= source0)
            {
                continue;
            }

            var count = source1 - source0;
            // Each source row repeats for scale destination rows, which keeps the pixel-art
            // upscale blocky.
            var srcRow = srcY + row / scale;
            // Each band is 1.49 pixels tall, so it overlaps the next row by less than half a
            // pixel.
            intersect.DrawTextureBand(
                texture,
                frame.X + source0 + 0.5f,
                srcRow + 0.5f,
                count + 0.49f,
                1.49f,
                left + source0 * scale,
                y,
                (count + 0.49f) * scale,
                1.49f
            );
        }
    }
}
