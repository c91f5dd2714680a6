using System.Numerics;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Housing;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Mapping.Tilesets;
using Intersect.Models;

namespace Intersect.Client.Housing;

/// <summary>The house, standing in the world.</summary>
/// <remarks>
/// Outside, each plot's house is its capsule sprite. Inside, the room's furniture
/// is drawn, with the placement grid and the piece being placed while decorating.
/// </remarks>
public static class HouseWorld
{
    private static int TileWidth => Options.Instance.Map.TileWidth;

    private static int TileHeight => Options.Instance.Map.TileHeight;

    /// <summary>One screen pixel, in world units.</summary>
    private static float Pixel => 1f / Math.Max(0.25f, Core.Graphics.WorldScale);

    /// <summary>A flat rectangle, in world units, drawn with the renderer's white pixel.</summary>
    private static void Rect(float x, float y, float width, float height, Color color)
    {
        var white = Core.Graphics.Renderer?.WhitePixel;
        // Sizes of zero or below draw nothing. Outline relies on this when a rectangle is thinner
        // than twice its thickness.
        if (white == null || color.A == 0 || width <= 0 || height <= 0)
        {
            return;
        }

        Core.Graphics.DrawGameTexture(
            white,
            new FloatRect(0f, 0f, 1f, 1f),
            new FloatRect(x, y, width, height),
            color,
            null,
            GameBlendModes.Add
        );
    }

    /// <summary>A rectangle's edge, drawn from its four sides. <paramref name="thickness"/> is in world units.</summary>
    private static void Outline(float x, float y, float width, float height, float thickness, Color color)
    {
        Rect(x, y, width, thickness, color);
        Rect(x, y + height - thickness, width, thickness, color);
        Rect(x, y + thickness, thickness, height - thickness * 2, color);
        Rect(x + width - thickness, y + thickness, thickness, height - thickness * 2, color);
    }

    /// <summary>The draw row of a tile on a map at most one grid row from the player's, or -1.</summary>
    private static int RowOf(MapInstance map, MapInstance playerMap, int tileY)
    {
        var gridYDelta = map.GridY - playerMap.GridY;
        // Only the player's grid row and its two neighbours have draw rows; anything further is
        // never queued.
        if (gridYDelta is < -1 or > 1)
        {
            return -1;
        }

        // Maps one grid row above the player's start at row MapHeight, the player's own map at
        // 2 × MapHeight, the one below at 3 × MapHeight, as the bodies' rows are counted. With a
        // MapHeight of 26, tile 4 on the map below draws in row 82. Maps further away get -1 and
        // are skipped by the callers.
        return Options.Instance.Map.MapHeight * (2 + gridYDelta) + tileY;
    }

    /// <summary>A capsule's texture, by its name, or nothing when it has none.</summary>
    public static IGameTexture? CapsuleTexture(CapsuleDescriptor capsule)
    {
        return string.IsNullOrWhiteSpace(capsule.Texture)
            ? null
            : Globals.ContentManager.GetTexture(TextureType.Image, capsule.Texture);
    }

    /// <summary>A furniture piece's tileset, or nothing when that tileset is not out.</summary>
    public static IGameTexture? TilesetTexture(Guid tilesetId)
    {
        return DatabaseObject<TilesetDescriptor>.TryGet(tilesetId, out var tileset)
            ? Globals.ContentManager.GetTexture(TextureType.Tileset, tileset.Name)
            : null;
    }

    public static void DrawFurniture(
        MapInstance map,
        FurnitureDescriptor furniture,
        int variant,
        bool mirror,
        int x,
        int y,
        float alpha
    )
    {
        var v = furniture.VariantAt(variant);
        var texture = TilesetTexture(v.TilesetId);
        if (texture == null)
        {
            return;
        }

        // A variant with zero or negative size still covers one tile, so something is always
        // drawn.
        var width = Math.Max(1, v.Width) * TileWidth;
        var height = Math.Max(1, v.Height) * TileHeight;
        // A negative source width flips the piece horizontally, so the source starts at its right
        // edge (X + width) and reads back to X.
        var source = mirror
            ? new FloatRect(v.X * TileWidth + width, v.Y * TileHeight, -width, height)
            : new FloatRect(v.X * TileWidth, v.Y * TileHeight, width, height);
        // Pieces taller than their footprint start drawing above it. HousingRules decides the top
        // row, so the sprite's bottom lines up with the footprint.
        var footprint = HousingRules.FurnitureDrawTop(furniture, variant, y);
        // Colour arguments here run alpha first, then RGB, as the other tints in this file also
        // do. Alpha is clamped so a value outside 0..1 cannot wrap the byte.
        var tint = new Color((int)(255 * Math.Clamp(alpha, 0f, 1f)), 255, 255, 255);

        Core.Graphics.DrawGameTexture(
            texture,
            source,
            new FloatRect(map.X + x * TileWidth, map.Y + footprint * TileHeight, width, height),
            tint,
            null,
            GameBlendModes.Add
        );
    }

    private readonly record struct Drawable(int Row, Action Draw);

    private static readonly List<Drawable> Rows = [];

    /// <summary>Drawn first. Queues the capsules near you by row; in your house, draws the grid and the flat furniture and queues the rest by row.</summary>
    public static void DrawGround()
    {
        // The queue is rebuilt every frame. DrawRow only replays what this call added, so
        // DrawGround must run before any DrawRow in the same frame.
        Rows.Clear();

        var player = Globals.Me;
        if (player == null || !MapInstance.TryGet(player.MapId, out var playerMap))
        {
            return;
        }

        var now = Timing.Global.MillisecondsUtc;

        // With no map grid, an empty array makes both loops run zero times.
        var grid = Globals.MapGrid ?? new Guid[0, 0];
        for (var gridX = grid.GetLowerBound(0); gridX <= grid.GetUpperBound(0); gridX++)
        {
            for (var gridY = grid.GetLowerBound(1); gridY <= grid.GetUpperBound(1); gridY++)
            {
                var mapId = grid[gridX, gridY];
                if (mapId == Guid.Empty || !MapInstance.TryGet(mapId, out var map))
                {
                    continue;
                }

                foreach (var plot in Houses.PlotsOf(map))
                {
                    if (plot.Capsule is not { } capsule)
                    {
                        continue;
                    }

                    var texture = CapsuleTexture(capsule);
                    if (texture == null)
                    {
                        continue;
                    }

                    // On the row of its bottom tile.
                    var row = RowOf(map, playerMap, plot.Footprint.Y + plot.Footprint.Height - 1);
                    if (row < 0)
                    {
                        continue;
                    }

                    // Copied to a local so the queued lambda keeps this plot's footprint when it
                    // runs later in DrawRow.
                    var footprint = plot.Footprint;
                    // Only the new owner sees the fade-in: alpha rises from 0 to 1 over 500 ms
                    // after the purchase. At 250 ms it is 0.5 (tint alpha 127). Other players see
                    // the house fully opaque at once.
                    var alpha = plot.State?.OwnerId == player.Id && now - Houses.BoughtAt < 500
                        ? (now - Houses.BoughtAt) / 500f
                        : 1f;

                    Rows.Add(
                        new Drawable(
                            row,
                            () =>
                            {
                                var bottom = map.Y + (footprint.Y + footprint.Height) * TileHeight;
                                // The sprite is centred horizontally on the plot and its bottom
                                // sits on the footprint's bottom edge. The left edge is rounded to
                                // a whole world unit so the sprite does not blur between pixels.
                                var x = map.X + (footprint.X + footprint.Width / 2f) * TileWidth;

                                Core.Graphics.DrawGameTexture(
                                    texture,
                                    new FloatRect(0, 0, texture.Width, texture.Height),
                                    new FloatRect(
                                        float.Round(x - texture.Width / 2f),
                                        bottom - texture.Height,
                                        texture.Width,
                                        texture.Height
                                    ),
                                    new Color((int)(255 * Math.Clamp(alpha, 0f, 1f)), 255, 255, 255),
                                    null,
                                    GameBlendModes.Add
                                );

                                // Windows use the same rounded left and top as the sprite, so they
                                // stay aligned with it.
                                CityLife.DrawHouseWindows(
                                    texture,
                                    float.Round(x - texture.Width / 2f),
                                    bottom - texture.Height
                                );
                            }
                        )
                    );
                }
            }
        }

        if (!Houses.InHouse
            || Houses.Interior is not { } interior
            || !MapInstance.TryGet(interior.MapId, out var room))
        {
            return;
        }

        // The grid goes under the furniture.
        if (Decoration.Active && Houses.InteriorCapsule is { } capsuleLook)
        {
            DrawGrid(room, capsuleLook);
        }

        // Flat pieces are drawn now, one placement after the other; the piece
        // being carried is left out.
        var carriedId = Decoration.HeldFromRoom?.Id;
        // Floor pieces in every position are drawn before any wall item, so wall items always
        // cover floor pieces, whatever order the room lists them in.
        foreach (var pass in new[] { FurniturePlacement.Floor, FurniturePlacement.WallItem })
        {
            foreach (var captured in interior.Furniture)
            {
                if (captured.Id == carriedId)
                {
                    continue;
                }

                var piece = DatabaseObject<ItemDescriptor>.Get(captured.ItemId)?.Furniture;
                if (piece?.Placement == pass)
                {
                    DrawFurniture(room, piece, captured.Variant, captured.Mirror, captured.X, captured.Y, 1f);
                }
            }
        }

        // Everything else is drawn in the row of its bottom tile.
        foreach (var captured in interior.Furniture)
        {
            if (captured.Id == carriedId)
            {
                continue;
            }

            var piece = DatabaseObject<ItemDescriptor>.Get(captured.ItemId)?.Furniture;
            // Flat placements were already drawn above. Items with no furniture descriptor are
            // skipped rather than drawn.
            if (piece is null or { Placement: FurniturePlacement.Floor or FurniturePlacement.WallItem })
            {
                continue;
            }

            var footprint = HousingRules.FurnitureFootprint(piece, captured.Variant, captured.X, captured.Y);
            var row = RowOf(room, playerMap, footprint.Y + footprint.Height - 1);
            if (row >= 0)
            {
                // The lambda keeps its own captured, piece and room, because each is declared
                // inside the loop body.
                Rows.Add(new Drawable(row, () => DrawFurniture(room, piece, captured.Variant, captured.Mirror, captured.X, captured.Y, 1f)));
            }
        }
    }

    private static void DrawGrid(MapInstance room, CapsuleDescriptor capsule)
    {
        var pixel = Pixel;
        var x = room.X + capsule.RoomX * TileWidth;
        var y = room.Y + capsule.RoomY * TileHeight;
        var width = capsule.RoomWidth * TileWidth;
        var height = capsule.RoomHeight * TileHeight;
        var line = new Color(0x1A, 0xFF, 0xFF, 0xFF);

        // Lines are only between cells, starting at 1, so the room's outer edge gets no line. A
        // room one tile wide draws no column lines.
        for (var column = 1; column < capsule.RoomWidth; column++)
        {
            Rect(x + column * TileWidth, y, pixel, height, line);
        }

        for (var row = 1; row < capsule.RoomHeight; row++)
        {
            Rect(x, y + row * TileHeight, width, pixel, line);
        }

        // A dashed line where the wall meets the floor.
        var wallBottom = y + (int)Math.Max(0, capsule.WallRows) * TileHeight;
        var dash = 6 * pixel;
        var wall = new Color(0x73, 0xFF, 0xB3, 0x5C);

        // Each dash is 6 screen pixels with an equal gap. The last dash is trimmed so it never
        // runs past the room's width.
        for (var dx = 0f; dx < width; dx += dash * 2)
        {
            Rect(x + dx, wallBottom, Math.Min(dash, width - dx), pixel, wall);
        }
    }

    /// <summary>Draws what was queued for this row: capsules and standing furniture.</summary>
    public static void DrawRow(int row)
    {
        foreach (var drawable in Rows)
        {
            if (drawable.Row == row)
            {
                drawable.Draw();
            }
        }
    }

    /// <summary>Washed in white as the house appears, drawn over the world it washes.</summary>
    /// <remarks>While decorating: the piece being placed with its footprint, or the outline of the piece under the cursor.</remarks>
    public static void DrawOverlay()
    {
        var now = Timing.Global.MillisecondsUtc;
        // The purchase flash lasts 600 ms, longer than the 500 ms house fade. It starts at alpha
        // 191 and falls linearly to 0, for example about 95 at 300 ms.
        if (now - Houses.BoughtAt < 600)
        {
            var opacity = 1f - (now - Houses.BoughtAt) / 600f;
            var view = Core.Graphics.WorldViewport;
            Rect(view.X, view.Y, view.Width, view.Height, new Color((int)(191 * opacity), 255, 255, 255));
        }

        if (!Decoration.Active
            || Houses.Interior is not { } interior
            || !MapInstance.TryGet(interior.MapId, out var room))
        {
            return;
        }

        var pixel = Pixel;
        // A held piece shows its footprint and a translucent preview, and the hover outline is
        // skipped. Only one of the two appears each frame.
        if (Decoration.HeldDescriptor is { } piece && Decoration.Cursor is { } spot)
        {
            // The footprint is tinted by whether the current placement is allowed. The same
            // verdict picks both the fill and the stronger-alpha outline.
            var legal = Decoration.CurrentVerdict() == FurnitureVerdict.Ok;
            var footprint = HousingRules.FurnitureFootprint(piece, Decoration.Variant, spot.X, spot.Y);
            var left = room.X + footprint.X * TileWidth;
            var top = room.Y + footprint.Y * TileHeight;
            var width = footprint.Width * TileWidth;
            var height = footprint.Height * TileHeight;

            Rect(left, top, width, height, legal ? new Color(0x42, 0x6F, 0xE3, 0xA1) : new Color(0x47, 0xFF, 0x55, 0x66));
            Outline(left, top, width, height, 3 * pixel, legal ? new Color(0xF2, 0x6F, 0xE3, 0xA1) : new Color(0xF2, 0xFF, 0x55, 0x66));
            // Drawn at 0.72 alpha so the footprint tint stays visible through the piece.
            DrawFurniture(room, piece, Decoration.Variant, Decoration.Mirror, spot.X, spot.Y, 0.72f);

            return;
        }

        if (Decoration.Hovered is { } hovered
            && DatabaseObject<ItemDescriptor>.Get(hovered.ItemId)?.Furniture is { } hoveredPiece)
        {
            // The hover outline follows the sprite's drawn area (variant size from its draw top),
            // not the footprint, so tall pieces are outlined in full.
            var v = hoveredPiece.VariantAt(hovered.Variant);
            var drawTop = HousingRules.FurnitureDrawTop(hoveredPiece, hovered.Variant, hovered.Y);

            Outline(
                room.X + hovered.X * TileWidth,
                room.Y + drawTop * TileHeight,
                Math.Max(1, v.Width) * TileWidth,
                Math.Max(1, v.Height) * TileHeight,
                2 * pixel,
                new Color(0xE6, 0xFF, 0xD0, 0x6A)
            );
        }
    }
}
