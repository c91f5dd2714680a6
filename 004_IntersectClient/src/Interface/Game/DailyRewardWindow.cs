/*
 * Shows the player's daily reward calendar in a fixed-size window and lets them claim today's
 * reward. The constructor creates every static control once. Layout positions those controls from
 * the titlebar height. Rebuild throws away and recreates the per-day cells and the milestone
 * markers, reading the calendar, current day, claim flag and total from the shared Globals state.
 * The window never rebuilds inside Open, Refresh or Claim; those only set a flag, and Update must
 * be called every frame to apply it. Update also re-runs Layout when the titlebar height changes,
 * and it drives the pulse on today's claimable cell.
 */
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.DailyRewards;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.Timing;
using Intersect.Models;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// Daily reward window built on the Galvoria parchment theme.
/// </summary>
public class DailyRewardWindow : WindowControl
{
    /// <summary>
    /// Outer window size, also used to centre the window on the game canvas and as the upper bound
    /// of the footer's vertical position in Layout.
    /// </summary>
    private const int WindowWidth = 760;
    private const int WindowHeight = 640;
    private const int HeaderHeight = 56;
    private const int Margin = 16;

    // Calendar metrics: six cards per row, left aligned against the grid.
    private const int Columns = 6;
    /// <summary>
    /// Six columns of 116 plus five 6-pixel gaps give the 726-pixel grid width computed in Layout.
    /// </summary>
    private const int CellWidth = 116;
    private const int CellHeight = 74;
    private const int CellGap = 6;

    // Current reward banner.
    private const int HeroHeight = 100;
    /// <summary>
    /// Sets the gap between the progress bar row and the grid, and is also reused as the height of
    /// the wrapped item-name label inside a cell.
    /// </summary>
    private const int StreakHeight = 34;
    private const int IconSize = 26;
    private const int MilestoneIconSize = 32;

    // Palette — gold/ki tones matching the Galvoria parchment pieces.
    private static readonly Color OrangeLight = new(255, 255, 172, 82);    // #FFAC52 — Galvoria orange
    private static readonly Color Gold = new(255, 245, 190, 90);           // #F5BE5A — gold (milestone text)
    private static readonly Color GoldSoft = new(255, 255, 226, 150);      // #FFE296 — ki light (reward text)
    private static readonly Color GoldDark = new(255, 180, 130, 40);       // #B4822C — gold dark
    private static readonly Color White = new(255, 242, 242, 242);        // #F2F2F2 — primary text
    private static readonly Color Muted = new(255, 176, 186, 206);        // #B0BACE — secondary text
    private static readonly Color Dim = new(255, 150, 160, 182);          // #96A0B6 — tertiary text
    private static readonly Color DimDark = new(255, 110, 120, 145);      // #6E7891 — taken
    private static readonly Color Night = new(255, 11, 14, 23);           // #0B0E17 — button
    private static readonly Color KiLight = new(255, 120, 176, 255);      // #78B0FF — ki (bonus icons)
    private static readonly Color TakenTint = new(255, 140, 140, 150);    // taken item icon tint

    /// <summary>
    /// Kept so the constructor can centre the window against the canvas size.
    /// </summary>
    private readonly Framework.Gwen.Control.Canvas _gameCanvas;
    private readonly IFont _font;
    private readonly IFont _displayFont;

    // Header
    private readonly Label _title;
    private readonly Label _subtitle;
    private readonly Label _total;
    private readonly Button _close;

    // Current reward banner
    private readonly ImagePanel _hero;
    private readonly ImagePanel _heroSlot;
    private readonly ImagePanel _heroIcon;
    private readonly Label _heroDay;
    private readonly Label _heroAmount;
    private readonly Label _heroNote;
    private readonly Button _claim;

    // Progress through the cycle
    private readonly Label _streakLabel;
    private readonly ImagePanel _streakTrack;
    private readonly ImagePanel _streakFill;
    private readonly Label _streakProgress;
    /// <summary>
    /// Milestone diamonds and day numbers are children of the window itself, not of the grid, so
    /// they need their own list to be removed on each rebuild.
    /// </summary>
    private readonly List<Base> _streakMarks = [];

    // Calendar
    private readonly Base _grid;
    /// <summary>
    /// Every control Rebuild adds to the grid goes here, including the empty-calendar label, so the
    /// next rebuild can dispose of it.
    /// </summary>
    private readonly List<Base> _cells = [];
    /// <summary>
    /// Set only when today's cell is claimable. Otherwise it is null, and PulseToday then does
    /// nothing.
    /// </summary>
    private ImagePanel? _todayCell;

    // Footer
    private readonly Label _footerNote;
    /// <summary>
    /// Titlebar height that the current Layout was computed with. Update compares it against the
    /// live value to detect when the skin finishes sizing the titlebar.
    /// </summary>
    private int _laidOutTitleBarHeight;
    /// <summary>
    /// Vertical position of the progress row. Layout sets it and BuildStreak reads it to place the
    /// milestone markers on the same row.
    /// </summary>
    private int _streakY;

    /// <summary>
    /// Starts true so the first visible Update builds the cells. Rebuilding is deferred to Update
    /// rather than done at each request.
    /// </summary>
    private bool _needsRebuild = true;

    public DailyRewardWindow(Framework.Gwen.Control.Canvas gameCanvas) : base(
        gameCanvas,
        string.Empty,
        false,
        "DailyRewardWindow"
    )
    {
        _gameCanvas = gameCanvas;
        _font = Intersect.Client.General.Globals.ContentManager.GetFont("chakrapetch");
        _displayFont = Intersect.Client.General.Globals.ContentManager.GetFont("rajdhanibold");

        DisableResizing();
        SetSize(WindowWidth, WindowHeight);
        // Integer division centres the window. For example, on a 1920x1080 canvas it lands at
        // (580, 220).
        SetPosition((_gameCanvas.Width - WindowWidth) / 2, (_gameCanvas.Height - WindowHeight) / 2);
        SetImage(Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_window_recompenses.png"), "galvoria_window_recompenses.png", ControlState.Active);
        // The same parchment texture is used for both focus states, so the window looks the same
        // whether it is active or not.
        SetImage(Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_window_recompenses.png"), "galvoria_window_recompenses.png", ControlState.Inactive);
        // The built-in close control is turned off. Closing goes through the custom _close button
        // added below.
        IsClosable = false;

        // The native titlebar label is hidden: the parchment ornament is the whole window.
        if (Titlebar is Titlebar titlebar)
        {
            titlebar.Label.IsHidden = true;
        }

        _title = MakeLabel(this, "Title", 20, White, display: true);
        _title.Font = Globals.ContentManager.GetFont("refuel");
        _title.TextAlign = Pos.Left | Pos.CenterV;
        _title.Text = Strings.DailyRewards.Title;
        WindowTitle.Apply(_title);

        _subtitle = MakeLabel(this, "Subtitle", 10, Muted);
        _subtitle.TextAlign = Pos.Left | Pos.CenterV;
        _subtitle.Text = Strings.DailyRewards.Subtitle;

        _total = MakeLabel(this, "Total", 13, White, display: true);
        _total.TextAlign = Pos.Right | Pos.CenterV;

        _close = new Button(this, "Close", disableText: true);
        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Clicked, "galvoria_close_clicked.png");
        // Close is the window's own method, so IsOpen becomes false afterwards and Toggle will
        // reopen the window next time.
        _close.Clicked += (_, _) => Close();

        // Current reward: parchment banner + medallion slot hosting the item icon.
        _hero = MakeImage(this, "Hero", "galvoria_rq_bandeau.png", WindowWidth - 32, HeroHeight);
        _heroSlot = MakeImage(_hero, "HeroSlot", "galvoria_rq_slot.png", 64, 64);
        _heroSlot.SetPosition(20, 18);
        _heroIcon = MakeImage(_heroSlot, "HeroIcon", null, 36, 36);
        _heroIcon.SetPosition(14, 14);

        _heroDay = MakeLabel(_hero, "HeroDay", 10, OrangeLight);
        _heroDay.TextAlign = Pos.Left | Pos.CenterV;
        // The x position reuses HeroHeight (100), placing the day text to the right of the
        // 64-pixel medallion slot that sits at x 20.
        _heroDay.SetBounds(HeroHeight, 10, 400, 18);

        _heroAmount = MakeLabel(_hero, "HeroAmount", 23, White, display: true);
        _heroAmount.TextAlign = Pos.Left | Pos.CenterV;
        _heroAmount.SetBounds(98, 30, 400, 40);

        _heroNote = MakeLabel(_hero, "HeroNote", 10, Muted);
        _heroNote.TextAlign = Pos.Left | Pos.CenterV;
        _heroNote.SetBounds(HeroHeight, 70, 420, 18);

        _claim = new Button(_hero, "Claim")
        {
            Font = _font,
            FontSize = 12,
            Text = Strings.DailyRewards.Claim,
        };
        _claim.SetStateTexture(ComponentState.Normal, "galvoria_rq_bouton.png");
        _claim.SetStateTexture(ComponentState.Hovered, "galvoria_rq_bouton_survol.png");
        _claim.SetStateTexture(ComponentState.Clicked, "galvoria_rq_bouton_clic.png");
        _claim.SetStateTexture(ComponentState.Disabled, "galvoria_rq_bouton_inactif.png");
        _claim.SetTextColor(Night, ComponentState.Normal);
        _claim.SetTextColor(Night, ComponentState.Hovered);
        _claim.SetTextColor(Night, ComponentState.Clicked);
        _claim.SetTextColor(Dim, ComponentState.Disabled);
        // Layout later overrides this x position from the real band width and keeps y at 25.
        _claim.SetBounds(496, 25, 210, 50);
        _claim.Clicked += (_, _) => Claim();

        // Cycle progress bar.
        _streakLabel = MakeLabel(this, "StreakLabel", 9, Muted);
        _streakLabel.TextAlign = Pos.Left | Pos.CenterV;
        // The localized streak text is upper-cased with the invariant culture, so the casing does
        // not depend on the player's locale.
        _streakLabel.Text = Strings.DailyRewards.Streak.ToString().ToUpperInvariant();

        _streakTrack = MakeImage(this, "StreakTrack", "galvoria_bar_track.png", 10, 10);
        // With a 5-pixel nine-patch margin, the bar's corners stay undistorted at any width.
        // BuildStreak therefore never shrinks the fill below 10 pixels.
        _streakTrack.TextureNinePatchMargin = new Margin(5);
        _streakFill = MakeImage(_streakTrack, "StreakFill", "galvoria_bar_fill_done.png", 10, 10);
        _streakFill.TextureNinePatchMargin = new Margin(5);
        // Hidden until BuildStreak computes a non-zero fill, so an empty streak shows no sliver.
        _streakFill.IsHidden = true;

        _streakProgress = MakeLabel(this, "StreakProgress", 13, GoldSoft, display: true);
        _streakProgress.TextAlign = Pos.Right | Pos.CenterV;

        // Calendar: day cells are built in `Rebuild`.
        _grid = new Base(this, "Grid")
        {
            MouseInputEnabled = false,
        };

        _footerNote = MakeLabel(this, "FooterNote", 10, Muted);
        _footerNote.TextAlign = Pos.Center;

        // Layout runs before Hide so the controls already have positions. Open and Update lay out
        // again once the titlebar height is known.
        Layout();
        Hide();
    }

    public bool IsOpen => !IsHidden;

    public void Toggle()
    {
        if (IsOpen)
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    /// <summary>
    /// Makes the window visible but does not build the cells itself. The rebuild happens on the
    /// next Update call.
    /// </summary>
    public void Open()
    {
        Layout();
        _needsRebuild = true;
        Show();
        BringToFront();
    }

    /// <summary>
    /// Only marks the window dirty. The new calendar data from Globals is read on the next Update
    /// while the window is visible.
    /// </summary>
    public void Refresh()
    {
        _needsRebuild = true;
    }

    /// <summary>
    /// Does nothing while the window is hidden. A Refresh made while closed is therefore applied
    /// the next time the window is shown and updated.
    /// </summary>
    public void Update()
    {
        if (IsHidden)
        {
            return;
        }

        // The titlebar reports its real height once the skin is laid out: realign on change.
        if (TitleBarBounds.Height != _laidOutTitleBarHeight)
        {
            Layout();
            _needsRebuild = true;
        }

        if (_needsRebuild)
        {
            // The flag is cleared before Rebuild runs, so a Refresh requested during the rebuild
            // is not lost.
            _needsRebuild = false;
            Rebuild();
        }

        PulseToday();
    }

    /// <summary>
    /// Sends the claim request without waiting for a reply. The local claim flag is cleared at
    /// once, so a second click cannot send another packet and the rebuilt view shows the disabled
    /// button and the come-back note.
    /// </summary>
    private void Claim()
    {
        if (!Globals.DailyRewardCanClaim)
        {
            return;
        }

        PacketSender.SendDailyRewardClaim();
        Globals.DailyRewardCanClaim = false;
        _needsRebuild = true;
    }

    /// <summary>
    /// Builds a non-interactive label with a fixed size. Text that does not fit is not resized, so
    /// callers must set a large enough size or turn on wrapping. The display flag switches to the
    /// bold display font.
    /// </summary>
    private Label MakeLabel(Base parent, string name, int size, Color color, bool display = false)
    {
        var label = new Label(parent, name)
        {
            Font = display ? _displayFont : _font,
            FontSize = size,
            AutoSizeToContents = false,
            MouseInputEnabled = false,
        };
        label.SetTextColor(color, ComponentState.Normal);
        return label;
    }

    /// <summary>
    /// Builds a non-interactive image of the given size. A null texture leaves the panel without a
    /// texture so the caller can assign an icon later.
    /// </summary>
    private static ImagePanel MakeImage(Base parent, string name, string? texture, int width, int height)
    {
        var image = new ImagePanel(parent, name)
        {
            MouseInputEnabled = false,
        };

        if (texture is not null)
        {
            image.Texture = Globals.ContentManager.GetTexture(TextureType.Gui, texture);
        }

        image.SetSize(width, height);

        return image;
    }

    /// <summary>
    /// Layout is computed from the artwork's real zones so every element (title,
    /// close button, progress bar, calendar grid) lands where the parchment
    /// expects it, whatever the titlebar height.
    /// </summary>
    private void Layout()
    {
        // Positions are measured in the coordinate space of the grid's parent. Only if the grid
        // has no parent does the window itself serve as the host.
        var host = _grid.Parent ?? this;
        _laidOutTitleBarHeight = TitleBarBounds.Height;
        // The footer uses the smaller of the host height and the window height minus the titlebar,
        // so it stays inside the parchment even before the host is fully sized.
        var windowHeight = Math.Min(host.Height, WindowHeight - _laidOutTitleBarHeight);

        // Everything in the header is placed relative to this offset. For example, a 24-pixel
        // titlebar gives 32, putting the title at y -22 and the hero banner at y 48. Negative
        // positions lift the header items above the host's origin into the header band.
        var headerOffset = HeaderHeight - _laidOutTitleBarHeight;

        _title.SetSize(420, 38);
        _title.SetPosition(24, headerOffset - 54);

        _subtitle.SetSize(420, 18);
        _subtitle.SetPosition(26, headerOffset - 22);

        // Close button sits on the right of the header band.
        _close.SetSize(24, 24);
        _close.SetPosition(host.Width - Margin - 24, headerOffset - 38);

        _total.SetSize(240, 26);
        // The total label is right-aligned just left of the close button: 240 wide, ending 14
        // pixels before the button's left edge.
        _total.SetPosition(host.Width - Margin - 24 - 14 - 240, headerOffset - 38);

        // The hero reward banner and the sequence run the full decorative band.
        var bandWidth = host.Width - 32;
        _hero.SetSize(bandWidth, HeroHeight);
        _hero.SetPosition(Margin, headerOffset + Margin);
        // The claim button is kept 232 pixels from the banner's right end whatever the host width
        // is.
        _claim.SetPosition(bandWidth - 232, 25);

        // The progress row begins 14 pixels below the banner. For example, with a header offset of
        // 32 it lands at y 162.
        _streakY = headerOffset + Margin + HeroHeight + 14;
        _streakLabel.SetSize(60, Margin);
        _streakLabel.SetPosition(Margin, _streakY);

        _streakProgress.SetSize(80, 24);
        _streakProgress.SetPosition(host.Width - Margin - 80, _streakY - 5);

        // The track starts at 68 and leaves 90 pixels on the right for the progress text. On a
        // 760-pixel host that makes the track 728 - 142 = 586 pixels wide.
        _streakTrack.SetSize(bandWidth - 52 - 90, 10);
        _streakTrack.SetPosition(68, _streakY + 3);

        // Calendar grid centered under the progress bar.
        const int gridWidth = (Columns * CellWidth) + ((Columns - 1) * CellGap);
        // Five rows of 74 plus four 6-pixel gaps give 394 pixels, which is room for thirty day
        // cells.
        const int gridHeight = (5 * CellHeight) + (4 * CellGap);
        var gridY = _streakY + StreakHeight;
        _grid.SetSize(gridWidth, gridHeight);
        _grid.SetPosition((host.Width - gridWidth) / 2, gridY);

        _footerNote.SetSize(host.Width - 32, 18);
        _footerNote.SetPosition(Margin, windowHeight - 22);
    }

    private void Rebuild()
    {
        foreach (var cell in _cells)
        {
            // Disposing each child when removing it keeps repeated rebuilds from piling up
            // controls. Cells belong to the grid and marks to the window, and Parent finds each
            // one's owner.
            cell.Parent?.RemoveChild(cell, dispose: true);
        }

        foreach (var mark in _streakMarks)
        {
            mark.Parent?.RemoveChild(mark, dispose: true);
        }

        _cells.Clear();
        _streakMarks.Clear();
        // Cleared before the new cells are built. BuildCell sets it again only when today's cell
        // is claimable, which stops the pulse otherwise.
        _todayCell = null;

        var calendar = Globals.DailyRewards;
        // With no calendar entries, a single message replaces the grid. The hero banner is hidden
        // and claiming is disabled. The total and the progress bar keep whatever they last showed.
        if (calendar.Length == 0)
        {
            var empty = MakeLabel(_grid, "DailyRewardsEmpty", 11, Dim);
            empty.Text = Strings.DailyRewards.Empty;
            empty.TextAlign = Pos.Left | Pos.CenterV;
            empty.SetSize(_grid.Width, 20);
            empty.SetPosition(0, 8);
            _cells.Add(empty);

            _claim.IsDisabled = true;
            _hero.Hide();
            _footerNote.SetText(string.Empty);

            return;
        }

        // The banner was hidden by an earlier empty rebuild, so it must be shown again here.
        _hero.Show();

        for (var index = 0; index < calendar.Length; index++)
        {
            // The array index, not the entry's Day value, decides the grid slot. Cells therefore
            // follow the array order.
            _cells.Add(BuildCell(calendar[index], index));
        }

        BuildHero(calendar);
        BuildStreak(calendar);

        _total.SetText(Strings.DailyRewards.Total.ToString(Globals.DailyRewardTotal));
        // The button state and the footer text both follow the same claim flag, so they always
        // agree after a rebuild.
        _claim.IsDisabled = !Globals.DailyRewardCanClaim;
        _footerNote.SetText(Globals.DailyRewardCanClaim ? Strings.DailyRewards.Ready : Strings.DailyRewards.ComeBack);
    }

    private void BuildHero(DailyRewardEntry[] calendar)
    {
        // Falls back to the first entry when no entry matches the current day. This means the
        // banner always has something to show for a non-empty calendar.
        var current = calendar.FirstOrDefault(entry => entry.Day == Globals.DailyRewardDay) ?? calendar[0];
        var available = Globals.DailyRewardCanClaim;

        // The same current day is labelled as today when it can be claimed and as tomorrow when it
        // has already been taken.
        _heroDay.Text = (available ? Strings.DailyRewards.Today : Strings.DailyRewards.Tomorrow).ToString(current.Day);

        var (icon, tint) = RewardIcon(current, false);
        _heroIcon.Texture = icon;
        _heroIcon.RenderColor = tint;
        // The icon is hidden when no texture is found, for example when an item reward names an
        // item that does not exist, so no empty frame is drawn.
        _heroIcon.IsHidden = icon is null;

        var (primary, secondary, single) = RewardLines(current);
        // Item rewards keep only the item line in the banner. For value rewards the amount and the
        // unit are joined on one line, for example an amount followed by the zeni unit.
        _heroAmount.Text = single ? primary : primary + " " + secondary;
        _heroAmount.SetTextColor(current.Milestone ? Gold : White, ComponentState.Normal);

        if (current.Milestone)
        {
            _heroNote.Text = Strings.DailyRewards.MilestoneToday.ToString(current.Label);

            return;
        }

        // Picks the nearest milestone strictly after the current day. When none is left in the
        // cycle, the note is cleared.
        var next = calendar
            .Where(entry => entry.Milestone && entry.Day > current.Day)
            .OrderBy(entry => entry.Day)
            .FirstOrDefault();

        if (next is null)
        {
            _heroNote.Text = string.Empty;

            return;
        }

        // Item milestones are named by their translated item name, and other milestones by their
        // label.
        var nextLabel = string.IsNullOrWhiteSpace(next.ItemName) ? next.Label : Traduction.Contenu(next.ItemName);
        var remaining = next.Day - current.Day;
        // Since the next milestone is strictly later, remaining is at least 1, and the tomorrow
        // wording is used exactly when it is one day away. For example, current day 4 and
        // milestone day 7 gives remaining 3 and the counted wording.
        _heroNote.Text = remaining <= 1
            ? Strings.DailyRewards.NextMilestoneTomorrow.ToString(nextLabel)
            : Strings.DailyRewards.NextMilestone.ToString(remaining, nextLabel);
    }

    private void BuildStreak(DailyRewardEntry[] calendar)
    {
        // Clamping to at least 1 guards the divisions below, although Rebuild only calls this for
        // a non-empty calendar.
        var length = Math.Max(1, calendar.Length);
        // The days claimed are the days before the current one, clamped to the cycle. For example,
        // day 8 of a 30-day cycle gives 7 claimed.
        var claimed = Math.Clamp(Globals.DailyRewardDay - 1, 0, length);

        _streakProgress.Text = Strings.DailyRewards.CycleProgress.ToString(Math.Clamp(Globals.DailyRewardDay, 1, length), length);

        var trackWidth = _streakTrack.Width;
        // The fill is proportional to the claimed days. On a 586-pixel track with 7 of 30 claimed
        // it is 586 * 7 / 30 = 136 pixels.
        var fillWidth = (int)((float)trackWidth * claimed / length);
        _streakFill.IsHidden = fillWidth <= 0;
        // Even when visible, the fill keeps at least 10 pixels so its two 5-pixel nine-patch
        // margins fit.
        _streakFill.SetSize(Math.Max(10, fillWidth), 10);
        _streakFill.SetPosition(0, 0);

        // Gold diamond markers on the track spot the milestone days.
        foreach (var entry in calendar.Where(entry => entry.Milestone))
        {
            // A marker sits at the end of its day's share of the track. Day 30 of 30 lands on the
            // track's right end, and day 7 on a 586-pixel track starting at x 68 lands at 68 + 136
            // = 204.
            var markerX = _streakTrack.X + (int)((float)trackWidth * entry.Day / length);

            var diamond = MakeImage(this, $"Milestone{entry.Day}", "galvoria_rq_losange.png", 14, 14);
            // Milestones at or before the last claimed day are drawn in the light gold, and later
            // ones in the dark gold.
            diamond.RenderColor = entry.Day <= claimed ? GoldSoft : GoldDark;
            diamond.SetPosition(markerX - 7, _streakY + 1);
            _streakMarks.Add(diamond);

            var number = MakeLabel(this, $"MilestoneDay{entry.Day}", 9, Muted);
            number.Text = entry.Day.ToString();
            number.TextAlign = Pos.Center;
            number.SetSize(30, 14);
            number.SetPosition(markerX - 15, _streakY + Margin);
            _streakMarks.Add(number);
        }
    }

    /// <summary>
    /// One calendar cell: the parchment frame carries itself, so labels sit
    /// directly on it. Days already claimed get the taken state, today's claimable
    /// day gets its own frame, milestones get the milestone frame.
    /// </summary>
    private Base BuildCell(DailyRewardEntry entry, int index)
    {
        // All three flags compare the entry's Day against the single current day in Globals. Only
        // one day can be today, and every earlier day counts as taken.
        var isToday = entry.Day == Globals.DailyRewardDay;
        var canClaim = isToday && Globals.DailyRewardCanClaim;
        var taken = entry.Day < Globals.DailyRewardDay;

        // The frame is chosen in priority order: taken, then claimable today, then milestone, then
        // plain. A taken milestone shows the taken frame.
        var frame = taken
            ? "galvoria_rq_case_prise.png"
            : canClaim
                ? "galvoria_rq_case_aujourdhui.png"
                : entry.Milestone
                    ? "galvoria_rq_case_palier.png"
                    : "galvoria_rq_case.png";

        var cell = new ImagePanel(_grid, $"Day_{entry.Day}")
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, frame),
            MouseInputEnabled = true,
        };
        cell.SetSize(CellWidth, CellHeight);
        // Cells fill row by row. For example, index 7 goes to column 1, row 1, at (122, 80). The
        // row pitch of 74 + 6 matches the gap used for the grid height.
        cell.SetPosition((index % Columns) * (CellWidth + CellGap), (index / Columns) * (CellHeight + 6));

        // Only plain upcoming cells swap to the hover frame. Restoring plain "galvoria_rq_case.png"
        // on leave would be wrong for any other frame.
        if (!taken && !canClaim && !entry.Milestone)
        {
            cell.HoverEnter += (_, _) => cell.Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_rq_case_survol.png");
            cell.HoverLeave += (_, _) => cell.Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_rq_case.png");
        }

        // Only a claimable today is pulsed. Once the day has been claimed, its cell stays static.
        if (canClaim)
        {
            _todayCell = cell;
        }

        // The day-number colour follows the same priority as the frame, so a taken milestone is
        // dimmed like every other taken day.
        var dayColor = taken
            ? DimDark
            : canClaim
                ? OrangeLight
                : entry.Milestone
                    ? GoldSoft
                    : Muted;

        var day = MakeLabel(cell, "DayNumber", 9, dayColor);
        day.Text = Strings.DailyRewards.Day.ToString(entry.Day).ToUpperInvariant();
        day.TextAlign = Pos.Left | Pos.CenterV;
        day.SetSize(76, Margin);
        day.SetPosition(9, 5);

        // Diamond overlay on milestone cells, set into the corner.
        if (entry.Milestone && !taken)
        {
            var diamond = MakeImage(cell, "Diamond", "hud_joueur_losange.png", 6, 6);
            diamond.RenderColor = Gold;
            diamond.SetPosition(CellWidth - 15, 9);
        }

        var iconSize = entry.Milestone ? MilestoneIconSize : IconSize;
        var (icon, tint) = RewardIcon(entry, taken);
        var iconImage = MakeImage(cell, "Icon", null, iconSize, iconSize);
        iconImage.Texture = icon;
        iconImage.RenderColor = tint;
        iconImage.IsHidden = icon is null;
        // Icons are bottom-aligned with a 10-pixel margin: y 38 for the 26-pixel icon and y 32 for
        // the 32-pixel milestone icon.
        iconImage.SetPosition(10, CellHeight - iconSize - 10);

        // Text starts 7 pixels after the icon. This gives x 43 and width 71 for normal cells, and
        // x 49 and width 65 for milestone cells.
        var textX = 10 + iconSize + 7;
        var textWidth = CellWidth - textX - 2;
        var (primary, secondary, single) = RewardLines(entry);
        var primaryColor = taken ? DimDark : (entry.Milestone ? GoldSoft : White);
        var secondaryColor = taken ? DimDark : (entry.Milestone ? Gold : Muted);

        // Item rewards get a small wrapped name over one extra line. Value rewards get a large
        // display-font number over a unit line.
        if (single)
        {
            var title = MakeLabel(cell, "Primary", 9, primaryColor);
            title.Text = primary;
            title.TextAlign = Pos.Left | Pos.Top;
            title.WrappingBehavior = WrappingBehavior.Wrapped;
            title.SetSize(textWidth, StreakHeight);
            title.SetPosition(textX, 24);

            var extra = MakeLabel(cell, "Secondary", 9, secondaryColor);
            extra.Text = secondary;
            extra.TextAlign = Pos.Left | Pos.CenterV;
            extra.SetSize(textWidth, Margin);
            extra.SetPosition(textX, 52);
        }
        else
        {
            var value = MakeLabel(cell, "Primary", 13, primaryColor, display: true);
            value.Text = primary;
            value.TextAlign = Pos.Left | Pos.CenterV;
            value.SetSize(textWidth, 24);
            value.SetPosition(textX, 28);

            var unit = MakeLabel(cell, "Secondary", 9, secondaryColor);
            unit.Text = secondary;
            unit.TextAlign = Pos.Left | Pos.CenterV;
            unit.SetSize(textWidth, Margin);
            unit.SetPosition(textX, 50);
        }

        if (taken)
        {
            var check = MakeImage(cell, "Check", "galvoria_rq_coche.png", 18, 18);
            check.SetPosition(CellWidth - 26, 6);
        }

        return cell;
    }

    /// <summary>
    /// Icon for a reward: the item's own icon for item rewards, ki/xp assets for
    /// bonuses and experience, and the currency icon for the rest.
    /// </summary>
    private static (IGameTexture? Icon, Color Tint) RewardIcon(DailyRewardEntry entry, bool taken)
    {
        // The full-white tint leaves icons unchanged. Taken rewards are greyed through the
        // TakenTint.
        var tint = taken ? TakenTint : new Color(255, 255, 255, 255);

        // The checks run in the same order as in RewardLines (item, bonus, experience only,
        // currency), so a card's icon and text always describe the same reward kind.
        if (!string.IsNullOrWhiteSpace(entry.ItemName))
        {
            var item = ItemByName(entry.ItemName);

            // An item name that matches no descriptor yields a null texture, and callers then hide
            // the icon.
            return (item is null ? null : Globals.ContentManager.GetTexture(TextureType.Item, item.Icon), tint);
        }

        if (entry.BonusPercent > 0)
        {
            // Bonus icons use their own ki colour instead of the shared tint, and turn the darker
            // grey once taken.
            return (Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_rq_eclair.png"), taken ? DimDark : KiLight);
        }

        // Experience is shown as the reward only when no zeni comes with it. A mix of experience
        // and zeni falls through to the currency icon.
        if (entry.Experience > 0 && entry.Zeni <= 0)
        {
            return (Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_orbe_xp.png"), tint);
        }

        return (CurrencyIcon(), tint);
    }

    /// <summary>
    /// Two lines describing one reward: value + unit for currencies and bonuses,
    /// quantity + item name for item rewards with any ZENI/XP extra below it.
    /// </summary>
    private static (string Primary, string Secondary, bool Single) RewardLines(DailyRewardEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.ItemName))
        {
            var name = Traduction.Contenu(entry.ItemName);
            // The quantity is shown only above one. A single item shows just its translated name.
            var primary = entry.ItemQuantity > 1 ? Strings.DailyRewards.ItemQuantity.ToString(name, entry.ItemQuantity) : name;
            // Only one extra line is kept. When an item reward carries both zeni and experience,
            // the zeni wins.
            var extra = entry.Zeni > 0
                ? Strings.DailyRewards.ZeniExtra.ToString(MarketWindow.FormatAmount(entry.Zeni))
                : entry.Experience > 0 ? $"+{MarketWindow.FormatAmount(entry.Experience)} {Strings.DailyRewards.ExperienceUnit}" : string.Empty;

            return (primary, extra, true);
        }

        if (entry.BonusPercent > 0)
        {
            // The bonus line pairs the percentage with a unit line built from the bonus duration
            // in minutes.
            return (Strings.DailyRewards.BonusValue.ToString(entry.BonusPercent), Strings.DailyRewards.BonusUnit.ToString(entry.BonusMinutes), false);
        }

        if (entry.Experience > 0 && entry.Zeni <= 0)
        {
            return (MarketWindow.FormatAmount(entry.Experience), Strings.DailyRewards.ExperienceUnit, false);
        }

        // The default is zeni, reached by any entry that is not an item, not a bonus and not
        // experience-only. This includes entries whose values are all zero.
        return (MarketWindow.FormatAmount(entry.Zeni), Strings.DailyRewards.ZeniUnit, false);
    }

    /// <summary>
    /// Scans every loaded item descriptor in order and returns the first one whose trimmed name
    /// equals the given name or its translation, ignoring case. Duplicate names resolve to
    /// whichever comes first in the lookup.
    /// </summary>
    private static ItemDescriptor? ItemByName(string name)
    {
        var translated = Traduction.Contenu(name.Trim());

        return DatabaseObject<ItemDescriptor>.Lookup.Values
            .OfType<ItemDescriptor>()
            .FirstOrDefault(item => string.Equals(item.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(item.Name?.Trim(), translated, StringComparison.OrdinalIgnoreCase));
    }

    private static IGameTexture? CurrencyIcon()
    {
        // When there is no local player, or the player has no currency item, the empty Guid skips
        // straight to the fallback textures.
        var currencyItemId = Globals.Me?.CurrencyItemId ?? Guid.Empty;
        if (currencyItemId != Guid.Empty &&
            DatabaseObject<ItemDescriptor>.TryGet(currencyItemId, out var currencyItem) &&
            !string.IsNullOrWhiteSpace(currencyItem.Icon))
        {
            var icon = Globals.ContentManager.GetTexture(TextureType.Item, currencyItem.Icon);
            if (icon is not null)
            {
                return icon;
            }
        }

        // If the player's currency has no usable icon, two item textures are tried in turn. If
        // neither exists the result is null, and the caller hides the icon.
        return Globals.ContentManager.GetTexture(TextureType.Item, "zeni_anime.png") ??
               Globals.ContentManager.GetTexture(TextureType.Item, "Zéni.png");
    }

    /// <summary>
    /// Today's claimable card pulses in its tint (the frame stays), so the
    /// eye lands on it without obscuring the cell label.
    /// </summary>
    private void PulseToday()
    {
        var today = _todayCell;
        if (today is null)
        {
            return;
        }

        // The value swings 45 either side of 210, between 165 and 255, over a period of about 2π ×
        // 320 ≈ 2011 ms. The clamp keeps it within a byte.
        var pulse = 210 + (int)(45f * MathF.Sin(Intersect.Framework.Core.Timing.Global.Milliseconds / 320f));
        // Only the first, alpha component pulses, so the cell fades in and out while keeping its
        // frame colours.
        today.RenderColor = new Color(Math.Clamp(pulse, 0, 255), 255, 255, 255);
    }
}
