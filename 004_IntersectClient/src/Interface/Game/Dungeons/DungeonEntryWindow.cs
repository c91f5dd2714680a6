/*
 * Draws a modal dungeon entry card again on every frame and turns clicks on it into a
 * dungeon-enter request. Open stores the dungeon id and resets the per-visit state. DrawScreen
 * then reads the descriptor and the player's dungeon status, and paints the header, hero banner,
 * difficulty tiles, room route, party panel, chest panel, achievements and two buttons,
 * registering a hit area for each clickable part. A click on a difficulty tile goes to Choose,
 * which either changes the selected difficulty or records a refusal that makes the tile shake. The
 * enter button and TryConfirm go through Enter, which checks CanEnter, sends the request and opens
 * a short window in which repeats are ignored. StandingFrame and FrameSize are static helpers that
 * pick the region of a sprite sheet used to show a standing figure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Intersect.Client.Dungeons;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Titles;
using Intersect.Framework.Core;
using Microsoft.Extensions.Logging;

using Intersect.Client.Framework.Gwen.Renderer;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;

namespace Intersect.Client.Interface.Game.Dungeons;

internal sealed class DungeonEntryWindow : CharteScreen
{
    /// <summary>
    /// Text colours: KiLight marks a locked tile's note and an achievement's blocking reason, and
    /// BodyLight is used for note-strip text and the heroic-title label.
    /// </summary>
    private static readonly Color KiLight = new(255, 255, 179, 92);
    private static readonly Color BodyLight = new(255, 196, 204, 220);

    /// <summary>
    /// Layout in design units. CardWidth is also the left x of the content column, which runs 740
    /// units wide from 780 to 1520, the x that SectionTitle and DrawAchievements use as the right
    /// edge of text.
    /// </summary>
    private const float Left = 760, Top = 52, CardWidth = 780, CardHeight = 797;
    /// <summary>
    /// Four is used as the number of route cells, the number of party rows, the upper clamp on the
    /// party size used for scaling, and the player count on the hero tag.
    /// </summary>
    private const int RouteCards = 4;
    /// <summary>
    /// How long a refused difficulty tile shakes, in milliseconds.
    /// </summary>
    private const long RefuseMs = 350;

    public DungeonEntryWindow(Canvas gameCanvas) : base(gameCanvas, nameof(DungeonEntryWindow))
    {
        // The window registers itself once, for its whole lifetime. IsBlockingInput then limits
        // the blocking to the times when the window is shown.
        Interface.InputBlockingComponents.Add(this);
    }

    public override bool IsBlockingInput => !IsHidden;
    public Guid DungeonId { get; private set; }
    /// <summary>
    /// UTC millisecond time before which Enter does nothing after a request has been sent. Zero
    /// means no request is pending.
    /// </summary>
    private long _pendingUntil;
    /// <summary>
    /// Currently selected difficulty. DrawScreen resets it each frame if the status no longer
    /// unlocks it.
    /// </summary>
    private DungeonDifficulty _difficulty;
    private long _refusedAt;
    /// <summary>
    /// Index of the tile last refused by Choose, or -1 for none. It only takes effect while less
    /// than RefuseMs has passed since _refusedAt.
    /// </summary>
    private int _refused = -1;
    /// <summary>
    /// Achievement medal that was last clicked, or -1 for none. It is cleared on Open and whenever
    /// the difficulty changes.
    /// </summary>
    private int _viewed = -1;
    /// <summary>
    /// Looked up again on every access, so it is null whenever the stored id has no descriptor.
    /// </summary>
    private DungeonDescriptor Descriptor => DungeonDescriptor.Get(DungeonId);

    public void Open(DungeonDescriptor dungeon)
    {
        DungeonId = dungeon.Id;
        // Resetting the pending time lets a freshly opened window send a request at once, even if
        // the previous one was sent less than two seconds ago.
        _pendingUntil = 0;
        _refused = -1;
        _viewed = -1;
        // Each visit starts on the highest difficulty that the player's status unlocks, not on the
        // previous selection.
        _difficulty = Dungeon.HighestUnlocked(dungeon.Id);
        Show();
    }

    // The party leader's name when the player is in a party led by someone else.
    private static string? OtherLeader
    {
        get
        {
            // Party[0] is treated as the leader, as DrawGroup also does. The result is null when
            // the player is solo, has an empty party, or is the leader.
            var me = Globals.Me;
            return me is { } && me.Party.Count > 0 && me.Party[0].Id != me.Id ? me.Party[0].Name : default;
        }
    }

    private bool Unlocked(DungeonDifficulty difficulty)
    {
        // A missing status counts as an empty cleared mask, so only what DungeonRules unlocks with
        // nothing cleared is allowed.
        var status = Dungeon.StatusOf(DungeonId);
        return DungeonRules.IsUnlocked(status?.ClearedMask ?? 0, difficulty);
    }

    /// <summary>
    /// Used both to grey out the enter button and to gate Enter. Entry is refused if the descriptor
    /// is missing, if another player leads the party, if the difficulty is locked, during the
    /// two-second pending window, and while a run is already active.
    /// </summary>
    private bool CanEnter => Descriptor is { } && OtherLeader is not {} &&
                             Unlocked(_difficulty) && Timing.Global.MillisecondsUtc >= _pendingUntil && !Dungeon.InRun;

    public bool TryConfirm()
    {
        // Returns true whenever the window is visible, even when Enter then refuses, so the caller
        // treats the confirm input as handled while the card is up.
        if (IsHidden)
        {
            return false;
        }

        Enter();
        return true;
    }

    private void Enter()
    {
        // A refused entry does nothing visible here. The greyed button drawn from the same
        // CanEnter is the only feedback.
        if (!CanEnter)
        {
            return;
        }

        // Blocks repeat sends for two seconds. For example, a click at t=10000 sets the deadline
        // to 12000, and a second click at 11500 fails CanEnter.
        _pendingUntil = Timing.Global.MillisecondsUtc + 2000;
        PacketSender.SendDungeonEnter(DungeonId, _difficulty);
    }

    private void Choose(int index)
    {
        // Tile index 0, 1 and 2 is cast straight to the difficulty value.
        var difficulty = (DungeonDifficulty)(byte)index;
        if (!Unlocked(difficulty))
        {
            // A locked choice keeps the current selection and only stamps the refusal, which
            // DrawDifficulties turns into a shake.
            _refused = index;
            _refusedAt = Timing.Global.MillisecondsUtc;
            return;
        }

        _difficulty = difficulty;
        // Clearing the viewed medal lets the achievement panel pick an entry that makes sense
        // under the new difficulty, because OutOfMode depends on it.
        _viewed = -1;
    }

    protected override void DrawScreen(Base renderer, long now)
    {
        // Nothing is drawn, and no hit areas are registered, when the dungeon id has no descriptor
        // or there is no local player.
        if (Descriptor is not { } dungeon || Globals.Me is not { } me)
        {
            return;
        }

        // Status can change while the window is open, so the selection is checked again before any
        // section uses _difficulty.
        if (!Unlocked(_difficulty))
        {
            _difficulty = Dungeon.HighestUnlocked(dungeon.Id);
        }

        // The dimmed full-screen backdrop is registered with an empty action, so a click outside
        // the card runs nothing.
        var all = new Rectangle(0, 0, Width, Height);
        TechniqueArt.Fill(renderer, all, A(new Color(255, 4, 6, 11), 0.55f));
        TechniqueArt.Image(renderer, "tech_voile.png", all, A(TechniqueArt.White));
        AddHit(all, "voile", () => { });

        // The card gets its own empty hit area, registered after the backdrop.
        var card = _d.R(Left, Top, CardWidth, CardHeight);
        HouseArt.Window(renderer, card, _fade);
        AddHit(card, "carte", () => { });

        var detail = string.IsNullOrWhiteSpace(dungeon.Zone)
            ? Strings.Dungeons.CardDetailNoZone.ToString()
            : Strings.Dungeons.CardDetail.ToString(dungeon.Zone);
        HouseArt.WindowHeader(renderer, _d, card, dungeon.Name, detail, _fade);

        // Sections sit at fixed design y positions: hero at 120, difficulties at 191, route at
        // 329, group and chest side by side at 483, and achievements at 714. The chest starts at
        // 1156, which is 780 plus the 364-wide group panel plus a 12-unit gap.
        var status = Dungeon.StatusOf(dungeon.Id);
        DrawHero(renderer, dungeon, status, 120);
        DrawDifficulties(renderer, dungeon, status, me, 191);
        DrawRoute(renderer, dungeon, 329);
        DrawGroup(renderer, dungeon, me, CardWidth, 483);
        DrawChest(renderer, dungeon, 1156, 483);
        DrawAchievements(renderer, dungeon, status, me, 714);

        var buttonTop = 785;
        var laterLabel = Strings.Dungeons.Later.ToString();
        // The measured label width is divided by _d.S and then padded by 40, so the button width
        // is in design units.
        var laterWidth = (TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(14), laterLabel).X / _d.S) + 40;
        var hollow = _d.R(CardWidth, buttonTop, laterWidth, 48);
        HouseArt.Hollow(renderer, _d, hollow, laterLabel, IsHot("plus-tard"), _fade);
        AddHit(hollow, "plus-tard", Hide);

        // The enter button fills what remains of the 740-unit row after the Later button and a
        // 10-unit gap. For example, laterWidth 140 gives x 930 and width 590.
        var enter = _d.R(CardWidth + laterWidth + 10, buttonTop, 740 - laterWidth - 10, 48);
        // The group label is shown whenever the party has more than one member, whether or not
        // they are near the entrance.
        var enterLabel = me.Party.Count > 1 ? Strings.Dungeons.EnterGroup : Strings.Dungeons.EnterSolo;
        DrawEnter(renderer, enter, enterLabel, Strings.Dungeons.EnterIn.ToString(Dungeon.DifficultyName(_difficulty)), CanEnter, IsHot("entrer"));
        AddHit(enter, "entrer", Enter);
    }

    private void DrawEnter(Base renderer, Rectangle rect, string label, string sub, bool enabled, bool hot)
    {
        Color bg;
        // Three looks. A disabled button uses the dim texture. Difficulties other than Normal and
        // Hard use the standard button textures with a hover variant. Normal and Hard get a
        // two-layer gradient in their own colours.
        if (!enabled)
        {
            TechniqueArt.Patch(renderer, "tech_bouton_eteint.png", rect, A(TechniqueArt.White), 14);
        }
        else if (_difficulty != DungeonDifficulty.Normal && _difficulty != DungeonDifficulty.Hard)
        {
            TechniqueArt.Patch(renderer, hot ? "tech_bouton_survol.png" : "tech_bouton.png", rect, A(TechniqueArt.White), 14);
        }
        else
        {
            Color top;
            Color bottom;
            if (_difficulty != DungeonDifficulty.Hard)
            {
                top = new Color(255, 200, 247, 220);
                bottom = new Color(255, 52, 184, 119);
            }
            else
            {
                top = new Color(255, 230, 210, 255);
                bottom = new Color(255, 138, 92, 216);
            }

            TechniqueArt.Patch(renderer, "tech_chanfrein10.png", rect, A(bottom), 12);
            TechniqueArt.Patch(renderer, "tech_chanfrein10_degrade.png", rect, A(top), 12);
            // On hover, a faint white layer is drawn over the gradient instead of switching to
            // another texture.
            if (hot)
            {
                TechniqueArt.Patch(renderer, "tech_chanfrein10.png", rect, A(TechniqueArt.White, 0.10f), 12);
            }
        }

        // bg is the text colour for both lines: dark on an enabled button and Dim on a disabled
        // one.
        bg = enabled ? new Color(255, 20, 13, 2) : TechniqueArt.Dim;
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Heavy, Pt(20), label.ToUpperInvariant(), rect.X + rect.Width / 2, rect.Y + rect.Height / 2 - _d.L(6), _d.Em(0.06f, 20), A(bg));
        // The subtitle names the selected difficulty and is faded to 0.72 alpha only when the
        // button is enabled.
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(12), sub.ToUpperInvariant(), rect.X + rect.Width / 2, rect.Y + rect.Height / 2 + _d.L(12), _d.Em(0.12f, 12), A(bg, enabled ? 0.72f : 1f));
    }

    private void DrawHero(Base renderer, DungeonDescriptor dungeon, DungeonStatusInfo? status, int top)
    {
        // The banner is 740 by 60 design units, spanning the content column.
        var hero = _d.R(CardWidth, top, 740, 60);
        var texture = string.IsNullOrWhiteSpace(dungeon.Image)
            ? default
            : GameContentManager.Current.GetTexture(TextureType.Image, dungeon.Image);
        if (texture is { } && texture.Width > 0 && texture.Height > 0)
        {
            // Cover scaling: the larger ratio makes the image fill both sides, and the UVs crop
            // the overflow equally from each edge. A 370x300 image in a 740x60 box gives scale 2
            // and a visible region of 370x30, so uvy is (300-30)/2/300 = 0.45 and the drawn band
            // is v 0.45 to 0.55.
            var scale = Math.Max(hero.Width / (float)texture.Width, hero.Height / (float)texture.Height);
            var vw = hero.Width / scale;
            var vh = hero.Height / scale;
            var uvx = (texture.Width - vw) / 2f / texture.Width;
            var uvy = (texture.Height - vh) / 2f / texture.Height;
            GalvoriaHud.Draw(renderer, texture, hero.X, hero.Y, hero.Width, hero.Height, A(TechniqueArt.White), uvx, uvy, 1f - uvx, 1f - uvy);
        }
        else
        {
            // Used when the dungeon has no image or its texture is missing or zero-sized.
            TechniqueArt.FillHorizontal(renderer, hero, A(new Color(255, 40, 22, 12)), A(new Color(255, 22, 16, 18)), A(new Color(255, 10, 14, 24)));
        }

        // A dark overlay with alpha stops 209, 120 and 51 is drawn over either background, so the
        // tags stay readable.
        TechniqueArt.FillHorizontal(renderer, hero, A(new Color(209, 4, 6, 11)), A(new Color(120, 4, 6, 11)), A(new Color(51, 4, 6, 11)));
        TechniqueArt.Outline(renderer, hero, A(TechniqueArt.Line2));

        // The level tag spans Normal's minimum level to Hard's maximum level. The players tag
        // always shows RouteCards. Only the level tag is flagged Majeur, which gives it the gold
        // style.
        var tags = new List<(string Text, bool Majeur)>
        {
            (Strings.Dungeons.TagLevel.ToString(dungeon.Settings(DungeonDifficulty.Normal).LevelMin, dungeon.Settings(DungeonDifficulty.Hard).LevelMax), true),
            (Strings.Dungeons.TagPlayers.ToString(RouteCards), false),
            (Strings.Dungeons.TagRooms.ToString(dungeon.Rooms.Count), false),
        };

        // Tags are laid out left to right along the bottom of the banner, each one 6 units after
        // the previous tag's right edge.
        var x = hero.X + _d.L(14);
        var height = _d.L(26);
        var cy = hero.Bottom - _d.L(10) - height;
        foreach (var (text, majeur) in tags)
        {
            var display = majeur ? text.ToUpperInvariant() : text;
            // The width is the measured text plus 20 units of padding. The Majeur tag is measured
            // as spaced heavy uppercase text, the others as plain label text.
            var width = (majeur
                ? TechniqueArt.SpacedWidth(renderer, TechniqueArt.Heavy, Pt(15), display, _d.Em(0.10f, 15))
                : TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(13), display).X) + _d.L(20);
            var tag = new Rectangle(x, cy, width, height);
            if (majeur)
            {
                TechniqueArt.Fill(renderer, tag, A(TechniqueArt.Gold));
                TechniqueArt.SpacedCenter(renderer, TechniqueArt.Heavy, Pt(15), display, tag.X + tag.Width / 2, tag.Y + tag.Height / 2, _d.Em(0.10f, 15), A(HouseArt.Dark));
            }
            else
            {
                TechniqueArt.Fill(renderer, tag, A(new Color(217, 6, 8, 14)));
                TechniqueArt.Outline(renderer, tag, A(TechniqueArt.Line2));
                TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(13), display, tag.X + tag.Width / 2, tag.Y + tag.Height / 2, A(TechniqueArt.Text));
            }

            x = tag.Right + _d.L(6);
        }
    }

    private void SectionTitle(Base renderer, string title, string note, float cy)
    {
        // The title sits at the content's left edge. The optional note is right-aligned to x 1520
        // on the same line and skipped when null or empty.
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), title.ToUpperInvariant(), _d.X(CardWidth), _d.Y(cy), _d.Em(0.18f, 12), A(TechniqueArt.Dim));
        if (!string.IsNullOrEmpty(note))
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12), note, _d.X(1520), _d.Y(cy), A(TechniqueArt.Soft));
        }
    }

    private void DrawDifficulties(Base renderer, DungeonDescriptor dungeon, DungeonStatusInfo? status, Player me, int top)
    {
        SectionTitle(renderer, Strings.Dungeons.Difficulty, Strings.Dungeons.DifficultyReminder, top + 6);

        // One bit per difficulty, as given by DungeonRules.Bit. No status means nothing is
        // cleared.
        byte cleared = status?.ClearedMask ?? 0;
        // Counts the party members near the entrance, clamped to 1 through 4. A solo player counts
        // as 1, and a party with nobody near also clamps up to 1.
        var party = Math.Clamp(me.Party.Count > 0 ? me.Party.Count(member => IsNear(dungeon, member.Id)) : 1, 1, RouteCards);

        const float gap = 8;
        // Three tiles share 740 units with two 8-unit gaps, so each tile is (740 - 16) / 3 ≈ 241.3
        // units wide.
        var tileWidth = (740 - (gap * 2)) / 3;
        var now = Timing.Global.MillisecondsUtc;
        var medaille = GameContentManager.Current.GetTexture(TextureType.Item, "haricot_magique.png");

        // Only the first three difficulty values get a tile.
        for (var index = 0; index < 3; index++)
        {
            var difficulty = (DungeonDifficulty)(byte)index;
            var setting = dungeon.Settings(difficulty);
            var unlocked = DungeonRules.IsUnlocked(cleared, difficulty);
            var done = (cleared & DungeonRules.Bit(difficulty)) != 0;
            var selected = difficulty == _difficulty;
            var hot = IsHot($"diff-{index}");
            var color = Dungeon.DifficultyColor(difficulty);

            var shake = 0f;
            // During the 350 ms after a refusal, the offset follows one full sine wave: -4 at a
            // quarter of the way, back to 0 at half, +4 at three quarters, then 0. It is added to
            // the design x before conversion.
            if (_refused == index && now - _refusedAt < RefuseMs)
            {
                var progress = (now - _refusedAt) / (float)RefuseMs;
                shake = MathF.Sin(progress * MathF.PI * 2) * -4;
            }

            var tile = _d.R(CardWidth + (index * (tileWidth + gap)) + shake, top + 19, tileWidth, 108);
            // The selected tile stacks a glow, two vertical tints, a dark fill, two outlines, a
            // 3-unit accent bar on the left edge and a glow dot on that bar. Unselected tiles only
            // brighten on hover when they are unlocked.
            if (selected)
            {
                TechniqueArt.GlowRect(renderer, tile, A(color, 0.14f), true);
                TechniqueArt.FillVertical(renderer, tile, A(color, 0.16f), A(TechniqueArt.White, 0.02f));
                TechniqueArt.Fill(renderer, tile, A(new Color(255, 12, 17, 28), 0.35f));
                TechniqueArt.FillVertical(renderer, tile, A(color, 0.14f), A(TechniqueArt.White, 0.01f));
                TechniqueArt.Outline(renderer, tile, A(color));
                TechniqueArt.Outline(renderer, new Rectangle(tile.X + 1, tile.Y + 1, tile.Width - 2, tile.Height - 2), A(color, 0.45f));
                TechniqueArt.Fill(renderer, new Rectangle(tile.X, tile.Y, _d.L(3), tile.Height), A(color));
                TechniqueArt.Glow(renderer, tile.X + (_d.L(2)), tile.Y + (tile.Height / 2f), _d.L(14), A(color, 0.35f));
            }
            else
            {
                TechniqueArt.Fill(renderer, tile, A(TechniqueArt.White, unlocked && hot ? 0.05f : 0.03f));
                TechniqueArt.Outline(renderer, tile, A(unlocked && hot ? TechniqueArt.Line2 : TechniqueArt.Line));
            }

            // Everything drawn from here on in a locked tile uses 38% alpha.
            var alpha = unlocked ? 1f : 0.38f;
            var diamondX = tile.X + _d.L(14);
            var diamondY = tile.Y + _d.L(21);
            var size = _d.L(12);
            // Three diamonds are drawn, and every diamond after the tile's own index gets a
            // smaller dark inset. Tile 0 shows one solid diamond, tile 1 two, and tile 2 three.
            for (var diamond = 0; diamond < 3; diamond++)
            {
                var cx = diamondX + (diamond * (size + _d.L(2)));
                DungeonHud.Diamond(renderer, cx, diamondY, size, A(color, alpha * 0.90f));
                if (diamond > index)
                {
                    DungeonHud.Diamond(renderer, cx + _d.L(2), diamondY, size - _d.L(4), A(new Color(255, 14, 20, 33), alpha));
                }
            }

            // The difficulty name starts 6 units after the third diamond.
            TechniqueArt.Spaced(renderer, TechniqueArt.Heavy, Pt(21), Dungeon.DifficultyName(difficulty).ToUpperInvariant(), diamondX + (3 * (size + _d.L(2))) + _d.L(6), diamondY, _d.Em(0.07f, 21), A(color, alpha));

            if (!unlocked)
            {
                HouseArt.Padlock(renderer, new Rectangle(tile.Right - _d.L(28), tile.Y + _d.L(12), _d.L(16), _d.L(18)), A(TechniqueArt.Soft));
            }
            else if (done)
            {
                var badge = Strings.Dungeons.TileBadge.ToString().ToUpperInvariant();
                var badgeWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12), badge, _d.Em(0.10f, 12)) + _d.L(12);
                var badgeRect = new Rectangle(tile.Right - _d.L(10) - badgeWidth, tile.Y + _d.L(10), badgeWidth, _d.L(17));
                TechniqueArt.Fill(renderer, badgeRect, A(TechniqueArt.Green));
                TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(12), badge, badgeRect.X + (badgeRect.Width / 2), badgeRect.Y + (badgeRect.Height / 2), _d.Em(0.10f, 12), A(new Color(255, 6, 20, 12)));
            }

            var levelTop = tile.Y + _d.L(46);
            var levelLabel = Strings.Dungeons.TileLevel.ToString().ToUpperInvariant();
            // Spaced returns the drawn width, which places the level range just after the label.
            var width = TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), levelLabel, diamondX, levelTop, _d.Em(0.12f, 12), A(TechniqueArt.Soft, alpha));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(17), $"{setting.LevelMin} – {setting.LevelMax}", diamondX + width + _d.L(5), levelTop, A(TechniqueArt.Text, alpha));
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12), Strings.Dungeons.TileExperience.ToString(Dungeon.Multiplier(setting.ExperiencePercent)), tile.Right - _d.L(12), levelTop, A(color, alpha));

            var statsTop = tile.Y + _d.L(67);
            // Health scales with the near-party count computed above, so each tile shows the value
            // for the group as it stands now.
            var health = DungeonRules.HealthPercent(dungeon, party, difficulty);
            var stat = diamondX;
            stat += TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), Strings.Dungeons.TileHealth.ToString(health), stat, statsTop, A(TechniqueArt.Soft, alpha)) + _d.L(10);
            stat += TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), Strings.Dungeons.TileDamage.ToString(setting.DamagePercent), stat, statsTop, A(TechniqueArt.Soft, alpha)) + _d.L(10);
            GalvoriaHud.Draw(renderer, medaille, stat, statsTop - _d.L(9), _d.L(18), _d.L(18), A(TechniqueArt.White, alpha), 0, 0, 1, 1);

            // The bean count is clamped to 0 through 9 for display only.
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), $"×{Math.Clamp(setting.Beans, 0, 9)}", stat + _d.L(20), statsTop, A(TechniqueArt.Soft, alpha));

            var bestTime = status?.BestFor(difficulty) ?? 0;
            // The note is chosen in order. A locked tile names the difficulty just below it. A
            // cleared tile shows the best time, or nothing when no positive time is stored. An
            // uncleared Normal tile gets the discover text, and any other uncleared tile gets the
            // not-yet text.
            var note = !unlocked
                ? Strings.Dungeons.TileLocked.ToString(Dungeon.DifficultyName(difficulty - 1))
                : done
                    ? bestTime > 0 ? Strings.Dungeons.TileCleared.ToString(Dungeon.Clock(bestTime)) : string.Empty
                    : difficulty == DungeonDifficulty.Normal
                        ? Strings.Dungeons.TileDiscover.ToString()
                        : Strings.Dungeons.TileNotYet.ToString();
            // Cut to the first wrapped line so the note never grows the tile.
            var shown = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), note, tile.Width - _d.L(26), 1).FirstOrDefault();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), shown, diamondX, tile.Y + _d.L(89), A(unlocked ? TechniqueArt.Soft : KiLight));

            // A copy of index is taken so that each tile's lambda gets its own value, not the
            // loop's final one.
            var choice = index;
            AddHit(tile, $"diff-{index}", () => Choose(choice));
        }
    }

    private void DrawRoute(Base renderer, DungeonDescriptor dungeon, int top)
    {
        var rooms = dungeon.Rooms;
        // When there are more rooms than cells, the note gives the number hidden. Seven rooms show
        // "3 more".
        SectionTitle(renderer, Strings.Dungeons.Route, rooms.Count > RouteCards ? Strings.Dungeons.MoreRooms.ToString(rooms.Count - RouteCards) : null, top + 6);

        // Up to four cells share 740 units with three 8-unit gaps, which makes each cell 179 units
        // wide.
        var shown = Math.Min(RouteCards, rooms.Count);
        const float gap = 8;
        var cellWidth = (740 - (gap * 3)) / RouteCards;
        var color = Dungeon.DifficultyColor(_difficulty);

        for (var index = 0; index < shown; index++)
        {
            // With more than four rooms, the last cell jumps to the final room. Seven rooms show
            // rooms 0, 1, 2 and 6, which keeps the final room visible.
            var roomIndex = rooms.Count > RouteCards && index == shown - 1 ? rooms.Count - 1 : index;
            var room = rooms[roomIndex];
            // The final room gets its own fill, outline and name colour.
            var last = roomIndex == rooms.Count - 1;
            var cell = _d.R(CardWidth + (index * (cellWidth + gap)), top + 19, cellWidth, 124);

            if (last)
            {
                TechniqueArt.FillVertical(renderer, cell, A(new Color(31, 255, 85, 102)), A(new Color(5, 255, 255, 255)));
                TechniqueArt.Outline(renderer, cell, A(new Color(140, 255, 85, 102)));
            }
            else
            {
                TechniqueArt.Fill(renderer, cell, A(TechniqueArt.White, 0.03f));
                TechniqueArt.Outline(renderer, cell, A(TechniqueArt.Line));
            }

            // Clipping to the cell cuts off an oversized sprite and long text at the cell edge.
            var clip = TechniqueArt.BeginClip(renderer, cell);

            // A large faint room number is drawn in the top-right corner of the cell.
            TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(28), $"{roomIndex + 1}", cell.Right - _d.L(28), cell.Y + _d.L(4), TechniqueArt.Stops.Solid(new Color(20, 255, 255, 255)), _fade, italic: true);

            var art = new Rectangle(cell.X + _d.L(10), cell.Y + _d.L(10), cell.Width - _d.L(20), _d.L(44));
            var status = Dungeon.StatusOf(dungeon.Id);
            // A KillNpc room with its own sprite uses that sprite. Otherwise the sprite comes from
            // the status list at this room's index, which is null when the status or the entry is
            // missing.
            var monster = room.Objective == DungeonObjective.KillNpc && !string.IsNullOrWhiteSpace(room.NpcSprite)
                ? room.NpcSprite
                : status?.RoomSprites.ElementAtOrDefault(roomIndex);
            // The boss name only replaces the objective text for KillAllMonsters rooms.
            var boss = status?.RoomBosses.ElementAtOrDefault(roomIndex);
            if (!string.IsNullOrWhiteSpace(monster))
            {
                DrawSpriteStrip(renderer, monster, art);
            }
            else
            {
                // With no sprite, a glyph is drawn instead: one for ReachRoom rooms and another
                // for everything else.
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Display, Pt(24), room.Objective == DungeonObjective.ReachRoom ? "»" : "×", art.X + _d.L(4), art.Y + (art.Height / 2), A(TechniqueArt.Dim));
            }

            var name = string.IsNullOrWhiteSpace(room.Name) ? Strings.Dungeons.RoomDefault.ToString(roomIndex + 1) : room.Name;
            var textX = cell.X + _d.L(10);
            var shownName = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(17), name, cell.Width - _d.L(20), 1).FirstOrDefault();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(17), shownName, textX, art.Bottom + _d.L(12), A(last ? new Color(255, 255, 194, 201) : TechniqueArt.Text));

            var objective = room.Objective switch
            {
                DungeonObjective.KillAllMonsters => !string.IsNullOrWhiteSpace(boss) ? boss : Strings.Dungeons.ObjectiveKillAll.ToString(),
                DungeonObjective.KillNpc => Strings.Dungeons.ObjectiveKillNpc.ToString(room.NpcName),
                _ => Strings.Dungeons.ObjectiveNone.ToString(),
            };

            var details = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), objective, cell.Width - _d.L(20), 1).FirstOrDefault();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), details, textX, art.Bottom + _d.L(30), A(TechniqueArt.Soft));

            // The modifier depends on the selected difficulty. Up to two lines are stacked upward
            // from near the cell bottom, at bottom-27 and bottom-14.
            var modifier = Dungeon.RoomModifier(dungeon, roomIndex, _difficulty);
            if (!string.IsNullOrEmpty(modifier))
            {
                var lines = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(12), modifier, cell.Width - _d.L(20), 2);
                var lineY = cell.Bottom - _d.L(14) - _d.L(13);
                foreach (var item in lines)
                {
                    TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12), item, textX, lineY, A(color));
                    lineY += _d.L(13);
                }
            }

            TechniqueArt.EndClip(renderer, clip);
        }

        // With zero rooms the loop draws nothing, so an error line takes the route's place.
        if (rooms.Count == 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), Strings.Dungeons.ResultInvalid, _d.X(CardWidth), _d.Y(top + 80), A(TechniqueArt.Red));
        }
    }

    internal static (float Width, float Height) FrameSize(IGameTexture texture)
    {
        // The sheet is split into NormalFrames columns and Directions rows, each divisor at least
        // 1.
        var width = texture.Width / (float)Math.Max(1, Options.Instance.Sprites.NormalFrames);
        var height = texture.Height / (float)Math.Max(1, Options.Instance.Sprites.Directions);
        // A frame more than twice as tall as it is wide is treated as square. A 128x512 sheet with
        // 4 frames and 4 directions gives 32x128, which becomes 32x32.
        return height > width * 2 ? (width, width) : (width, height);
    }

    internal static (IGameTexture Texture, float X, float Y, float Width, float Height)? StandingFrame(string sprite)
    {
        // Null is returned for a blank name or for a missing or zero-sized entity texture.
        if (string.IsNullOrWhiteSpace(sprite) || GameContentManager.Current.GetTexture(TextureType.Entity, sprite) is not { } texture || texture.Width <= 0 || texture.Height <= 0)
        {
            return default;
        }

        // Sheets known to SpriteSheets supply their own portrait frame first.
        if (Entities.SpriteSheets.ForEntity(sprite) is not null && Entities.SpriteSheets.TryPortraitFrame(sprite, texture, out var frame))
        {
            return (texture, frame.X, frame.Y, frame.Width, frame.Height);
        }

        // Next comes an idle sibling sheet: "orc.png" looks for "orc_idle.png". Its first cell is
        // used, with the column count from Entity.SheetColumns and one row per direction.
        var idle = Path.GetFileNameWithoutExtension(sprite) + "_idle" + Path.GetExtension(sprite);
        if (GameContentManager.Current.GetTexture(TextureType.Entity, idle) is { } sheet && sheet.Width > 0 && sheet.Height > 0)
        {
            var columns = Math.Max(1, Entity.SheetColumns(sheet, texture, Options.Instance.Sprites.IdleFrames));
            return (sheet, 0, 0, sheet.Width / (float)columns, sheet.Height / (float)Math.Max(1, Options.Instance.Sprites.Directions));
        }

        // Finally, the first cell of the base texture is used, sized by FrameSize.
        var (width, height) = FrameSize(texture);
        return (texture, 0, 0, width, height);
    }

    private void DrawSpriteStrip(Base renderer, string? sprite, Rectangle box)
    {
        // Nothing is drawn when no frame is found or the frame is under one pixel on either side.
        if (StandingFrame(sprite) is not (var texture, var fx, var fy, var fw, var fh) || fw < 1 || fh < 1)
        {
            return;
        }

        // The frame is scaled so its width becomes _d.L(62), and the height follows the same
        // ratio.
        var scale = _d.L(62) / fw;
        var width = (int)MathF.Round(fw * scale);
        var height = (int)MathF.Round(fh * scale);
        // The grid is estimated by dividing the sheet by the frame size, so that
        // SpriteMeasure.TopMargin can measure empty rows at the top of the frame.
        var columns = Math.Max(1, (int)MathF.Round(texture.Width / fw));
        var rows = Math.Max(1, (int)MathF.Round(texture.Height / fh));
        var headroom = SpriteMeasure.TopMargin(texture, columns, rows) * scale;
        var clip = TechniqueArt.BeginClip(renderer, box);
        // Centred horizontally and raised by the scaled headroom so the figure starts 3 units
        // below the box top. UVs are the frame rectangle divided by the texture size.
        GalvoriaHud.Draw(renderer, texture, box.X + ((box.Width - width) / 2), (int)MathF.Round(box.Y + _d.L(3) - headroom), width, height, A(TechniqueArt.White), fx / texture.Width, fy / texture.Height, (fx + fw) / texture.Width, (fy + fh) / texture.Height);
        TechniqueArt.EndClip(renderer, clip);
    }

    private void DrawSpriteFace(Base renderer, string? sprite, Rectangle box)
    {
        if (StandingFrame(sprite) is not (var texture, var fx, var fy, var fw, var fh) || fw < 1 || fh < 1)
        {
            return;
        }

        // A whole-number scale of at least 1. A frame wider than the box is drawn at its own size
        // and cut by the clip.
        var scale = Math.Max(1, (int)Math.Floor(box.Width / fw));
        var width = (int)(fw * scale);
        var height = (int)(fh * scale);
        // Shifted up by the sprite's empty top rows, so the visible figure
        // starts at the top of the box.
        var columns = Math.Max(1, (int)MathF.Round(texture.Width / fw));
        var rows = Math.Max(1, (int)MathF.Round(texture.Height / fh));
        var headroom = SpriteMeasure.TopMargin(texture, columns, rows) * scale;
        var clip = TechniqueArt.BeginClip(renderer, box);
        GalvoriaHud.Draw(renderer, texture, box.X + ((box.Width - width) / 2), (int)MathF.Round(box.Y + _d.L(1) - headroom), width, height, A(TechniqueArt.White), fx / texture.Width, fy / texture.Height, (fx + fw) / texture.Width, (fy + fh) / texture.Height);
        TechniqueArt.EndClip(renderer, clip);
    }

    private void DrawGroup(Base renderer, DungeonDescriptor dungeon, Player me, float left, float top)
    {
        // 364 by 220 design units, the same size as the chest panel beside it.
        var panel = _d.R(left, top, 364, 220);
        TechniqueArt.Fill(renderer, panel, A(TechniqueArt.White, 0.03f));
        TechniqueArt.Outline(renderer, panel, A(TechniqueArt.Line));

        // A solo player gets a single-entry list built from their own id, name and level, so the
        // rest of the method handles both cases the same way.
        var party = me.Party.Count > 0
            ? me.Party.Select(member => (member.Id, member.Name, member.Level)).ToList()
            : [(Id: me.Id, Name: me.Name, Level: me.Level)];
        var present = party.Count(member => IsNear(dungeon, member.Id));

        // The count shows how many members are near out of 4, capped at 4.
        var count = party.Count > 1
            ? Strings.Dungeons.Group.ToString(Math.Min(present, 4), 4)
            : Strings.Dungeons.GroupSolo.ToString();
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), count.ToUpperInvariant(), panel.X + _d.L(14), panel.Y + _d.L(16), _d.Em(0.18f, 12), A(TechniqueArt.Dim));

        var rows = panel.Y + _d.L(28);
        var rowHeight = _d.L(29);
        // Four rows are always drawn, with separators under the first three. Rows past the party's
        // size show a free-slot placeholder.
        for (var index = 0; index < RouteCards; index++)
        {
            var rowY = rows + (index * rowHeight) + (rowHeight / 2);
            if (index < 3)
            {
                TechniqueArt.Fill(renderer, new Rectangle(panel.X + _d.L(14), rows + ((index + 1) * rowHeight), panel.Width - _d.L(28), 1), A(TechniqueArt.White, 0.05f));
            }

            var facade = new Rectangle(panel.X + _d.L(14), rowY - _d.L(13), _d.L(26), _d.L(26));
            TechniqueArt.Fill(renderer, facade, A(new Color(255, 10, 18, 32)));
            TechniqueArt.Outline(renderer, facade, A(TechniqueArt.Line));

            var textX = facade.Right + _d.L(10);
            if (index >= party.Count)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(14), Strings.Dungeons.FreeSlot, textX, rowY - _d.L(6), A(TechniqueArt.Soft));
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), Strings.Dungeons.FreeSlotDetail, textX, rowY + _d.L(7), A(TechniqueArt.Dim));
                TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12), "—", panel.Right - _d.L(14), rowY, A(TechniqueArt.Dim));
                continue;
            }

            var (id, name, level) = party[index];
            // The face is only drawn when the member's entity is known locally. Otherwise the box
            // stays empty.
            if (Globals.Entities.TryGetValue(id, out var character))
            {
                DrawSpriteFace(renderer, character.Sprite, facade);
            }

            // Only the first row of a real party is marked as leader. A solo player is never
            // marked.
            var isLeader = index == 0 && party.Count > 1;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(14), name, textX, rowY - _d.L(6), A(TechniqueArt.Text));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), isLeader ? Strings.Dungeons.MemberLeader.ToString(level) : Strings.Dungeons.MemberLevel.ToString(level), textX, rowY + _d.L(7), A(TechniqueArt.Dim));

            var present2 = IsNear(dungeon, id);
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12), (present2 ? Strings.Dungeons.MemberReady : Strings.Dungeons.MemberFar).ToString().ToUpperInvariant(), panel.Right - _d.L(14), rowY, A(present2 ? TechniqueArt.Green : TechniqueArt.Gold));
        }

        // Scaling uses near members only, clamped to 1 through 4. If nobody is near, the value is
        // 1 and the solo text is shown.
        var countedParty = Math.Clamp(present, 1, RouteCards);
        var setting = dungeon.Settings(_difficulty);
        var healthPercent = DungeonRules.HealthPercent(dungeon, countedParty, _difficulty);
        var difficultyName = Dungeon.DifficultyName(_difficulty);
        var reward = Dungeon.Multiplier(setting.ExperiencePercent);

        var scaling = countedParty <= 1
            ? Strings.Dungeons.ScaleSoloDifficulty.ToString(difficultyName, healthPercent, setting.DamagePercent, reward)
            : Strings.Dungeons.ScaleGroupDifficulty.ToString(countedParty, difficultyName, healthPercent, setting.DamagePercent, reward);
        // The scaling text sits below the four rows, in at most two lines.
        var scalingY = rows + (rowHeight * 4) + _d.L(11);
        foreach (var paragraph in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), scaling, panel.Width - _d.L(28), 2))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), paragraph, panel.X + _d.L(14), scalingY, A(TechniqueArt.Soft));
            scalingY += _d.L(15);
        }

        // At most one note is shown, chosen by priority: another leader, in red; then any member
        // far from the entrance, in gold; then a group at a difficulty above Normal, in violet.
        string? note = null;
        var noteColor = Dungeon.Violet;
        var leader = OtherLeader;
        if (leader is { })
        {
            note = Strings.Dungeons.NotLeaderNote.ToString(leader);
            noteColor = TechniqueArt.Red;
        }
        else if (present < party.Count)
        {
            note = Strings.Dungeons.FarNote.ToString();
            noteColor = TechniqueArt.Gold;
        }
        else if (party.Count > 1 && _difficulty > DungeonDifficulty.Normal)
        {
            note = Strings.Dungeons.CarryNote.ToString(difficultyName);
        }

        if (note is not null)
        {
            // The note strip sits 10 units above the panel bottom, with a 2-unit accent bar on its
            // left and its text cut to one line.
            var noteRect = new Rectangle(panel.X + _d.L(14), panel.Bottom - _d.L(10) - _d.L(26), panel.Width - _d.L(28), _d.L(26));
            TechniqueArt.Fill(renderer, noteRect, A(noteColor, 0.08f));
            TechniqueArt.Fill(renderer, new Rectangle(noteRect.X, noteRect.Y, _d.L(2), noteRect.Height), A(noteColor));
            var line = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), note, noteRect.Width - _d.L(16), 1).FirstOrDefault();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), line, noteRect.X + _d.L(9), noteRect.Y + (noteRect.Height / 2), A(BodyLight));
        }
    }

    private static bool IsNear(DungeonDescriptor dungeon, Guid id)
    {
        // Unknown entities and entities on another map are never near.
        if (!Globals.Entities.TryGetValue(id, out var character) || character.MapId != dungeon.EntranceMapId)
        {
            return false;
        }

        // Chebyshev distance in tiles from the entrance. dx 5 and dy 8 count as near, while dx 9
        // does not.
        return Math.Max(Math.Abs(character.X - dungeon.EntranceX), Math.Abs(character.Y - dungeon.EntranceY)) <= 8;
    }

    private void DrawChest(Base renderer, DungeonDescriptor dungeon, float left, float top)
    {
        var panel = _d.R(left, top, 364, 220);
        TechniqueArt.Fill(renderer, panel, A(TechniqueArt.White, 0.03f));
        TechniqueArt.Outline(renderer, panel, A(TechniqueArt.Line));

        var settings = dungeon.Settings(_difficulty);

        // Zero or less means ready, shown as a green badge. Otherwise a gold badge shows the
        // remaining duration.
        var ready = Dungeon.ChestReadyInSeconds(dungeon.Id);
        var status = (ready <= 0 ? Strings.Dungeons.ChestReady.ToString() : Strings.Dungeons.ChestLater.ToString(Dungeon.Duration(ready))).ToUpperInvariant();
        var badgeWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12), status, _d.Em(0.12f, 12)) + _d.L(16);
        var badge = new Rectangle(panel.Right - _d.L(14) - badgeWidth, panel.Y + _d.L(11), badgeWidth, _d.L(20));
        TechniqueArt.Fill(renderer, badge, A(ready <= 0 ? TechniqueArt.Green : TechniqueArt.Gold));
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(12), status, badge.X + (badge.Width / 2), badge.Y + (badge.Height / 2), _d.Em(0.12f, 12), A(HouseArt.Dark));

        var heading = Strings.Dungeons.ChestTitleDifficulty.ToString(Dungeon.DifficultyName(_difficulty));
        // The title is limited to the space left of the badge, minus 24 units.
        var title = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(19), heading, badge.X - panel.X - _d.L(24), 1).FirstOrDefault();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(19), title, panel.X + _d.L(14), panel.Y + _d.L(21), A(TechniqueArt.Text));

        var cell = _d.L(49);
        var step = _d.L(6);
        // How many cells of width cell, each followed by step, fit in the panel's inner width. It
        // is at least 1.
        var perRow = Math.Max(1, ((panel.Width - _d.L(28)) + step) / (cell + step));
        // One deferred draw action per reward cell, so the cell count is known before layout. The
        // zeni cell, when positive, comes first.
        var column = new List<Action<Rectangle>>();
        if (settings.ChestZeni > 0)
        {
            column.Add(box =>
            {
                DrawCell(renderer, box, TechniqueArt.Line2);
                HouseArt.Zeni(renderer, new Rectangle(box.X + ((box.Width - _d.L(32)) / 2), box.Y + ((box.Height - _d.L(32)) / 2), _d.L(32), _d.L(32)), (int)(Timing.Global.MillisecondsUtc / 200), _fade);
                TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12), MarketWindow.FormatAmount(settings.ChestZeni), box.Right - _d.L(3), box.Bottom - _d.L(8), A(TechniqueArt.Text));
            });
        }

        // Only rewards that drop at the selected difficulty are kept. Rewards whose item id has no
        // descriptor are skipped.
        foreach (var reward in dungeon.Chest.Where(reward => reward.DropsIn(_difficulty)))
        {
            var item = ItemDescriptor.Get(reward.ItemId);
            if (item is null)
            {
                continue;
            }

            column.Add(box =>
            {
                // The border follows the drop chance: 15 or below is violet, under 100 is cyan,
                // and a certain drop gets the plain Line2, which DrawCell draws without a glow.
                var border = reward.Chance <= 15 ? Dungeon.Violet : reward.Chance < 100 ? TechniqueArt.Cyan : TechniqueArt.Line2;
                DrawCell(renderer, box, border);
                var icon = GameContentManager.Current.GetTexture(TextureType.Item, item.Icon);
                GalvoriaHud.Draw(renderer, icon, box.X + ((box.Width - _d.L(32)) / 2), box.Y + ((box.Height - _d.L(32)) / 2), _d.L(32), _d.L(32), A(TechniqueArt.White), 0, 0, 1, 1);
                if (reward.Chance < 100)
                {
                    TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12), $"{reward.Chance} %", box.X + _d.L(4), box.Bottom - _d.L(8), A(TechniqueArt.Soft));
                }

                if (reward.Quantity > 1)
                {
                    TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12), $"{reward.Quantity}", box.Right - _d.L(3), box.Bottom - _d.L(8), A(TechniqueArt.Text));
                }
            });
        }

        var rowsTop = panel.Y + _d.L(40);
        if (column.Count == 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Dungeons.ChestEmpty, panel.X + _d.L(14), rowsTop + (cell / 2), A(TechniqueArt.Dim));
            rowsTop += cell;
        }
        else
        {
            // At most two rows are drawn. Rewards beyond two full rows get no cell.
            var rowCount = Math.Min(2, (column.Count + perRow - 1) / perRow);
            for (var index = 0; index < Math.Min(column.Count, rowCount * perRow); index++)
            {
                var box = new Rectangle(panel.X + _d.L(14) + (index % perRow) * (cell + step), rowsTop + (index / perRow) * (cell + step), cell, cell);
                column[index](box);
            }

            // Moves the cursor below the drawn rows so the title pill and rule text follow them.
            rowsTop += rowCount * cell + (rowCount - 1) * step;
        }

        // Only Hard shows the title reward, and only when TitleId resolves to a descriptor.
        if (_difficulty == DungeonDifficulty.Hard)
        {
            var reward = TitleDescriptor.Get(dungeon.TitleId);
            if (reward is { })
            {
                var pill = new Rectangle(panel.X + _d.L(14), rowsTop + _d.L(8), panel.Width - _d.L(28), _d.L(26));
                TechniqueArt.Fill(renderer, pill, A(Dungeon.Violet, 0.08f));
                TechniqueArt.Outline(renderer, pill, A(Dungeon.Violet, 0.35f));
                var x = pill.X + _d.L(8);
                x += (int)TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), Strings.Dungeons.HeroicTitle, x, pill.Y + (pill.Height / 2), A(BodyLight)) + (int)_d.L(6);
                TechniqueArt.Spaced(renderer, TechniqueArt.Heavy, Pt(15), reward.Name, x, pill.Y + (pill.Height / 2), _d.Em(0.05f, 15), A(Dungeon.Violet));
                rowsTop = pill.Bottom;
            }
        }

        var rule = _difficulty == DungeonDifficulty.Hard ? Strings.Dungeons.ChestRuleDungeon.ToString(6) : Strings.Dungeons.ChestRuleRicher.ToString(6);
        var ruleY = rowsTop + _d.L(16);
        // The rule text gets as many 15-unit lines as fit between its top and the panel bottom,
        // but never fewer than one.
        var space = Math.Max(1, (panel.Bottom - ruleY) / _d.L(15));
        foreach (var line in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), rule, panel.Width - _d.L(28), space))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), line, panel.X + _d.L(14), ruleY, A(TechniqueArt.Soft));
            ruleY += _d.L(15);
        }
    }

    private void DrawCell(Base renderer, Rectangle box, Color border)
    {
        TechniqueArt.Fill(renderer, box, A(new Color(255, 10, 18, 32)));
        TechniqueArt.Outline(renderer, box, A(border));
        // A glow is added for any border other than Line2, which only the zeni cell and certain
        // drops use.
        if (border != TechniqueArt.Line2)
        {
            TechniqueArt.GlowRect(renderer, box, A(border, 0.12f), true);
        }
    }

    private void DrawAchievements(Base renderer, DungeonDescriptor dungeon, DungeonStatusInfo? status, Player me, float top)
    {
        // A missing status gives an empty array. Then only the section title is drawn and the
        // method returns.
        var all = status?.Achievements ?? Array.Empty<DungeonAchievementInfo>();
        var done = all.Where(achievement => achievement.Obtained).ToArray();
        // Shows obtained over total, for both count and points.
        var count = Strings.Dungeons.AchievementsCount.ToString(done.Length, all.Length, done.Sum(a => a.Points), all.Sum(a => a.Points));
        SectionTitle(renderer, Strings.Dungeons.Achievements, all.Length == 0 ? null : count, top + 6);
        if (all.Length == 0)
        {
            return;
        }

        // A party of one or fewer counts as solo for SoloOnly achievements.
        var solo = me.Party.Count <= 1;
        var size = _d.L(40);
        var spacing = _d.L(6);
        var x = _d.X(CardWidth);
        var y = _d.Y(top + 19);
        var leaguePassed = false;
        var focus = -1;

        for (var index = 0; index < all.Length; index++)
        {
            var achievement = all[index];
            // A divider is inserted once, before the first Custom entry met in order.
            if (achievement.Custom && !leaguePassed)
            {
                leaguePassed = true;
                x += _d.L(4);
                TechniqueArt.Fill(renderer, new Rectangle(x, y, _d.L(2), size), A(TechniqueArt.Line2));
                x += _d.L(12);
            }

            var medal = new Rectangle(x, y, size, size);
            var tag = $"succes-{index}";
            var hot = IsHot(tag);
            if (hot)
            {
                focus = index;
            }

            // A medal is drawn locked when the current mode blocks it and it has not been obtained
            // yet.
            var locked = OutOfMode(achievement, solo) is not null;
            DungeonMedal.Draw(renderer, _d, medal, achievement, locked && !achievement.Obtained, hot || _viewed == index, _fade);
            var chosen = index;
            // The clicked index lasts across frames until the difficulty changes or Open runs.
            AddHit(medal, tag, () => _viewed = chosen);
            x += size + spacing;
        }

        // The detailed entry is chosen in order: the hovered medal, then the clicked one if it is
        // still in range, then the first achievement that is neither obtained nor blocked. A
        // FindIndex result of -1 falls back to index 0.
        var shown = focus >= 0
            ? focus
            : _viewed >= 0 && _viewed < all.Length
                ? _viewed
                : Array.FindIndex(all, achievement => !achievement.Obtained && OutOfMode(achievement, solo) is null);
        var achievementCurrent = all[Math.Max(0, shown)];

        // The text column starts 14 units after the last medal and ends at x 1520.
        var separatorX = x - spacing + _d.L(14);
        var textRight = _d.X(1520f);
        TechniqueArt.Fill(renderer, new Rectangle(separatorX, y, 1, size), A(TechniqueArt.Line));

        var textX = separatorX + _d.L(12);
        var width = textRight - textX;

        var pointsText = Strings.Dungeons.AchievementPoints.ToString(achievementCurrent.Points);
        // TextRight returns the width of the points text, which is taken off the space left for
        // the name.
        var pointsHalf = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(13), pointsText, textRight, y + _d.L(4), A(TechniqueArt.Gold));

        var name = achievementCurrent.Custom ? Strings.Dungeons.AchievementCustom.ToString(achievementCurrent.Name) : achievementCurrent.Name;
        var nameText = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(16), name, width - pointsHalf - _d.L(8), 1).FirstOrDefault();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(16), nameText, textX, y + _d.L(4), A(TechniqueArt.Text));

        var descriptionText = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), achievementCurrent.Description, width, 1).FirstOrDefault();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), descriptionText, textX, y + _d.L(21), A(TechniqueArt.Soft));

        var block = OutOfMode(achievementCurrent, solo);
        string line;
        Color lineColor;
        // Obtained entries show the obtained line. An objective of 1 or less shows either the
        // possible line or the blocking reason. Larger objectives show progress as Value over
        // Objective.
        if (achievementCurrent.Obtained)
        {
            line = Strings.Dungeons.AchievementObtained.ToString();
            lineColor = TechniqueArt.Green;
        }
        else if (achievementCurrent.Objective <= 1)
        {
            if (block is null)
            {
                line = Strings.Dungeons.AchievementPossible.ToString();
                lineColor = TechniqueArt.Green;
            }
            else
            {
                line = block;
                lineColor = KiLight;
            }
        }
        else
        {
            line = Strings.Dungeons.AchievementRuns.ToString(achievementCurrent.Value, achievementCurrent.Objective);
            lineColor = TechniqueArt.Soft;
        }

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), line, textX, y + _d.L(37), A(lineColor));
    }

    private string? OutOfMode(DungeonAchievementInfo achievement, bool solo)
    {
        // The difficulty check comes first, so an entry that is both above the current difficulty
        // and solo-only reports the difficulty message.
        if (_difficulty < achievement.MinDifficulty)
        {
            return Strings.Dungeons.AchievementNotHere.ToString(Dungeon.DifficultyName(_difficulty), Dungeon.DifficultyName(achievement.MinDifficulty));
        }

        // Null means the achievement can be earned under the current difficulty and party size.
        return achievement.SoloOnly && !solo ? Strings.Dungeons.AchievementSoloOnly.ToString() : default;
    }
}
