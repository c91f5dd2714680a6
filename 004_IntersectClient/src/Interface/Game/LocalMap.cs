/*
 * Draws a full-screen overlay of the map around the player while the local-map control is held,
 * and fades it in and out over a few frames. Each frame, Draw works out a panel layout from the
 * screen size. It then paints the current map and up to eight loaded neighbours from the grid,
 * centred on the player, followed by exits, events, dungeon entrances, party members, the guided
 * quest target and the player's arrow. Map tiles come from render textures cached per map id and
 * mini-tile size. The cache is emptied when the screen size changes, when it grows past 96
 * entries, or entry by entry when a map id resolves to a different instance. All drawing goes
 * through helpers that offset rectangles by the current view and scale alpha by the fade factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Intersect.Client.Dungeons;
using Intersect.Client.Entities;
using Intersect.Client.Entities.Events;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.Events;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;
using Intersect.GameObjects;
using Intersect.Models;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// All state is static, so there is a single overlay whose fade and cache persist across frames.
/// </summary>
public static class LocalMap
{
    /// <summary>
    /// Upper limits on the visible window, in mini-tiles; smaller screens show fewer.
    /// </summary>
    private const int ViewTilesX = 44;
    private const int ViewTilesY = 30;
    /// <summary>
    /// Mini-tile size at layout scale 1; it is also used as the nine-slice margin of the panel
    /// texture.
    /// </summary>
    private const int BaseTileSize = 16;
    private const long FadeInMs = 110;
    private const long FadeOutMs = 90;
    /// <summary>
    /// Inner horizontal margin between the panel edge and the map view; it is also reused as the
    /// font size of neighbour names.
    /// </summary>
    private const int Padding = 14;
    private const int HeaderHeight = 46;
    private const int FooterHeight = 38;

    /// <summary>
    /// Screen size the cached textures were built for; a mismatch in Draw disposes all of them.
    /// </summary>
    private static int _cacheScreenWidth;
    private static int _cacheScreenHeight;
    /// <summary>
    /// Whether the overlay is currently requested, and the timestamp of the last change, which
    /// drives the fade.
    /// </summary>
    private static bool _open;
    private static long _changedAt;
    /// <summary>
    /// Fonts are resolved once, on the first frame that reaches that point, each with a fallback;
    /// Draw does nothing until all four resolve.
    /// </summary>
    private static IFont? _titleFont;
    private static IFont? _nameFont;
    private static IFont? _bodyFont;
    private static IFont? _smallFont;

    /// <summary>
    /// Colours are built as (alpha, red, green, blue); WithAlpha later scales their alpha by the
    /// fade.
    /// </summary>
    private static readonly Color Night = new(255, 11, 14, 23);
    private static readonly Color White = new(255, 242, 242, 242);
    private static readonly Color Muted = new(255, 176, 184, 200);
    private static readonly Color Gold = new(255, 245, 190, 90);
    private static readonly Color GoldLight = new(255, 255, 172, 82);
    private static readonly Color Blue = new(255, 120, 176, 255);
    private static readonly Color Orange = new(255, 255, 122, 26);
    private static readonly Color SafeBack = new(255, 30, 130, 70);
    private static readonly Color SafeText = new(255, 140, 235, 170);
    private static readonly Color PvpBack = new(255, 150, 24, 30);
    private static readonly Color PvpText = new(255, 255, 120, 110);

    /// <summary>
    /// Keyed by map id and mini-tile size, so the same map at a different scale gets its own
    /// texture.
    /// </summary>
    private static readonly Dictionary<(Guid MapId, int TileSize), MapCache> Caches = [];

    /// <summary>
    /// Keeps the MapInstance it was built from, so a reload of the same id under a new instance is
    /// detected by reference.
    /// </summary>
    private sealed class MapCache
    {
        public required MapInstance Map;
        public required IGameRenderTexture Texture;
        public required int TileSize;
    }

    /// <summary>
    /// Exposes the same cached map texture to other callers; it returns null when no renderer
    /// exists.
    /// </summary>
    internal static IGameTexture MapTexture(MapInstance? map, int tile)
    {
        return Core.Graphics.Renderer is { } renderer ? GetCache(renderer, map, tile) : null;
    }

    /// <summary>
    /// Must be called every frame so the fade timer advances; the helpers it calls rely on the
    /// fonts and layout it sets up first.
    /// </summary>
    public static void Draw()
    {
        // Leaving the game or losing the player or grid resets the state with no fade-out, so the
        // next press fades in from zero.
        if (Core.Graphics.Renderer is not { } renderer || Globals.GameState != GameStates.InGame || Globals.Me is not { } me || Globals.MapGrid is not { } grid)
        {
            _open = false;
            return;
        }

        // The control is polled as held, not toggled, and it is ignored while a text field has
        // focus.
        var wantsOpen = !Interface.HasInputFocus() && Core.Controls.Controls.IsControlPressed(Control.LocalMap);
        var now = Timing.Global.Milliseconds;
        if (wantsOpen != _open)
        {
            _open = wantsOpen;
            _changedAt = now;
        }

        // The fade is linear. For example, 55 ms after opening it is 55/110 = 0.5, and 45 ms after
        // closing it is 1 - 45/90 = 0.5. Once a close has run 90 ms, the fade reaches 0 and
        // nothing is drawn.
        var fade = _open
            ? System.Math.Clamp((now - _changedAt) / (float)FadeInMs, 0f, 1f)
            : 1f - System.Math.Clamp((now - _changedAt) / (float)FadeOutMs, 0f, 1f);
        if (fade <= 0)
        {
            return;
        }

        // The player's map must be both resolvable and placed on the grid, because the 3x3
        // neighbourhood is found from its grid cell.
        if (!MapInstance.TryGet(me.MapId, out var here) || !Globals.GridMaps.TryGetValue(me.MapId, out var hereGrid))
        {
            return;
        }

        _titleFont ??= Globals.ContentManager.GetFont("sairatitre") ?? Globals.ContentManager.GetFont("rajdhanibold");
        _nameFont ??= Globals.ContentManager.GetFont("sairanom") ?? _titleFont;
        _bodyFont ??= Globals.ContentManager.GetFont("poppinsmedium") ?? Globals.ContentManager.GetFont("chakrapetch");
        _smallFont ??= Globals.ContentManager.GetFont("poppinssemibold") ?? _bodyFont;
        if (_titleFont == null || _nameFont == null || _bodyFont == null || _smallFont == null)
        {
            return;
        }

        // Cached textures are sized in mini-tiles that depend on screen size, so a resize drops
        // them all.
        if (renderer.ScreenWidth != _cacheScreenWidth || renderer.ScreenHeight != _cacheScreenHeight)
        {
            ClearCaches();
            _cacheScreenWidth = renderer.ScreenWidth;
            _cacheScreenHeight = renderer.ScreenHeight;
        }

        var view = Core.Graphics.CurrentView;
        // Layout is done in unzoomed units, so the screen size is divided by the renderer scale,
        // which is floored at 0.1 to avoid a division by zero.
        float zoom = System.Math.Max(0.1f, renderer.Scale);
        float screenWidth = renderer.ScreenWidth / zoom;
        float screenHeight = renderer.ScreenHeight / zoom;

        // The scale steps in halves between 1 and 3. For example, at 1920x1080 and zoom 1:
        // min(1.5, 1.5) * 2 = 3, floored is 3, halved is 1.5, which gives a 24-unit tile.
        var scale = System.Math.Clamp(MathF.Floor(MathF.Min(screenWidth / 1280f, screenHeight / 720f) * 2) / 2, 1, 3);
        var tile = (int)(BaseTileSize * scale);
        // Continuing the example: (1920 - 80) / 24 = 76, capped to 44 columns, and (1080 - 46 - 38
        // - 60) / 24 = 39, capped to 30 rows.
        var tilesX = System.Math.Min(ViewTilesX, (int)((screenWidth - 80) / tile));
        var tilesY = System.Math.Min(ViewTilesY, (int)((screenHeight - HeaderHeight - FooterHeight - 60) / tile));
        // Below 12x8 mini-tiles the overlay is skipped entirely rather than squeezed.
        if (tilesX < 12 || tilesY < 8)
        {
            return;
        }

        // With 44x30 tiles of 24, the view is 1056x720 and the panel is 1084x811: two paddings
        // wide, plus header, footer and a 7-unit bottom margin.
        var viewWidth = tilesX * tile;
        var viewHeight = tilesY * tile;
        var panelWidth = viewWidth + 28;
        var panelHeight = HeaderHeight + viewHeight + FooterHeight + 7;
        var panelX = MathF.Round((screenWidth - panelWidth) / 2);
        var panelY = MathF.Round((screenHeight - panelHeight) / 2);
        // The map view rectangle is the clip area for almost everything drawn after it.
        var plan = new FloatRect(
            panelX + Padding,
            panelY + HeaderHeight,
            viewWidth,
            viewHeight
        );

        // Draws a translucent full-screen dimmer first, then the panel and header on top of it.
        Rect(renderer, view, new FloatRect(0, 0, screenWidth, screenHeight), WithAlpha(Night, 120 * fade));
        NineSlice(renderer, view, "carte_environs_panneau.png", new FloatRect(panelX, panelY, panelWidth, panelHeight), BaseTileSize, WithAlpha(Color.White, 255 * fade));
        DrawHeader(renderer, view, here, panelX, panelY, fade);

        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;
        // The player's centre in world pixels; ToPlan maps it to the exact centre of the view.
        var origin = me.Center;

        // Fills the view opaque, so areas with no loaded map show as the night colour.
        Rect(renderer, view, plan, WithAlpha(Night, 255 * fade));
        FloatRect hereRect = FloatRect.Empty;
        // Walks the 3x3 block of grid cells around the player's map and skips cells off the grid,
        // empty, or not yet loaded.
        for (var y = hereGrid.Y - 1; y <= hereGrid.Y + 1; y++)
        {
            for (var x = hereGrid.X - 1; x <= hereGrid.X + 1; x++)
            {
                if (x < 0 || y < 0 || x >= grid.GetLength(0) || y >= grid.GetLength(1) || grid[x, y] == Guid.Empty ||
                    !MapInstance.TryGet(grid[x, y], out var there) || !there.IsLoaded)
                {
                    continue;
                }

                // A map's world position is turned into view space to get where its top-left
                // corner lands.
                var anchor = ToPlan(there.X, there.Y);
                var worldRect = new FloatRect(anchor.X, anchor.Y, Options.Instance.Map.MapWidth * tile, Options.Instance.Map.MapHeight * tile);
                // The current map's rectangle is recorded even when it is off-view, because the
                // outline and exits below test only its width.
                if (ReferenceEquals(there, here))
                {
                    hereRect = worldRect;
                }

                // Only the part of the map inside the view is drawn. The source rectangle is the
                // same offset into the texture, since one texture pixel equals one view unit at
                // this tile size.
                var visible = Intersect(worldRect, plan);
                if (visible.Width <= 0 || visible.Height <= 0)
                {
                    continue;
                }

                if (GetCache(renderer, there, tile) is { } cache)
                {
                    Core.Graphics.DrawGameTexture(
                        cache,
                        new FloatRect(MathF.Round(visible.X - worldRect.X), MathF.Round(visible.Y - worldRect.Y), MathF.Round(visible.Width), MathF.Round(visible.Height)),
                        At(view, new FloatRect(MathF.Round(visible.X), MathF.Round(visible.Y), MathF.Round(visible.Width), MathF.Round(visible.Height))),
                        WithAlpha(Color.White, 245 * fade)
                    );

                    // Neighbouring maps get an extra dark wash so the current map stands out.
                    if (!ReferenceEquals(there, here))
                    {
                        Rect(renderer, view, visible, WithAlpha(Night, 95 * fade));
                    }
                }
            }
        }

        // A zero width means the current map was never placed, so the outline and exits are
        // skipped.
        if (hereRect.Width > 0)
        {
            DashedRect(renderer, view, hereRect, plan, WithAlpha(White, 120 * fade));
            DrawExits(renderer, view, here, hereGrid, grid, hereRect, plan, tile, fade);
        }

        // The drawing order sets stacking: markers, then the objective, then the player arrow,
        // then the frame and footer on top.
        DrawCharacters(renderer, view, me, grid, hereGrid, plan, ToPlan, fade);
        DrawObjective(renderer, view, me, plan, ToPlan, origin, fade);
        DrawPlayer(renderer, view, me, plan, fade);
        Frame(renderer, view, plan, WithAlpha(new Color(255, 62, 74, 104), 220 * fade));
        DrawFooter(renderer, view, plan, fade);

        // Converts world pixels to view units, relative to the player. For example, with 32-pixel
        // world tiles and 24-unit mini-tiles, a point 64 pixels right of the player lands 48 units
        // right of the view centre.
        Vector2 ToPlan(float worldX, float worldY)
        {
            return new Vector2(
                plan.X + plan.Width / 2f + (worldX - origin.X) / tileWidth * tile,
                plan.Y + plan.Height / 2f + (worldY - origin.Y) / tileHeight * tile
            );
        }
    }

    /// <summary>
    /// Returns a texture of the whole map at the given mini-tile size, building it on a miss. It
    /// returns null when the map's textures are not ready, and in that case nothing is cached, so
    /// the next frame tries again.
    /// </summary>
    private static IGameTexture? GetCache(GameRenderer renderer, MapInstance map, int tile)
    {
        // A hit needs both the key and the same map instance; an entry from an older instance is
        // disposed and rebuilt.
        if (Caches.TryGetValue((map.Id, tile), out var cache) && ReferenceEquals(cache.Map, map))
        {
            return cache.Texture;
        }

        if (cache != null)
        {
            cache.Texture.Dispose();
            Caches.Remove((map.Id, tile));
        }

        if (!map.PrepareLocalMapTextures())
        {
            return null;
        }

        var width = Options.Instance.Map.MapWidth;
        var height = Options.Instance.Map.MapHeight;
        // The texture covers the full map at the mini-tile size, for example 32x32 tiles at 24
        // units gives 768x768.
        var texture = renderer.CreateRenderTexture(width * tile, height * tile);
        texture.Clear(Color.Transparent);

        // The renderer scale is forced to 1 while drawing into the offscreen texture and restored
        // in finally, even if drawing throws.
        var oldScale = renderer.Scale;
        renderer.Scale = 1;
        try
        {
            var quarter = tile / 2f;
            var tileWidth = Options.Instance.Map.TileWidth;
            var tileHeight = Options.Instance.Map.TileHeight;
            // Layers are drawn in the configured order, so later layers paint over earlier ones. A
            // layer with no autotile data is skipped.
            foreach (var layerName in Options.Instance.Map.Layers.All)
            {
                if (!map.Layers.TryGetValue(layerName, out var layer))
                {
                    continue;
                }

                if (map.Autotiles?.Layers == null || !map.Autotiles.Layers.TryGetValue(layerName, out var autotileLayer))
                {
                    continue;
                }

                for (var x = 0; x < width; x++)
                {
                    for (var y = 0; y < height; y++)
                    {
                        var tileData = layer[x, y];
                        // Skips empty cells and tiles whose source coordinates fall outside the
                        // tileset.
                        if (tileData.TilesetTexture is not IGameTexture tileset || tileData.X < 0 || tileData.Y < 0 || tileData.X * tileWidth >= tileset.Width || tileData.Y * tileHeight >= tileset.Height)
                        {
                            continue;
                        }

                        var at = autotileLayer[x, y];
                        // Normal tiles are copied whole and scaled into one mini-tile. Render
                        // states other than normal and autotile draw nothing.
                        if (at.RenderState == MapAutotiles.RENDER_STATE_NORMAL)
                        {
                            Core.Graphics.DrawGameTexture(tileset, new FloatRect(tileData.X * tileWidth, tileData.Y * tileHeight, tileWidth, tileHeight), new FloatRect(x * tile, y * tile, tile, tile), Color.White, texture, GameBlendModes.None);
                        }
                        else if (at.RenderState == MapAutotiles.RENDER_STATE_AUTOTILE)
                        {
                            // Cliff and waterfall autotiles sample one tile higher in the sheet
                            // than the stored quarter coordinates.
                            var readOffset = tileData.Autotile switch
                            {
                                MapAutotiles.AUTOTILE_CLIFF => (X: 0, Y: -tileHeight),
                                MapAutotiles.AUTOTILE_WATERFALL => (X: 0, Y: -tileHeight),
                                _ => (X: 0, Y: 0),
                            };
                            // Each autotile cell is built from four quarters, numbered 1 to 4:
                            // index 1 top-left, 2 top-right, 3 bottom-left, 4 bottom-right, each
                            // half a mini-tile wide.
                            for (var index = 1; index <= 4; index++)
                            {
                                var sampleTile = at.QuarterTile[index];
                                var destX = index == 2 || index == 4 ? quarter : 0;
                                var destY = index is 3 or 4 ? quarter : 0;
                                Core.Graphics.DrawGameTexture(tileset,
                                    new FloatRect(sampleTile.X + readOffset.X, sampleTile.Y + readOffset.Y, tileWidth / 2f, tileHeight / 2f),
                                    new FloatRect(x * tile + destX, y * tile + destY, quarter, quarter), Color.White, texture, GameBlendModes.None);
                            }
                        }
                    }
                }
            }

            // Blocked tiles are shaded dark; walkable cells are left as drawn.
            var wall = WithAlpha(Night, 125);
            // This runs after all layers so the shading sits above every tile.
            for (var x = 0; x < width; x++)
            {
                for (var y = 0; y < height; y++)
                {
                    if (!Walkable(map, x, y))
                    {
                        Core.Graphics.DrawGameTexture(renderer.WhitePixel, new FloatRect(0, 0, 1, 1), new FloatRect(x * tile, y * tile, tile, tile), wall, texture, GameBlendModes.None);
                    }
                }
            }
        }
        finally
        {
            renderer.Scale = oldScale;
        }

        // When more than 96 textures exist, all of them are disposed before the new entry is
        // added, so at most 97 are held.
        if (Caches.Count > 96)
        {
            ClearCaches();
        }

        Caches[(map.Id, tile)] = new MapCache { Map = map, Texture = texture, TileSize = tile };
        return texture;
    }

    /// <summary>
    /// Disposes every cached texture before emptying the dictionary, so no render texture is left
    /// alive without an owner.
    /// </summary>
    private static void ClearCaches()
    {
        foreach (var cache in Caches.Values)
        {
            cache.Texture.Dispose();
        }

        Caches.Clear();
    }

    /// <summary>
    /// Cells outside the attribute grid, and maps with no attributes at all, count as walkable.
    /// Only plain block attributes and animations flagged as blocking stop movement.
    /// </summary>
    private static bool Walkable(MapInstance map, int x, int y)
    {
        return map.Attributes is not { } attributes || x < 0 || y < 0 || x >= attributes.GetLength(0) || y >= attributes.GetLength(1) ||
            attributes[x, y] is not (MapBlockedAttribute or MapAnimationAttribute { IsBlock: true });
    }

    /// <summary>
    /// The title is upper-cased and centred in the header height. The zone pill sits 10 units to
    /// its right.
    /// </summary>
    private static void DrawHeader(GameRenderer renderer, FloatRect view, MapInstance here, float panelX, float panelY, float fade)
    {
        var title = (here.Name ?? string.Empty).ToUpperInvariant();
        var titleSize = renderer.MeasureText(title, _titleFont, 20, 1);
        var titleX = panelX + Padding + 2;
        var titleY = panelY + (HeaderHeight - titleSize.Y) / 2;
        Text(renderer, view, title, _titleFont!, 20, titleX, titleY, WithAlpha(White, 255 * fade));

        // Only the Safe zone shows the safe label and colours; every other zone type gets the PvP
        // pair.
        var isSafe = here.ZoneType == MapZone.Safe;
        var label = (isSafe ? Strings.LocalMap.ZoneSafe : Strings.LocalMap.ZonePvp).ToString();
        var labelSize = renderer.MeasureText(label, _smallFont, 10, 1);
        var pill = new FloatRect(titleX + titleSize.X + 10, panelY + HeaderHeight / 2f - 10, labelSize.X + 16, 20);
        NineSlice(renderer, view, "carte_environs_pastille.png", pill, 9, WithAlpha(isSafe ? SafeBack : PvpBack, 190 * fade));
        Text(renderer, view, label, _smallFont, 10, pill.X + 8, pill.Y + (pill.Height - labelSize.Y) / 2, WithAlpha(isSafe ? SafeText : PvpText, 255 * fade));
    }

    /// <summary>
    /// Marks each passage into a loaded neighbour on the four sides of the current map with a
    /// rotated pointer, and names the neighbour next to its widest passage.
    /// </summary>
    private static void DrawExits(GameRenderer renderer, FloatRect view, MapInstance here, Point hereGrid, Guid[,] grid, FloatRect hereRect, FloatRect plan, int tile, float fade)
    {
        var pointer = Globals.ContentManager.GetTexture(TextureType.Gui, "carte_environs_sortie.png");
        var width = Options.Instance.Map.MapWidth;
        var height = Options.Instance.Map.MapHeight;

        (int DX, int DY, float Rotation)[] sides =
        [
            (0, -1, 0),
            (0, 1, 180),
            (-1, 0, 270),
            (1, 0, 90),
        ];
        // The four sides are up, down, left and right; each rotation turns the pointer texture to
        // face outward.
        foreach (var (dx, dy, pointerRotation) in sides)
        {
            // Gives the point on the side of the current map's rectangle at the middle of tile
            // index along, which may be fractional for run midpoints.
            Vector2 Anchor(float along)
            {
                return dx != 0
                    ? new Vector2(dx < 0 ? hereRect.X : hereRect.X + hereRect.Width, hereRect.Y + (along + 0.5f) * tile)
                    : new Vector2(hereRect.X + (along + 0.5f) * tile, dy < 0 ? hereRect.Y : hereRect.Y + hereRect.Height);
            }

            var neighbourGridX = hereGrid.X + dx;
            var neighbourGridY = hereGrid.Y + dy;
            if (neighbourGridX < 0 || neighbourGridY < 0 || neighbourGridX >= grid.GetLength(0) || neighbourGridY >= grid.GetLength(1) ||
                grid[neighbourGridX, neighbourGridY] == Guid.Empty || !MapInstance.TryGet(grid[neighbourGridX, neighbourGridY], out var neighbour) || !neighbour.IsLoaded)
            {
                continue;
            }

            // The number of tiles along the side: map width for top and bottom, height for left
            // and right.
            int Length = dx == 0 ? width : height;
            var open = new List<(int Start, int End)>();
            int? start = null;
            // The scan runs one step past the end and treats that step as blocked, which closes a
            // run that reaches the last tile.
            for (int along = 0; along <= Length; along++)
            {
                bool blocked = true;
                if (along < Length)
                {
                    int fromX, fromY, toX, toY;
                    // A crossing is open only if the edge tile here and the facing edge tile of
                    // the neighbour are both walkable. For example, on the top side, column 5
                    // checks (5, 0) here and (5, height - 1) on the neighbour.
                    if (dx != 0)
                    {
                        fromX = dx < 0 ? 0 : width - 1;
                        fromY = along;
                        toX = dx < 0 ? width - 1 : 0;
                        toY = along;
                    }
                    else
                    {
                        fromX = along;
                        fromY = dy < 0 ? 0 : height - 1;
                        toX = along;
                        toY = dy < 0 ? height - 1 : 0;
                    }

                    blocked = !Walkable(here, fromX, fromY) || !Walkable(neighbour, toX, toY);
                }

                // Builds inclusive runs of open tiles. For example, open columns 3, 4, 5 and 10
                // yield (3, 5) and (10, 10), with pointers at 4 and 10.
                if (!blocked && start == null)
                {
                    start = along;
                }
                else if (blocked && start != null)
                {
                    open.Add((start.Value, along - 1));
                    start = null;
                }
            }

            if (open.Count == 0)
            {
                continue;
            }

            foreach (var (first, last) in open)
            {
                var anchor = Anchor((first + last) / 2f);
                // A pointer is drawn only when its centre lies at least 6 units inside the view.
                if (pointer != null && Contains(plan, anchor, 6))
                {
                    Core.Graphics.DrawGameTexture(
                        pointer, new FloatRect(0, 0, pointer.Width, pointer.Height),
                        At(view, new FloatRect(MathF.Round(anchor.X - pointer.Width / 2f), MathF.Round(anchor.Y - pointer.Height / 2f), pointer.Width, pointer.Height)),
                        WithAlpha(Color.White, 255 * fade), null, GameBlendModes.None, null, pointerRotation
                    );
                }
            }

            // The name goes by the longest run. Among equal-length runs the earliest one wins,
            // because the ordering is stable.
            var anchorRange = open.OrderByDescending(segment => segment.End - segment.Start).First();
            var name = neighbour.Name ?? string.Empty;
            var size = renderer.MeasureText(name, _nameFont, Padding, 1);
            var center = Anchor((anchorRange.Start + anchorRange.End) / 2f);
            var x = center.X - size.X / 2;
            var y = center.Y - size.Y / 2;
            // The label is pushed 18 units outward for top and bottom exits, or by half its width
            // plus 20 for left and right. Rotation 90 (right) falls into the last branch.
            if (pointerRotation == 0)
            {
                y -= 18;
            }
            else if (pointerRotation == 180)
            {
                y += 18;
            }
            else if (pointerRotation == 270)
            {
                x -= size.X / 2 + 20;
            }
            else
            {
                x += size.X / 2 + 20;
            }

            // Clamping keeps the name fully inside the view even when the exit itself is off-view.
            x = System.Math.Clamp(x, plan.X + 8, plan.X + plan.Width - size.X - 8);
            y = System.Math.Clamp(y, plan.Y + 4, plan.Y + plan.Height - size.Y - 4);
            var badge = new FloatRect(x - 7, y - 1, size.X + 14, size.Y + 2);
            NineSlice(renderer, view, "carte_environs_pastille.png", badge, 9, WithAlpha(Night, 205 * fade));
            Text(renderer, view, name, _nameFont, Padding, x, y, WithAlpha(GoldLight, 255 * fade));
        }
    }

    /// <summary>
    /// Draws events, explored dungeon entrances and party members. Their names are collected and
    /// drawn together at the end.
    /// </summary>
    private static void DrawCharacters(GameRenderer renderer, FloatRect view, Player me, Guid[,] grid, Point hereGrid, FloatRect plan, Func<float, float, Vector2> toPlan, float fade)
    {
        var marker = Globals.ContentManager.GetTexture(TextureType.Gui, "hud_quete_marques.png");
        var nodeWidth = Options.Instance.Map.TileWidth;
        var nodeHeight = Options.Instance.Map.TileHeight;
        var labels = new List<(string Text, Vector2 Position, Color Color)>();

        for (var y = hereGrid.Y - 1; y <= hereGrid.Y + 1; y++)
        {
            for (var x = hereGrid.X - 1; x <= hereGrid.X + 1; x++)
            {
                // Unlike the tile pass, events are read from any resolvable neighbour map, loaded
                // or not.
                if (x < 0 || y < 0 || x >= grid.GetLength(0) || y >= grid.GetLength(1) || grid[x, y] == Guid.Empty ||
                    !MapInstance.TryGet(grid[x, y], out var there))
                {
                    continue;
                }

                foreach (var entity in there.LocalEntities.Values)
                {
                    if (entity is not Event @event || @event.IsDisposed || !@event.ShouldDraw)
                    {
                        continue;
                    }

                    if (@event.Graphic is not { Type: EventGraphicType.Sprite } || string.IsNullOrWhiteSpace(@event.Name))
                    {
                        continue; // Invisible triggers and tile-only gates do not clutter the map.
                    }

                    // Event positions are in tiles within their map; adding the map's world origin
                    // and half a tile gives the tile centre in world pixels.
                    var position = toPlan(there.X + @event.X * nodeWidth + nodeWidth / 2f, there.Y + @event.Y * nodeHeight + nodeHeight / 2f);
                    if (!Contains(plan, position, 4))
                    {
                        continue;
                    }

                    // The marker sheet holds 24x34 frames. Marker value 2 uses the second frame
                    // and any other nonzero value uses the first. The marker is drawn 18x25 with
                    // its base just below the event.
                    if (@event.QuestMarker != 0 && marker != null)
                    {
                        var source = @event.QuestMarker == 2 ? 1 : 0;
                        Core.Graphics.DrawGameTexture(marker, new FloatRect(source * 24, 0, 24, 34),
                            At(view, new FloatRect(MathF.Round(position.X - 9), MathF.Round(position.Y - 22), 18, 25)), WithAlpha(Color.White, 255 * fade));
                        labels.Add((@event.Name, position, GoldLight));
                    }
                    else
                    {
                        Dot(renderer, view, position, 4.5f, WithAlpha(Night, 255 * fade));
                        Dot(renderer, view, position, 3, WithAlpha(White, 230 * fade));
                    }
                }
            }
        }

        var entranceTexture = Dungeon.Icone;
        if (entranceTexture != null)
        {
            // A dungeon counts as explored when its entrance map id appears anywhere in the grid.
            var explored = grid.Cast<Guid>().ToHashSet();
            foreach (var dungeon in DatabaseObject<DungeonDescriptor>.Lookup.Values.OfType<DungeonDescriptor>())
            {
                // Dungeons with no rooms, or whose entrance map cannot be resolved or is off the
                // grid, are skipped.
                if (dungeon.Rooms.Count == 0 || !MapInstance.TryGet(dungeon.EntranceMapId, out var room) || !explored.Contains(room.Id))
                {
                    continue;
                }

                var position = toPlan(room.X + (dungeon.EntranceX + 0.5f) * nodeWidth, room.Y + (dungeon.EntranceY + 0.5f) * nodeHeight);
                if (!Contains(plan, position, 10))
                {
                    continue;
                }

                Dot(renderer, view, position, 11, WithAlpha(Night, 235 * fade));
                Core.Graphics.DrawGameTexture(entranceTexture, new FloatRect(0, 0, entranceTexture.Width, entranceTexture.Height),
                    At(view, new FloatRect(MathF.Round(position.X - 9), MathF.Round(position.Y - 9), 18, 18)), WithAlpha(Color.White, 255 * fade));
                labels.Add((dungeon.Name, position + new Vector2(0, 5), GoldLight));
            }
        }

        // Teammates are placed from their live entity centre, so a member without a client-side
        // entity is skipped.
        foreach (var member in me.Party)
        {
            if (member.Id == me.Id || !Globals.Entities.TryGetValue(member.Id, out var companion) || companion == null)
            {
                continue; // The player's own marker is the turning arrow.
            }

            var position = toPlan(companion.Center.X, companion.Center.Y);
            if (!Contains(plan, position, 4))
            {
                continue;
            }

            Dot(renderer, view, position, 6, WithAlpha(Night, 255 * fade));
            Dot(renderer, view, position, 4.5f, WithAlpha(Blue, 255 * fade));
            labels.Add((member.Name, position, Blue));
        }

        // Names are drawn last so they sit above every marker.
        foreach (var (text, position, color) in labels)
        {
            // Each name is centred 8 units below its marker, clamped horizontally inside the view,
            // and capped so it never runs below the bottom.
            var size = renderer.MeasureText(text, _smallFont, 10, 1);
            var x = System.Math.Clamp(position.X - size.X / 2, plan.X + 4, plan.X + plan.Width - size.X - 4);
            var y = System.Math.Min(position.Y + 8, plan.Y + plan.Height - size.Y - 2);
            NineSlice(renderer, view, "carte_environs_pastille.png", new FloatRect(x - 5, y - 1, size.X + 10, size.Y + 2), 9, WithAlpha(Night, 195 * fade));
            Text(renderer, view, text, _smallFont, 10, x, y, WithAlpha(color, 255 * fade));
        }
    }

    /// <summary>
    /// Points at the nearest target of the guided quest. If the target is outside the view, the
    /// pointer is pinned to the view's border.
    /// </summary>
    private static void DrawObjective(GameRenderer renderer, FloatRect view, Player me, FloatRect plan, Func<float, float, Vector2> toPlan, Vector2 origin, float fade)
    {
        var questId = QuestMarkers.GuidedQuest();
        var pointer = Globals.ContentManager.GetTexture(TextureType.Gui, "hud_quete_repere.png");
        // Nothing is drawn without a guided quest or the pointer texture.
        if (questId == Guid.Empty || pointer == null)
        {
            return;
        }

        var nodeWidth = Options.Instance.Map.TileWidth;
        var nodeHeight = Options.Instance.Map.TileHeight;
        var mapWidth = Options.Instance.Map.MapWidth * nodeWidth;
        var mapHeight = Options.Instance.Map.MapHeight * nodeHeight;

        // The nearest target of the guided quest is the one pointed at.
        Vector2? best = null;
        // Squared distances keep the same order as real distances, so no square root is needed.
        float bestDistance = float.MaxValue;
        foreach (var (owningQuestId, mapId, tileX, tileY) in Globals.QuestTargets)
        {
            if (owningQuestId != questId || !Globals.GridMaps.TryGetValue(mapId, out var grid))
            {
                continue;
            }

            // The target's world position comes from its map's grid cell times the map size in
            // pixels, plus the tile centre.
            var candidate = new Vector2(grid.X * mapWidth + tileX * nodeWidth + nodeWidth / 2f, grid.Y * mapHeight + tileY * nodeHeight + nodeHeight / 2f);
            var distance = Vector2.DistanceSquared(candidate, origin);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }

        if (best is not { } target)
        {
            return;
        }

        var onScreen = toPlan(target.X, target.Y);
        var center = new Vector2(plan.X + plan.Width / 2f, plan.Y + plan.Height / 2f);
        // A target counts as visible only if it is at least 14 units inside the view.
        var visible = Contains(plan, onScreen, 14);
        // Off-view targets are pulled to the edge along the line from the center.
        if (!visible)
        {
            // The position is scaled along the ray from the centre until it first meets a box
            // inset 16 and 18 units. For example, in a 1056x720 view, a delta of (2000, 500) gives
            // min(512/2000, 342/500) = 0.256, so the pointer lands at (512, 128) from the centre.
            var delta = onScreen - center;
            var halfWidth = plan.Width / 2f - 16;
            var halfHeight = plan.Height / 2f - 18;
            var amount = MathF.Min(
                delta.X == 0 ? float.MaxValue : halfWidth / MathF.Abs(delta.X),
                delta.Y == 0 ? float.MaxValue : halfHeight / MathF.Abs(delta.Y)
            );
            onScreen = center + delta * amount;
        }

        // The pointer's bottom sits 4 units below the target, so its tip marks the spot.
        Core.Graphics.DrawGameTexture(pointer, new FloatRect(0, 0, pointer.Width, pointer.Height),
            At(view, new FloatRect(MathF.Round(onScreen.X - pointer.Width / 2f), MathF.Round(onScreen.Y - pointer.Height + 4), pointer.Width, pointer.Height)), WithAlpha(Color.White, 255 * fade));

        // The distance shown is the larger of the horizontal and vertical tile counts, truncated
        // to a whole number.
        var tiles = (int)MathF.Max(MathF.Abs(target.X - origin.X) / nodeWidth, MathF.Abs(target.Y - origin.Y) / nodeHeight);
        var name = (QuestDescriptor.Get(questId)?.Name ?? string.Empty) + "  ·  " + Strings.Parties.Tiles.ToString(tiles);
        var size = renderer.MeasureText(name, _smallFont, 10, 1);
        // The label goes to the right of the pointer unless it would cross the right edge, in
        // which case it goes to the left.
        var x = onScreen.X + size.X + 30 > plan.X + plan.Width ? onScreen.X - size.X - 22 : onScreen.X + 16;
        var y = System.Math.Clamp(onScreen.Y - pointer.Height / 2f - size.Y / 2, plan.Y + 3, plan.Y + plan.Height - size.Y - 3);
        NineSlice(renderer, view, "carte_environs_pastille.png", new FloatRect(x - 6, y - 1, size.X + 12, size.Y + 2), 9, WithAlpha(Night, 205 * fade));
        Text(renderer, view, name, _smallFont, 10, x, y, WithAlpha(Gold, 255 * fade));
    }

    /// <summary>
    /// The player is always at the view centre because ToPlan is centred on the player.
    /// </summary>
    private static void DrawPlayer(GameRenderer renderer, FloatRect view, Player me, FloatRect plan, float fade)
    {
        var at = new Vector2(plan.X + plan.Width / 2f, plan.Y + plan.Height / 2f);
        // An orange halo is added under the arrow with additive blending, when the texture exists.
        var halo = Globals.ContentManager.GetTexture(TextureType.Misc, "ki_halo.png");
        if (halo != null)
        {
            Core.Graphics.DrawGameTexture(halo, new FloatRect(0, 0, halo.Width, halo.Height),
                At(view, new FloatRect(at.X - 18, at.Y - 18, 36, 36)), WithAlpha(Orange, 150 * fade), null, GameBlendModes.Add);
        }

        var arrow = Globals.ContentManager.GetTexture(TextureType.Gui, "carte_environs_joueur.png");
        // Without the arrow texture, an orange dot stands in and no facing is shown.
        if (arrow == null)
        {
            Dot(renderer, view, at, 6, WithAlpha(Orange, 255 * fade));
            return;
        }

        // Each of the eight facings maps to 45-degree steps clockwise from up; any other value
        // draws facing up.
        float rotation = me.DirectionFacing switch
        {
            Direction.Up => 0,
            Direction.UpRight => 45,
            Direction.Right => 90,
            Direction.DownRight => 135,
            Direction.Down => 180,
            Direction.DownLeft => 225,
            Direction.Left => 270,
            Direction.UpLeft => 315,
            _ => 0,
        };
        Core.Graphics.DrawGameTexture(arrow, new FloatRect(0, 0, arrow.Width, arrow.Height),
            At(view, new FloatRect(MathF.Round(at.X - arrow.Width / 2f), MathF.Round(at.Y - arrow.Height / 2f), arrow.Width, arrow.Height)), WithAlpha(Color.White, 255 * fade), null, GameBlendModes.None, null, rotation);
    }

    /// <summary>
    /// The left side reads as a sentence with the bound key in a badge; the right side holds the
    /// legend.
    /// </summary>
    private static void DrawFooter(GameRenderer renderer, FloatRect view, FloatRect plan, float fade)
    {
        var top = plan.Y + plan.Height + 9;
        var x = plan.X;
        var release = Strings.LocalMap.Release.ToString();
        var size = renderer.MeasureText(release, _bodyFont, 11, 1);
        Text(renderer, view, release, _bodyFont, 11, x, top + (20 - size.Y) / 2, WithAlpha(Muted, 255 * fade));
        x += size.X + 6;

        var key = KeyName();
        var badgeSize = renderer.MeasureText(key, _smallFont, 11, 1);
        // The key badge is at least 24 units wide, so single-character keys still get a square-ish
        // badge.
        var badge = new FloatRect(x, top, System.Math.Max(24, badgeSize.X + 12), 22);
        NineSlice(renderer, view, "carte_environs_touche.png", badge, 7, WithAlpha(Color.White, 255 * fade));
        Text(renderer, view, key, _smallFont, 11, badge.X + (badge.Width - badgeSize.X) / 2, badge.Y + (18 - badgeSize.Y) / 2, WithAlpha(White, 255 * fade));
        x += badge.Width + 6;

        var close = Strings.LocalMap.ToClose.ToString();
        var closeSize = renderer.MeasureText(close, _bodyFont, 11, 1);
        Text(renderer, view, close, _bodyFont, 11, x, top + (20 - closeSize.Y) / 2, WithAlpha(Muted, 255 * fade));

        // The legend grows from the right edge so it needs no measurement pass ahead of drawing.
        var rightX = plan.X + plan.Width;
        (string Text, string Kind)[] entries =
        [
            ((string)Strings.LocalMap.LegendExit, "exit"),
            ((string)Strings.LocalMap.LegendTeammate, "mate"),
            ((string)Strings.LocalMap.LegendNpc, "npc"),
            ((string)Strings.LocalMap.LegendYou, "you")
        ];
        // Each entry is placed to the left of the one before, so the first entry (exit) ends up
        // rightmost and the last (you) leftmost.
        foreach (var (text, kind) in entries)
        {
            var textSize = renderer.MeasureText(text, _bodyFont, 11, 1);
            rightX -= textSize.X;
            Text(renderer, view, text, _bodyFont, 11, rightX, top + (20 - textSize.Y) / 2, WithAlpha(Muted, 255 * fade));
            rightX -= 14;
            var center = new Vector2(rightX + 5, top + 10);
            switch (kind)
            {
                // If the pointer or arrow texture is missing, the guard fails and no case matches,
                // so no icon is drawn. The space for it is still reserved.
                case "exit" when Globals.ContentManager.GetTexture(TextureType.Gui, "carte_environs_sortie.png") is { } pointer:
                    Core.Graphics.DrawGameTexture(pointer, new FloatRect(0, 0, pointer.Width, pointer.Height),
                        At(view, new FloatRect(center.X - 6, center.Y - 5, 12, 10.5f)), WithAlpha(Color.White, 255 * fade), null, GameBlendModes.None, null, 90);
                    break;
                case "mate":
                    Dot(renderer, view, center, 4, WithAlpha(Blue, 255 * fade));
                    break;
                case "npc":
                    Dot(renderer, view, center, 3, WithAlpha(White, 230 * fade));
                    break;
                case "you" when Globals.ContentManager.GetTexture(TextureType.Gui, "carte_environs_joueur.png") is { } arrow:
                    Core.Graphics.DrawGameTexture(arrow, new FloatRect(0, 0, arrow.Width, arrow.Height),
                        At(view, new FloatRect(center.X - 7, center.Y - 7, 14, 14)), WithAlpha(Color.White, 255 * fade));
                    break;
            }

            rightX -= 18;
        }
    }

    /// <summary>
    /// Shows the first binding of the local-map control that has a real key, with its modifier.
    /// </summary>
    private static string KeyName()
    {
        if (Core.Controls.Controls.ActiveControls?.TryGetMappingFor(Control.LocalMap, out var mapping) ?? false)
        {
            var binding = mapping!.Bindings.FirstOrDefault(candidate => candidate.Key != Keys.None);
            if (binding != null)
            {
                return Strings.Keys.FormatKeyName(binding.Modifier, binding.Key);
            }
        }

        // Falls back to a fixed label when the control has no usable binding.
        return "V";
    }

    /// <summary>
    /// Shifts an overlay rectangle by the view origin, because drawing happens in the current
    /// view's coordinates.
    /// </summary>
    private static FloatRect At(FloatRect view, FloatRect rect)
    {
        return new FloatRect(view.X + rect.X, view.Y + rect.Y, rect.Width, rect.Height);
    }

    /// <summary>
    /// Scales the colour's own alpha instead of replacing it. For example, Night (alpha 255) at 120
    /// * 0.5 gives 60. The result is clamped to 0..255.
    /// </summary>
    private static Color WithAlpha(Color color, float alpha)
    {
        return new Color((int)System.Math.Clamp(alpha * color.A / 255, 0, 255), color.R, color.G, color.B);
    }

    private static void Rect(GameRenderer renderer, FloatRect view, FloatRect rect, Color color)
    {
        Core.Graphics.DrawGameTexture(renderer.WhitePixel, new FloatRect(0, 0, 1, 1), At(view, rect), color);
    }

    /// <summary>
    /// Draws four 1-unit lines along the inside edges of the rectangle.
    /// </summary>
    private static void Frame(GameRenderer renderer, FloatRect view, FloatRect rect, Color color)
    {
        Rect(renderer, view, new FloatRect(rect.X, rect.Y, rect.Width, 1), color);
        Rect(renderer, view, new FloatRect(rect.X, rect.Y + rect.Height - 1, rect.Width, 1), color);
        Rect(renderer, view, new FloatRect(rect.X, rect.Y, 1, rect.Height), color);
        Rect(renderer, view, new FloatRect(rect.X + rect.Width - 1, rect.Y, 1, rect.Height), color);
    }

    /// <summary>
    /// Dashed outline of the current map's box, clipped to the viewport.
    /// </summary>
    private static void DashedRect(GameRenderer renderer, FloatRect view, FloatRect rect, FloatRect clip, Color color)
    {
        // Draws 5-unit dashes every 9 units along one edge, clipped to the view. An edge lying
        // outside the clip is skipped entirely.
        void Horizontal(float y)
        {
            if (y < clip.Y || y > clip.Y + clip.Height)
            {
                return;
            }

            for (var x = rect.X; x < rect.X + rect.Width; x += 9)
            {
                float start = MathF.Max(x, clip.X), end = MathF.Min(MathF.Min(x + 5, rect.X + rect.Width), clip.X + clip.Width);
                if (end > start)
                {
                    Rect(renderer, view, new FloatRect(MathF.Round(start), MathF.Round(y), MathF.Round(end - start), 1), color);
                }
            }
        }

        void Vertical(float x)
        {
            if (x < clip.X || x > clip.X + clip.Width)
            {
                return;
            }

            for (var y = rect.Y; y < rect.Y + rect.Height; y += 9)
            {
                float start = MathF.Max(y, clip.Y), end = MathF.Min(MathF.Min(y + 5, rect.Y + rect.Height), clip.Y + clip.Height);
                if (end > start)
                {
                    Rect(renderer, view, new FloatRect(MathF.Round(x), MathF.Round(start), 1, MathF.Round(end - start)), color);
                }
            }
        }

        Horizontal(rect.Y);
        // The bottom and right edges are drawn one unit inside, matching Frame.
        Horizontal(rect.Y + rect.Height - 1);
        Vertical(rect.X);
        Vertical(rect.X + rect.Width - 1);
    }

    /// <summary>
    /// Draws the pill texture scaled into a square of side 2 * radius. Without the texture, it
    /// draws a plain square.
    /// </summary>
    private static void Dot(GameRenderer renderer, FloatRect view, Vector2 center, float radius, Color color)
    {
        var texture = Globals.ContentManager.GetTexture(TextureType.Gui, "carte_environs_pastille.png");
        if (texture != null)
        {
            Core.Graphics.DrawGameTexture(texture, new FloatRect(0, 0, texture.Width, texture.Height),
                At(view, new FloatRect(center.X - radius, center.Y - radius, 2 * radius, 2 * radius)), color);
            return;
        }

        Rect(renderer, view, new FloatRect(center.X - radius, center.Y - radius, 2 * radius, 2 * radius), color);
    }

    /// <summary>
    /// Draws a nine-sliced GUI texture so its margins never distort.
    /// </summary>
    private static void NineSlice(GameRenderer renderer, FloatRect view, string textureName, FloatRect rect, int margin, Color color)
    {
        var texture = Globals.ContentManager.GetTexture(TextureType.Gui, textureName);
        if (texture == null)
        {
            Rect(renderer, view, rect, color);
            return;
        }

        // Destination corners shrink to half the shorter side when the rectangle is small. For
        // example, margin 9 on a 10-unit-high rect uses 5. The source corners still use the full
        // margin.
        var captured = System.Math.Min(margin, (int)System.Math.Min(rect.Width, rect.Height) / 2);
        var textureWidth = texture.Width;
        var textureHeight = texture.Height;
        float[] sourceX = [0, margin, textureWidth - margin, textureWidth];
        float[] sourceY = [0, margin, textureHeight - margin, textureHeight];
        float[] destinationX = [rect.X, rect.X + captured, rect.X + rect.Width - captured, rect.X + rect.Width];
        float[] destinationY = [rect.Y, rect.Y + captured, rect.Y + rect.Height - captured, rect.Y + rect.Height];
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                var width = destinationX[column + 1] - destinationX[column];
                var height = destinationY[row + 1] - destinationY[row];
                // Cells that collapse to zero or negative size are skipped, for example the middle
                // column when the corners fill the whole width.
                if (width <= 0 || height <= 0)
                {
                    continue;
                }

                Core.Graphics.DrawGameTexture(texture,
                    new FloatRect(sourceX[column], sourceY[row], sourceX[column + 1] - sourceX[column], sourceY[row + 1] - sourceY[row]),
                    At(view, new FloatRect(destinationX[column], destinationY[row], width, height)), color);
            }
        }
    }

    /// <summary>
    /// Draws a drop shadow one unit down and right at 70% of the text's alpha, then the text.
    /// Positions are rounded to whole units.
    /// </summary>
    private static void Text(GameRenderer renderer, FloatRect view, string text, IFont font, int size, float x, float y, Color color)
    {
        var viewport = new FloatRect(0, 0, renderer.ScreenWidth, renderer.ScreenHeight);
        renderer.DrawString(text, font, size, MathF.Round(x) + 1, MathF.Round(y) + 1, 1, WithAlpha(Color.Black, color.A * 0.7f), true, null, viewport);
        renderer.DrawString(text, font, size, MathF.Round(x), MathF.Round(y), 1, color, true, null, viewport);
    }

    /// <summary>
    /// Returns the overlap of two rectangles, or an empty rectangle when they only touch or do not
    /// overlap.
    /// </summary>
    private static FloatRect Intersect(FloatRect a, FloatRect b)
    {
        var x = MathF.Max(a.X, b.X);
        var y = MathF.Max(a.Y, b.Y);
        var right = MathF.Min(a.X + a.Width, b.X + b.Width);
        var bottom = MathF.Min(a.Y + a.Height, b.Y + b.Height);
        return right > x && bottom > y ? new FloatRect(x, y, right - x, bottom - y) : FloatRect.Empty;
    }

    /// <summary>
    /// The inset shrinks the rectangle on all sides, so a marker is counted inside only when that
    /// far from every edge. The bounds are inclusive.
    /// </summary>
    private static bool Contains(FloatRect rect, Vector2 point, float inset)
    {
        return point.X >= rect.X + inset && point.X <= rect.X + rect.Width - inset && point.Y >= rect.Y + inset && point.Y <= rect.Y + rect.Height - inset;
    }
}
