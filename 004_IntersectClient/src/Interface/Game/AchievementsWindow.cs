/*
 * Shows the player's achievements in a fixed-size window, with a sidebar of category tabs, a
 * points summary in the header and a scrolling list with one card per entry. The constructor
 * creates the header controls and the list, and Layout positions them from the titlebar height.
 * Each Update on a visible window first redoes the layout when that height has changed. It then
 * rebuilds tabs and cards when `_needsRebuild` is set by Toggle, Refresh or a tab click, and
 * finally advances the bar animations. RebuildTabs reads categories and counts from
 * `Globals.Achievements`, and RebuildRows builds each card through BuildCard, BuildChips and
 * RewardsOf. `_fills` is the state shared between BuildCard, which queues new progress bars, and
 * AnimateFills, which grows them over later updates.
 */
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Framework.Graphics;
using Intersect.Framework.Core.GameObjects.Achievements;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Ornaments;
using Intersect.Framework.Core.GameObjects.Titles;
using Intersect.Framework.Core.Timing;
using Intersect.Models;
using Label = Intersect.Client.Framework.Gwen.Control.Label;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// Achievements window, centered on the game canvas. The achievements are
/// grouped by category in a sidebar of tabs, each entry lays out as
/// "medal at the left of the name, rewards in a column at the right".
/// </summary>
public class AchievementsWindow : WindowControl
{
    /// <summary>
    /// Fixed pixel sizes of the layout; positions inside a card are measured from its top-left
    /// corner, and ChipsTop is reused as the top of the first chip row, the first description line
    /// and the points unit on the medal.
    /// </summary>
    private const int WindowWidth = 860;
    private const int WindowHeight = 560;
    private const int HeaderHeight = 56;
    private const int SidebarX = 16;
    private const int SidebarWidth = 184;
    private const int TabHeight = 38;
    private const int TabGap = 6;
    private const int CardMinHeight = 100;
    private const int CardGap = 8;
    private const int Margin = 16;
    private const int MedalSize = 56;
    /// <summary>
    /// Left edge of the name, description and progress bar in a card, just past the 56-pixel medal
    /// placed at x 14 (14 + 56 = 70).
    /// </summary>
    private const int TextX = 86;
    /// <summary>
    /// Subtracted from the card width to find where the rewards column starts: a 616-wide card puts
    /// it at 354.
    /// </summary>
    private const int RewardsColumnX = 262;
    private const int RewardsRightMargin = 12;
    private const int ChipHeight = 26;
    private const int ChipGap = 5;
    private const int ChipRowGap = 5;
    private const int ChipIconHeight = 22;
    private const int ChipIconMaxWidth = 44;
    private const int ChipsTop = 34;
    private const int PointsBarWidth = 174;

    private readonly Canvas _gameCanvas;
    private readonly IFont _font;
    private readonly IFont _displayFont;

    private readonly Label _title;
    private readonly Label _subtitle;
    private readonly ImagePanel _star;
    private readonly Label _summary;
    private readonly ImagePanel _pointsTrack;
    private readonly ImagePanel _pointsFill;
    private readonly Button _close;
    private readonly ScrollControl _list;

    /// <summary>
    /// Titlebar height used by the last Layout; Update compares it with the current one to know
    /// when the header positions are stale.
    /// </summary>
    private int _laidOutTitleBarHeight;

    private static readonly Color OrangeLight = new Color(255, 255, 172, 82);
    private static readonly Color Gold = new Color(255, 245, 190, 90);
    private static readonly Color GoldSoft = new Color(255, 255, 226, 150);
    private static readonly Color White = new Color(255, 242, 242, 242);
    private static readonly Color EntryName = new Color(255, 196, 204, 220);
    private static readonly Color Muted = new Color(255, 176, 186, 206);
    private static readonly Color Dim = new Color(255, 150, 160, 182);
    private static readonly Color Rule = new Color(200, 42, 51, 73);

    /// <summary>
    /// Controls made by the last rebuild, kept so the next rebuild can remove them from their
    /// parents before creating new ones.
    /// </summary>
    private readonly List<Button> _tabs = [];
    private readonly List<Base> _rows = [];
    /// <summary>
    /// Bars still growing: the fill panel, its target width in pixels and the `Global.Milliseconds`
    /// value at which it was created. BuildCard adds to it, AnimateFills drains it and RebuildRows
    /// clears it.
    /// </summary>
    private readonly List<(ImagePanel Fill, int Width, long Started)> _fills = [];
    /// <summary>
    /// Category of the selected tab, compared case-insensitively; empty selects the tab listing
    /// every entry.
    /// </summary>
    private string _selectedCategory = "";
    /// <summary>
    /// Starts true so the first visible Update builds the contents.
    /// </summary>
    private bool _needsRebuild = true;

    public AchievementsWindow(Canvas gameCanvas) : base(gameCanvas, "", false, nameof(AchievementsWindow))
    {
        _gameCanvas = gameCanvas;
        _font = Globals.ContentManager.GetFont("chakrapetch");
        _displayFont = Globals.ContentManager.GetFont("rajdhanibold");

        DisableResizing();
        SetSize(WindowWidth, WindowHeight);
        SetPosition((_gameCanvas.Width - WindowWidth) / 2, (_gameCanvas.Height - WindowHeight) / 2);

        // The same texture is set for the active and inactive states, so focus does not change the
        // window's look.
        SetImage(Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_window_succes.png"), "galvoria_window_succes.png", ControlState.Active);
        SetImage(Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_window_succes.png"), "galvoria_window_succes.png", ControlState.Inactive);

        // The built-in close is turned off; closing goes through `_close` or Toggle.
        IsClosable = false;
        if (Titlebar is Titlebar titlebar)
        {
            titlebar.Label.IsHidden = true;
        }

        _title = MakeLabel(this, "Title", 20, White, true);
        _title.Font = Globals.ContentManager.GetFont("refuel");
        _title.TextAlign = Pos.Left | Pos.CenterV;
        _title.Text = Strings.Achievements.Title;
        WindowTitle.Apply(_title);

        _subtitle = MakeLabel(this, "Subtitle", 10, Muted, false);
        _subtitle.TextAlign = Pos.Left | Pos.CenterV;
        _subtitle.Text = Strings.Achievements.Subtitle;

        _star = new ImagePanel(this, "Star")
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_star.png"),
            MouseInputEnabled = false,
        };

        _summary = MakeLabel(this, "Summary", 13, White, true);
        _summary.TextAlign = Pos.Right | Pos.CenterV;

        _pointsTrack = new ImagePanel(this, "PointsTrack")
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_bar_track.png"),
            TextureNinePatchMargin = new Margin(5),
            MouseInputEnabled = false,
        };
        _pointsFill = new ImagePanel(_pointsTrack, "PointsFill")
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_bar_fill_done.png"),
            TextureNinePatchMargin = new Margin(5),
            MouseInputEnabled = false,
            IsHidden = true,
        };

        _close = new Button(this, "Close", true);
        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Clicked, "galvoria_close_clicked.png");
        _close.Clicked += (_, _) => Close();

        _list = new ScrollControl(this, "AchievementsList");
        // Vertical scrolling only; cards are sized from the list width so they do not overflow
        // sideways.
        _list.EnableScroll(false, true);
        _list.VerticalScrollBar.SetBackgroundTemplate(null, "galvoria_scroll_bg.png");
        _list.VerticalScrollBar.SetScrollBarImage(null, "galvoria_scroll_bar.png", ComponentState.Normal);
        _list.VerticalScrollBar.SetScrollBarImage(null, "galvoria_scroll_bar_hover.png", ComponentState.Hovered);
        _list.VerticalScrollBar.SetScrollBarImage(null, "galvoria_scroll_bar_hover.png", ComponentState.Clicked);

        // Layout runs once here so every control has a position before the first show; the window
        // starts hidden and opens through Toggle.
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
            // Opening recomputes positions and forces a full rebuild, so the contents reflect
            // `Globals.Achievements` as they are at that moment.
            Layout();
            _needsRebuild = true;
            Show();
            BringToFront();
        }
    }

    /// <summary>
    /// Marks the window to be rebuilt on its next update.
    /// </summary>
    public void Refresh()
    {
        _needsRebuild = true;
    }

    public void Update()
    {
        // Nothing is rebuilt or animated while hidden; a pending rebuild flag stays set until the
        // window is visible again.
        if (IsHidden)
        {
            return;
        }

        // The titlebar height is only known once the window has its texture,
        // so the layout is redone as soon as it changes instead of being assumed.
        if (TitleBarBounds.Height != _laidOutTitleBarHeight)
        {
            Layout();
            _needsRebuild = true;
        }

        if (_needsRebuild)
        {
            // Tabs are rebuilt before rows because RebuildTabs resets `_selectedCategory` when its
            // category no longer exists, and RebuildRows filters by it.
            _needsRebuild = false;
            RebuildTabs();
            RebuildRows();
        }

        // Runs on every visible Update, rebuilt or not, so bars keep growing between rebuilds.
        AnimateFills();
    }

    #region Layout

    /// <summary>
    /// Creates a label that ignores the mouse and does not size itself; callers set its size and
    /// position. `display` picks `_displayFont` over `_font`.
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
    /// Wraps a descriptor over two lines at most, ellipsizing the second one
    /// rather than ever letting it run into the reward area.
    /// </summary>
    private List<string> DescriptionLines(string text, int width, int size)
    {
        // Pixel width of a string at the given size; with no renderer every string measures 0, so
        // all the text fits on one line.
        int Measure(string value) => (int)(Intersect.Client.Core.Graphics.Renderer?.MeasureText(value, _font, size, 1f).X ?? 0);

        var lines = new List<string>();
        var current = "";
        // Splitting with empty entries removed collapses runs of spaces; null or empty text yields
        // a single empty line.
        foreach (var word in (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = current.Length == 0 ? word : current + " " + word;
            // A word moves to a new line only when the current line already holds something, so a
            // single word wider than `width` stays uncut on its own line. With room for one word
            // per line, "a b c" pushes "a", then "b", and at "c" two lines exist, so the loop
            // stops with "c" unplaced.
            if (current.Length > 0 && Measure(candidate) > width)
            {
                lines.Add(current);
                current = word;
                if (lines.Count == 2)
                {
                    break;
                }

                continue;
            }

            current = candidate;
        }

        // Fewer than two finished lines means all the text was placed: the line being built is
        // added, even as the second line, so text filling exactly two lines gets no ellipsis.
        if (lines.Count < 2)
        {
            lines.Add(current);
            return lines;
        }

        // There is more text than two lines: the last one gets "…" instead.
        var last = lines[^1];
        // Trimming drops the last word while the line has a space after its first character,
        // otherwise one character at a time; if nothing fits, the line becomes the ellipsis alone.
        while (last.Length > 0 && Measure(last + "…") > width)
        {
            var space = last.LastIndexOf(' ');
            last = space <= 0 ? last[..^1] : last[..space];
        }

        lines[^1] = last + "…";
        return lines;
    }

    /// <summary>
    /// The texture is optional: null leaves the panel without one.
    /// </summary>
    private static ImagePanel MakeImage(Base parent, string name, string texture, int width, int height)
    {
        var panel = new ImagePanel(parent, name) { MouseInputEnabled = false };
        if (texture != null)
        {
            panel.Texture = Globals.ContentManager.GetTexture(TextureType.Gui, texture);
        }

        panel.SetSize(width, height);
        return panel;
    }

    private void Layout()
    {
        // Sizes are taken from the list's parent, falling back to the window itself.
        var contentParent = _list.Parent ?? this;
        _laidOutTitleBarHeight = TitleBarBounds.Height;
        // The body is never taller than the window minus its titlebar.
        var bodyHeight = System.Math.Min(contentParent.Height, WindowHeight - _laidOutTitleBarHeight);
        // Header positions are counted upward from headerTop, which shrinks as the titlebar grows:
        // a 24-pixel titlebar gives 32, putting the title at 32 - 54 = -22 and the subtitle at 10.
        var headerTop = HeaderHeight - _laidOutTitleBarHeight;

        _title.SetSize(300, TabHeight);
        _title.SetPosition(24, headerTop - 54);
        _subtitle.SetSize(300, 20);
        _subtitle.SetPosition(26, headerTop - 22);
        _close.SetSize(24, 24);
        _close.SetPosition(contentParent.Width - Margin - 24, headerTop - 38);
        _star.SetSize(20, 20);
        // The star sits 14 pixels left of the close button; the summary text and the points bar
        // are right-aligned 8 pixels left of the star.
        _star.SetPosition(contentParent.Width - Margin - 24 - 14 - 20, headerTop - 42);
        var statsRight = _star.X - 8;
        _summary.SetSize(220, 24);
        _summary.SetPosition(statsRight - 220, headerTop - 46);
        _pointsTrack.SetSize(PointsBarWidth, 10);
        _pointsTrack.SetPosition(statsRight - PointsBarWidth, headerTop - 19);

        // The sidebar tabs and the list share this top. With a content width of 860, the list
        // starts at 16 + 184 + 16 = 216 and is 860 - 216 - 16 = 628 wide.
        var top = headerTop + Margin + 8;
        var listLeft = SidebarX + SidebarWidth + Margin;
        var listWidth = contentParent.Width - listLeft - Margin;
        var listHeight = bodyHeight - top - Margin - 8;
        _list.SetSize(listWidth, listHeight);
        _list.SetPosition(listLeft, top);

        // Tabs stack 44 pixels apart (38 high plus a 6 gap), so the tab at index 2 sits 88 below
        // top; the count comes from the last RebuildTabs.
        for (var index = 0; index < _tabs.Count; index++)
        {
            _tabs[index].SetSize(SidebarWidth - 16, TabHeight);
            _tabs[index].SetPosition(SidebarX + 8, top + index * (TabHeight + TabGap));
        }
    }

    private void RebuildTabs()
    {
        // Old tabs are removed from their parent with the dispose flag set before new ones are
        // made, so tab buttons do not pile up across rebuilds.
        foreach (var tab in _tabs)
        {
            tab.Parent?.RemoveChild(tab, true);
        }

        _tabs.Clear();

        // Categories are trimmed and blanks dropped. Names differing only in case are merged,
        // keeping the first spelling met, then sorted case-insensitively. Entries with no category
        // appear only under the all-categories tab.
        var categories = Globals.Achievements
            .Select(achievement => achievement.Category?.Trim() ?? "")
            .Where(category => category.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An empty selection means "all categories".
        if (!categories.Any(name => string.Equals(name, _selectedCategory, StringComparison.OrdinalIgnoreCase)))
        {
            _selectedCategory = "";
        }

        // The all-categories tab always comes first, with an empty key and counts over every
        // entry.
        AddTab(Strings.Achievements.AllCategories, "", Globals.Achievements.Length, Globals.Achievements.Count(achievement => achievement.Completed));
        foreach (var name in categories)
        {
            var inCategory = Globals.Achievements
                .Where(achievement => string.Equals(achievement.Category?.Trim(), name, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            AddTab(name, name, inCategory.Length, inCategory.Count(achievement => achievement.Completed));
        }

        _summary.SetText(
            Strings.Achievements.PointsSummary.ToString(Globals.AchievementPointsEarned, Globals.AchievementPointsTotal),
            true
        );

        // Share of points earned, clamped to 0..1, with a zero or negative total giving 0. Earning
        // 30 of 120 gives 0.25, and 174 * 0.25 truncates to a 43-pixel fill.
        var progress = Globals.AchievementPointsTotal <= 0
            ? 0f
            : System.Math.Clamp(Globals.AchievementPointsEarned / (float)Globals.AchievementPointsTotal, 0f, 1f);
        var filled = (int)(PointsBarWidth * progress);
        // An empty bar is hidden. A shown fill is never narrower than 10 pixels, its two 5-pixel
        // nine-patch margins, so a tiny share still draws 10 wide.
        _pointsFill.IsHidden = filled <= 0;
        _pointsFill.SetSize(System.Math.Max(10, filled), 10);
        _pointsFill.SetPosition(0, 0);

        // The tab labels carry counts of progress that just changed, so the
        // sidebar has to be laid out again with its new measurements.
        Layout();
    }

    private void AddTab(string label, string category, int total, int done)
    {
        // Tabs are created without a position; the Layout call at the end of RebuildTabs places
        // them. The category is stored in UserData and also captured by the click handler.
        var tab = new Button(this, "Tab_" + category, false)
        {
            Font = _font,
            FontSize = 11,
            Text = Strings.Achievements.TabLabel.ToString(label, done, total),
            TextAlign = Pos.Left | Pos.CenterV,
            Padding = new Padding(16, 0, 8, 0),
            UserData = category,
        };

        // The handler only records the choice and flags a rebuild; the tabs, this one included,
        // are replaced on the next Update rather than during its own click.
        tab.Clicked += (_, _) =>
        {
            _selectedCategory = category;
            _needsRebuild = true;
        };

        // Matching ignores case, so the highlight follows a category whose spelling differs only
        // in case.
        StyleTab(tab, string.Equals(category, _selectedCategory, StringComparison.OrdinalIgnoreCase));
        _tabs.Add(tab);
    }

    private static void StyleTab(Button tab, bool selected)
    {
        // The selected tab keeps its texture on hover; the text turns orange
        // on hover and when clicked.
        tab.SetStateTexture(ComponentState.Normal, selected ? "galvoria_tab_selected.png" : "galvoria_tab.png");
        tab.SetStateTexture(ComponentState.Hovered, selected ? "galvoria_tab_selected.png" : "galvoria_tab_hover.png");
        tab.SetStateTexture(ComponentState.Clicked, "galvoria_tab_selected.png");
        tab.SetTextColor(selected ? White : Dim, ComponentState.Normal);
        tab.SetTextColor(OrangeLight, ComponentState.Hovered);
        tab.SetTextColor(OrangeLight, ComponentState.Clicked);
    }

    private void RebuildRows()
    {
        // Rows are removed the way tabs are. `_fills` is cleared too, because its panels belong to
        // the cards being removed.
        foreach (var row in _rows)
        {
            row.Parent?.RemoveChild(row, true);
        }

        _rows.Clear();
        _fills.Clear();

        // Completed entries always end up at the bottom.
        var shown = Globals.Achievements
            .Where(achievement => _selectedCategory.Length == 0 || string.Equals(achievement.Category?.Trim(), _selectedCategory, StringComparison.OrdinalIgnoreCase))
            .OrderBy(achievement => achievement.Completed)
            .ThenBy(achievement => achievement.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The filter keeps every entry when nothing is selected; otherwise it compares trimmed
        // categories case-insensitively. When nothing matches, a single label replaces the cards
        // and is kept in `_rows`, so the next rebuild removes it.
        if (shown.Length == 0)
        {
            var empty = MakeLabel(_list, "AchievementsEmpty", 11, Dim, false);
            empty.Text = Strings.Achievements.Empty;
            empty.TextAlign = Pos.Left | Pos.CenterV;
            empty.SetSize(_list.Width - 16, 22);
            empty.SetPosition(8, 8);
            _rows.Add(empty);
            return;
        }

        // One entry per row, the rewards in a column on the right.
        var rowWidth = _list.Width - RewardsRightMargin;

        // Cards are 12 pixels narrower than the list, so a 628-wide list gives 616-wide cards.
        // Each card starts CardGap below the previous card's actual height, which grows with its
        // reward rows.
        var y = 0;
        foreach (var achievement in shown)
        {
            var (row, height) = BuildCard(achievement, y, rowWidth);
            _rows.Add(row);
            y += height + CardGap;
        }
    }

    private (Base Row, int Height) BuildCard(AchievementProgress achievement, int y, int width)
    {
        var done = achievement.Completed;
        // Cards are children of the list and positioned in its scrolled space; completed cards use
        // the done texture and get no hover swap.
        var card = new ImagePanel(_list, "Achievement_" + achievement.Id)
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, done ? "galvoria_card_done.png" : "galvoria_card.png"),
            TextureNinePatchMargin = new Margin(8),
        };
        if (!done)
        {
            card.HoverEnter += (_, _) => card.Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_card_hover.png");
            card.HoverLeave += (_, _) => card.Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_card.png");
        }

        // Everything right of rewardsWidth is the rewards column: in a 616-wide card, chips run
        // from x 354 to 604. Chips are built first because their bottom sets the card height. One
        // row ends at 34 + 26 = 60, giving max(100, 66) = 100; three rows end at 34 + 2 * 31 + 26
        // = 122, giving 128.
        var rewardsWidth = width - RewardsColumnX;
        var bottom = BuildChips(card, achievement, rewardsWidth, width - RewardsRightMargin, done);
        var height = System.Math.Max(CardMinHeight, bottom + 6);

        card.SetSize(width, height);
        card.SetPosition(0, y);

        // The medal is attached to its name, at the left of the text.
        var medal = MakeImage(card, "Medal", done ? "galvoria_medal56_done.png" : "galvoria_medal56.png", MedalSize, MedalSize);
        // The medal is centered vertically: in a 100-high card it sits at y 22.
        medal.SetPosition(14, (height - MedalSize) / 2);
        // Point values are drawn over the medal only for entries not yet completed.
        if (!done)
        {
            var points = MakeLabel(medal, "Points", 16, Gold, true);
            points.Text = achievement.Points.ToString();
            points.TextAlign = Pos.Center;
            points.SetSize(MedalSize, TabHeight);
            points.SetPosition(0, 4);

            var pointsUnit = MakeLabel(medal, "PointsUnit", 9, GoldSoft, false);
            pointsUnit.Text = Strings.Achievements.PointsShort;
            pointsUnit.TextAlign = Pos.Center;
            pointsUnit.SetSize(MedalSize, 14);
            pointsUnit.SetPosition(0, ChipsTop);
        }

        var name = MakeLabel(card, "Name", 14, done ? Gold : White, true);
        name.Text = achievement.Name;
        name.TextAlign = Pos.Left | Pos.CenterV;
        name.SetSize(rewardsWidth - TextX - 8, 24);
        name.SetPosition(TextX, 9);

        // The descriptor wraps on two lines, the bar follows on the left and
        // the numbers on the right.
        var nameWidth = rewardsWidth - TextX - 8;
        // The name and the description share nameWidth, 260 in a 616-wide card; the at most two
        // description lines sit 16 pixels apart, starting at y 34.
        var lines = DescriptionLines(achievement.Description, nameWidth, 10);
        for (var index = 0; index < lines.Count; index++)
        {
            var description = MakeLabel(card, index == 0 ? "Description" : $"Description{index + 1}", 10, Muted, false);
            description.Text = lines[index];
            description.TextAlign = Pos.Left | Pos.CenterV;
            description.SetSize(nameWidth, 18);
            description.SetPosition(TextX, ChipsTop + index * 16);
        }

        // The bar leaves 88 pixels to its right for the progress numbers, giving 354 - 86 - 88 =
        // 180 in a 616-wide card, and it sits 24 pixels above the card's bottom edge.
        var barWidth = rewardsWidth - TextX - 88;
        var barTop = height - 10 - 14;
        var track = MakeImage(card, "Track", "galvoria_bar_track.png", barWidth, 10);
        track.TextureNinePatchMargin = new Margin(5);
        track.SetPosition(TextX, barTop);

        // Progress ratio, clamped to 0..1, with an objective of zero or less giving 0: 3 of 8
        // gives 0.375, so a 180-pixel bar targets 67 pixels.
        var ratio = achievement.Objective <= 0
            ? 0f
            : System.Math.Clamp((float)achievement.Value / achievement.Objective, 0f, 1f);
        // The fill starts at width 0 and AnimateFills grows it; only bars with something to fill
        // are queued, stamped with the current time.
        var fill = MakeImage(track, "Fill", done ? "galvoria_bar_fill_done.png" : "galvoria_bar_fill.png", 0, 10);
        fill.TextureNinePatchMargin = new Margin(5);
        fill.SetPosition(0, 0);
        var filled = (int)(barWidth * ratio);
        fill.IsHidden = filled <= 0;
        if (filled > 0)
        {
            _fills.Add((fill, filled, Global.Milliseconds));
        }

        var progress = MakeLabel(card, "Progress", RewardsRightMargin, done ? Gold : White, true);
        progress.Text = Strings.Achievements.Progress.ToString(achievement.Value, achievement.Objective);
        progress.TextAlign = Pos.Right | Pos.CenterV;
        progress.SetSize(64, 24);
        progress.SetPosition(TextX + barWidth + 6, barTop - 7);

        // A 1-pixel vertical line, tinted with Rule, separates the text from the rewards column;
        // it starts 12 from the top and is 24 shorter than the card.
        var rule = MakeImage(card, "Rule", "inv_plein.png", 1, height - 24);
        rule.RenderColor = Rule;
        rule.SetPosition(rewardsWidth - RewardsRightMargin, RewardsRightMargin);

        var rewardsHeading = MakeLabel(card, "RewardsHeading", 9, Muted, false);
        rewardsHeading.Text = Strings.Achievements.Rewards.ToString().ToUpperInvariant();
        rewardsHeading.TextAlign = Pos.Left | Pos.CenterV;
        rewardsHeading.SetSize(150, 20);
        rewardsHeading.SetPosition(rewardsWidth, 8);

        // Completed entries also get a fixed 71-pixel chip showing the obtained text, placed from
        // the card width.
        if (done)
        {
            var chip = MakeImage(card, "Chip", "galvoria_chip_done.png", 71, ChipIconHeight);
            chip.TextureNinePatchMargin = new Margin(8);
            chip.SetPosition(width - TextX, 10);

            var article = MakeLabel(chip, "ChipText", 9, GoldSoft, false);
            article.Text = Strings.Achievements.Obtained.ToString().ToUpperInvariant();
            article.TextAlign = Pos.Center;
            article.SetSize(71, ChipIconHeight);
            article.SetPosition(0, 0);
        }

        return (card, height);
    }

    /// <summary>
    /// Lays the rewards of an entry out as small rounded chips sized to their
    /// text, wrapping to a new line when the row is full.
    /// </summary>
    private int BuildChips(ImagePanel card, AchievementProgress achievement, int left, int right, bool done)
    {
        // Chips are placed left to right from `left`, starting at ChipsTop. The return value is
        // the bottom edge of the last chip row, which BuildCard turns into the card height.
        var rewards = RewardsOf(achievement);
        var x = left;
        var y = ChipsTop;

        // With no rewards, a single label takes one chip row, so the bottom is still 60.
        if (rewards.Count == 0)
        {
            var empty = MakeLabel(card, "NoReward", 10, Dim, false);
            empty.Text = Strings.Achievements.NoReward;
            empty.TextAlign = Pos.Left | Pos.CenterV;
            empty.SetSize(right - left, ChipHeight);
            empty.SetPosition(left, y);
            return y + ChipHeight;
        }

        for (var index = 0; index < rewards.Count; index++)
        {
            var reward = rewards[index];
            // Mouse input is enabled only for item chips, matching the hover handlers added below.
            var chip = new ImagePanel(card, $"Reward{index}")
            {
                Texture = Globals.ContentManager.GetTexture(TextureType.Gui, done ? "galvoria_chip_done.png" : "galvoria_chip.png"),
                TextureNinePatchMargin = new Margin(8),
                MouseInputEnabled = reward.Item is not null,
            };

            // Text starts 10 pixels in, or past the icon when there is one: a 22-pixel icon at x 8
            // moves the text to 10 + 22 + 5 = 37.
            var textLeft = 10;
            if (reward.Icon != null && reward.IconWidth > 0)
            {
                var icon = new ImagePanel(chip, "Icon")
                {
                    MouseInputEnabled = false,
                    Texture = reward.Icon,
                };
                icon.SetTextureRect(reward.Source.X, reward.Source.Y, reward.Source.Width, reward.Source.Height);
                icon.SetSize(reward.IconWidth, ChipIconHeight);
                icon.SetPosition(8, 2);
                textLeft = 10 + reward.IconWidth + 5;
            }

            // The text is auto-sized once to learn its width, then fixed at that width plus 2 and
            // the full chip height, so it centers vertically.
            var text = MakeLabel(chip, "Text", 9, done ? GoldSoft : reward.Color, false);
            text.AutoSizeToContents = true;
            text.Text = reward.Text;
            text.SizeToContents();
            var textWidth = text.Width;
            text.AutoSizeToContents = false;
            text.TextAlign = Pos.Left | Pos.CenterV;
            text.SetSize(textWidth + 2, ChipHeight);
            text.SetPosition(textLeft, 0);

            // Chip width is the text start, plus the text width, plus 10 of right padding: 37 + 50
            // + 10 = 97 for an icon chip with 50-pixel text.
            var width = textLeft + textWidth + 10;
            // A chip wraps when it would pass `right`, unless it is first on its row, so an
            // over-wide chip takes a row alone without leaving an empty row above it.
            if (x != left && x + width > right)
            {
                x = left;
                y += ChipHeight + ChipRowGap;
            }

            chip.SetSize(width, ChipHeight);
            chip.SetPosition(x, y);
            x += width + ChipGap;

            // Only item chips react to hover. Entering shows the item description with a quantity
            // of at least 1 and keeps the hover texture on a card not yet completed. Leaving hides
            // the description.
            if (reward.Item is { } item)
            {
                var quantity = System.Math.Max(1, reward.Quantity);
                chip.HoverEnter += (_, _) =>
                {
                    Interface.GameUi.ItemDescriptionWindow?.Show(item, quantity);
                    if (!done)
                    {
                        card.Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_card_hover.png");
                    }
                };
                chip.HoverLeave += (_, _) => Interface.GameUi.ItemDescriptionWindow?.Hide();
            }
        }

        return y + ChipHeight;
    }

    /// <summary>
    /// The rewards of an entry, each with its icon and text.
    /// Items keep a reference to their descriptor so their tooltip can be shown.
    /// </summary>
    private static List<RewardChip> RewardsOf(AchievementProgress achievement)
    {
        // Rewards come in a fixed order: experience, then items in their listed order, then the
        // title, then the ornament.
        var rewards = new List<RewardChip>();

        if (achievement.ExperienceReward > 0)
        {
            var texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_orbe_xp.png");
            // A missing texture leaves the icon width at 0, which BuildChips reads as no icon.
            rewards.Add(new RewardChip(texture, FullRect(texture), texture == null ? 0 : ChipIconHeight, Strings.Achievements.RewardExperience.ToString(MarketWindow.FormatAmount(achievement.ExperienceReward)), GoldSoft, null, 0));
        }

        // With no player or an empty currency id, no item counts as currency.
        var currencyItemId = Globals.Me?.CurrencyItemId ?? Guid.Empty;
        foreach (var itemReward in achievement.ItemRewards ?? [])
        {
            // Item rewards with an empty id or no known descriptor are skipped and get no chip.
            if (itemReward.ItemId == Guid.Empty || !ItemDescriptor.TryGet(itemReward.ItemId, out var item))
            {
                continue;
            }

            var quantity = System.Math.Max(1, itemReward.Quantity);
            var icon = Globals.ContentManager.GetTexture(TextureType.Item, item.Icon);
            // The currency item gets the gold color, the currency text and no item reference, so
            // its chip shows no tooltip and takes no mouse input.
            var currency = currencyItemId != Guid.Empty && item.Id == currencyItemId;
            rewards.Add(new RewardChip(
                icon,
                FullRect(icon),
                icon == null ? 0 : ChipIconHeight,
                currency
                    ? Strings.Achievements.RewardZeni.ToString(MarketWindow.FormatAmount(quantity))
                    : Strings.Achievements.RewardItem.ToString(item.Name, MarketWindow.FormatAmount(quantity)),
                currency ? GoldSoft : EntryName,
                currency ? null : item,
                quantity
            ));
        }

        if (achievement.TitleRewardId != Guid.Empty &&
            TitleDescriptor.TryGet(achievement.TitleRewardId, out var title))
        {
            // The title chip has no icon and uses the title's own color when it has one.
            rewards.Add(new RewardChip(null, default, 0, Strings.Achievements.RewardTitle.ToString(title.Name), title.Color ?? EntryName, null, 0));
        }

        if (achievement.OrnamentRewardId != Guid.Empty &&
            OrnamentDescriptor.TryGet(achievement.OrnamentRewardId, out var ornament))
        {
            // An ornament with no usable texture comes back with width 0 and gets a text-only
            // chip.
            var (texture, source, width) = OrnamentIcon(ornament.Style);
            rewards.Add(new RewardChip(texture, source, width, ornament.Name, EntryName, null, 0));
        }

        return rewards;
    }

    /// <summary>
    /// The whole texture, used by the rewards whose icon stands by itself.
    /// </summary>
    private static Rectangle FullRect(IGameTexture texture)
    {
        // Null gives an empty rectangle, which callers pair with an icon width of 0.
        return texture == null ? default : new Rectangle(0, 0, texture.Width, texture.Height);
    }

    /// <summary>
    /// The first part of the ornament style that has a texture, cropped to a
    /// centered face at most twice as wide as it is high.
    /// </summary>
    private static (IGameTexture Texture, Rectangle Source, int Width) OrnamentIcon(string style)
    {
        // Slots are tried in this fixed order, and the first texture with a positive size wins.
        foreach (var slotName in new[] { "sommet", "embleme", "gauche", "cadre" })
        {
            var texture = Globals.ContentManager.GetTexture(TextureType.Gui, OrnamentDescriptor.TextureName(style, slotName));
            if (texture == null || texture.Width <= 0 || texture.Height <= 0)
            {
                continue;
            }

            // The face keeps the full height and at most twice that in width, cut from the
            // horizontal center. A 96x32 texture gives a 64-wide face from x 16 and an icon of
            // round(22 * 64 / 32) = 44, the maximum; a 20x40 texture gives 11.
            var faceWidth = System.Math.Min(texture.Width, texture.Height * 2);
            var source = new Rectangle((texture.Width - faceWidth) / 2, 0, faceWidth, texture.Height);
            var width = System.Math.Clamp((int)MathF.Round(ChipIconHeight * faceWidth / (float)texture.Height), 8, ChipIconMaxWidth);
            return (texture, source, width);
        }

        // No slot has a texture, so callers get a zero width and show no icon.
        return (null, default, 0);
    }

    /// <summary>
    /// A reward as laid out in a chip: a texture, the part of it that is used
    /// as an icon, and the text shown next to it.
    /// </summary>
    private readonly record struct RewardChip(IGameTexture Icon, Rectangle Source, int IconWidth, string Text, Color Color, ItemDescriptor Item, int Quantity);

    /// <summary>
    /// Grows each newly displayed bar from nothing, fast at first then
    /// slowing down, instead of jumping straight to its value.
    /// </summary>
    private void AnimateFills()
    {
        if (_fills.Count == 0)
        {
            return;
        }

        var now = Global.Milliseconds;
        // Walks backward so removing a finished bar does not shift the entries still to be
        // visited.
        for (var index = _fills.Count - 1; index >= 0; index--)
        {
            var (fill, width, started) = _fills[index];
            // t is the elapsed share of FillAnimationMs. The cubic ease-out 1 - (1 - t)^3 moves
            // fast at first: at t 0.5 a bar is at 0.875 of its target, so a 67-pixel target shows
            // 58.
            var t = System.Math.Clamp((now - started) / FillAnimationMs, 0f, 1f);
            var eased = 1f - MathF.Pow(1f - t, 3);
            // Width never drops below 10, matching the fill's nine-patch margins, and height is
            // left as it is; finished bars leave the list at their full width.
            fill.SetSize(System.Math.Max(10, (int)(width * eased)), fill.Height);
            if (t >= 1f)
            {
                _fills.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Duration of the fill animation in milliseconds.
    /// </summary>
    private const float FillAnimationMs = 650f;

    #endregion
}
