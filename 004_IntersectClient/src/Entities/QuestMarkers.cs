using System.Numerics;
using Intersect.Client.Core;
using Intersect.Client.Entities.Events;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Maps;
using Intersect.GameObjects;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Events;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Mapping.Tilesets;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Framework.Core.GameObjects.Quests;
using Intersect.Models;

namespace Intersect.Client.Entities;

/// <summary>
/// Repères de quête du client : les îlots au-dessus des événements qui proposent ou reçoivent
/// une quête, puis le repère de l'objectif suivi, ou une flèche au bord de l'écran quand il est hors de vue.
/// </summary>
public static class QuestMarkers
{
    /// <summary>
    /// Or des repères de quête.
    /// </summary>
    public static readonly Color Gold = new(255, 245, 190, 90);


    // Le badge de direction, une cellule carrée de la planche de flèches.
    private const int BadgeSize = 32;
    private const int Directions = 16;
    private const int EdgeMargin = 30; // de la flèche aux bords de l'écran.

    // Le titre de la quête, dans un bandeau semi-transparent.
    private const int LabelGap = 16;   // écart entre le centre du badge et le bandeau.
    private const int LabelPaddingX = 5;
    private const int LabelPaddingY = 2;
    private const int NameFontSize = 11;
    private const int DistanceFontSize = 9;

    // Le glyphe d'un îlot au-dessus d'un événement.
    private const int GlyphWidth = 24;
    private const int GlyphHeight = 34;

    // Le glyphe d'objectif => le cadrage d'un point au-dessus d'une cible visible.
    private const int PinWidth = 22;
    private const int PinHeight = 26;

    // Le repère « ça bouge un peu » => translation sinusoïdale.
    private const float BobPixels = 2;
    private const float BobPeriodMs = 1200;

    private static IFont? _nameFont;
    private static IFont? _smallFont;

    /// <summary>
    /// Dessine les repères de quête : les îlots au-dessus des événements concernés,
    /// puis le repère de l'objectif, dans le monde.
    /// </summary>
    public static void Draw()
    {
        var renderer = Graphics.Renderer;
        if (renderer == null || Globals.Me is not { } me || me.MapInstance == null)
        {
            return;
        }

        // Fonts are cached once found. While either one is missing, the lookup runs again on the
        // next frame and nothing is drawn.
        _nameFont ??= Globals.ContentManager.GetFont("sairanom") ??
                      Globals.ContentManager.GetFont("rajdhanibold");
        _smallFont ??= Globals.ContentManager.GetFont("chakrapetch");
        if (_nameFont == null || _smallFont == null)
        {
            return;
        }

        // Zoom is kept at 0.25 or more, so one screen pixel is at most 4 world units.
        var zoom = MathF.Max(0.25f, Graphics.WorldScale);
        var pixel = 1f / zoom;

        // La flottaison douce des repères, en pixels d'écran.
        var bob = MathF.Sin(Intersect.Framework.Core.Timing.Global.Milliseconds / BobPeriodMs * MathF.PI * 2) * BobPixels * pixel;

        // Les îlots au-dessus des événements, puis l'objectif.
        var marked = DrawEventMarkers(renderer, pixel, zoom, bob);
        DrawObjective(renderer, me, pixel, zoom, bob, marked);
    }

    // L'îlot au-dessus d'un événement qui porte un repère de quête : un point d'exclamation quand
    // l'événement propose une quête, un point d'interrogation quand il en reçoit le rendu.
    // Retourne les tuiles marquées, pour que le marqueur d'objectif n'y double pas un repère.
    private static HashSet<(Guid MapId, int X, int Y)> DrawEventMarkers(GameRenderer renderer, float pixel, float zoom, float bob)
    {
        var marked = new HashSet<(Guid MapId, int X, int Y)>();
        var texture = Globals.ContentManager.GetTexture(
            TextureType.Gui,
            "hud_quete_marques.png"
        );
        if (texture == null)
        {
            return marked;
        }

        var worldView = Graphics.CurrentView;
        var viewport = Graphics.WorldViewport;
        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;
        foreach (var map in MapInstance.Lookup.Values.OfType<MapInstance>())
        {
            if (!Globals.GridMaps.ContainsKey(map.Id))
            {
                continue;
            }

            foreach (var entity in map.LocalEntities.Values)
            {
                if (entity is not Event evt || evt.QuestMarker == 0 || evt.IsDisposed || !evt.ShouldDraw)
                {
                    continue;
                }

                // The key uses truncated tile coordinates in the same (map, x, y) form as quest
                // targets, so the objective can detect a tile already marked. Tiles are recorded
                // even when the glyph is culled off screen below.
                marked.Add((map.Id, (int)evt.X, (int)evt.Y));

                // Un événement à sprite porte l'îlot au-dessus de sa tête (ou de son nom affiché),
                // un événement sans sprite le porte au-dessus de l'objet posé sur sa tuile.
                var barge = evt.Graphic?.Type == EventGraphicType.Sprite && evt.Texture != null;
                float cx, top;
                if (barge)
                {
                    cx = evt.Center.X;

                    // Le nom n'est affiché qu'au survol, sur la cible, ou tout près du joueur.
                    var showsName = !evt.HideName &&
                                    !string.IsNullOrWhiteSpace(evt.Name) &&
                                    Globals.Me is { } me &&
                                    (evt.IsHovered ||
                                        me.TargetId == evt.Id ||
                                            MathF.Max(
                                                MathF.Abs(evt.Center.X - me.Center.X) / tileWidth,
                                                MathF.Abs(evt.Center.Y - me.Center.Y) / tileHeight
                                            ) <=
                                                2.5f);
                    top = showsName
                        ? evt.GetLabelLocation(LabelType.Name) - 14 * pixel
                        : evt.GetTop() - 2 * pixel;
                }
                else
                {
                    // map.X and map.Y are world-pixel offsets of the map. This centres the glyph
                    // on the event's tile.
                    cx = map.X + evt.X * tileWidth + tileWidth / 2f;
                    var fixture = ObjectAbove(map, evt.X, evt.Y, tileWidth, tileHeight);
                    // Raises the top by the number of tiles the object extends upward, then lowers
                    // it by the transparent margin of the object's top tile.
                    top = map.Y + (evt.Y - fixture.Above) * tileHeight + fixture.Lift - 2;
                }

                // Glyph size in world units: the art size times one screen pixel, the marker
                // reduction setting and a fixed 1.3 factor.
                var width = GlyphWidth * pixel * Graphics.ReductionDesReperes * 1.3f;
                var height = GlyphHeight * pixel * Graphics.ReductionDesReperes * 1.3f;
                var left = Snap(cx - width / 2, worldView.X, zoom);
                var markerTop = Snap(top - height + bob, worldView.Y, zoom);
                // Skips glyphs whose box lies fully outside the world viewport; the glow is not
                // drawn for them either.
                if (left + width < viewport.X || left > viewport.X + viewport.Width ||
                    markerTop + height < viewport.Y || markerTop > viewport.Y + viewport.Height)
                {
                    continue;
                }

                // Le halo derrière l'îlot et la flaque de lumière au sol.
                var glow = Globals.ContentManager.GetTexture(TextureType.Misc, "ki_halo.png");
                if (glow != null)
                {
                    // Le pouls : un battement lent au lieu d'une constante.
                    var pulse = 0.5f + 0.5f * MathF.Sin(Intersect.Framework.Core.Timing.Global.Milliseconds / BobPeriodMs * MathF.PI * 2);
                    var source = new FloatRect(0, 0, glow.Width, glow.Height);
                    var planDiam = height * (0.95f + 0.2f * pulse);
                    Graphics.DrawGameTexture(
                        glow,
                        source,
                        new FloatRect(cx - planDiam, markerTop + height / 2 - planDiam, planDiam * 2, planDiam * 2),
                        new Color((int)(120 + 70 * pulse), Gold.R, Gold.G, Gold.B),
                        null,
                        GameBlendModes.None,
                        null,
                        0,
                        false
                    );

                    // The floor glow sits three quarters of the way down the event's tile, is 1.5
                    // to 1.75 tiles wide and 0.6 tile tall.
                    var panelBottom = map.Y + evt.Y * tileHeight + tileHeight * 0.75f;
                    var panelWidth = tileWidth * (1.5f + 0.25f * pulse);
                    var panelHeight = tileHeight * 0.6f;
                    Graphics.DrawGameTexture(
                        glow,
                        source,
                        new FloatRect(cx - panelWidth / 2, panelBottom - panelHeight / 2, panelWidth, panelHeight),
                        new Color((int)(110 + 60 * pulse), Gold.R, Gold.G, Gold.B),
                        null,
                        GameBlendModes.None,
                        null,
                        0,
                        false
                    );
                }

                // Only a value of 2 selects the second cell. Any other non-zero value draws the
                // exclamation cell.
                var column = evt.QuestMarker == 2 ? 1 : 0; // 1 => point d'interrogation, 0 => point d'exclamation.
                Graphics.DrawGameTexture(
                    texture,
                    new FloatRect(column * GlyphWidth, 0, GlyphWidth, GlyphHeight),
                    new FloatRect(left, markerTop, width, height),
                    Color.White,
                    null,
                    GameBlendModes.Add
                );
            }
        }

        return marked;
    }

    // Les monstres visibles à l'écran que l'étape en cours de la quête demande de tuer.
    private static List<Entity> MonstresVises(Guid questId)
    {
        var copies = new List<Entity>();
        if (Globals.Me is not { } me ||
            !me.QuestProgress.TryGetValue(questId, out var progress) ||
            progress.TaskId == Guid.Empty ||
            DatabaseObject<QuestDescriptor>.Get(questId) is not { } quest ||
            quest.Tasks.FirstOrDefault(t => t.Id == progress.TaskId) is not { Objective: QuestObjective.KillNpcs } task)
        {
            return copies;
        }

        var name = DatabaseObject<NPCDescriptor>.GetName(task.TargetId);
        if (string.IsNullOrWhiteSpace(name))
        {
            return copies;
        }

        // L'espèce peut s'afficher sous une autre traduction ; on accepte les deux.
        var displayed = Traduction.Contenu(name);
        var view = Graphics.WorldViewport;
        foreach (var entity in Globals.Entities.Values)
        {
            // && binds tighter than ||, so an entity is rejected on name only when it matches
            // neither the raw nor the displayed name.
            if (entity is null or Player or Event ||
                entity.IsDisposed ||
                entity.IsDying ||
                !entity.ShouldDraw ||
                !string.Equals(entity.Name, name, StringComparison.Ordinal) &&
                !string.Equals(entity.Name, displayed, StringComparison.Ordinal))
            {
                continue;
            }

            var center = entity.Center;
            // A strict comparison: a monster centred exactly on a viewport edge is left out.
            if (center.X <= view.X || center.X >= view.X + view.Width || center.Y <= view.Y || center.Y >= view.Y + view.Height)
            {
                continue;
            }

            copies.Add(entity);
        }

        return copies;
    }

    /// <summary>
    /// La quête guidée : celle suivie, sinon la quête principale, sinon la première épinglée,
    /// pourvu qu'elle ait une cible sur une carte chargée.
    /// </summary>
    internal static Guid GuidedQuest()
    {
        if (Globals.QuestTargets.Count == 0)
        {
            return Guid.Empty;
        }

        var followed = TrackedQuests.Followed;
        if (followed != Guid.Empty && Globals.QuestTargets.Any(t => t.Item1 == followed && Globals.GridMaps.ContainsKey(t.Item2)))
        {
            return followed;
        }

        var story = Globals.StoryQuestId;
        if (story != Guid.Empty && Globals.QuestTargets.Any(t => t.Item1 == story && Globals.GridMaps.ContainsKey(t.Item2)))
        {
            return story;
        }

        foreach (var questId in TrackedQuests.Pinned)
        {
            if (Globals.QuestTargets.Any(t => t.Item1 == questId && Globals.GridMaps.ContainsKey(t.Item2)))
            {
                return questId;
            }
        }

        // À défaut de toute épingle, on se rabat sur la première cible chargée.
        return Globals.QuestTargets.FirstOrDefault(t => Globals.GridMaps.ContainsKey(t.Item2)).Item1;
    }


    /// <summary>
    /// Distance, en tuiles, entre le joueur et la cible la plus proche de la quête (-1 sans cible).
    /// </summary>
    internal static int TilesToTarget(Guid questId)
    {
        if (Globals.Me is not { } me)
        {
            return -1;
        }

        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;
        var mapWidth = Options.Instance.Map.MapWidth * tileWidth;
        var mapHeight = Options.Instance.Map.MapHeight * tileHeight;
        var here = me.Center;
        var best = -1;
        foreach (var (quest, map, tileX, tileY) in Globals.QuestTargets)
        {
            if (quest != questId || !Globals.GridMaps.TryGetValue(map, out var grid))
            {
                continue;
            }

            // Grid coordinates times map size in pixels place each loaded map in one world plane,
            // centred on the target tile.
            var worldX = grid.X * mapWidth + tileX * tileWidth + tileWidth / 2f;
            var worldY = grid.Y * mapHeight + tileY * tileHeight + tileHeight / 2f;
            // Chebyshev distance, truncated to whole tiles. For example, offsets of 5.9 tiles
            // across and 3 tiles down give 5.
            var tiles = (int)MathF.Max(MathF.Abs(worldX - here.X) / tileWidth, MathF.Abs(worldY - here.Y) / tileHeight);
            if (best < 0 || tiles < best)
            {
                best = tiles;
            }
        }

        return best;
    }

    /// <summary>
    /// La cible est déplacée pour que le repère (sa boîte) reste hors de l'interface :
    /// on gravite depuis le départ jusqu'à trouver une place libre.
    /// </summary>
    internal static Vector2 HorsDeLInterface(Vector2 depart, FloatRect viewport, float pixel, Func<Vector2, FloatRect> boite)
    {
        if (!Interface.Interface.HasInGameUI)
        {
            return depart;
        }

        // Fills the shared ZonesEcran list. All four work lists are static and reused, so this
        // method must not run twice at once or nested.
        Interface.Interface.GameUi.ZonesDeLInterface(ZonesEcran);
        if (ZonesEcran.Count == 0)
        {
            return depart;
        }

        Obstacles.Clear();
        var marge = 6 * pixel;
        foreach (var rect in ZonesEcran)
        {
            // Interface zones come in screen pixels. They are turned into world units with pixel
            // and the viewport origin, then grown by a 6-screen-pixel margin on every side.
            Obstacles.Add(new FloatRect(viewport.X + rect.X * pixel - marge, viewport.Y + rect.Y * pixel - marge, rect.Width * pixel + 2 * marge, rect.Height * pixel + 2 * marge));
        }

        var bord = EdgeMargin * pixel;
        // The bounds are widened by 0.01 so that the start, which sits exactly on the edge inset,
        // is not rejected by float rounding.
        var gauche = viewport.X + bord - 0.01f;
        var droite = viewport.X + viewport.Width - bord + 0.01f;
        var haut = viewport.Y + bord - 0.01f;
        var bas = viewport.Y + viewport.Height - bord + 0.01f;
        void Essayer(Vector2 place)
        {
            if (place.X < gauche || place.X > droite || place.Y < haut || place.Y > bas)
            {
                return;
            }

            foreach (var vu in Vus)
            {
                // Positions closer than half a screen pixel count as already seen, so the same
                // spot is not queued twice.
                if (Vector2.DistanceSquared(vu, place) < pixel * pixel / 4)
                {
                    return;
                }
            }

            Vus.Add(place);
            Ouverts.Add(place);
        }

        Ouverts.Clear();
        Vus.Clear();
        Ouverts.Add(depart);
        Vus.Add(depart);
        // Best-first search: it always expands the open position closest to the start and stops
        // after 48 tries. If every try still overlaps a panel, the unmoved start is returned.
        for (var essais = 0; essais < 48 && Ouverts.Count > 0; essais++)
        {
            var meilleur = 0;
            var distance = float.MaxValue;
            for (var i = 0; i < Ouverts.Count; i++)
            {
                var d = Vector2.DistanceSquared(Ouverts[i], depart);
                if (d < distance)
                {
                    distance = d;
                    meilleur = i;
                }
            }

            var position = Ouverts[meilleur];
            Ouverts.RemoveAt(meilleur);
            var boiteEssai = boite(position);
            FloatRect? touche = null;
            foreach (var rect in Obstacles)
            {
                if (boiteEssai.X < rect.X + rect.Width && boiteEssai.X + boiteEssai.Width > rect.X &&
                    boiteEssai.Y < rect.Y + rect.Height && boiteEssai.Y + boiteEssai.Height > rect.Y)
                {
                    touche = rect;
                    break;
                }
            }

            if (touche is not { } obstacle)
            {
                return position;
            }

            // Each candidate shifts the box just past one side of the overlapping obstacle, plus
            // one pixel so it no longer touches. Only one axis moves per candidate.
            Essayer(new Vector2(position.X - (boiteEssai.X + boiteEssai.Width - obstacle.X) - pixel, position.Y));
            Essayer(new Vector2(position.X + (obstacle.X + obstacle.Width - boiteEssai.X) + pixel, position.Y));
            Essayer(new Vector2(position.X, position.Y - (boiteEssai.Y + boiteEssai.Height - obstacle.Y) - pixel));
            Essayer(new Vector2(position.X, position.Y + (obstacle.Y + obstacle.Height - boiteEssai.Y) + pixel));
        }

        return depart;
    }

    // L'objectif de la quête guidée : un repère au-dessus de la cible la plus proche quand elle est
    // à l'écran (ou au-dessus de chaque monstre visé), sinon une flèche au bord de l'écran.
    private static void DrawObjective(
        GameRenderer renderer,
        Player me,
        float pixel,
        float zoom,
        float bob,
        HashSet<(Guid MapId, int X, int Y)> marked
    )
    {
        var questId = GuidedQuest();
        if (questId == Guid.Empty)
        {
            return;
        }

        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;
        var mapWidth = Options.Instance.Map.MapWidth * tileWidth;
        var mapHeight = Options.Instance.Map.MapHeight * tileHeight;
        var here = me.Center;
        (Guid MapId, int X, int Y)? target = null;
        var target_vec = Vector2.Zero;
        var best = float.MaxValue;
        foreach (var (quest, map, x, y) in Globals.QuestTargets)
        {
            if (quest != questId || !Globals.GridMaps.TryGetValue(map, out var grid))
            {
                continue;
            }

            var position = new Vector2(grid.X * mapWidth + x * tileWidth + tileWidth / 2f, grid.Y * mapHeight + y * tileHeight + tileHeight / 2f);
            var distance = Vector2.DistanceSquared(position, here);
            // Strict comparison, so among equally distant targets the first one listed is kept.
            if (distance >= best)
            {
                continue;
            }

            best = distance;
            target = (map, x, y);
            target_vec = position;
        }

        if (target is not { } pin)
        {
            return;
        }

        var view = Graphics.CurrentView;
        var viewport = Graphics.WorldViewport;
        var inView = target_vec.X > viewport.X && target_vec.X < viewport.X + viewport.Width &&
                     target_vec.Y > viewport.Y && target_vec.Y < viewport.Y + viewport.Height;

        var monsters = MonstresVises(questId);

        if (inView || monsters.Count > 0)
        {
            // Une cible déjà portée par l'îlot d'un événement n'est pas marquée deux fois.
            if (monsters.Count == 0 && marked.Contains(pin))
            {
                return;
            }

            var texture = Globals.ContentManager.GetTexture(TextureType.Gui, "hud_quete_repere.png");
            if (texture == null)
            {
                return;
            }

            // Un repère au-dessus de chaque monstre visé.
            if (monsters is { Count: > 0 } alive)
            {
                var width = PinWidth * pixel;
                var height = PinHeight * pixel;
                foreach (var monster in alive)
                {
                    Graphics.DrawGameTexture(
                        texture,
                        new FloatRect(0, 0, PinWidth, PinHeight),
                        new FloatRect(
                            Snap(monster.Center.X - width / 2, view.X, zoom),
                            Snap(monster.GetTop() - height - 2 * pixel + bob, view.Y, zoom),
                            width,
                            height
                        ),
                        Color.White,
                        null,
                        GameBlendModes.Add
                    );
                }

                return;
            }

            var x = PinWidth * pixel;
            var y = PinHeight * pixel;
            Graphics.DrawGameTexture(
                texture,
                new FloatRect(0, 0, PinWidth, PinHeight),
                new FloatRect(
                    Snap(target_vec.X - x / 2, view.X, zoom),
                    Snap(target_vec.Y - tileHeight / 2f - y + bob, view.Y, zoom),
                    x,
                    y
                ),
                Color.White,
                null,
                GameBlendModes.Add
            );

            return;
        }

        var arrows = Globals.ContentManager.GetTexture(TextureType.Gui, "hud_quete_fleches.png");
        if (arrows == null)
        {
            return;
        }

        // La flèche se place sur le bord de la vue, dans la direction de la cible.
        var center = new Vector2(viewport.X + viewport.Width / 2, viewport.Y + viewport.Height / 2);
        var halfWidth = viewport.Width / 2 - EdgeMargin * pixel;
        var halfHeight = viewport.Height / 2 - EdgeMargin * pixel;
        // When the viewport is no larger than twice the edge margin, there is no room for the
        // arrow.
        if (halfWidth <= 0 || halfHeight <= 0)
        {
            return;
        }

        var direction = target_vec - center;
        // A target at the very centre of the view has no direction to point to.
        if (direction.LengthSquared() < 1)
        {
            return;
        }

        // Picks the smallest factor that takes the direction to the inner rectangle's edge. For
        // example, with halfWidth 370, halfHeight 250 and direction (740, 100), the factors are
        // 0.5 and 2.5, so the badge lands at x + 370 on the side edge.
        var scale = MathF.Min(
            direction.X == 0 ? float.MaxValue : halfWidth / MathF.Abs(direction.X),
            direction.Y == 0 ? float.MaxValue : halfHeight / MathF.Abs(direction.Y)
        );

        // Une annonce au bord haut de l'écran masquerait la flèche qui s'y pose : on ne la dessine pas.
        var clearsAnnouncement = direction.Y < 0 &&
                                 MathF.Abs(direction.X) * halfHeight < MathF.Abs(direction.Y) * halfWidth;
        if (clearsAnnouncement && Interface.Interface.HasInGameUI && Interface.Interface.GameUi.IsAnnouncementShowing)
        {
            return;
        }

        var winkie = Vector2.Normalize(direction);

        // La cellule de la planche de flèches la plus proche de la direction, parmi seize.
        var angle = MathF.Atan2(direction.Y, direction.X);
        // Divides the angle into sixteen steps of π/8, rounds to the nearest one, then takes the
        // modulo twice so negative angles wrap into 0..15. For example, straight up is −π/2, which
        // gives −4, then 12.
        var octant = ((int)MathF.Round(angle / (MathF.PI / (Directions / 2))) % Directions + Directions) % Directions;

        var tiles = (int)MathF.Max(MathF.Abs(target_vec.X - here.X) / tileWidth, MathF.Abs(target_vec.Y - here.Y) / tileHeight);

        // An unknown quest shows an empty name, but the distance label is still drawn.
        var name = DatabaseObject<QuestDescriptor>.Get(questId)?.Name ?? string.Empty;
        var tilesText = Strings.Parties.Tiles.ToString(tiles);
        var nameSize = renderer.MeasureText(name, _nameFont!, NameFontSize, pixel);
        var tilesSize = renderer.MeasureText(tilesText, _smallFont!, DistanceFontSize, pixel);
        var gap = 6 * pixel;
        var labelWidth = nameSize.X + gap + tilesSize.X + 2 * LabelPaddingX * pixel;
        var labelHeight = MathF.Max(nameSize.Y, tilesSize.Y) + 2 * LabelPaddingY * pixel;
        // This is the same test, inverted. A tie counts as a side edge, so the label then goes
        // beside the badge rather than above or below it.
        var onSide = MathF.Abs(direction.X) * halfHeight >= MathF.Abs(direction.Y) * halfWidth;

        // Le badge et son bandeau sont écartés des zones de l'interface.
        var center2 = HorsDeLInterface(
            center + direction * scale,
            viewport,
            pixel,
            Boite
        ) + winkie * bob;

        // BadgeSize / 2 is integer division, giving 16, before it is scaled to world units.
        var x2 = Snap(center2.X - BadgeSize / 2 * pixel, view.X, zoom);
        var y2 = Snap(center2.Y - BadgeSize / 2 * pixel, view.Y, zoom);
        Graphics.DrawGameTexture(
            arrows,
            new FloatRect(octant * BadgeSize, 0, BadgeSize, BadgeSize),
            new FloatRect(x2, y2, BadgeSize * pixel, BadgeSize * pixel),
            Color.White,
            null,
            GameBlendModes.Add
        );

        // Le titre de la quête et la distance dans un bandeau sans cadre, décalé hors du badge et tenu dans la vue.
        var labelPosition = LabelPosition(center2);
        var labelX = Snap(labelPosition.X, view.X, zoom);
        var labelY = Snap(labelPosition.Y, view.Y, zoom);
        // Le bandeau : un aplat sombre et un liseré or au bord gauche.
        Graphics.DrawGameTexture(
            renderer.WhitePixel,
            new FloatRect(0, 0, 1, 1),
            new FloatRect(labelX, labelY, labelWidth, labelHeight),
            BandColor,
            null,
            GameBlendModes.Add
        );
        Graphics.DrawGameTexture(
            renderer.WhitePixel,
            new FloatRect(0, 0, 1, 1),
            new FloatRect(labelX, labelY, 2 * pixel, labelHeight),
            Gold,
            null,
            GameBlendModes.Add
        );
        var textX = labelX + LabelPaddingX * pixel;
        DrawText(renderer, name, _nameFont!, NameFontSize, textX, Snap(labelY + (labelHeight - nameSize.Y) / 2, view.Y, zoom), pixel, Gold);
        DrawText(renderer, tilesText, _smallFont!, DistanceFontSize, Snap(textX + nameSize.X + gap, view.X, zoom), Snap(labelY + (labelHeight - tilesSize.Y) / 2, view.Y, zoom), pixel, DistanceColor);

        // La position du bandeau pour un badge centré sur l'insigne, tenue dans la vue.
        Vector2 LabelPosition(Vector2 insigne)
        {
            var offset = LabelGap * pixel;
            float placeX, placeY;
            if (onSide)
            {
                // On a side edge the label goes toward the screen centre: to the left of the badge
                // on the right edge, and to the right on the left edge.
                placeX = direction.X > 0 ? insigne.X - offset - labelWidth : insigne.X + offset;
                placeY = insigne.Y - labelHeight / 2;
            }
            else
            {
                placeX = insigne.X - labelWidth / 2;
                // On the top or bottom edge the label goes above the badge when the target is
                // below, and below it when the target is above.
                placeY = direction.Y > 0 ? insigne.Y - offset - labelHeight : insigne.Y + offset;
            }

            // Keeps the label 2 screen pixels inside the viewport on every side.
            return new Vector2(
                Math.Clamp(placeX, viewport.X + 2 * pixel, viewport.X + viewport.Width - labelWidth - 2 * pixel),
                Math.Clamp(placeY, viewport.Y + 2 * pixel, viewport.Y + viewport.Height - labelHeight - 2 * pixel)
            );
        }

        // La boîte qui englobe le badge et son bandeau.
        FloatRect Boite(Vector2 insigne)
        {
            var place = LabelPosition(insigne);
            var half = BadgeSize / 2 * pixel;
            // The union of the badge square and its label, used to test for panel overlap.
            var boxLeft = MathF.Min(insigne.X - half, place.X);
            var boxTop = MathF.Min(insigne.Y - half, place.Y);
            var boxRight = MathF.Max(insigne.X + half, place.X + labelWidth);
            var boxBottom = MathF.Max(insigne.Y + half, place.Y + labelHeight);
            return new FloatRect(boxLeft, boxTop, boxRight - boxLeft, boxBottom - boxTop);
        }
    }

    private static readonly Color DistanceColor = new(255, 176, 184, 200);
    private static readonly Color ShadowColor = new(180, 0, 0, 0);
    private static readonly Color BandColor = new(170, 0x0B, 0x0E, 0x17);
    private const int Jeu = 6;

    // Les zones de l'interface et les listes de travail, réutilisées d'une image à l'autre.
    private static readonly List<FloatRect> ZonesEcran = new();
    private static readonly List<FloatRect> Obstacles = new();
    private static readonly List<Vector2> Ouverts = new();
    private static readonly List<Vector2> Vus = new();

    // Le texte d'un repère de quête => l'ombre d'abord, puis le tracé.
    private static void DrawText(
        GameRenderer renderer,
        string text,
        IFont font,
        int size,
        float x,
        float y,
        float pixel,
        Color color
    )
    {
        var view = Graphics.CurrentView;
        // DrawString takes screen-relative positions, so the view origin is subtracted. The shadow
        // is offset by one screen pixel to the lower right and drawn first, so the text covers it.
        var matrix = new FloatRect(0, 0, renderer.ScreenWidth, renderer.ScreenHeight);
        renderer.DrawString(
            text,
            font,
            size,
            x + pixel - view.X,
            y + pixel - view.Y,
            pixel,
            ShadowColor,
            true,
            null,
            matrix,
            null
        );

        renderer.DrawString(
            text,
            font,
            size,
            x - view.X,
            y - view.Y,
            pixel,
            color,
            true,
            null,
            matrix,
            null
        );
    }

    // Le pas du monde sur un pixel d'écran, pour que le repère bouge d'un bloc, net.
    private static float Snap(float world, float viewOrigin, float zoom) => viewOrigin + MathF.Round((world - viewOrigin) * zoom) / zoom;

    // L'objet posé sur la tuile (couche du dessus) : le nombre de tuiles dont il s'élève au-dessus
    // de celle-ci, et la marge transparente en haut de sa tuile la plus haute.
    // Une tuile de terrain ne compte pas comme un objet.
    private static (int Above, int Lift) ObjectAbove(MapInstance map, int x, int y, int tileWidth, int tileHeight)
    {
        if (map.Layers == null || !TopTileAt(map, x, y, out var tile))
        {
            return (0, 0);
        }

        if (DatabaseObject<TilesetDescriptor>.TryGet(tile.TilesetId, out var tileset) &&
            Globals.ContentManager.GetTexture(TextureType.Tileset, tileset.Name) is { } sheet &&
            Meteo.TuileDeTerrain(sheet, tile.X, tile.Y))
        {
            return (0, 0);
        }

        // On remonte tant que les cases du dessus portent la suite de l'objet dans le tileset.
        var above = 0;
        // Climbs while the tile above holds the next row up of the same tileset, bounded by the
        // map's top row and the tileset's first row.
        while (above < 6
               && y - above - 1 >= 0
               && tile.Y - above - 1 >= 0
               && HasTileAt(map, x, y - above - 1, tile.TilesetId, tile.X, tile.Y - above - 1))
        {
            above++;
        }

        // Six or more matching rows are not treated as one object, and no lift is applied.
        if (above >= 6)
        {
            return (0, 0);
        }

        var lift = 0;
        if (DatabaseObject<TilesetDescriptor>.TryGet(tile.TilesetId, out var match) &&
            Globals.ContentManager.GetTexture(TextureType.Tileset, match.Name) is { } texture)
        {
            var source = new Intersect.Client.Framework.GenericClasses.Rectangle(tile.X * tileWidth, (tile.Y - above) * tileHeight, tileWidth, tileHeight);

            // Plafonné à une tuile moins un pixel.
            lift = Math.Clamp(Client.Interface.Game.EntityPanel.GalvoriaHud.TopMargin(texture, source), 0, tileHeight - 1);
        }

        return (above, lift);
    }

    // La tuile la plus haute posée sur la case, couche de sol exclue.
    private static bool TopTileAt(MapInstance map, int x, int y, out Tile tile)
    {
        var layers = Options.Instance.Map.Layers.All;
        // Searches from the topmost layer down and stops before index 0, so the ground layer is
        // never returned. An empty tileset id means an empty tile.
        for (var index = layers.Count - 1; index >= 1; index--)
        {
            if (map.Layers.TryGetValue(layers[index], out var tiles) &&
                tiles != null &&
                x >= 0 &&
                y >= 0 &&
                x < tiles.GetLength(0) &&
                y < tiles.GetLength(1) &&
                tiles[x, y].TilesetId != Guid.Empty)
            {
                tile = tiles[x, y];
                return true;
            }
        }

        tile = default;
        return false;
    }

    // Vrai si une couche de la carte porte, sur la case, la tuile donnée du tileset.
    private static bool HasTileAt(MapInstance map, int x, int y, Guid tilesetId, int tileX, int tileY)
    {
        foreach (var (_, tiles) in map.Layers)
        {
            // Layers smaller than the point are skipped instead of indexed.
            if (tiles == null || x >= tiles.GetLength(0) || y >= tiles.GetLength(1))
            {
                continue;
            }

            var candidate = tiles[x, y];
            if (candidate.TilesetId == tilesetId && candidate.X == tileX && candidate.Y == tileY)
            {
                return true;
            }
        }

        return false;
    }
}
