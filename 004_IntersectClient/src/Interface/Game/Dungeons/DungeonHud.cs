/*
 * Draws a full-screen dungeon overlay that takes no input. Outside a dungeon it shows only the bar
 * of the nearest living story boss; inside a run it stacks the banner, the info row, the nearest
 * boss bar and the current ability alert from top to bottom, each placed from the bottom of the
 * one above. It reads shared static state from the Dungeon class (InRun, Run, Current,
 * CurrentRoom) and from Globals.Me and Globals.Entities. Update must run before Render each frame:
 * it sets IsHidden, which Render checks, and it shows or hides the leave button and clears
 * ReservedBottom.
 */
using Intersect.Client.Dungeons;
using Intersect.Client.Entities;
using Intersect.Client.Framework;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Client.Framework.Entities;
using Intersect.Framework.Core;
using Intersect.Enums;
using Intersect.Network.Packets.Server;

using System;
using System.Linq;
using Design = Intersect.Client.Interface.Game.Techniques.CharteScreen.Design;

namespace Intersect.Client.Interface.Game.Dungeons;

/// <summary>
/// Renders the dungeon HUD: banner, info row, boss bar and boss ability alerts.
/// </summary>
internal sealed class DungeonHud : Framework.Gwen.Control.Base
{
    /// <summary>
    /// Built with the canvas rather than this control, so Update sets its visibility separately and
    /// DrawInfoRow gives it its rectangle on every render through Place.
    /// </summary>
    private readonly DungeonLeaveButton _leave;

    public DungeonHud(Canvas canvas) : base(canvas, nameof(DungeonHud))
    {
        // Input is turned off so this overlay, which covers the whole canvas, does not take mouse
        // or keyboard input. It starts hidden until the first Update decides whether to show it.
        MouseInputEnabled = false;
        KeyboardInputEnabled = false;
        IsHidden = true;
        // Covers the whole canvas; Update resizes it again whenever the parent's size changes.
        SetBounds(0, 0, canvas.Width, canvas.Height);
        _leave = new DungeonLeaveButton(canvas);
    }

    /// <summary>
    /// Gives other code access to the leave button, typed as a plain base control.
    /// </summary>
    internal Framework.Gwen.Control.Base BoutonAbandon => _leave;

    /// <summary>
    /// Drawing is not clipped to this control's bounds.
    /// </summary>
    protected override bool ShouldClip => false;

    /// <summary>
    /// Determines if the local player is inside a dungeon run and on the map of its current room.
    /// </summary>
    private static bool EnDonjon
    {
        get
        {
            // All three conditions must hold. If the player's map differs from the current room's
            // map, the dungeon layout is not drawn even while a run is still active.
            var me = Globals.Me;
            return me != null
                   && Intersect.Client.Dungeons.Dungeon.InRun
                   && Intersect.Client.Dungeons.Dungeon.CurrentRoom is { } room
                   && room.MapId == me.MapId;
        }
    }

    /// <summary>
    /// Determines whether the HUD is to be drawn: always inside a dungeon, otherwise only while a story boss
    /// is alive and near the player on the current map.
    /// </summary>
    private static bool Visible
    {
        get
        {
            if (EnDonjon)
            {
                return true;
            }
            var me = Globals.Me;
            return me != null && BossDHistoire(me) != null;
        }
    }

    /// <summary>
    /// Returns the closest living entity with the story boss visual on the player's map, or null if
    /// there is none. The distance is Chebyshev, in tiles, with a limit of 16. For example, a boss
    /// at dx=10, dy=3 has distance 10 and qualifies, while one at dx=17, dy=0 is skipped.
    /// </summary>
    private static Entity? BossDHistoire(Player me)
    {
        Entity? plusProche = null;
        var distanceMin = int.MaxValue;
        foreach (var ent in Globals.Entities.Values)
        {
            // Skips null entries, other boss visuals, entities on other maps, and entities whose
            // health is zero or below.
            if (ent == null || ent.BossVisual != BossVisual.Histoire || ent.MapId != me.MapId || ent.Vital[(int)Vital.Health] <= 0)
            {
                continue;
            }
            // Takes the larger of the two axis offsets, so a diagonal step counts the same as a
            // straight one.
            var distance = Math.Max(Math.Abs(ent.X - me.X), Math.Abs(ent.Y - me.Y));
            // The strict comparison means that when two bosses are equally close, the one found
            // first in enumeration order is kept.
            if (distance <= 16 && distance < distanceMin)
            {
                distanceMin = distance;
                plusProche = ent;
            }
        }
        return plusProche;
    }

    /// <summary>
    /// Determines if the HUD shows the boss bar over this entity (used to suppress its overhead nameplate).
    /// </summary>
    internal static bool EstLeBossAffiche(IEntity? entite)
    {
        var me = Globals.Me;
        if (entite == null || me == null)
        {
            return false;
        }
        // Chooses the boss the same way Render does, so a nameplate is hidden only for the entity
        // whose bar is actually drawn. Inside a dungeon it uses NearestBoss, but only when the run
        // and descriptor are loaded. Outside a dungeon it uses the same story boss search.
        var boss = EnDonjon
            ? Intersect.Client.Dungeons.Dungeon.Run != null && Intersect.Client.Dungeons.Dungeon.Current != null ? Intersect.Client.Dungeons.Dungeon.NearestBoss(me) : null
            : BossDHistoire(me);
        // Compares by Id rather than by reference.
        return boss != null && boss.Id == entite.Id;
    }

    /// <summary>
    /// Reserves vertical space at the bottom of the HUD for the strip; resets upon leaving a dungeon.
    /// </summary>
    internal static int ReservedBottom { get; private set; }

    public void Update()
    {
        // Bounds are reset only when the size actually changed.
        if (Parent is { } parent && (Width != parent.Width || Height != parent.Height))
        {
            SetBounds(0, 0, parent.Width, parent.Height);
        }
        IsHidden = !Visible;
        // The leave button is shown only when the HUD is visible because of a dungeon, not when it
        // is visible only for a story boss.
        _leave.IsHidden = IsHidden || !EnDonjon;
        // The reset happens here because Render returns early in these cases and would otherwise
        // leave an old row bottom in place. Inside a dungeon, Render overwrites the value every
        // frame.
        if (IsHidden || !EnDonjon)
        {
            ReservedBottom = 0;
        }
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        base.Render(skin);
        if (IsHidden || Globals.Me is not { } me)
        {
            return;
        }
        if (!EnDonjon)
        {
            // Outside a dungeon, only a story boss keeps the HUD present.
            if (BossDHistoire(me) is { } bossOutside)
            {
                // Outside a dungeon, the bar's starting line is the banner's top position,
                // d.Y(18). It is pushed below a visible target window, which may overlap it by 10
                // units, and then moved down a further 18 units.
                Design design = Design.For(Width, Height);
                var bossTopOutside = design.Y(18);
                if (me.TargetBox?.EntityWindow is { IsHidden: false } targetWindowOutside)
                {
                    bossTopOutside = Math.Max(bossTopOutside, targetWindowOutside.Y + targetWindowOutside.Height - design.L(10));
                }
                DrawBossBar(skin.Renderer, design, bossOutside, bossTopOutside + design.L(18));
            }
            return;
        }
        // If any of the three is missing, nothing is drawn, even though Update may already have
        // made the HUD and the leave button visible.
        if (Intersect.Client.Dungeons.Dungeon.Run is not { } run || Intersect.Client.Dungeons.Dungeon.Current is not { } dungeon || Intersect.Client.Dungeons.Dungeon.CurrentRoom is not { } room)
        {
            return;
        }
        var renderer = skin.Renderer;
        var d = Design.For(Width, Height);
        // Layout: banner → info row → boss bar → alert, going down, avoiding overlaps.
        var banner = DrawBanner(renderer, d, run, dungeon, room);
        // The info row sits 8 units below the banner and receives the leave button so it can
        // position it.
        var row = DrawInfoRow(renderer, d, run, dungeon, room, banner.Bottom + d.L(8), _leave);
        // Records the bottom of the info row, which is the lowest edge the dungeon layout
        // reserves.
        ReservedBottom = row.Bottom;
        var bottom = row.Bottom;
        // The target window of the player stays above the boss bar.
        if (me.TargetBox?.EntityWindow is { IsHidden: false } targetWindow)
        {
            bottom = Math.Max(bottom, targetWindow.Y + targetWindow.Height - d.L(10));
        }
        // When there is no boss, top stays at this baseline, so the alert is placed relative to
        // the info row or the target window.
        var top = bottom;
        if (Intersect.Client.Dungeons.Dungeon.NearestBoss(me) is { } boss)
        {
            // DrawBossBar returns the y just below its percentage text.
            top = DrawBossBar(renderer, d, boss, bottom + d.L(18));
        }
        if (Intersect.Client.Dungeons.Dungeon.CurrentAlert(me) is { } alert)
        {
            // The alert starts 34 units below the boss bar, or below the baseline when there is no
            // boss.
            DrawAlert(renderer, d, alert, top + d.L(34));
        }
    }

    private static Rectangle DrawBanner(Framework.Gwen.Renderer.Base renderer, Design d, DungeonRunPacket run, DungeonDescriptor dungeon, DungeonRoom room)
    {
        // A negative RoomIndex is treated as room 0, so the labels never show room 0 or below. An
        // index past the last room marks no diamond as current.
        var roomIndex = Math.Max(0, run.RoomIndex);
        var totalRooms = dungeon.Rooms.Count;
        var difficulty = Intersect.Client.Dungeons.Dungeon.DifficultyName(run.Difficulty);
        // Room numbers are shown one-based. For example, RoomIndex 2 in a five-room dungeon is
        // shown as 3 of 5.
        var header = Strings.Dungeons.BannerRoomDifficulty.ToString(dungeon.Name, difficulty, roomIndex + 1, totalRooms).ToUpperInvariant();
        // A blank room name falls back to a numbered default.
        var name = (string.IsNullOrWhiteSpace(room.Name) ? Strings.Dungeons.RoomDefault.ToString(roomIndex + 1) : room.Name).ToUpperInvariant();
        var headerWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, d.Pt(12), header, d.Em(.2f, 12));
        var nameSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, d.Pt(30), name);
        var spacing = d.L(16);
        var segment = d.L(30);
        // Track width is one diamond per room plus one connector between each pair. With unscaled
        // units and 5 rooms, 5·16 + 4·30 = 200. Math.Max stops zero rooms from giving a negative
        // connector count.
        var rowWidth = totalRooms * spacing + Math.Max(0, totalRooms - 1) * segment;
        // The banner is as wide as the widest of the header, the room name and the track, plus 56
        // units of padding.
        var w = Math.Max(Math.Max(headerWidth, nameSize.X), rowWidth) + d.L(56);
        var h = d.L(93);
        // Centered horizontally on d.X(800) and placed at d.Y(18).
        Rectangle banner = new Rectangle(d.X(800) - w / 2, d.Y(18), w, h);
        TechniqueArt.FillVertical(renderer, banner, new Intersect.Color(230, 6, 8, 14), new Intersect.Color(184, 6, 8, 14));
        TechniqueArt.Outline(renderer, banner, TechniqueArt.Line2);
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, d.Pt(12), header, banner.X + banner.Width / 2, banner.Y + d.L(15.5f), d.Em(.2f, 12), TechniqueArt.Alpha(new Intersect.Color(255, 255, 179, 92), 1));
        TechniqueArt.Styled(renderer, TechniqueArt.Display, d.Pt(30), name, banner.X + (banner.Width - nameSize.X) / 2, banner.Y + d.L(42) - nameSize.Y / 2,
            new TechniqueArt.Stops(TechniqueArt.White, .35f, new Intersect.Color(255, 255, 194, 122), .8f, TechniqueArt.Ki));
        var rowLeft = banner.X + (banner.Width - rowWidth) / 2;
        // rowY is the vertical center of the diamonds, sitting 12 units plus half a diamond above
        // the banner's bottom edge.
        var rowY = banner.Bottom - d.L(12) - spacing / 2;
        for (var index = 0; index < totalRooms; index++)
        {
            // Each slot is one diamond plus one connector wide. For example, index 2 starts at
            // rowLeft + 2·(16+30) = rowLeft + 92 in unscaled units.
            var left = rowLeft + index * (spacing + segment);
            if (index > 0)
            {
                // The connector fills the gap back to the previous diamond and turns green once
                // the previous room is cleared. If Cleared is shorter than the room list, the
                // missing entries read as false.
                Framework.GenericClasses.Rectangle joint = new Framework.GenericClasses.Rectangle(left - segment, rowY - d.L(1), segment, Math.Max(1, d.L(2)));
                TechniqueArt.Fill(renderer, joint, run.Cleared.ElementAtOrDefault(index - 1) ? TechniqueArt.Green : TechniqueArt.Line2);
            }
            // The last room is treated as the boss room for coloring.
            var boss = index == totalRooms - 1;
            var cleared = run.Cleared.ElementAtOrDefault(index);
            var current = index == roomIndex;
            // The current room is gold, or red if it is the boss room. Cleared rooms are green,
            // and all others get a dark fill.
            var fill = current ? (boss ? TechniqueArt.Red : TechniqueArt.Gold) : cleared ? TechniqueArt.Green : new Intersect.Color(255, 10, 18, 32);
            // The outline matches the fill for the current room, is green once cleared, and is red
            // for an uncleared boss room.
            var edge = current ? fill : cleared ? TechniqueArt.Green : boss ? TechniqueArt.Red : TechniqueArt.Line2;
            if (current)
            {
                TechniqueArt.Glow(renderer, left + spacing / 2f, rowY, spacing * 1.4f, TechniqueArt.Alpha(fill, .55f));
            }
            // The outer diamond in the edge color and a smaller inner diamond in the fill color
            // together make a bordered marker.
            Diamond(renderer, left, rowY, spacing, edge);
            Diamond(renderer, left + d.L(3), rowY, spacing - d.L(6), fill);
        }
        return banner;
    }

    /// <summary>
    /// Fills a diamond one pixel row at a time, centered in a box of the given size. Each row's
    /// width grows toward the middle. For size 6 (half 3), the row widths are 1, 3, 5, 5, 3, 1, and
    /// the first row is drawn at centerY − 3. Sizes of 1 or less draw nothing.
    /// </summary>
    internal static void Diamond(Framework.Gwen.Renderer.Base renderer, int left, int centerY, int size, Intersect.Color color)
    {
        if (size <= 1)
        {
            return;
        }
        var half = size / 2f;
        for (var row = 0; row < size; row++)
        {
            var distance = MathF.Abs(row + .5f - half);
            var width = (int)MathF.Round((half - distance) * 2);
            if (width <= 0)
            {
                continue;
            }
            Framework.GenericClasses.Rectangle one = new Framework.GenericClasses.Rectangle(left + (size - width) / 2, centerY - size / 2 + row, width, 1);
            TechniqueArt.Fill(renderer, one, color);
        }
    }

    private static Rectangle DrawInfoRow(Framework.Gwen.Renderer.Base renderer, Design d, DungeonRunPacket run, DungeonDescriptor dungeon, DungeonRoom room, int top, DungeonLeaveButton leave)
    {
        var roomIndex = Math.Max(0, run.RoomIndex);
        // The room counts as solved when its Cleared entry is true or the whole run has finished.
        var solved = run.Cleared.ElementAtOrDefault(roomIndex) || run.Finished;
        var cell = d.L(44);
        var gap = d.L(8);
        // A finished run shows the end title instead of the room objective. Unknown objectives
        // fall back to the text for no objective.
        var goal = run.Finished ? Strings.Dungeons.EndTitle.ToString() :
            room.Objective switch
            {
                DungeonObjective.KillAll => Strings.Dungeons.GoalKillAll.ToString(),
                DungeonObjective.KillNpc => Strings.Dungeons.GoalKillNpc.ToString(room.NpcName),
                _ => Strings.Dungeons.GoalNone.ToString(),
            };
        // Shows the open text once the room is solved. It is empty for rooms without an objective,
        // and otherwise it shows the remaining count.
        var progress = solved ? Strings.Dungeons.GoalOpen.ToString() :
            room.Objective == DungeonObjective.None ? string.Empty : $"{Strings.Dungeons.GoalRemaining} · {run.Remaining}";
        var goalTitle = Strings.Dungeons.Objective.ToString().ToUpperInvariant();
        var goalWidth = Math.Max(TechniqueArt.Measure(renderer, TechniqueArt.Heavy, d.Pt(17), goal).X, TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, d.Pt(12), goalTitle, d.Em(.18f, 12)));
        // An empty progress text takes no width; otherwise it adds its text width plus an 18-unit
        // gap.
        var progressWidth = string.IsNullOrEmpty(progress) ? 0 : TechniqueArt.Measure(renderer, TechniqueArt.Label, d.Pt(13), progress).X + d.L(18);
        var objectiveWidth = d.L(14) + goalWidth + progressWidth + d.L(14);
        // The elapsed milliseconds are divided by 1000 before being formatted by Clock.
        var clock = Intersect.Client.Dungeons.Dungeon.Clock(Intersect.Client.Dungeons.Dungeon.ElapsedMs / 1000);
        // The box is never narrower than the width of "00:00", plus 28 units of padding.
        var timeWidth = Math.Max(TechniqueArt.Measure(renderer, TechniqueArt.Heavy, d.Pt(20), "00:00").X, TechniqueArt.Measure(renderer, TechniqueArt.Heavy, d.Pt(20), clock).X) + d.L(28);
        var beanSize = d.L(24);
        // Shows at most nine bean icons, and none if BeansMax is negative.
        var beansCount = Math.Clamp(run.BeansMax, 0, 9);
        var beansTitle = Strings.Dungeons.Beans.ToString().ToUpperInvariant();
        // The box is as wide as the larger of its title and its row of icons, plus 28 units.
        var beansWidth = Math.Max(TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, d.Pt(12), beansTitle, d.Em(.18f, 12)), beansCount * (beanSize + d.L(2))) + d.L(28);
        var leaveWidth = d.L(118);
        // Four cells and three gaps, centered as a whole on d.X(800).
        var total = objectiveWidth + gap + timeWidth + gap + beansWidth + gap + leaveWidth;
        var left = d.X(800) - total / 2;
        Framework.GenericClasses.Rectangle objective = new Framework.GenericClasses.Rectangle(left, top, objectiveWidth, cell);
        Box(renderer, objective, solved ? TechniqueArt.Alpha(TechniqueArt.Green, .55f) : TechniqueArt.Line2);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, d.Pt(12), goalTitle, objective.X + d.L(14), objective.Y + d.L(12), d.Em(.18f, 12), TechniqueArt.Gold);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, d.Pt(17), goal, objective.X + d.L(14), objective.Y + d.L(30), TechniqueArt.Text);
        if (!string.IsNullOrEmpty(progress))
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, d.Pt(13), progress, objective.Right - d.L(14), objective.Y + d.L(30), solved ? TechniqueArt.Green : TechniqueArt.Soft);
        }
        Framework.GenericClasses.Rectangle time = new Framework.GenericClasses.Rectangle(objective.Right + gap, top, timeWidth, cell);
        Box(renderer, time, TechniqueArt.Line);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, d.Pt(12), Strings.Dungeons.Time.ToString().ToUpperInvariant(), time.X + d.L(14), time.Y + d.L(12), d.Em(.18f, 12), TechniqueArt.Dim);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, d.Pt(20), clock, time.X + d.L(14), time.Y + d.L(30), run.Finished ? TechniqueArt.Green : TechniqueArt.Text);
        Framework.GenericClasses.Rectangle beans = new Framework.GenericClasses.Rectangle(time.Right + gap, top, beansWidth, cell);
        Box(renderer, beans, TechniqueArt.Line);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, d.Pt(12), beansTitle, beans.X + d.L(14), beans.Y + d.L(12), d.Em(.18f, 12), TechniqueArt.Dim);
        // The bean texture is looked up by file name on every render.
        var beanTexture = GameContentManager.Current.GetTexture(TextureType.Item, "haricot_magique.png");
        for (var index = 0; index < beansCount; index++)
        {
            // The first BeansLeft icons are drawn untinted and the rest greyed. For example,
            // BeansMax 3 with BeansLeft 1 draws one lit icon and two dim ones.
            Intersect.Color lit = index < run.BeansLeft ? TechniqueArt.White : new Intersect.Color(255, 70, 76, 90);
            GalvoriaHud.Draw(renderer, beanTexture, beans.X + d.L(12) + index * (beanSize + d.L(2)), beans.Y + d.L(19), beanSize, beanSize, lit);
        }
        // The leave button takes the fourth cell and is also told whether the run has finished.
        leave.Place(new Framework.GenericClasses.Rectangle(beans.Right + gap, top, leaveWidth, cell), run.Finished);
        // Returns the span of the whole row, which Render uses for ReservedBottom and for stacking
        // the elements below.
        return new Framework.GenericClasses.Rectangle(left, top, total, cell);
    }

    /// <summary>
    /// Draws a dark translucent panel with a colored outline, shared by every cell of the info row.
    /// </summary>
    private static void Box(Framework.Gwen.Renderer.Base renderer, Rectangle rect, Intersect.Color border)
    {
        TechniqueArt.Fill(renderer, rect, new Intersect.Color(214, 6, 8, 14));
        TechniqueArt.Outline(renderer, rect, border);
    }

    /// <summary>
    /// Dessine la barre du boss courant et retourne la position du télégraphe.
    /// </summary>
    private static int DrawBossBar(Framework.Gwen.Renderer.Base renderer, Design d, Entity boss, int top)
    {
        // Using a floor of 1 avoids dividing by zero when max health is zero.
        var maxHp = Math.Max(1, boss.MaxVital[(int)Vital.Health]);
        var pourcentage = Math.Clamp(boss.Vital[(int)Vital.Health] / (float)maxHp, 0f, 1f);
        // The boss is enraged when its health percentage is at or below BossEnragePercent. For
        // example, 30% health against a threshold of 35 counts as enraged.
        var enRage = pourcentage * 100 <= boss.BossEnragePercent;
        var width = d.L(860);
        var left = d.X(800) - width / 2;
        var nom = boss.Name.ToUpperInvariant();
        var nomSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, d.Pt(28), nom);
        TechniqueArt.Styled(renderer, TechniqueArt.Display, d.Pt(28), nom, left, top, new  TechniqueArt.Stops(new Intersect.Color(255, 255, 230, 234), .4f, new Intersect.Color(255, 255, 196, 204), 1, new Intersect.Color(255, 255, 150, 165)));
        if (enRage)
        {
            var tag = Strings.Dungeons.BossEnraged.ToString().ToUpperInvariant();
            var tagWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Heavy, d.Pt(14), tag, d.Em(.12f, 14)) + d.L(20);
            // The badge is right-aligned to the bar's width and its bottom lines up with the
            // bottom of the name text.
            Framework.GenericClasses.Rectangle badge = new Framework.GenericClasses.Rectangle(left + width - tagWidth, top + nomSize.Y - d.L(24), tagWidth, d.L(24));
            // The pulse swings between 0 and 1 with a period of about 2π·160 ≈ 1005 ms, making the
            // glow's alpha vary between .35 and .70.
            var pulse = .5f + .5f * MathF.Sin(Timing.Global.MillisecondsUtc / 160f);
            TechniqueArt.GlowRect(renderer, badge, TechniqueArt.Alpha(TechniqueArt.Red, .35f + .35f * pulse));
            TechniqueArt.Fill(renderer, badge, new Intersect.Color(255, 200, 40, 63));
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Heavy, d.Pt(14), tag, badge.X + badge.Width / 2, badge.Y + badge.Height / 2, d.Em(.12f, 14), TechniqueArt.White);
        }
        var barTop = top + nomSize.Y + d.L(6);
        Framework.GenericClasses.Rectangle frame = new Framework.GenericClasses.Rectangle(left, barTop, width, d.L(20));
        TechniqueArt.Fill(renderer, frame, new Intersect.Color(230, 6, 8, 14));
        TechniqueArt.Outline(renderer, frame, TechniqueArt.Alpha(TechniqueArt.Red, .5f));
        // The fill is inset by 2 units on each side and its width is scaled by the health
        // fraction.
        Framework.GenericClasses.Rectangle fill = new Framework.GenericClasses.Rectangle(frame.X + d.L(2), frame.Y + d.L(2), (int)((frame.Width - d.L(4)) * pourcentage), frame.Height - d.L(4));
        TechniqueArt.FillVertical(renderer, fill, new Intersect.Color(255, 255, 138, 149), new Intersect.Color(255, 194, 31, 58));
        // The threshold marker and label are drawn only when the threshold lies strictly between 0
        // and 100.
        var hasEnrage = boss.BossEnragePercent > 0 && boss.BossEnragePercent < 100;
        if (hasEnrage)
        {
            // The marker's x position is the same fraction of the frame width as the threshold.
            // For example, a threshold of 25 on an 860-wide frame falls 215 units from the left.
            var marker = frame.X + (int)(frame.Width * Math.Clamp(boss.BossEnragePercent, 0, 100) / 100f);
            Framework.GenericClasses.Rectangle line = new Framework.GenericClasses.Rectangle(marker - d.L(1), frame.Y - d.L(5), Math.Max(1, d.L(2)), frame.Height + d.L(10));
            TechniqueArt.Fill(renderer, line, TechniqueArt.Gold);
        }
        var valueTop = frame.Bottom + d.L(12);
        if (hasEnrage)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, d.Pt(12), Strings.Dungeons.BossEnrageAt.ToString(boss.BossEnragePercent), left, valueTop, TechniqueArt.Soft);
        }
        // Rounding up means a boss that is alive but low shows at least 1 %. For example, 0.3% is
        // displayed as 1 %.
        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, d.Pt(14), $"{(int)MathF.Ceiling(pourcentage * 100)} %", frame.Right, valueTop, TechniqueArt.Text);
        // The returned y is where Render starts placing the alert below the bar.
        return valueTop + d.L(8);
    }

    private static void DrawAlert(Framework.Gwen.Renderer.Base renderer, Design d, Intersect.Client.Dungeons.Dungeon.Telegraph alert, int top)
    {
        // Turns the ability kind into a title and a detail line. Any kind not listed falls through
        // to the shockwave texts.
        var (name, detail) = alert.Packet.Kind switch
        {
            BossAbilityKind.Charge => (Strings.Dungeons.AlertCharge.ToString(), Strings.Dungeons.AlertChargeDetail.ToString()),
            BossAbilityKind.Rocks => (Strings.Dungeons.AlertRocks.ToString(), Strings.Dungeons.AlertRocksDetail.ToString()),
            // The upward sweep uses two boxes; the plain beam uses a single one.
            BossAbilityKind.Beam => alert.Packet.Shapes is { Length: > 1 }
                ? (Strings.Dungeons.AlertSweep.ToString(), Strings.Dungeons.AlertSweepDetail.ToString())
                : (Strings.Dungeons.AlertEyeBeam.ToString(), Strings.Dungeons.AlertEyeBeamDetail.ToString()),
            BossAbilityKind.Fissures => (Strings.Dungeons.AlertFissures.ToString(), Strings.Dungeons.AlertFissuresDetail.ToString()),
            BossAbilityKind.GoldRain => (Strings.Dungeons.AlertGoldRain.ToString(), Strings.Dungeons.AlertGoldRainDetail.ToString()),
            _ => (Strings.Dungeons.AlertShockwave.ToString(), Strings.Dungeons.AlertShockwaveDetail.ToString()),
        };
        var title = name.ToUpperInvariant();
        var size = TechniqueArt.Measure(renderer, TechniqueArt.Display, d.Pt(46), title);
        var center = d.X(800);
        // The red glow is centered on the title and scales with its measured width.
        TechniqueArt.Glow(renderer, center, top + size.Y / 2f, size.X * 0.7f, TechniqueArt.Alpha(TechniqueArt.Red, .35f));
        TechniqueArt.Styled(renderer, TechniqueArt.Display, d.Pt(46), title, center - size.X / 2, top,
            new TechniqueArt.Stops(TechniqueArt.White, .5f, new Intersect.Color(255, 255, 214, 219), 1, new Intersect.Color(255, 255, 160, 170)));
        // The detail line is centered under the title with a 14-unit gap.
        TechniqueArt.TextCenter(renderer, TechniqueArt.Label, d.Pt(15), detail, center, top + size.Y + d.L(14), new Intersect.Color(255, 255, 208, 213));
    }
}
