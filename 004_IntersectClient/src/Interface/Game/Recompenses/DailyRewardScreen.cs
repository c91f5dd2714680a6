/*
 * Draws the full-screen daily reward window with four parts: a header showing cycle progress and a
 * close button, a hero card for the current or just-claimed reward, a path of day nodes in rows of
 * ten, and a footer that points to the next milestone. DrawScreen runs each frame. It reads the
 * calendar and claim state from Globals and passes derived values down to the drawing helpers: how
 * many days are taken, which day is today and which day flashes. Claiming through Enter or the
 * button records the entry and time, sends a claim packet and clears the can-claim flag. For
 * ClaimShowMs afterwards, the card and path animate the claimed entry instead of the next one.
 */
using System;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.DailyRewards;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Models;

namespace Intersect.Client.Interface.Game.Recompenses;

/// <summary>Écran des récompenses quotidiennes.</summary>
internal sealed class DailyRewardScreen : CharteScreen
{
    /// <summary>
    /// These layout values are in design units and are always passed through _d's R, X, Y or L
    /// helpers rather than used as pixels directly.
    /// </summary>
    private const float Left = 310f;
    private const float Top = 150f;
    private const float WindowWidth = 980f;
    private const float WindowHeight = 600f;
    private const float HeroLeft = 332f;
    private const float HeroTop = 222f;
    private const float HeroWidth = 290f;
    private const float HeroHeight = 452f;
    /// <summary>
    /// DrawPath splits this 628-unit span into PerRow columns of 62.8 units each and places node k
    /// at its column centre, so node 0 sits at 671.4.
    /// </summary>
    private const float PathLeft = 640f;
    private const float PathRight = 1268f;
    /// <summary>
    /// Day nodes per path row; a 28-entry calendar gives rows of 10, 10 and 8.
    /// </summary>
    private const int PerRow = 10;

    /// <summary>
    /// ClaimShowMs is how long the claimed entry stays on the hero card and flashes on the path;
    /// CountMs is the length of the count-up and node burst animations.
    /// </summary>
    private const long ClaimShowMs = 2200L;
    private const long CountMs = 700L;

    private static readonly Color Exp = new(255, 255, 146, 64);
    private static readonly Color Off = new(255, 58, 72, 104);
    private static readonly Color OffText = new(255, 91, 104, 132);
    private static readonly Color TakenText = new(255, 184, 154, 90);

    /// <summary>
    /// DrawScreen measures elapsed time as now minus _claimedAt and drops _claimed once ClaimShowMs
    /// has passed.
    /// </summary>
    private DailyRewardEntry _claimed;
    private long _claimedAt;

    public DailyRewardScreen(Canvas gameCanvas) : base(gameCanvas, nameof(DailyRewardScreen))
    {
    }

    public bool IsOpen => !IsHidden;

    public override bool IsBlockingInput => !IsHidden;

    public void Toggle()
    {
        if (IsOpen)
        {
            Hide();
        }
        else
        {
            Open();
        }
    }

    /// <summary>
    /// Forgetting the last claim keeps a reopened window from replaying the claim animation for an
    /// old entry.
    /// </summary>
    public void Open()
    {
        _claimed = null;
        Show();
    }

    public void Refresh()
    {
    }

    public void Update()
    {
        if (!IsHidden)
        {
            FitCanvas();
        }
    }

    /// <summary>
    /// Enter without modifiers is always consumed, even when Claim returns without doing anything;
    /// every other key goes to the base handler.
    /// </summary>
    internal override bool HandleKey(Keys modifier, Keys key)
    {
        if (modifier == Keys.None && key == Keys.Return)
        {
            Claim();

            return true;
        }

        return base.HandleKey(modifier, key);
    }

    /// <summary>
    /// Claim does nothing unless DailyRewardCanClaim is set. Because the flag is cleared right
    /// after the packet is sent, a second Enter or click cannot send a second claim.
    /// </summary>
    private void Claim()
    {
        if (!Globals.DailyRewardCanClaim)
        {
            return;
        }

        // If no entry has the current day, _claimed stays null and DrawScreen treats the state as
        // not just claimed, so the card shows the next entry.
        _claimed = Globals.DailyRewards.FirstOrDefault(entry => entry.Day == Globals.DailyRewardDay);
        _claimedAt = Timing.Global.MillisecondsUtc;
        PacketSender.SendDailyRewardClaim();
        Globals.DailyRewardCanClaim = false;
        Audio.AddGameSound("recolte_butin_cristal.wav", false);
    }

    protected override void DrawScreen(Framework.Gwen.Renderer.Base renderer, long now)
    {
        DrawBackdrop(renderer, TechniqueArt.Ki);

        var area = _d.R(Left, Top, WindowWidth, WindowHeight);
        TechniqueArt.GlowRect(renderer, _d.R(270f, 110f, 1060f, 680f), A(TechniqueArt.Ki, 0.14f), false, "tech_lueur.png");

        Panel(renderer, area);

        var calendar = Globals.DailyRewards;
        DrawHeader(renderer, calendar);

        // With an empty calendar, only the header and an empty message are drawn. The early return
        // also keeps calendar[0] below from indexing an empty array.
        if (calendar.Length == 0)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(16), Strings.DailyRewards.Empty, area.X + area.Width / 2, area.Y + area.Height / 2, A(TechniqueArt.Dim));

            return;
        }

        // Example: a claim at t=10000 stays in focus at now=11500 because 1500 < 2200. At
        // now=12200 the claim is dropped and the card returns to the next entry.
        var time = now - _claimedAt;
        var justClaimed = _claimed != null && time < ClaimShowMs;
        if (!justClaimed)
        {
            _claimed = null;
        }

        // When DailyRewardDay matches no entry, the first calendar entry stands in as the next
        // reward.
        var nextEntry = calendar.FirstOrDefault(entry => entry.Day == Globals.DailyRewardDay) ?? calendar[0];
        var entry = justClaimed ? _claimed : nextEntry;
        var waiting = Globals.DailyRewardCanClaim && !justClaimed;
        // taken counts the days already collected, that is, the days before DailyRewardDay. Right
        // after a claim, when DailyRewardDay still points at the claimed day, taken is raised to
        // that day. For example, claiming day 5 with DailyRewardDay at 5 makes taken 5 instead of
        // 4, so node 5 turns gold at once.
        var taken = Globals.DailyRewardDay - 1;
        if (justClaimed && _claimed.Day >= Globals.DailyRewardDay)
        {
            taken = _claimed.Day;
        }

        DrawHero(renderer, entry, waiting, justClaimed, now);
        // -1 marks "no node" for the ring and the flash, which are shown only while waiting and
        // during the claim window respectively.
        DrawPath(renderer, calendar, taken, waiting ? nextEntry.Day : -1, justClaimed ? _claimed.Day : -1, now);
        DrawFooter(renderer, calendar, nextEntry, waiting);
    }

    /// <summary>
    /// The close button registers the hit zone "fermer", which calls Hide. The progress text is
    /// drawn only when the calendar has entries.
    /// </summary>
    private void DrawHeader(Framework.Gwen.Renderer.Base renderer, DailyRewardEntry[] calendar)
    {
        var title = Strings.DailyRewards.Title.ToString().ToUpperInvariant();
        TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(30), title, _d.X(338f), _d.Y(168f), new TechniqueArt.Stops(TechniqueArt.White, 0.3f, new Color(255, 255, 194, 122), 0.75f, TechniqueArt.Ki), _fade);

        TechniqueArt.Fill(renderer, _d.R(HeroLeft, 206f, 936f, 1f), A(TechniqueArt.Line));

        var close = _d.R(1242f, 166f, 32f, 32f);
        var hovered = IsHot("fermer");
        TechniqueArt.Fill(renderer, close, A(new Color(255, 26, 14, 24)));
        TechniqueArt.Outline(renderer, close, A(hovered ? TechniqueArt.Gold : TechniqueArt.Line2), 1);
        TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(16), "X", close.X + close.Width / 2, close.Y + close.Height / 2, A(hovered ? TechniqueArt.Text : TechniqueArt.Dim));
        AddHit(close, "fermer", Hide);

        if (calendar.Length == 0)
        {
            return;
        }

        // The shown day is clamped to 1..Length, so a DailyRewardDay of 31 with 28 entries shows
        // 28 of 28, and 0 shows 1.
        var progress = Strings.DailyRewards.CycleProgress.ToString(Math.Clamp(Globals.DailyRewardDay, 1, calendar.Length), calendar.Length);
        var right = close.X - _d.L(14f);
        // Right alignment is done by hand: the measured width is subtracted from an edge 14 units
        // left of the close button, and the day label ends 8 units further left.
        var valueWidth = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(22), progress).X;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(22), progress, right - valueWidth, _d.Y(182f), A(TechniqueArt.Gold));

        TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(12), Strings.DailyRewards.Day.ToString(string.Empty).Trim().ToUpperInvariant(), right - valueWidth - _d.L(8f), _d.Y(183f), _d.L(2f), A(TechniqueArt.Dim));
    }

    /// <summary>
    /// The card is accented only while a claim is waiting or was just made, in Gold for milestones
    /// and in Ki otherwise. In any other state the accent is Dim and the label uses the tomorrow
    /// string.
    /// </summary>
    private void DrawHero(Framework.Gwen.Renderer.Base renderer, DailyRewardEntry entry, bool waiting, bool justClaimed, long now)
    {
        var card = _d.R(HeroLeft, HeroTop, HeroWidth, HeroHeight);
        var active = waiting || justClaimed;
        var accent = !active ? TechniqueArt.Dim : entry.Milestone ? TechniqueArt.Gold : TechniqueArt.Ki;

        TechniqueArt.FillVertical(renderer, card, A(new Color(255, 23, 34, 56)), A(new Color(255, 15, 22, 38)));
        TechniqueArt.Outline(renderer, card, A(TechniqueArt.Line2), 1);
        TechniqueArt.Fill(renderer, new Rectangle(card.X, card.Y + _d.L(10f), Math.Max(2, _d.L(3f)), card.Height - _d.L(20f)), A(accent));

        var centreX = card.X + card.Width / 2;
        var day = (active ? Strings.DailyRewards.Today : Strings.DailyRewards.Tomorrow).ToString(entry.Day).ToUpperInvariant();
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(12), day, centreX, _d.Y(248f), _d.L(2f), A(accent));

        var iconSize = _d.L(124f);
        var icon = new Rectangle(centreX - iconSize / 2, _d.Y(272f), iconSize, iconSize);
        if (justClaimed)
        {
            // Over the first 500 ms after a claim, the icon swells along half a sine wave, peaking
            // at 12% larger. With an icon size of 124, the bump at 250 ms is 14 pixels, and the
            // rectangle shifts by 7 so it stays centred.
            var phase = Math.Clamp((now - _claimedAt) / 500f, 0f, 1f);
            var bump = (int)(iconSize * 0.12f * (float)Math.Sin(phase * Math.PI));
            icon = new Rectangle(icon.X - bump / 2, icon.Y - bump / 2, iconSize + bump, iconSize + bump);
        }

        var texture = IconOf(entry);
        // The icon colour is cyan for bonus rewards, the experience colour when no texture is
        // found, and gold for textured rewards.
        var ici = entry.BonusPercent > 0 ? TechniqueArt.Cyan : texture == null ? Exp : TechniqueArt.Gold;

        TechniqueArt.Glow(renderer, icon.X + icon.Width / 2f, icon.Y + icon.Height / 2f, icon.Width * 0.62f, A(ici, 0.38f));
        DrawHexEmblem(renderer, icon, texture, -1, ici, 0.56f);

        // Without a texture, the emblem shows text instead: the bonus percentage, or otherwise the
        // experience unit.
        if (texture == null)
        {
            var value = entry.BonusPercent > 0 ? Strings.DailyRewards.BonusValue.ToString(entry.BonusPercent) : Strings.DailyRewards.ExperienceUnit.ToString().ToUpperInvariant();
            TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(30), value, icon.X + icon.Width / 2, icon.Y + icon.Height / 2, A(ici));
        }

        // After a 60 ms delay, amounts count up over CountMs with a cubic ease-out. At 410 ms, the
        // linear value 0.5 becomes 1 - 0.5^3 = 0.875, so 1000 zeni reads +875. Outside the claim
        // window, count is 1.
        var count = justClaimed ? Math.Clamp((now - _claimedAt - 60) / (float)CountMs, 0f, 1f) : 1f;
        count = 1f - MathF.Pow(1f - count, 3f);
        // rowY only advances after a line is drawn, so absent reward parts leave no gaps.
        var rowY = _d.Y(422f);

        if (!string.IsNullOrWhiteSpace(entry.ItemName))
        {
            var name = Traduction.Contenu(entry.ItemName);
            TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(22), entry.ItemQuantity > 1 ? Strings.DailyRewards.ItemQuantity.ToString(name, entry.ItemQuantity) : name, centreX, rowY, A(TechniqueArt.Text));
            rowY += _d.L(30f);
        }

        if (entry.Zeni > 0)
        {
            Line(renderer, centreX, rowY, "+" + MarketWindow.FormatAmount((long)(entry.Zeni * count)), Strings.DailyRewards.ZeniUnit, TechniqueArt.Gold);
            rowY += _d.L(34f);
        }

        if (entry.Experience > 0)
        {
            Line(renderer, centreX, rowY, "+" + MarketWindow.FormatAmount((long)(entry.Experience * count)), Strings.DailyRewards.ExperienceUnit, Exp);
            rowY += _d.L(34f);
        }

        if (entry.BonusPercent > 0)
        {
            Line(renderer, centreX, rowY, Strings.DailyRewards.BonusValue.ToString(entry.BonusPercent), Strings.DailyRewards.BonusUnit.ToString(entry.BonusMinutes), TechniqueArt.Cyan);
        }

        // The button registers the "reclamer" hit zone only while waiting. The dimmed button shows
        // either the claimed label or the come-back label and is not clickable.
        var button = _d.R(362f, 578f, 230f, 54f);
        if (waiting)
        {
            var hovered = IsHot("reclamer");
            // pulse swings between 0.5 and 1.0 with a period of about 1634 ms (2π × 260).
            var pulse = 0.75f + 0.25f * (float)Math.Sin(now / 260f);
            TechniqueArt.GlowRect(renderer, new Rectangle(button.X - _d.L(16f), button.Y - _d.L(12f), button.Width + _d.L(32f), button.Height + _d.L(24f)), A(TechniqueArt.Ki, 0.45f * pulse), true, "tech_lueur.png");
            TechniqueArt.Patch(renderer, hovered ? "tech_bouton_survol.png" : "tech_bouton.png", button, A(TechniqueArt.White), 8);
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Heavy, Pt(24), Strings.DailyRewards.Claim.ToString().ToUpperInvariant(), button.X + button.Width / 2, button.Y + button.Height / 2, _d.L(2f), A(new Color(255, 22, 10, 2)));
            AddHit(button, "reclamer", Claim);

            var chipWidth = KeyChipWidth(renderer, "Entrée");
            KeyChip(renderer, "Entrée", centreX - chipWidth / 2, button.Bottom + _d.L(20f), hovered);
        }
        else
        {
            TechniqueArt.Patch(renderer, "tech_bouton_eteint.png", button, A(TechniqueArt.White), 8);
            var label = justClaimed ? Strings.DailyRewards.Claimed : Strings.DailyRewards.ComeBackShort;
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Heavy, Pt(18), label.ToString().ToUpperInvariant(), button.X + button.Width / 2, button.Y + button.Height / 2, _d.L(2f), A(TechniqueArt.Dim));
        }
    }

    /// <summary>
    /// Centres the value and unit as one group whose width is valueWidth + 8 + unitWidth. For
    /// example, 100 and 40 give left = centreX - 74. The unit is drawn smaller, dim and 6 units
    /// lower.
    /// </summary>
    private void Line(Framework.Gwen.Renderer.Base renderer, int centreX, int centreY, string valeur, string unite, Color couleur)
    {
        unite = unite.ToUpperInvariant();
        var valueWidth = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(30), valeur).X;
        var unitWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11), unite, _d.L(2f));
        var left = centreX - (valueWidth + _d.L(8f) + unitWidth) / 2;

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(30), valeur, left, centreY, A(couleur));
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11), unite, left + valueWidth + _d.L(8f), centreY + _d.L(6f), _d.L(2f), A(TechniqueArt.Dim));
    }

    /// <summary>
    /// Rows divide HeroHeight evenly from HeroTop, so the path matches the hero card's height. Each
    /// row draws a grey track from its first to its last node, then a gold overlay over the taken
    /// nodes.
    /// </summary>
    private void DrawPath(Framework.Gwen.Renderer.Base renderer, DailyRewardEntry[] calendar, int taken, int today, int flash, long now)
    {
        // Ceiling division, so 28 entries give (28+9)/10 = 3 rows. Math.Max below keeps rowHeight
        // finite if rows is zero.
        var rows = (calendar.Length + PerRow - 1) / PerRow;
        // le parcours doit se dérouler à l'intérieur du panneau.
        const float firstY = HeroTop;
        // With 3 rows, each row is about 150.7 units high, and row 0's nodes sit at 222 + 75.3 - 4
        // ≈ 293.3.
        var rowHeight = (float)HeroHeight / Math.Max(1, rows);
        float column(int k) => PathLeft + ((PathRight - PathLeft) / PerRow) * (k + 0.5f);

        for (var row = 0; row < rows; row++)
        {
            var y = firstY + rowHeight * (row + 0.5f) - 4f;
            var width = Math.Min(PerRow, calendar.Length - row * PerRow);
            TechniqueArt.Fill(renderer, _d.R(column(0), y - 1, column(width - 1) - column(0), 2f), A(TechniqueArt.Line2));

            // Example: with 13 taken days, done is 10 in row 0, 3 in row 1 and 0 in row 2. A gold
            // segment needs at least two nodes, because one node spans no length.
            var done = Math.Clamp(taken - row * PerRow, 0, width);
            if (done > 1)
            {
                TechniqueArt.Fill(renderer, _d.R(column(0), y - 1, column(done - 1) - column(0), 2f), A(TechniqueArt.Gold));
            }

            for (var i = 0; i < width; i++)
            {
                var entry = calendar[row * PerRow + i];
                // Node states come from comparing entry.Day with taken, today and flash, not from
                // the array index.
                DrawNode(renderer, entry, _d.X(column(i)), _d.Y(y), entry.Day <= taken, entry.Day == today, entry.Day == flash, now);
            }
        }
    }

    private void DrawNode(Framework.Gwen.Renderer.Base renderer, DailyRewardEntry entry, int x, int y, bool taken, bool today, bool flash, long now)
    {
        var labelColor = taken ? TakenText : today ? TechniqueArt.Text : OffText;
        TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(10), entry.Day.ToString(), x, y - _d.L(entry.Milestone ? 42 : 30), A(labelColor));

        if (today)
        {
            // Each 1500 ms, today's ring grows from 0.85 to 1.4 times its base size while fading
            // out. At phase 0.5, a normal node's ring is 46 × 1.125 = 51.75 units at alpha 0.45.
            var phase = now % 1500L / 1500f;
            var size = _d.L((entry.Milestone ? 70 : 46) * (0.85f + 0.55f * phase));
            TechniqueArt.Image(renderer, "lieu_anneau.png", new Rectangle(x - size / 2, y - size / 2, size, size), A(TechniqueArt.Ki, 0.9f * (1f - phase)));
        }

        var burst = 0f;
        if (flash)
        {
            // burst rises from 0 to 1 and back over CountMs, peaking 350 ms after the claim, and
            // enlarges both the glow and the node.
            var phase = Math.Clamp((now - _claimedAt) / (float)CountMs, 0f, 1f);
            burst = 1f - Math.Abs(phase * 2f - 1f);
            TechniqueArt.Glow(renderer, x, y, _d.L(30f + 30f * burst), A(TechniqueArt.Gold, 0.8f * burst));
        }

        var texture = IconOf(entry);
        if (entry.Milestone)
        {
            var diameter = _d.L(58f + 12f * burst);
            var tint = taken ? TechniqueArt.Gold : today ? TechniqueArt.Ki : new Color(255, 138, 106, 42);
            DrawHexEmblem(renderer, new Rectangle(x - diameter / 2, y - diameter / 2, diameter, diameter), texture, -1, tint, 0.6f);
        }
        else
        {
            var dot = _d.L(72f + 30f * burst);
            var tint = taken
                ? TechniqueArt.Mix(TechniqueArt.Gold, TechniqueArt.White, burst)
                : today ? TechniqueArt.Ki : Off;
            TechniqueArt.Image(renderer, "lieu_point.png", new Rectangle(x - dot / 2, y - dot / 2, dot, dot), A(tint));

            // Only untaken dot nodes draw the small reward icon, dimmed unless the node is today.
            if (!taken && texture != null)
            {
                var small = _d.L(16);
                EntityPanel.GalvoriaHud.Draw(renderer, texture, x - small / 2, y - small / 2, small, small, A(TechniqueArt.White, today ? 1f : 0.55f), 0f, 0f, 1f, 1f);
            }
        }

        // The label is chosen in this order: the item's last word, then the bonus, then "Nk EXP"
        // when there is experience and no zeni, and otherwise the short zeni amount, which is "0"
        // when nothing applies.
        var name = !string.IsNullOrWhiteSpace(entry.ItemName)
            ? ShortName(Traduction.Contenu(entry.ItemName))
            : entry.BonusPercent > 0
                ? Strings.DailyRewards.BonusValue.ToString(entry.BonusPercent)
                : entry.Experience > 0 && entry.Zeni <= 0 ? $"{Short(entry.Experience)} {Strings.DailyRewards.ExperienceUnit}" : Short(entry.Zeni);
        var color = taken ? TakenText : today ? TechniqueArt.Text : entry.Milestone ? TakenText : OffText;
        TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(13), name, x, y + _d.L(entry.Milestone ? 44 : 32), A(color));
    }

    /// <summary>
    /// The left text names the next milestone and the right text shows the no-penalty notice,
    /// aligned to 1262.
    /// </summary>
    private void DrawFooter(Framework.Gwen.Renderer.Base renderer, DailyRewardEntry[] calendar, DailyRewardEntry next, bool waiting)
    {
        TechniqueArt.Fill(renderer, _d.R(HeroLeft, 688f, 936f, 1f), A(TechniqueArt.Line));

        var lineY = _d.Y(716f);
        string text;
        if (waiting && next.Milestone)
        {
            text = Strings.DailyRewards.MilestoneToday.ToString(next.Label);
        }
        else
        {
            // While waiting, the search starts strictly after the next day, since a milestone on
            // that day was handled above. Otherwise the next day itself is included. inDays then
            // counts from today: not waiting, with next day 5 and a milestone on day 7, gives 3.
            var milestone = calendar.Where(entry => entry.Milestone && entry.Day > next.Day - (waiting ? 0 : 1)).OrderBy(entry => entry.Day).FirstOrDefault();
            if (milestone == null)
            {
                text = string.Empty;
            }
            else
            {
                var name = string.IsNullOrWhiteSpace(milestone.ItemName) ? milestone.Label : Traduction.Contenu(milestone.ItemName);
                var inDays = milestone.Day - next.Day + (waiting ? 0 : 1);
                text = inDays <= 1 ? Strings.DailyRewards.NextMilestoneTomorrow.ToString(name) : Strings.DailyRewards.NextMilestone.ToString(inDays, name);
            }
        }

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(15), text, _d.X(338f), lineY, A(TechniqueArt.Soft));

        var noPenalty = Strings.DailyRewards.NoPenalty.ToString();
        var noPenaltyWidth = TechniqueArt.Measure(renderer, TechniqueArt.Body, Pt(13), noPenalty).X;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), noPenalty, _d.X(1262f) - noPenaltyWidth, lineY, A(TechniqueArt.Dim));
    }

    /// <summary>
    /// For item rewards, the descriptor is matched case-insensitively on the trimmed or translated
    /// name, and null is returned if none is found or it has no icon. For zeni rewards, the
    /// player's currency item icon is used, with a fixed texture as fallback. Rewards that are
    /// neither return null.
    /// </summary>
    private static IGameTexture IconOf(DailyRewardEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.ItemName))
        {
            var nom = entry.ItemName.Trim();
            var traduit = Traduction.Contenu(nom);
            var article = ItemDescriptor.Lookup.Values.OfType<ItemDescriptor>().FirstOrDefault(item => string.Equals(item.Name?.Trim(), nom, StringComparison.OrdinalIgnoreCase) || string.Equals(item.Name?.Trim(), traduit, StringComparison.OrdinalIgnoreCase));

            return article == null || string.IsNullOrWhiteSpace(article.Icon) ? null : Globals.ContentManager?.GetTexture(Framework.Content.TextureType.Item, article.Icon);
        }

        if (entry.Zeni <= 0)
        {
            return null;
        }

        var currency = Globals.Me?.CurrencyItemId ?? Guid.Empty;
        if (currency != Guid.Empty && ItemDescriptor.TryGet(currency, out var descripteur) && !string.IsNullOrWhiteSpace(descripteur.Icon))
        {
            var texture = Globals.ContentManager?.GetTexture(Framework.Content.TextureType.Item, descripteur.Icon);
            if (texture != null)
            {
                return texture;
            }
        }

        return Globals.ContentManager?.GetTexture(Framework.Content.TextureType.Item, "zeni_anime.png");
    }

    private static string Short(long montant)
    {
        // 1500 → "1.5k", plus compact pour le parcours du bas.
        if (montant < 1000L)
        {
            return montant.ToString();
        }

        // The value is divided into thousands with at most one decimal, using the current
        // culture's separator, so 1000 gives "1k" and 12345 gives "12.3k"; negative amounts stay
        // raw.
        return (montant / 1000f).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + "k";
    }

    /// <summary>
    /// Keeps only the last word, and a name that is only whitespace is returned unchanged.
    /// </summary>
    private static string ShortName(string nom)
    {
        var mots = nom.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        return mots.Length > 0 ? mots[^1] : nom;
    }
}
