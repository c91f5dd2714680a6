/*
 * Draws a circular radar of the maps around the player into a fixed-size HUD panel, with markers,
 * a map-name ribbon, a clock strip and a players-online counter below it. Update places and shows
 * or hides the panel and refreshes the clock tooltip at most once a second. Render bails out
 * unless the player, their map and their grid cell are all known, then derives one world-to-panel
 * transform that puts the player's center at the disc's center. It passes that transform to each
 * drawing step in back-to-front order. The zoom level is a static field shared by every instance;
 * the two zoom hit areas change it and Render reads it to pick the tile size.
 */
using System.Numerics;
using Intersect.Client.Dungeons;
using Intersect.Client.Entities;
using Intersect.Client.Entities.Events;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.Events;
using Intersect.Framework.Core.GameObjects.Maps;

using Color = Intersect.Color;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;
using GwenRenderer = Intersect.Client.Framework.Gwen.Renderer.Base;
using GwenSkin = Intersect.Client.Framework.Gwen.Skin.Base;
using InputControl = Intersect.Client.Framework.Input.Control;
using IntersectRenderer = Intersect.Client.Framework.Gwen.Renderer.IntersectRenderer;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The radar of the HUD: the maps around the player drawn inside a disc, with the NPCs, the party members, the
/// dungeon entrances and the guided quest target, the player's marker and its facing, the map's name and zone,
/// the in-game clock and weather, the number of players online and two zoom buttons.
/// </summary>
public sealed class MiniMapPanel : Base
{
    public const int PanelWidth = 232;
    public const int PanelHeight = 320;

    // The clock strip and the players-online counter, below the disc.
    private const int ClockTop = 270;
    /// <summary>
    /// The counter ends at 304 + 16 = 320, the panel's bottom edge.
    /// </summary>
    private const int CounterTop = 304;
    private const int CounterHeight = 16;

    public const int ScreenMargin = 4;

    // The disc: its center and its radius, in panel pixels.
    private const int CenterX = PanelWidth / 2;
    /// <summary>
    /// With CenterX at 116, the disc spans x 22 to 210 and y 32 to 220.
    /// </summary>
    private const int CenterY = 126;
    private const int Radius = 94;
    /// <summary>
    /// Indexed by _zoom; at the default level 1 a tile is 8 px, so the 94 px radius covers just
    /// under 12 tiles.
    /// </summary>
    private static readonly int[] TileSizes = { 6, 8, 12 };   // px per tile, one per zoom level

    // The zoom buttons sit on a circle around the disc's center.
    private const int ButtonDistance = 106;
    /// <summary>
    /// At 106 px from the center, a 22 px button's inner edge is 95 px out, just past the disc's 94
    /// px radius.
    /// </summary>
    private const int ButtonSize = 22;

    // The ribbon holding the map's name.
    private const int RibbonLeft = 23;
    /// <summary>
    /// The ribbon and the clock hit area share this span, 23 to 209, 186 px wide.
    /// </summary>
    private const int RibbonRight = PanelWidth - RibbonLeft;
    private const int RibbonTop = 240;
    private const int RibbonHeight = 24;
    /// <summary>
    /// One full turn of the beam takes this long; Render turns the elapsed time modulo this period
    /// into degrees.
    /// </summary>
    private const long SweepMs = 4000;      // one turn of the radar beam

    /// <summary>
    /// Only the first 60% of each period shows the wave; the rest is a pause.
    /// </summary>
    private const long PulseMs = 2400;      // one wave around the player's marker
    /// <summary>
    /// Static, so the chosen zoom is shared by every instance and kept if the panel is rebuilt.
    /// </summary>
    private static int _zoom = 1;
    /// <summary>
    /// Starts at zero, so the first visible Update always builds the tooltip.
    /// </summary>
    private long _clockTipAt;         // next refresh of the clock's tooltip

    private static IFont _weatherFont;

    /// <summary>
    /// If the content manager or the font is missing this yields null, and the lookup is retried on
    /// the next access; callers fall back to GalvoriaHud.StrongFont.
    /// </summary>
    private static IFont WeatherFont
        => _weatherFont ??= Globals.ContentManager?.GetFont("poppinsmedium");

    private readonly ImagePanel _zoomOut;
    private readonly ImagePanel _zoomIn;
    private readonly ImagePanel _clock;   // hit area of the clock strip: tooltip and calendar
    /// <summary>
    /// Set from outside this panel; DrawPlayersOnline draws nothing while it is zero or negative.
    /// </summary>
    public static int JoueursEnLigne { get; set; }

    private static readonly Color White = new Color(255, 242, 242, 242);
    private static readonly Color Muted = new Color(255, 150, 160, 180);
    private static readonly Color NameColor = new Color(255, 246, 231, 207);
    private static readonly Color Night = new Color(255, 11, 14, 23);
    private static readonly Color Orange = new Color(255, 255, 122, 26);
    private static readonly Color Pulse = new Color(255, 255, 150, 60);
    private static readonly Color Gold = new Color(255, 255, 211, 106);
    private static readonly Color Blue = new Color(255, 120, 176, 255);
    private static readonly Color Safe = new Color(255, 111, 220, 152);
    private static readonly Color Pvp = new Color(255, 255, 110, 96);
    private static readonly Color WeatherColor = new Color(255, 201, 208, 222);

    public MiniMapPanel(Canvas canvas) : base(canvas, nameof(MiniMapPanel))
    {
        // The panel itself takes no mouse input; clicks go to the zoom hit areas and the clock
        // strip created below.
        MouseInputEnabled = false;
        SetSize(PanelWidth, PanelHeight);
        // Zoom out lowers the index, never below 0. At 0.75 of a half turn (135°, with y pointing
        // down) its center is about (41, 201), lower left of the disc.
        _zoomOut = ZoomButton("ZoomOut", 0.75f, () => _zoom = Math.Max(0, _zoom - 1));
        // Zoom in raises the index, never past the last entry. At 45° its center is about (191,
        // 201), lower right.
        _zoomIn = ZoomButton("ZoomIn", 0.25f, () => _zoom = Math.Min(TileSizes.Length - 1, _zoom + 1));

        _clock = new ImagePanel(this, "Clock") { TooltipFont = WeatherFont, TooltipFontSize = 9 };
        // A 186 × 28 strip starting at y 272, over the clock drawn by DrawClock.
        _clock.SetBounds(RibbonLeft, ClockTop + 2, RibbonRight - RibbonLeft, 28);
        _clock.Clicked += (_, _) => Interface.GameUi?.ToggleCalendarWindow();
    }

    /// <summary>
    /// A zoom button, placed on the circle around the disc's center at the given fraction of a half turn.
    /// </summary>
    private ImagePanel ZoomButton(string name, float turns, Action click)
    {
        // Angles follow screen axes, so a positive sine moves the button down.
        var radians = MathF.PI * turns;
        var center = new Vector2(CenterX, CenterY) + new Vector2(MathF.Cos(radians), MathF.Sin(radians)) * ButtonDistance;
        ImagePanel button = new(this, name);
        // Example for zoom in: center (190.95, 200.95) gives a top-left corner of (180, 190).
        button.SetBounds((int)MathF.Round(center.X - ButtonSize / 2f), (int)MathF.Round(center.Y - ButtonSize / 2f), ButtonSize, ButtonSize);
        button.Clicked += (_, _) => click();

        return button;
    }

    protected override bool ShouldClip => false;

    public void Update()
    {
        if (Parent is { } frame)
        {
            // The fallback position passed to the layout is the top-right corner of the parent,
            // ScreenMargin pixels in from the right and top edges.
            var piece = Disposition.Poser(Disposition.Piece.MiniCarte, PanelWidth, PanelHeight, frame.Width - PanelWidth - ScreenMargin, ScreenMargin, frame, true);
            SetPosition(piece.X, piece.Y);
        }

        // Hidden when there is no player, when the player's map is not known locally, or when the
        // layout hides the mini-map.
        var hide = Globals.Me == null || !MapInstance.TryGet(Globals.Me.MapId, out _) ||
                   Disposition.Masquee(Disposition.Piece.MiniCarte);

        IsHidden = hide;

        // The clock's tooltip is rebuilt once a second.
        var now = Timing.Global.Milliseconds;
        // Skipped while hidden, so the tooltip is rebuilt on the first Update after the panel
        // shows again.
        if (!hide && now >= _clockTipAt)
        {
            _clockTipAt = now + 1000;
            _clock.SetToolTipText(ClockTooltip());
        }
    }

    /// <summary>
    /// Builds sentences for the date, the weather and the calendar key, then joins them with ". "
    /// and adds a final period; three parts A, B, C give "A. B. C.".
    /// </summary>
    private static string ClockTooltip()
    {
        var date = Calendrier.Maintenant;
        var parts = new List<string>
        {
            Strings.Calendar.ClockDate.ToString(Calendrier.NomDuJour(date.JourDeSemaine), Calendrier.JourEtMois(date.Jour, date.Mois), date.Annee),
        };

        var weather = Meteo.NomTempsAffiche;
        var next = Meteo.NomSuivantAffiche;
        // The weather sentence is left out when the displayed weather name is empty; the forecast
        // form is used only when a following weather is also named.
        if (weather.Length > 0)
        {
            parts.Add(next.Length > 0
                ? Strings.Calendar.NextWeather.ToString(weather, next, Calendrier.DureeCourte(Meteo.SecondesAvantSuivant))
                : weather);
        }

        var key = DropdownPanel.KeyOf(InputControl.OpenCalendar);
        // With no key bound, the text is formatted with an empty key and any " ()" left behind is
        // removed.
        parts.Add(key == null
            ? Strings.Calendar.ClockClick.ToString(string.Empty).Replace(" ()", string.Empty)
            : Strings.Calendar.ClockClick.ToString(key));

        return string.Join(". ", parts) + ".";
    }

    protected override void Render(GwenSkin skin)
    {
        // The base skin is drawn first, so everything below is painted over it.
        base.Render(skin);

        var renderer = skin.Renderer;
        var me = Globals.Me;
        if (me == null || !MapInstance.TryGet(me.MapId, out var here))
        {
            return;
        }

        // The grid cell is needed later to find the nine surrounding maps; without it only the
        // base is drawn.
        var grid = Globals.MapGrid;
        if (grid == null || !Globals.GridMaps.TryGetValue(me.MapId, out var hereGrid))
        {
            return;
        }

        var now = Timing.Global.MillisecondsUtc;
        var tile = TileSizes[_zoom];
        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;
        var origin = me.Center;
        // Rounded so the map moves in whole pixels. Example: tile width 32, 8 px per tile, player
        // center x 320 gives 320 / 32 × 8 = 80, so offsetX = 116 − 80 = 36 and world x 320 lands
        // on the disc's center.
        var offsetX = MathF.Round(CenterX - origin.X / tileWidth * tile);
        var offsetY = MathF.Round(CenterY - origin.Y / tileHeight * tile);

        // Converts world pixels to panel pixels; each drawing step below uses this one transform,
        // so all markers stay aligned with the terrain.
        Vector2 ToScreen(float worldX, float worldY)
            => new(offsetX + worldX / tileWidth * tile, offsetY + worldY / tileHeight * tile);

        // Layers are drawn back to front: terrain, veil, sweep, characters, dungeons, objective,
        // player, then the radar frame over the markers and the widgets under it.
        DrawTerrain(renderer, here, grid, hereGrid, tile, ToScreen);
        Draw(renderer, "minicarte_voile.png", CenterX - Radius, CenterY - Radius, White);

        var sweep = GalvoriaHud.Texture("minicarte_balayage.png");
        if (sweep != null && renderer is IntersectRenderer rotating)
        {
            rotating.DrawColor = White;
            rotating.DrawTextureRotated(
                sweep, CenterX - Radius, CenterY - Radius, Radius * 2, Radius * 2, now % SweepMs * 360f / SweepMs
            );
        }

        DrawCharacters(renderer, me, grid, hereGrid, ToScreen);
        DessinerLesDonjons(renderer, grid, ToScreen, tileWidth, tileHeight);
        DrawObjective(renderer, ToScreen, origin, tileWidth, tileHeight);
        DrawPlayer(renderer, me, now);
        Draw(renderer, "minicarte_radar.png", 0, 0, White);
        DrawRibbon(renderer, here);
        DrawClock(renderer);
        DrawPlayersOnline(renderer);
        // Each glyph is dimmed when its button is already at the end of the zoom range.
        DrawButton(renderer, _zoomOut, "–", _zoom > 0);
        DrawButton(renderer, _zoomIn, "+", _zoom < TileSizes.Length - 1);
    }

    /// <summary>
    /// The nine maps around the player's, cut into the disc in bands of two rows; the player's own map gets a
    /// dashed outline.
    /// </summary>
    private static void DrawTerrain(
        GwenRenderer renderer,
        MapInstance here,
        Guid[,] grid,
        Point hereGrid,
        int tile,
        Func<float, float, Vector2> toScreen
    )
    {
        // The disc's bounding square, 22, 32, 188 × 188, used to drop maps that cannot show.
        var disc = new Rectangle(CenterX - Radius, CenterY - Radius, Radius * 2, Radius * 2);
        var maps = new List<(Rectangle Bounds, IGameTexture Texture, bool Here)>();
        // The 3 × 3 block of grid cells centered on the player's cell; cells outside the grid or
        // without a loaded map are skipped by MapAt.
        for (var gy = hereGrid.Y - 1; gy <= hereGrid.Y + 1; gy++)
        {
            for (var gx = hereGrid.X - 1; gx <= hereGrid.X + 1; gx++)
            {
                if (!MapAt(grid, gx, gy, out var map))
                {
                    continue;
                }

                var corner = toScreen(map.X, map.Y);
                var bounds = new Rectangle(
                    (int)corner.X,
                    (int)corner.Y,
                    Options.Instance.Map.MapWidth * tile,
                    Options.Instance.Map.MapHeight * tile
                );
                // Only the bounding square is tested here; the round clipping happens band by band
                // below.
                if (Rectangle.Intersect(bounds, disc).Width > 0)
                {
                    // The texture is requested at the current tile size, and the flag marks the
                    // player's own map for the outline.
                    maps.Add((bounds, LocalMap.MapTexture(map, tile), map == here));
                }
            }
        }

        var banded = renderer as IntersectRenderer;
        // Two-pixel bands from y 32 up to 218; each band is as wide as the circle at the band's
        // middle row.
        for (var y = CenterY - Radius; y < CenterY + Radius; y += 2)
        {
            var dy = y + 1 - CenterY;
            // Example: the first band has dy = −93, half = √(8836 − 8649) ≈ 13.7, so it covers x
            // 102 to 130, 28 px wide.
            var half = MathF.Sqrt(Radius * Radius - dy * dy);
            var left = (int)MathF.Floor(CenterX - half);
            var band = new Rectangle(left, y, (int)MathF.Ceiling(CenterX + half) - left, 2);
            // Every band is darkened first, so places without a map still show as a dark disc.
            Fill(renderer, band, Night);

            // Only IntersectRenderer can draw part of a texture into a band; other renderers get
            // the dark disc alone.
            if (banded == null)
            {
                continue;
            }

            foreach (var (bounds, texture, _) in maps)
            {
                var part = Rectangle.Intersect(band, bounds);
                if (texture == null || part.Width <= 0 || part.Height <= 0)
                {
                    continue;
                }

                banded.DrawColor = White;
                // Source and destination share width and height, so one texture pixel maps to one
                // panel pixel; the source offset is the band's position inside the map's
                // rectangle.
                banded.DrawTextureBand(
                    texture,
                    part.X - bounds.X,
                    part.Y - bounds.Y,
                    part.Width,
                    part.Height,
                    part.X,
                    part.Y,
                    part.Width,
                    part.Height
                );
            }
        }

        // Outlines are drawn after all bands, so no neighbor's terrain covers them.
        foreach (var (bounds, _, isHere) in maps)
        {
            if (isHere)
            {
                DashedRect(renderer, bounds, GalvoriaHud.WithAlpha(White, 0.35f));
            }
        }
    }

    /// <summary>
    /// Grid indices run [x, y]. The cell must lie inside the grid, hold a non-empty id and name a
    /// map that is known and loaded.
    /// </summary>
    private static bool MapAt(Guid[,] grid, int gx, int gy, out MapInstance map)
    {
        map = null;

        return gx >= 0 && gy >= 0 && gx < grid.GetLength(0) && gy < grid.GetLength(1) &&
               grid[gx, gy] != Guid.Empty && MapInstance.TryGet(grid[gx, gy], out map) && map.IsLoaded;
    }

    /// <summary>
    /// The named sprite events of the nearby maps, with their quest markers, then the party members.
    /// </summary>
    private static void DrawCharacters(
        GwenRenderer renderer,
        Player me,
        Guid[,] grid,
        Point hereGrid,
        Func<float, float, Vector2> toScreen
    )
    {
        var markers = GalvoriaHud.Texture("hud_quete_marques.png");
        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;
        // Quest markers are collected and drawn after every dot, so no dot covers a marker.
        var pending = new List<(Vector2 Position, int Column)>();

        for (var gy = hereGrid.Y - 1; gy <= hereGrid.Y + 1; gy++)
        {
            for (var gx = hereGrid.X - 1; gx <= hereGrid.X + 1; gx++)
            {
                if (!MapAt(grid, gx, gy, out var map))
                {
                    continue;
                }

                foreach (var entity in map.LocalEntities.Values)
                {
                    // Only live, drawable events with a sprite graphic and a non-blank name get a
                    // dot.
                    if (entity is not Event ev || ev.IsDisposed || !ev.ShouldDraw)
                    {
                        continue;
                    }

                    if (ev.Graphic?.Type != EventGraphicType.Sprite || string.IsNullOrWhiteSpace(ev.Name))
                    {
                        continue;
                    }

                    // The tile's center in world pixels, from the map's origin plus the event's
                    // tile position.
                    var position = toScreen(
                        map.X + ev.X * tileWidth + tileWidth / 2f,
                        map.Y + ev.Y * tileHeight + tileHeight / 2f
                    );
                    // The 5 px inset keeps the 3.5 px dot inside the disc.
                    if (!OnScreen(position, 5f))
                    {
                        continue;
                    }

                    Dot(renderer, position, 3.5f, Night);
                    Dot(renderer, position, 2.2f, White);
                    if (ev.QuestMarker != 0)
                    {
                        // Marker value 2 selects the right half of the marker sheet; any other
                        // non-zero value selects the left half.
                        pending.Add((position, ev.QuestMarker == 2 ? 1 : 0));
                    }
                }
            }
        }

        if (markers != null)
        {
            foreach (var (position, column) in pending)
            {
                // A 12 × 17 marker centered horizontally whose bottom sits 2 px above the point,
                // so it stands on the dot.
                GalvoriaHud.Draw(
                    renderer,
                    markers,
                    (int)MathF.Round(position.X - 6f),
                    (int)MathF.Round(position.Y - 19f),
                    12,
                    17,
                    White,
                    column * 0.5f,
                    0f,
                    (column + 1) * 0.5f,
                    1f
                );
            }
        }

        foreach (IPartyMember member in me.Party)
        {
            // The player is left out, as are members whose entity is not present in the local
            // entity table.
            if (member.Id == me.Id || !Globals.Entities.TryGetValue(member.Id, out var entity) || entity == null)
            {
                continue;
            }

            var position = toScreen(entity.Center.X, entity.Center.Y);
            if (OnScreen(position, 5f))
            {
                Dot(renderer, position, 4.5f, Night);
                Dot(renderer, position, 3.2f, Blue);
            }
        }
    }

    /// <summary>
    /// The entrances of the dungeons that have rooms and whose entrance map is in the grid.
    /// </summary>
    private static void DessinerLesDonjons(
        GwenRenderer renderer,
        Guid[,] grid,
        Func<float, float, Vector2> toScreen,
        int tileWidth,
        int tileHeight
    )
    {
        var icon = Dungeon.Icone;
        if (icon == null)
        {
            return;
        }

        // Dungeons without rooms, or whose entrance map is unknown or absent from the grid, are
        // skipped; the grid test scans every cell, but OnScreen limits the icons to those inside
        // the disc.
        foreach (var dungeon in DungeonDescriptor.Lookup.Values.OfType<DungeonDescriptor>())
        {
            if (dungeon.Rooms.Count == 0 || !MapInstance.TryGet(dungeon.EntranceMapId, out var entrance) ||
                !grid.Cast<Guid>().Contains(entrance.Id))
            {
                continue;
            }

            var position = toScreen(
                entrance.X + (dungeon.EntranceX + 0.5f) * tileWidth,
                entrance.Y + (dungeon.EntranceY + 0.5f) * tileHeight
            );
            // The 9 px inset matches the backing dot's radius, so the whole dot stays inside the
            // disc.
            if (!OnScreen(position, 9f))
            {
                continue;
            }

            Dot(renderer, position, 9f, Night);
            // A 14 × 14 icon centered on the entrance tile, over the dark dot.
            GalvoriaHud.Draw(
                renderer,
                icon,
                (int)MathF.Round(position.X - 7f),
                (int)MathF.Round(position.Y - 7f),
                14,
                14,
                White,
                0f,
                0f,
                1f,
                1f
            );
        }
    }

    /// <summary>
    /// The nearest target of the guided quest; pinned to the disc's edge when it lies outside.
    /// </summary>
    private static void DrawObjective(
        GwenRenderer renderer,
        Func<float, float, Vector2> toScreen,
        Vector2 origin,
        int tileWidth,
        int tileHeight
    )
    {
        var quest = QuestMarkers.GuidedQuest();
        var pin = GalvoriaHud.Texture("hud_quete_repere.png");
        // Nothing is drawn when no quest is guided or the pin texture is missing.
        if (quest == Guid.Empty || pin == null)
        {
            return;
        }

        var mapWidth = Options.Instance.Map.MapWidth * tileWidth;
        var mapHeight = Options.Instance.Map.MapHeight * tileHeight;
        Vector2? nearest = null;
        var best = float.MaxValue;
        foreach (var (questId, mapId, x, y) in Globals.QuestTargets)
        {
            if (questId != quest || !Globals.GridMaps.TryGetValue(mapId, out var cell))
            {
                continue;
            }

            // World position from the map's grid cell. Example: cell x 2, maps 32 tiles of 32 px
            // (1024 px), tile x 5 gives 2 × 1024 + 160 + 16 = 2224.
            var world = new Vector2(
                cell.X * mapWidth + x * tileWidth + tileWidth / 2f,
                cell.Y * mapHeight + y * tileHeight + tileHeight / 2f
            );
            var distance = Vector2.DistanceSquared(world, origin);
            // Squared distances are enough to rank targets; on a tie the first target found is
            // kept.
            if (distance < best)
            {
                best = distance;
                nearest = world;
            }
        }

        if (nearest is not { } target)
        {
            return;
        }

        var center = new Vector2(CenterX, CenterY);
        var screen = toScreen(target.X, target.Y);
        // A target farther than 80 px from the center is pinned 78 px out along its direction, so
        // the pin stays within the disc.
        if (!OnScreen(screen, 14f))
        {
            var direction = screen - center;
            screen = center + (direction.LengthSquared() > 0f ? Vector2.Normalize(direction) : Vector2.UnitY) * 78f;
        }

        // The pin is 14 × 17 with its top 14 px above the point, so the point sits 3 px above the
        // pin's bottom edge.
        GalvoriaHud.Draw(
            renderer,
            pin,
            (int)MathF.Round(screen.X - 7f),
            (int)MathF.Round(screen.Y - 17f + 3f),
            14,
            17,
            White,
            0f,
            0f,
            1f,
            1f
        );
    }

    /// <summary>
    /// The player's marker at the disc's center: a growing wave, a halo, and an arrow turned to the facing.
    /// </summary>
    private static void DrawPlayer(GwenRenderer renderer, Player me, long now)
    {
        // Phase runs from 0 to 1 over each period. Example: at phase 0.3 the wave is round(12 +
        // 13.2) = 25 px wide with alpha 0.55 × 0.5 = 0.275; it grows to about 38 px and fades to
        // nothing at phase 0.6.
        var phase = now % PulseMs / (float)PulseMs;
        if (phase < 0.6f)
        {
            var wave = GalvoriaHud.Texture("minicarte_onde.png");
            if (wave != null)
            {
                var size = (int)MathF.Round(12f + phase * 44f);
                GalvoriaHud.Draw(
                    renderer,
                    wave,
                    CenterX - size / 2,
                    CenterY - size / 2,
                    size,
                    size,
                    GalvoriaHud.WithAlpha(Pulse, 0.55f * (1f - phase / 0.6f)),
                    0f,
                    0f,
                    1f,
                    1f
                );
            }
        }

        var halo = Globals.ContentManager.GetTexture(TextureType.Misc, "ki_halo.png");
        if (halo != null)
        {
            GalvoriaHud.Draw(
                renderer,
                halo,
                CenterX - 12,
                CenterY - 12,
                24,
                24,
                GalvoriaHud.WithAlpha(Orange, 0.45f),
                0f,
                0f,
                1f,
                1f
            );
        }

        // Without the arrow texture or a renderer that can rotate, a plain orange dot marks the
        // player.
        var arrow = GalvoriaHud.Texture("carte_environs_joueur.png");
        if (arrow == null || renderer is not IntersectRenderer rotating)
        {
            Dot(renderer, new Vector2(CenterX, CenterY), 5f, Orange);

            return;
        }

        // Degrees clockwise from up in 45° steps; Up and any other value give 0°.
        var angle = me.DirectionFacing switch
        {
            Direction.UpRight => 45f,
            Direction.Right => 90f,
            Direction.DownRight => 135f,
            Direction.Down => 180f,
            Direction.DownLeft => 225f,
            Direction.Left => 270f,
            Direction.UpLeft => 315f,
            _ => 0f,
        };

        rotating.DrawColor = White;
        rotating.DrawTextureRotated(arrow, CenterX - 8, CenterY - 8, 16f, 16f, angle);
    }

    /// <summary>
    /// The map's name on the ribbon, and a dot telling whether the zone is safe.
    /// </summary>
    private static void DrawRibbon(GwenRenderer renderer, MapInstance here)
    {
        var trimmed = 0;
        // The name is fitted to 128 px, then centered in a 136 px box from x 39; the trim count is
        // not used.
        var name = GalvoriaHud.Fit(renderer, GalvoriaHud.StrongFont, 13, here.Name ?? string.Empty, 128, ref trimmed);
        GalvoriaHud.TextCenter(renderer, GalvoriaHud.StrongFont, 13, name, 39, RibbonTop, 136, RibbonHeight, NameColor, true);

        // Only a safe zone shows the green dot; every other zone type shows the red one.
        var safe = here.ZoneType == MapZone.Safe;
        // The dot sits at x 185, vertically centered on the ribbon at y 252.
        var dot = new Vector2(185f, RibbonTop + RibbonHeight / 2);
        Dot(renderer, dot, 5.5f, GalvoriaHud.WithAlpha(safe ? Safe : Pvp, 0.25f));
        Dot(renderer, dot, 3.2f, safe ? Safe : Pvp);
    }

    /// <summary>
    /// The clock strip: the lower part of the radar artwork, moved down, with the day or night icon, the hour
    /// and the current weather.
    /// </summary>
    private static void DrawClock(GwenRenderer renderer)
    {
        // The strip reuses the bottom of the radar artwork from texture row 236 and columns 18 to
        // 214, drawn 34 px lower at y 270; UVs are fractions of the texture's size.
        var frame = GalvoriaHud.Texture("minicarte_radar.png");
        if (frame == null)
        {
            return;
        }

        var shift = 34;
        GalvoriaHud.Draw(
            renderer,
            frame,
            18,
            236 + shift,
            196,
            frame.Height - 236,
            White,
            18f / frame.Width,
            236f / frame.Height,
            214f / frame.Width,
            1f
        );

        var top = RibbonTop + shift;
        // The row's middle is 286; the 16 px icons are centered on it.
        var middle = top + 12;
        GalvoriaHud.Draw(
            renderer,
            GalvoriaHud.Texture(Meteo.Nuit ? "meteo_lune.png" : "meteo_soleil.png"),
            36,
            middle - 8,
            16,
            16,
            White,
            0f,
            0f,
            1f,
            1f
        );

        var hour = Calendrier.TexteHeure(Meteo.HeureAffichee);
        var hourSize = GalvoriaHud.Measure(renderer, GalvoriaHud.StrongFont, 14, hour);
        GalvoriaHud.Text(renderer, GalvoriaHud.StrongFont, 14, hour, 58, middle - hourSize.Y / 2, White, true);

        var weather = Meteo.NomTempsAffiche;
        if (weather.Length == 0)
        {
            return;
        }

        // The weather icon starts at x 104 or 6 px after the hour, whichever is further right.
        // Example: a 30 px hour ends at 88, so the icon stays at 104.
        var iconX = Math.Max(104, 58 + hourSize.X + 6);
        GalvoriaHud.Draw(
            renderer,
            GalvoriaHud.Texture("meteo_" + Meteo.IconeTemps + ".png"),
            iconX,
            middle - 8,
            16,
            16,
            White,
            0f,
            0f,
            1f,
            1f
        );

        var font = WeatherFont ?? GalvoriaHud.StrongFont;
        // Text runs from the icon's end to x 203; with the icon at 104 that leaves 80 px.
        var room = 203 - (iconX + 19);
        var fontSize = 9;
        // The font shrinks from 9 to 8 at most; any remaining overflow is trimmed by Fit.
        while (fontSize > 8 && GalvoriaHud.SpacedWidth(renderer, font, fontSize, weather, 0) > room)
        {
            fontSize--;
        }

        var trimmed = 0;
        var text = GalvoriaHud.Fit(renderer, font, fontSize, weather, room, ref trimmed);
        var textSize = GalvoriaHud.Measure(renderer, font, fontSize, text);
        GalvoriaHud.Text(renderer, font, fontSize, text, iconX + 19, middle - textSize.Y / 2, WeatherColor, true);
    }

    /// <summary>
    /// The number of players online, centered under the clock.
    /// </summary>
    private static void DrawPlayersOnline(GwenRenderer renderer)
    {
        // Nothing is drawn, not even the background, while the count is zero or negative.
        if (JoueursEnLigne <= 0)
        {
            return;
        }

        var font = WeatherFont ?? GalvoriaHud.StrongFont;
        var amount = GalvoriaHud.Amount(JoueursEnLigne);
        // The singular label is used only for exactly one player.
        var label = (JoueursEnLigne == 1 ? Strings.Calendar.PlayerOnline : Strings.Calendar.PlayersOnline).ToString();
        var amountSize = GalvoriaHud.Measure(renderer, GalvoriaHud.StrongFont, 11, amount);
        var labelSize = GalvoriaHud.Measure(renderer, font, 8, label);
        // Row layout: dot, amount from 10 px, a 4 px gap, then the label. Example: amount 20 px
        // and label 50 px give a width of 84, left = 74, and a background from x 67, 98 px wide.
        var width = 10 + amountSize.X + 4 + labelSize.X;
        var left = (int)MathF.Round(CenterX - width / 2f);
        var middle = CounterTop + CounterHeight / 2;

        Fill(
            renderer,
            new Rectangle(left - 7, CounterTop, width + 14, CounterHeight),
            GalvoriaHud.WithAlpha(Night, 0.62f)
        );
        Dot(renderer, new Vector2(left + 3, middle), 5f, GalvoriaHud.WithAlpha(Safe, 0.25f));
        Dot(renderer, new Vector2(left + 3, middle), 2.8f, Safe);
        GalvoriaHud.Text(renderer, GalvoriaHud.StrongFont, 11, amount, left + 10, middle - amountSize.Y / 2, White, true);
        GalvoriaHud.Text(
            renderer,
            font,
            8,
            label,
            left + 10 + amountSize.X + 4,
            middle - labelSize.Y / 2,
            WeatherColor,
            true
        );
    }

    /// <summary>
    /// The button sprite has two halves: the left half when idle, the right half when hovered;
    /// hover counts only while the button is enabled.
    /// </summary>
    private static void DrawButton(GwenRenderer renderer, ImagePanel hit, string glyph, bool enabled)
    {
        var bounds = hit.Bounds;
        var hovered = enabled && hit.IsHovered;
        GalvoriaHud.Draw(
            renderer,
            GalvoriaHud.Texture("minicarte_bouton.png"),
            bounds.X,
            bounds.Y,
            ButtonSize,
            ButtonSize,
            White,
            hovered ? 0.5f : 0f,
            0f,
            hovered ? 1f : 0.5f,
            1f
        );
        GalvoriaHud.TextCenter(
            renderer,
            GalvoriaHud.StrongFont,
            13,
            glyph,
            bounds.X,
            bounds.Y - 1,
            bounds.Width,
            bounds.Height,
            enabled ? White : Muted,
            true
        );
    }

    /// <summary>
    /// True when the point lies within Radius − inset of the disc's center; with inset 5 that is 89
    /// px.
    /// </summary>
    private static bool OnScreen(Vector2 point, float inset)
        => Vector2.DistanceSquared(point, new Vector2(CenterX, CenterY)) <= (Radius - inset) * (Radius - inset);

    private static void Draw(GwenRenderer renderer, string texture, int x, int y, Color color)
        => GalvoriaHud.Draw(renderer, GalvoriaHud.Texture(texture), x, y, color);

    private static void Fill(GwenRenderer renderer, Rectangle rect, Color color)
    {
        // Empty rectangles and fully transparent colors are skipped without touching the
        // renderer's color.
        if (rect.Width <= 0 || rect.Height <= 0 || color.A <= 0)
        {
            return;
        }

        renderer.DrawColor = color;
        renderer.DrawFilledRect(rect);
    }

    private static void Dot(GwenRenderer renderer, Vector2 center, float radius, Color color)
    {
        // The diameter is rounded to whole pixels; a 3.5 px radius gives a 7 px square.
        var size = (int)MathF.Round(radius * 2f);
        var rect = new Rectangle(
            (int)MathF.Round(center.X - size / 2f),
            (int)MathF.Round(center.Y - size / 2f),
            size,
            size
        );

        var texture = GalvoriaHud.Texture("carte_environs_pastille.png");
        if (texture != null)
        {
            GalvoriaHud.Draw(renderer, texture, rect.X, rect.Y, rect.Width, rect.Height, color, 0f, 0f, 1f, 1f);

            return;
        }

        // Without the round dot texture, the dot falls back to a filled square of the same size.
        Fill(renderer, rect, color);
    }

    /// <summary>
    /// A dashed outline, only the dashes that fall inside the disc.
    /// </summary>
    private static void DashedRect(GwenRenderer renderer, Rectangle rect, Color color)
    {
        // Each dash is drawn only if its middle lies at least 3 px inside the disc's edge.
        void Segment(int x, int y, int width, int height)
        {
            if (OnScreen(new Vector2(x + width / 2f, y + height / 2f), 3f))
            {
                Fill(renderer, new Rectangle(x, y, width, height), color);
            }
        }

        // Dashes are 4 px long every 7 px, leaving 3 px gaps; the last dash is cut to the
        // rectangle's end.
        for (var x = rect.X; x < rect.Right; x += 7)
        {
            Segment(x, rect.Y, Math.Min(4, rect.Right - x), 1);
            Segment(x, rect.Bottom - 1, Math.Min(4, rect.Right - x), 1);
        }

        for (var y = rect.Y; y < rect.Bottom; y += 7)
        {
            Segment(rect.X, y, 1, Math.Min(4, rect.Bottom - y));
            Segment(rect.Right - 1, y, 1, Math.Min(4, rect.Bottom - y));
        }
    }
}
