/*
 * Shows the Red Ribbon sheet for one packet of server state at a time: a header with the player's
 * grade gauge, four tab buttons, a scrolling content area and a footer of counts and bounty. One
 * window is kept in a static slot; Open either hands a new packet to the live window or closes a
 * stale one and builds a fresh one. RefreshHeader redraws header, tab labels and footer at once,
 * while the open tab's content is torn down and rebuilt in Think whenever a rebuild is flagged or
 * the title bar height changes, after Layout has placed the controls against that height. The
 * contract and buy buttons only send requests through PacketSender; what changes comes back as a
 * new packet through Open.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.General;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Config;
using Intersect.Network.Packets.Server;
using GwenPos = Intersect.Client.Framework.Gwen.Pos;

namespace Intersect.Client.Interface.Game;

//Ruban Rouge - the Red Ribbon contract and black market desk. Four tabs over
//one sheet: the contracts on offer, the black market and its purse, the ladder
//of grades, and the rules. What is on offer, the day's count and the money are
//the server's call - the sheet only asks.
public sealed class RubanRougeWindow : WindowControl
{

    /// <summary>
    /// The window has a fixed size; the constructor centres it on the root with these, and Layout
    /// places every header, tab and footer control inside them.
    /// </summary>
    private const int WindowWidth = 880;
    private const int WindowHeight = 600;

    private const int Margin = 24;
    /// <summary>
    /// TabsY, ContentY and FooterY are measured from the top of the window art and always go
    /// through FrameY before use, so they stay in place whatever height the title bar takes.
    /// </summary>
    private const int TabsY = 76;
    private const int TabWidth = 160;
    private const int TabHeight = 30;
    private const int TabGap = 6;

    private const int ContentY = 120;
    private const int ContentHeight = 422;

    private const int FooterY = 560;

    /// <summary>
    /// Article cards use this size. The grid step is the width plus 12 across, so the third card
    /// ends at 2 × 278 + 266 = 822, the same as RowWidth.
    /// </summary>
    private const int CardWidth = 266;
    private const int CardHeight = 212;
    private const int CardGap = 12;
    /// <summary>
    /// Both the contract and market grids place item i at column i % 3 and row i / 3; index 4, for
    /// example, lands in the middle column of the second row.
    /// </summary>
    private const int Columns = 3;

    private const int BuyWidth = 136;

    //A contract is a poster, not a row - the art already carries the brand, the
    //mark and the CTA, so the window only lays the text over it.
    private const int PosterWidth = 266;
    /// <summary>
    /// Contract posters share the card width but are taller; their grid step down is 268 + 12 =
    /// 280.
    /// </summary>
    private const int PosterHeight = 268;
    private const int GradeRowWidth = 812;
    private const int GradeRowHeight = 46;

    private const int LineHeight = 15;
    private const int RowWidth = 822;

    private readonly IFont _body;
    private readonly IFont _strong;

    //The palette of the other panels.
    private static readonly Color White = new(242, 242, 242);
    private static readonly Color Soft = new(166, 177, 200);
    private static readonly Color Muted = new(176, 186, 206);
    private static readonly Color Dim = new(138, 150, 176);
    private static readonly Color Night = new(11, 14, 23);
    private static readonly Color Gold = new(255, 208, 106);
    private static readonly Color Ki = new(255, 122, 26);
    private static readonly Color PoliceBlue = new(108, 184, 255);
    private static readonly Color RibbonRed = new(240, 80, 60);
    private static readonly Color Salmon = new(255, 154, 134);
    private static readonly Color GreenLight = new(140, 235, 170);
    private static readonly Color VioletLight = new(214, 178, 255);
    private static readonly Color SmugglingLight = new(255, 226, 192);
    private static readonly Color SmugglingAccent = new(255, 180, 92);
    private static readonly Color HeadLight = new(255, 241, 200);
    private static readonly Color SabotageLight = new(255, 214, 190);
    private static readonly Color SabotageAccent = new(255, 122, 70);
    /// <summary>
    /// Render colour for goods, portraits and icons tied to a grade the player has not reached, and
    /// for offline heads; unlocked ones get GalvoriaHud.White instead.
    /// </summary>
    private static readonly Color LockedTint = new(128, 255, 255, 255);

    /// <summary>
    /// The one window in play, or null. It can still point at a window that is hidden or already
    /// finishing, which is why Current checks those flags instead of returning it straight.
    /// </summary>
    private static RubanRougeWindow _open;

    private readonly ImagePanel _gradeChip;
    private readonly Label _gradeName;
    private readonly Label _gradeReputation;
    private readonly ImagePanel _gradeTrack;
    private readonly ImagePanel _gradeFill;
    private readonly Label _gradeNext;

    private readonly Button _close;
    private readonly ScrollControl _list;
    private readonly Label _footerLeft;
    private readonly Label _footerBounty;
    /// <summary>
    /// Top-level controls the Build methods place in the scroll area. Rebuild removes and disposes
    /// exactly these; labels, icons and buttons created on a card, row or block are its children
    /// and are not tracked on their own.
    /// </summary>
    private readonly List<Base> _items = [];

    private readonly Label _subtitle;
    private readonly Label _title;

    /// <summary>
    /// Indexed by the Tab value, so the enum's four members must stay in step with this array's
    /// length.
    /// </summary>
    private readonly Button[] _tabs = new Button[4];

    /// <summary>
    /// Set once by CloseWindow, so a second close, or a Think after closing, does nothing.
    /// </summary>
    private bool _finished;

    /// <summary>
    /// Starts true so the first Think builds the open tab; the constructor lays out and fills the
    /// header but builds no tab content itself.
    /// </summary>
    private bool _needsRebuild = true;
    /// <summary>
    /// The title bar height Layout last used; -1 only until the constructor's own Layout call
    /// replaces it.
    /// </summary>
    private int _laidOutTitleBarHeight = -1;

    /// <summary>
    /// The latest server packet. Open replaces it on the live window, and every header line, tab
    /// and button state is drawn from it.
    /// </summary>
    private RubanRougePacket _state;

    /// <summary>
    /// Left at its default, Contracts, the enum's first member, so a new window opens on the
    /// contracts tab.
    /// </summary>
    private Tab _tab;

    /// <summary>
    /// Registers the window as input-blocking, lays the parchment and controls in, centres and
    /// shows it; CloseWindow and Dispose both undo the registration.
    /// </summary>
    private RubanRougeWindow(RubanRougePacket state) : base(Interface.CurrentInterface.Root, string.Empty, true, "RubanRougeWindow")
    {
        _state = state;

        var content = GameContentManager.Current;
        _body = content.GetFont("chakrapetch");
        _strong = content.GetFont("rajdhanibold");

        Interface.InputBlockingComponents.Add(this);
        DeleteOnClose = true;
        DisableResizing();

        //The window is the parchment art; the header, tabs and footer are laid
        //over it. No separate title bar is drawn.
        IsClosable = false;
        Titlebar.ShouldDrawBackground = false;
        TitleLabel.IsHidden = true;
        SetSize(WindowWidth, WindowHeight);

        // The same texture goes on the hovered state so the parchment does not change when the
        // mouse passes over it.
        var window = content.GetTexture(TextureType.Gui, "galvoria_ruban.png");
        SetImage(window, "galvoria_ruban.png");
        SetImage(window, "galvoria_ruban.png", ControlState.Hovered);

        _title = WantedBoardWindow.MakeLabel(this, "Title", 20, White, content.GetFont("refuel"));
        _title.Text = Strings.RubanRouge.Title.ToString().ToUpperInvariant();
        WindowTitle.Apply(_title);

        _subtitle = WantedBoardWindow.MakeLabel(this, "Subtitle", 10, Dim, _body);

        _gradeChip = new ImagePanel(this, "Grade") { MouseInputEnabled = false, Texture = content.GetTexture(TextureType.Gui, "panneau_grade.png") };
        _gradeName = WantedBoardWindow.MakeLabel(_gradeChip, "GradeName", 14, Salmon, _strong);
        _gradeReputation = WantedBoardWindow.MakeLabel(_gradeChip, "GradeReputation", 12, Dim, _strong);
        _gradeReputation.TextAlign = GwenPos.CenterV | GwenPos.Right;
        _gradeTrack = new ImagePanel(_gradeChip, "GradeTrack") { MouseInputEnabled = false, Texture = content.GetTexture(TextureType.Gui, "panneau_grade_piste.png") };
        _gradeFill = new ImagePanel(_gradeChip, "GradeFill") { MouseInputEnabled = false, Texture = content.GetTexture(TextureType.Gui, "ruban_grade_jauge.png") };
        _gradeNext = WantedBoardWindow.MakeLabel(_gradeChip, "GradeNext", 8, Dim, _body);

        _close = new Button(this, "Close", true);
        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Clicked, "galvoria_close_clicked.png");
        // The close button goes through CloseWindow, so the static slot and the input-blocking
        // entry are cleared along with the control.
        _close.Clicked += (_, _) => CloseWindow();

        // One button per Tab value; each click handler captures the loop's own tab, so Select
        // receives the one that was clicked.
        foreach (var tab in Enum.GetValues<Tab>())
        {
            var button = new Button(this, $"Tab_{tab}")
            {
                Font = _body,
                FontSize = 11,
                TextAlign = GwenPos.CenterV | GwenPos.CenterH,
                UsesHeadingFace = false,
            };
            button.SetSize(TabWidth, TabHeight);
            button.Clicked += (_, _) => Select(tab);
            _tabs[(int)tab] = button;
        }

        _list = new ScrollControl(this, "RubanRougeContent");
        _list.EnableScroll(false, true);
        _list.VerticalScrollBar.SetBackgroundTemplate(null, "galvoria_scroll_bg.png");
        _list.VerticalScrollBar.SetScrollBarImage(null, "galvoria_scroll_bar.png", ComponentState.Normal);
        _list.VerticalScrollBar.SetScrollBarImage(null, "galvoria_scroll_bar_hover.png", ComponentState.Hovered);
        _list.VerticalScrollBar.SetScrollBarImage(null, "galvoria_scroll_bar_hover.png", ComponentState.Clicked);

        _footerLeft = WantedBoardWindow.MakeLabel(this, "FooterLeft", 10, Muted, _body);
        _footerBounty = WantedBoardWindow.MakeLabel(this, "FooterBounty", 10, Muted, _body);
        _footerBounty.TextAlign = GwenPos.CenterV | GwenPos.Right;

        // This first Layout may run before the title bar has its final height; Think repeats it
        // when that height changes.
        Layout();

        // Centred on the root; on a root smaller than the window the offsets clamp to 0 rather
        // than going negative. A 1280 × 720 root, for example, puts the window at (200, 60).
        SetPosition(
            Math.Max(0, (Interface.CurrentInterface.Root.Width - WindowWidth) / 2),
            Math.Max(0, (Interface.CurrentInterface.Root.Height - WindowHeight) / 2)
        );
        RefreshHeader();

        Show();
        BringToFront();
    }

    /// <summary>
    /// A hidden or finished window counts as not open, so Open replaces it rather than feeding it a
    /// new packet.
    /// </summary>
    public static RubanRougeWindow Current => _open is { IsHidden: false, _finished: false } open ? open : null;

    /// <summary>
    /// On the live window only the header is refreshed at once; the tab content waits for the next
    /// Think through _needsRebuild, and that rebuild keeps the scroll position.
    /// </summary>
    public static void Open(RubanRougePacket state)
    {
        var window = Current;
        if (window != null)
        {
            window._state = state;
            window._needsRebuild = true;
            window.RefreshHeader();
            return;
        }

        // A window still in the slot but hidden is closed through CloseWindow before the new one
        // takes the slot; one already finished returns from CloseWindow at once.
        _open?.CloseWindow();
        _open = new RubanRougeWindow(state);
    }

    /// <summary>
    /// The first call clears the static slot if it points here, drops the input-blocking entry and
    /// closes the control, which the constructor set to delete on close; later calls return at the
    /// guard.
    /// </summary>
    public void CloseWindow()
    {
        if (_finished)
        {
            return;
        }

        _finished = true;
        if (_open == this)
        {
            _open = null;
        }

        Interface.InputBlockingComponents.Remove(this);
        Close();
    }

    /// <summary>
    /// Covers disposal that does not pass through CloseWindow, so a disposed window does not stay
    /// in the static slot or in the input-blocking list.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        Interface.InputBlockingComponents.Remove(this);
        if (_open == this)
        {
            _open = null;
        }

        base.Dispose(disposing);
    }

    public override void Think()
    {
        base.Think();
        // Nothing is laid out or rebuilt once closed or while hidden.
        if (_finished || IsHidden)
        {
            return;
        }

        //Windows finish laying out a frame or two after they are told to; lay the
        //header in once the image exists, rebuild the tab once they have.
        if (TitleBarBounds.Height != _laidOutTitleBarHeight)
        {
            // A new title bar height shifts every FrameY position, so the layout is redone and the
            // tab content rebuilt against it.
            Layout();
            _needsRebuild = true;
        }

        if (_needsRebuild)
        {
            _needsRebuild = false;
            // Called with its default, so the rebuild keeps the current scroll offset.
            Rebuild();
        }
    }

    /// <summary>
    /// Clicking the tab already open does nothing. Another tab restyles the tab buttons through
    /// RefreshHeader and rebuilds at once, with the scroll reset to the top, without waiting for
    /// Think.
    /// </summary>
    private void Select(Tab tab)
    {
        if (tab == _tab)
        {
            return;
        }

        _tab = tab;
        RefreshHeader();
        Rebuild(false);
    }

    /// <summary>
    /// Reputation is floored at 0 before the karma options map it to a grade index; the header, the
    /// grades ladder and every lock check compare against this value.
    /// </summary>
    private int Grade => Options.Instance.Karma.RibbonGradeOf(Math.Max(0, _state.Reputation));

    private void RefreshHeader()
    {
        // A place that is null, empty or only spaces falls back to the plain trafficker subtitle.
        var place = _state.Place?.Trim() ?? string.Empty;
        _subtitle.Text = place.Length > 0
            ? Strings.RubanRouge.TraffickerIn.ToString(place)
            : Strings.RubanRouge.Trafficker.ToString();

        //The standing grade and where it leads.
        var grades = KarmaOptions.ParseList(Options.Instance.Karma.RibbonGradeThresholds);
        var reputation = Math.Max(0, _state.Reputation);
        var grade = Grade;
        _gradeName.Text = GradeName(grade).ToUpperInvariant();
        // Only below the top grade is there a next threshold to show; the condition also keeps
        // grade + 1 inside the list.
        if (grade + 1 < grades.Length)
        {
            // The clamp keeps the floor index inside the list even if the grade index falls
            // outside it.
            var floor = grades[Math.Clamp(grade, 0, grades.Length - 1)];
            var next = grades[grade + 1];
            _gradeReputation.Text = Strings.RubanRouge.Reputation.ToString(Game.EntityPanel.GalvoriaHud.Amount(reputation), Game.EntityPanel.GalvoriaHud.Amount(next));
            _gradeNext.Text = Strings.RubanRouge.NextGrade.ToString(GradeName(grade + 1), Game.EntityPanel.GalvoriaHud.Amount(next));
            // With a floor of 100, a next threshold of 300 and 150 reputation, the ratio is 50 /
            // 200 = 0.25 and the fill is 196 × 0.25 = 49 px wide. Equal thresholds give a full
            // gauge.
            var ratio = next > floor ? Math.Clamp((reputation - floor) / (float)(next - floor), 0f, 1f) : 1f;
            _gradeFill.SetSize(Math.Max(0, (int)(196 * ratio)), 4);
        }
        else
        {
            // At the top grade, or when no thresholds parse, the reputation stands alone and the
            // gauge is full.
            _gradeReputation.Text = Game.EntityPanel.GalvoriaHud.Amount(reputation);
            _gradeNext.Text = Strings.RubanRouge.TopGrade;
            _gradeFill.SetSize(196, 4);
        }
        // A zero-width fill, as at exactly the floor of a grade, is hidden rather than drawn.
        _gradeFill.IsHidden = _gradeFill.Width <= 0;

        // The contracts tab counts only contracts not yet done; a null list counts as none and the
        // tab shows its plain label.
        var openContracts = (_state.Contracts ?? []).Count(contract => !contract.Done);
        _tabs[(int)Tab.Contracts].Text = openContracts > 0
            ? Strings.RubanRouge.TabContractsCount.ToString(openContracts)
            : Strings.RubanRouge.TabContracts.ToString();
        _tabs[(int)Tab.Market].Text = Strings.RubanRouge.TabMarket;
        _tabs[(int)Tab.Grades].Text = Strings.RubanRouge.TabGrades;
        _tabs[(int)Tab.Rules].Text = Strings.RubanRouge.TabRules;

        //The open tab is the gold ingot, the rest the dull ones.
        foreach (var tab in Enum.GetValues<Tab>())
        {
            var selected = tab == _tab;
            var button = _tabs[(int)tab];
            button.SetStateTexture(ComponentState.Normal, selected ? "panneau_onglet_actif.png" : "panneau_onglet.png");
            button.SetStateTexture(ComponentState.Hovered, selected ? "panneau_onglet_actif.png" : "panneau_onglet_survol.png");
            button.SetStateTexture(ComponentState.Clicked, selected ? "panneau_onglet_actif.png" : "panneau_onglet_survol.png");
            button.SetTextColor(selected ? Night : Soft, ComponentState.Normal);
            button.SetTextColor(selected ? Night : White, ComponentState.Hovered);
            button.SetTextColor(selected ? Night : White, ComponentState.Clicked);
        }

        // Held and taken counts are floored at 0 and both limits at 1, so an unset limit shows as
        // 1 rather than 0.
        _footerLeft.Text = Strings.RubanRouge.FooterCount.ToString(
            Math.Max(0, _state.Held),
            Math.Max(1, _state.MaxHeld),
            Math.Max(0, _state.TakenToday),
            Math.Max(1, _state.PerDay)
        );
        // A positive bounty shows in gold with its amount; zero or less shows the no-bounty text
        // in dim.
        _footerBounty.Text = _state.Bounty > 0
            ? Strings.RubanRouge.Bounty.ToString(Game.EntityPanel.GalvoriaHud.Amount(_state.Bounty))
            : Strings.RubanRouge.NoBounty.ToString();
        _footerBounty.SetTextColor(_state.Bounty > 0 ? Gold : Dim, ComponentState.Normal);
    }

    //The grade's name, and beside it what reaching that grade opens.
    internal static string GradeName(int grade) => grade switch
    {
        0 => Strings.RubanRouge.Grade0,
        1 => Strings.RubanRouge.Grade1,
        2 => Strings.RubanRouge.Grade2,
        3 => Strings.RubanRouge.Grade3,
        4 => Strings.RubanRouge.Grade4,
        _ => Strings.RubanRouge.Grade5,
    };

    private static string GradeOpens(int grade) => grade switch
    {
        0 => Strings.RubanRouge.Opens0,
        1 => Strings.RubanRouge.Opens1,
        2 => Strings.RubanRouge.Opens2,
        3 => Strings.RubanRouge.Opens3,
        4 => Strings.RubanRouge.Opens4,
        _ => Strings.RubanRouge.Opens5,
    };

    /// <summary>
    /// Empties the scroll area and builds the open tab anew from _state. With keepScroll the old
    /// vertical offset is put back afterwards; Select passes false so a newly opened tab starts at
    /// the top.
    /// </summary>
    private void Rebuild(bool keepScroll = true)
    {
        var scroll = keepScroll ? _list.VerticalScroll : 0;

        foreach (var item in _items)
        {
            // Each tracked control is removed from its parent and disposed; one with no parent is
            // only dropped from the list.
            item.Parent?.RemoveChild(item, dispose: true);
        }

        _items.Clear();

        switch (_tab)
        {
            case Tab.Contracts:
                BuildContracts();
                break;
            case Tab.Market:
                BuildMarket();
                break;
            case Tab.Grades:
                BuildGrades();
                break;
            // Rules is the one Tab value not named above, so it lands here.
            default:
                BuildRules();
                break;
        }

        // Set after the new controls exist, so the offset applies to the new content.
        _list.VerticalScroll = scroll;
    }

    /// <summary>
    /// A single dim line at the top of the list when a tab has nothing to show; it is tracked like
    /// any item, so the next Rebuild clears it.
    /// </summary>
    private void AddEmpty(string text)
    {
        var label = WantedBoardWindow.MakeLabel(_list, "Empty", 11, Dim, _body);
        label.Text = text;
        label.SetSize(RowWidth, 24);
        label.SetPosition(4, 6);
        _items.Add(label);
    }

    //The contracts on offer, three posters to a row.
    private void BuildContracts()
    {
        // A null list is treated as empty and shows the no-contract line.
        var contracts = _state.Contracts ?? [];
        if (contracts.Length == 0)
        {
            AddEmpty(Strings.RubanRouge.NoContractYet);
            return;
        }

        for (var index = 0; index < contracts.Length; index++)
        {
            // Index 4, for example, sits at column 4 % 3 × 278 = 278 and row 4 / 3 × 280 = 280.
            var column = (index % Columns) * (CardWidth + 12);
            var row = (index / Columns) * (PosterHeight + 12);

            // The caller tracks the poster; BuildContractPoster itself only parents it to the
            // list.
            _items.Add(BuildContractPoster(contracts[index], column, row));
        }
    }

    //A contract is a poster, not a row in a list. The art carries the contract's
    //own brand - smuggler, hero or saboteur - and the CTA the act is done with,
    //so the window only lays the text over it.
    private Base BuildContractPoster(RibbonContractEntryPacket entry, int x, int y)
    {
        var content = GameContentManager.Current;
        // Only smuggling and sabotage have their own art; Head and any other kind take the hero
        // poster.
        var smuggling = entry.Kind == RibbonContractKind.Smuggling;
        var sabotage = entry.Kind == RibbonContractKind.Sabotage;
        // A contract is locked when the player's grade is below the grade it asks for; a locked
        // poster dims its name, prize, chip and every text line.
        var locked = Grade < entry.Grade;
        var art = smuggling
            ? "ruban_affiche_contrebande.png"
            : sabotage ? "ruban_affiche_sabotage.png" : "ruban_affiche_heros.png";

        var card = new ImagePanel(_list, "Contract")
        {
            Texture = content.GetTexture(TextureType.Gui, art),
        };
        card.SetBounds(x, y, PosterWidth, PosterHeight);

        // For the banner, only Smuggling and Head are named; any other kind reads as sabotage.
        var kind = entry.Kind switch
        {
            RibbonContractKind.Smuggling => Strings.RubanRouge.KindSmuggling.ToString(),
            RibbonContractKind.Head => Strings.RubanRouge.KindHead.ToString(),
            _ => Strings.RubanRouge.KindSabotage.ToString(),
        };
        var banner = WantedBoardWindow.MakeLabel(
            card,
            "Banner",
            13,
            smuggling ? SmugglingLight : sabotage ? SabotageLight : HeadLight,
            _strong
        );
        banner.Text = kind.ToUpperInvariant();
        banner.SetBounds(10, 0, 150, 26);

        var bannerRight = WantedBoardWindow.MakeLabel(
            card,
            "BannerRight",
            8,
            smuggling ? SmugglingAccent : sabotage ? SabotageAccent : Gold,
            _body
        );
        bannerRight.Text = Strings.RubanRouge.GradeTag.ToString(GradeName(entry.Grade)).ToUpperInvariant();
        bannerRight.TextAlign = GwenPos.CenterV | GwenPos.Right;
        bannerRight.SetBounds(126, 0, 130, 26);

        var tint = locked ? LockedTint : Game.EntityPanel.GalvoriaHud.White;
        if (smuggling)
        {
            var smuggled = string.IsNullOrWhiteSpace(entry.Icon) ? null : content.GetTexture(TextureType.Item, entry.Icon);
            var carried = string.IsNullOrWhiteSpace(entry.Icon2) ? null : content.GetTexture(TextureType.Item, entry.Icon2);
            // With both goods the two 48 px icons overlap, the second 24 px to the right; with
            // one, it is shown alone at 64 px; with neither, the poster shows no goods.
            if (smuggled != null && carried != null)
            {
                var a = new ImagePanel(card, "Goods") { MouseInputEnabled = false, Texture = smuggled, RenderColor = tint };
                a.SetBounds(16, 54, 48, 48);
                var b = new ImagePanel(card, "Goods2") { MouseInputEnabled = false, Texture = carried, RenderColor = tint };
                b.SetBounds(40, 54, 48, 48);
            }
            else if ((smuggled ?? carried) is { } single)
            {
                var icon = new ImagePanel(card, "Goods") { MouseInputEnabled = false, Texture = single, RenderColor = tint };
                icon.SetBounds(20, 46, 64, 64);
            }
        }
        else if (!sabotage)
        {
            // Only heads carry a portrait; it greys out when the target is offline or the contract
            // locked.
            var portrait = new WantedBoardWindow.PosterPortrait(card, "Portrait")
            {
                Sprite = entry.Sprite,
                Face = entry.Face,
                Tint = entry.Online && !locked ? Game.EntityPanel.GalvoriaHud.White : LockedTint,
            };
            portrait.SetBounds(14, 40, 76, 76);
        }

        var name = WantedBoardWindow.MakeLabel(card, "Name", 15, locked ? Dim : White, _strong);
        name.Text = entry.Name;
        name.SetBounds(102, 36, 154, 22);

        //Where it stands. A smuggling or sabotage run is to be done in the city
        //that posted it; a head is where it is now, if it is anywhere at all -
        //and better the town than the world of maps behind it.
        var zone = WantedPlaces.ZoneOf(entry.MapId);
        var stands = zone.Length > 0 ? zone : (string.IsNullOrWhiteSpace(entry.Place) ? Strings.WantedBoard.UnknownPlace.ToString() : entry.Place.Trim());
        var found = entry.Place?.Trim();
        // north prefers the contract's own place over the map zone, falling back to stands; only
        // the sabotage line uses it.
        var north = found != null && found.Length > 0 ? found : stands;
        var who = WantedBoardWindow.MakeLabel(card, "Who", 9, Dim, _body);
        who.Text = smuggling
            ? Strings.RubanRouge.SmugglingWho.ToString(stands)
            : sabotage
                ? Strings.Recherche.SabotageQui.ToString(north)
                : Strings.RubanRouge.HeadWho.ToString(entry.Level);
        who.SetBounds(102, 58, 154, 18);

        //The prize, in coin.
        var coin = new ImagePanel(card, "Coin") { MouseInputEnabled = false, Texture = content.GetTexture(TextureType.Gui, "galvoria_echange_coin.png") };
        coin.SetBounds(102, 101, 12, 12);

        // A negative prize is shown as 0.
        var amount = Game.EntityPanel.GalvoriaHud.Amount(Math.Max(0L, entry.Zeni));
        var sum = WantedBoardWindow.MakeLabel(card, "Amount", 20, locked ? Dim : Gold, _strong);
        sum.Text = amount;
        // The measured width plus 4 sizes the amount label, and the reputation chip starts 6 px
        // after it.
        var width = WantedBoardWindow.Measure(_strong, 20, amount) + 4;
        sum.SetBounds(118, 92, width, 30);

        //The reputation the run earns, as a chip of its own.
        var rep = Strings.RubanRouge.RepChip.ToString(Math.Max(0, entry.Reputation));
        // The chip takes the text's width plus 12 but no more than the room left before x 256: an
        // amount 60 px wide puts the chip at 184 with at most 72 px. A chip of 20 px or less is
        // left out.
        var chipWidth = Math.Min(256 - (118 + width + 6), WantedBoardWindow.Measure(_body, 8, rep) + 12);
        if (chipWidth > 20)
        {
            var chip = new ImagePanel(card, "Rep")
            {
                MouseInputEnabled = false,
                Texture = content.GetTexture(TextureType.Gui, "ruban_puce_rep.png"),
                TextureNinePatchMargin = new Margin(3),
            };
            chip.SetBounds(118 + width + 6, 98, chipWidth, 18);
            var chipLabel = WantedBoardWindow.MakeLabel(chip, "RepText", 8, locked ? Dim : Salmon, _body);
            chipLabel.Text = rep;
            chipLabel.TextAlign = GwenPos.CenterV | GwenPos.CenterH;
            chipLabel.SetBounds(0, 0, chipWidth, 18);
        }

        //What the run is about, in the poster's own words.
        List<(string Text, Color Color)> body = [];
        if (smuggling)
        {
            body.Add((Strings.RubanRouge.SmugglingArrival.ToString(stands), Soft));
            body.Add((Strings.RubanRouge.SmugglingNoFly.ToString(), Soft));
            body.Add((Strings.RubanRouge.SmugglingSeized.ToString(), Dim));
        }
        else if (sabotage)
        {
            body.Add((Strings.Recherche.SabotageLigne1.ToString(), Soft));
            body.Add((Strings.Recherche.SabotageLigne2.ToString(), Soft));
            // The bounty share shown is clamped to 0 to 100 percent.
            body.Add((Strings.Recherche.SabotageLigne3.ToString(Math.Clamp(Options.Instance.Karma.RibbonSabotageBountyPercent, 0, 100)), Dim));
        }
        else
        {
            // A sighting line appears only when the map is known and the minutes are not negative;
            // 0 minutes reads as seen now.
            if (entry.MapId != Guid.Empty && entry.Minutes >= 0)
            {
                var where = zone.Length > 0 ? zone : Strings.WantedBoard.UnknownPlace.ToString();
                body.Add((
                    entry.Minutes == 0
                        ? Strings.RubanRouge.HeadSeenNow.ToString(where)
                        : Strings.RubanRouge.HeadSeen.ToString(where, WantedPlaces.Elapsed(entry.Minutes)),
                    Soft
                ));
            }

            body.Add((
                entry.CriminalsDown switch
                {
                    <= 0 => Strings.RubanRouge.HeadDownNone.ToString(),
                    1 => Strings.RubanRouge.HeadDownOne.ToString(),
                    _ => Strings.RubanRouge.HeadDownMany.ToString(entry.CriminalsDown),
                },
                Soft
            ));
            // Without a local player the level shown is 1; a negative gap option shows as 0.
            body.Add((Strings.RubanRouge.HeadGap.ToString(Globals.Me?.Level ?? 1, Math.Max(0, Options.Instance.Karma.RibbonHeroLevelGap)), Soft));
            body.Add((Strings.RubanRouge.HeadWarned.ToString(), Dim));
            // The offline warning is only for heads not yet done.
            if (!entry.Online && !entry.Done)
            {
                body.Add((Strings.RubanRouge.HeadOffline.ToString(), Salmon));
            }
        }

        // Text starts under the prize row at 124, 15 px per wrapped line and 2 more between
        // paragraphs, so three one-line paragraphs end at 124 + 3 × 17 = 175.
        var textY = 124;
        foreach (var (text, color) in body)
        {
            foreach (var line in WantedBoardWindow.Wrap(text, 240, 9, _body))
            {
                var label = WantedBoardWindow.MakeLabel(card, "Line", 9, locked ? Dim : color, _body);
                label.Text = line;
                label.SetBounds(14, textY, 240, 17);
                textY += 15;
            }

            textY += 2;
        }

        ContractButton(card, entry, locked);
        return card;
    }

    //The act itself, at the foot of the poster: take the run, or abandon it once
    //taken; when it cannot be taken, the button says why instead.
    private void ContractButton(Base poster, RibbonContractEntryPacket entry, bool locked)
    {
        // The button sits at 104, 226 and is 30 px tall, so it ends 12 px above the foot of the
        // 268 px poster.
        var button = new Button(poster, "ContractButton")
        {
            Font = _body,
            FontSize = 10,
            TextAlign = GwenPos.CenterV | GwenPos.CenterH,
            UsesHeadingFace = false,
        };
        button.SetBounds(104, 226, 150, TabHeight);

        // The key is copied out so the click handlers send this contract's key.
        var key = entry.Key;
        // A taken contract gets the abandon button: it reads Taken and swaps to Abandon on hover.
        // A click disables it and sends the key with false; the button stays disabled until a
        // rebuild replaces it.
        if (entry.Taken)
        {
            button.SetStateTexture(ComponentState.Normal, "panneau_pris_150x30.png");
            button.SetStateTexture(ComponentState.Hovered, "panneau_pris_150x30_hover.png");
            button.SetStateTexture(ComponentState.Clicked, "panneau_pris_150x30_hover.png");
            button.Text = Strings.RubanRouge.Taken;
            button.SetTextColor(Gold, ComponentState.Normal);
            button.SetTextColor(Salmon, ComponentState.Hovered);
            button.SetTextColor(Salmon, ComponentState.Clicked);
            button.HoverEnter += (_, _) => button.Text = Strings.RubanRouge.Abandon;
            button.HoverLeave += (_, _) => button.Text = Strings.RubanRouge.Taken;
            button.Clicked += (_, _) =>
            {
                button.IsDisabled = true;
                PacketSender.SendRibbonContract(key, false);
            };
            return;
        }

        //Why the run cannot be taken, if it cannot.
        var busy = _state.Held > 0;
        var spent = _state.TakenToday >= Math.Max(1, _state.PerDay);
        var offline = entry.Kind == RibbonContractKind.Head && !entry.Online;
        // The first reason that holds wins, in the order done, locked, busy, spent, offline: a
        // locked contract on a day with none left shows the grade lock. Null means the contract
        // can be taken.
        string reason = entry.Done
            ? Strings.RubanRouge.DoneToday
            : locked
                ? Strings.RubanRouge.GradeLocked.ToString(GradeName(entry.Grade))
                : busy
                    ? Strings.RubanRouge.OneAtATime
                    : spent
                        ? Strings.RubanRouge.NoMoreToday
                        : offline
                            ? Strings.WantedBoard.Offline
                            : null;

        button.SetStateTexture(ComponentState.Normal, "panneau_cta_150x30.png");
        button.SetStateTexture(ComponentState.Hovered, "panneau_cta_150x30_hover.png");
        button.SetStateTexture(ComponentState.Clicked, "panneau_cta_150x30_clicked.png");
        button.SetStateTexture(ComponentState.Disabled, "panneau_cta_150x30_disabled.png");
        button.SetTextColor(Night, ComponentState.Normal);
        button.SetTextColor(Night, ComponentState.Hovered);
        button.SetTextColor(Night, ComponentState.Clicked);
        button.SetTextColor(Dim, ComponentState.Disabled);
        button.Text = reason ?? Strings.RubanRouge.Take;
        button.IsDisabled = reason != null;
        button.Clicked += (_, _) =>
        {
            // Disabled buttons still raise Clicked here, so the handler checks first.
            if (button.IsDisabled)
            {
                return;
            }

            // Disabled before sending, so repeated clicks send one request until a rebuild
            // replaces the button.
            button.IsDisabled = true;
            PacketSender.SendRibbonContract(key, true);
        };
    }

    private void BuildMarket()
    {
        // The purse sits on the first row of the market, and the article grid starts below it.
        var purseLabel = WantedBoardWindow.MakeLabel(_list, "Purse", 10, Dim, _body);
        purseLabel.Text = Strings.RubanRouge.Purse;
        // The label's measured width plus 8 puts the amount just after it on the same row.
        var labelWidth = WantedBoardWindow.Measure(_body, 10, purseLabel.Text) + 8;
        purseLabel.SetBounds(0, 0, labelWidth, 26);
        _items.Add(purseLabel);

        var purse = WantedBoardWindow.MakeLabel(_list, "PurseAmount", 16, Gold, _strong);
        // A negative purse is shown as 0.
        purse.Text = Strings.RubanRouge.ZeniShort.ToString(Game.EntityPanel.GalvoriaHud.Amount(Math.Max(0L, _state.Zeni)));
        purse.SetBounds(labelWidth, 0, RowWidth - labelWidth, 26);
        _items.Add(purse);

        var articles = _state.Articles ?? [];
        for (var index = 0; index < articles.Length; index++)
        {
            var column = (index % Columns) * (CardWidth + 12);
            // The grid starts 36 px down and steps 224 px per row, so index 3 sits at x 0, y 260.
            var row = 36 + (index / Columns) * (CardHeight + 12);

            _items.Add(BuildArticle(articles[index], column, row));
        }
    }

    private Base BuildArticle(BlackMarketArticlePacket article, int x, int y)
    {
        var content = GameContentManager.Current;
        // Locked when the player's grade is below the article's; only the icon, name and effect
        // lines are dimmed by it.
        var locked = Grade < article.Grade;

        var card = new ImagePanel(_list, "Article")
        {
            Texture = content.GetTexture(TextureType.Gui, "ruban_article.png"),
        };
        card.SetBounds(x, y, CardWidth, CardHeight);

        // The icon is drawn only when a name is given and the texture is found.
        if (!string.IsNullOrWhiteSpace(article.Icon))
        {
            var texture = content.GetTexture(TextureType.Item, article.Icon);
            if (texture != null)
            {
                var icon = new ImagePanel(card, "Icon")
                {
                    MouseInputEnabled = false,
                    Texture = texture,
                    RenderColor = locked ? LockedTint : Game.EntityPanel.GalvoriaHud.White,
                };
                icon.SetBounds(13, 15, 64, 64);
            }
        }

        var name = WantedBoardWindow.MakeLabel(card, "Name", 14, locked ? Dim : White, _strong);
        name.Text = article.Name;
        name.SetBounds(90, 12, 164, 22);

        var grade = GradeName(article.Grade).ToUpperInvariant();
        // The chip is the grade name's width plus 14, so short and long names both get padding.
        var gradeWidth = WantedBoardWindow.Measure(_body, 8, grade) + 14;
        var gradeChip = new ImagePanel(card, "GradeChip")
        {
            MouseInputEnabled = false,
            Texture = content.GetTexture(TextureType.Gui, "ruban_puce_grade.png"),
            TextureNinePatchMargin = new Margin(3),
        };
        gradeChip.SetBounds(90, 38, gradeWidth, 18);
        var gradeLabel = WantedBoardWindow.MakeLabel(gradeChip, "GradeChipText", 8, VioletLight, _body);
        gradeLabel.Text = grade;
        gradeLabel.TextAlign = GwenPos.CenterV | GwenPos.CenterH;
        gradeLabel.SetBounds(0, 0, gradeWidth, 18);

        var duration = WantedBoardWindow.MakeLabel(card, "Duration", 9, Dim, _body);
        duration.Text = DurationOf(article.Article);
        duration.SetBounds(90, 60, 164, 18);

        // Effect lines start at 90 and step 15 px; the carried count, when positive, goes 4 px
        // below the last one.
        var textY = 90;
        foreach (var line in WantedBoardWindow.Wrap(EffectOf(article.Article), 242, 9, _body))
        {
            var label = WantedBoardWindow.MakeLabel(card, "Effect", 9, locked ? Dim : Soft, _body);
            label.Text = line;
            label.SetBounds(12, textY, 242, 17);
            textY += 15;
        }

        if (article.Carried > 0)
        {
            var carried = WantedBoardWindow.MakeLabel(card, "Carried", 9, GreenLight, _body);
            carried.Text = Strings.RubanRouge.Carried.ToString(article.Carried);
            carried.SetBounds(12, textY + 4, 242, 17);
        }

        // The price row is fixed at 170, whatever the length of the text above it.
        var priceRow = 170;
        var coin = new ImagePanel(card, "Coin") { MouseInputEnabled = false, Texture = content.GetTexture(TextureType.Gui, "galvoria_echange_coin.png") };
        coin.SetBounds(12, priceRow + 9, 12, 12);

        var price = Game.EntityPanel.GalvoriaHud.Amount(Math.Max(0L, article.Price));
        var sum = WantedBoardWindow.MakeLabel(card, "Price", 18, Gold, _strong);
        sum.Text = price;
        var sumWidth = WantedBoardWindow.Measure(_strong, 18, price) + 4;
        sum.SetBounds(28, priceRow, sumWidth, 30);

        var unit = WantedBoardWindow.MakeLabel(card, "Unit", 8, Dim, _body);
        unit.Text = Strings.RubanRouge.Unit;
        // The unit label runs from 28 + sumWidth + 2 for 90 − sumWidth − 4, so it always ends at
        // 116, 2 px left of the buy button; a price wider than 86 px leaves it no width.
        unit.SetBounds(28 + sumWidth + 2, priceRow + 4, Math.Max(0, 90 - sumWidth - 4), 24);

        // An article with an empty item id cannot be bought, and says so ahead of any other
        // reason.
        var available = article.ItemId != Guid.Empty;
        // Affordability compares the raw purse with the raw price, without the flooring used for
        // display.
        var affordable = _state.Zeni >= article.Price;
        var buy = new Button(card, "Buy")
        {
            Font = _body,
            FontSize = 10,
            TextAlign = GwenPos.CenterV | GwenPos.CenterH,
            UsesHeadingFace = false,
        };
        buy.SetBounds(118, priceRow, BuyWidth, TabHeight);
        buy.SetStateTexture(ComponentState.Normal, "ruban_cta_136x30.png");
        buy.SetStateTexture(ComponentState.Hovered, "ruban_cta_136x30_hover.png");
        buy.SetStateTexture(ComponentState.Clicked, "ruban_cta_136x30_clicked.png");
        buy.SetStateTexture(ComponentState.Disabled, "ruban_cta_136x30_disabled.png");
        buy.SetTextColor(Night, ComponentState.Normal);
        buy.SetTextColor(Night, ComponentState.Hovered);
        buy.SetTextColor(Night, ComponentState.Clicked);
        buy.SetTextColor(Dim, ComponentState.Disabled);
        // The first reason that holds wins, in the order unavailable, locked, unaffordable; the
        // disabled flag below uses the same three.
        buy.Text = !available
            ? Strings.RubanRouge.Unavailable
            : locked
                ? Strings.RubanRouge.GradeRequired.ToString(GradeName(article.Grade))
                : !affordable
                    ? Strings.RubanRouge.NoZeni
                    : Strings.RubanRouge.Buy;
        buy.IsDisabled = !available || locked || !affordable;
        buy.Clicked += (_, _) =>
        {
            if (buy.IsDisabled)
            {
                return;
            }

            buy.IsDisabled = true;
            // The request names the article kind, not its item id.
            PacketSender.SendBlackMarketBuy(article.Article);
        };

        return card;
    }

    //What the article does, said the way it behaves.
    private static string EffectOf(BlackMarketArticle article) => article switch
    {
        BlackMarketArticle.SmokeBomb => Strings.RubanRouge.SmokeBombEffect,
        BlackMarketArticle.Disguise => Strings.RubanRouge.DisguiseEffect,
        _ => Strings.RubanRouge.JammerEffect,
    };

    /// <summary>
    /// The smoke bomb shows as used up; the others round their seconds to the nearest minute with a
    /// floor of 1: 90 s gives 2, 89 s gives 1, 20 s gives 0 and so 1.
    /// </summary>
    private static string DurationOf(BlackMarketArticle article)
    {
        var karma = Options.Instance.Karma;
        return article switch
        {
            BlackMarketArticle.SmokeBomb => Strings.RubanRouge.UsedUp,
            BlackMarketArticle.Disguise => Strings.RubanRouge.Minutes.ToString(Math.Max(1, (karma.DisguiseSeconds + 30) / 60)),
            _ => Strings.RubanRouge.Minutes.ToString(Math.Max(1, (karma.JammerSeconds + 30) / 60)),
        };
    }

    //The ladder of grades - the rung you stand on is marked, and each row names
    //what it opens and the title it gives.
    private void BuildGrades()
    {
        var content = GameContentManager.Current;
        var grades = KarmaOptions.ParseList(Options.Instance.Karma.RibbonGradeThresholds);
        var current = Grade;
        var y = 0;
        // One row per parsed threshold, so the options set how many rows appear, while any grade
        // past 4 shares grade 5's name and opening.
        for (var grade = 0; grade < grades.Length; grade++)
        {
            // Rows below the player's grade use the done texture, the player's own the current one
            // and the rest the future one; only future rows are dimmed.
            var state = grade < current ? "fait" : grade == current ? "actuel" : "futur";
            var locked = grade > current;

            var row = new ImagePanel(_list, $"Grade_{grade}")
            {
                MouseInputEnabled = false,
                Texture = content.GetTexture(TextureType.Gui, $"ruban_grade_ligne_{state}.png"),
            };
            row.SetBounds(0, y, GradeRowWidth, GradeRowHeight);
            _items.Add(row);

            var name = GradeName(grade).ToUpperInvariant();
            var label = WantedBoardWindow.MakeLabel(row, "Name", 15, locked ? Dim : grade == current ? Salmon : White, _strong);
            label.Text = name;
            label.SetBounds(16, 0, 170, GradeRowHeight);

            if (grade == current)
            {
                // The "you" chip starts 10 px after the measured name, itself 16 px in from the
                // row's left.
                var nameWidth = 16 + WantedBoardWindow.Measure(_strong, 15, name) + 10;
                var chip = new ImagePanel(row, "You")
                {
                    MouseInputEnabled = false,
                    Texture = content.GetTexture(TextureType.Gui, "ruban_toi.png"),
                };
                chip.SetBounds(nameWidth, 15, 34, 16);
                var text = WantedBoardWindow.MakeLabel(chip, "YouText", 8, Night, _body);
                text.Text = Strings.RubanRouge.You.ToString();
                text.TextAlign = GwenPos.CenterV | GwenPos.CenterH;
                text.SetBounds(0, 0, 34, 16);
            }

            var threshold = WantedBoardWindow.MakeLabel(row, "Threshold", 14, locked ? Dim : Soft, _strong);
            // The threshold is right-aligned in a 64 px column ending at x 296.
            threshold.Text = Game.EntityPanel.GalvoriaHud.Amount(grades[grade]);
            threshold.TextAlign = GwenPos.CenterV | GwenPos.Right;
            threshold.SetBounds(232, 0, 64, GradeRowHeight);

            //A grade with no title shows only what it opens.
            var title = WantedBoardWindow.TitleNameOf(GradeTitles.RibbonTitle(grade));
            var opens = WantedBoardWindow.MakeLabel(row, "Opens", 10, locked ? Dim : Soft, _body);
            opens.Text = GradeOpens(grade);
            // With a title the opening takes the top 22 px and the title the line at 24; without,
            // the opening is centred over the whole 46 px row.
            opens.SetBounds(318, title.Length > 0 ? 3 : 0, 478, title.Length > 0 ? 22 : GradeRowHeight);
            if (title.Length > 0)
            {
                var titleLabel = WantedBoardWindow.MakeLabel(row, "Title", 9, locked ? Dim : Gold, _body);
                titleLabel.Text = Strings.WantedBoard.GradeTitle.ToString(title);
                titleLabel.SetBounds(318, 24, 478, 18);
            }

            // Rows step 52 px, the row height plus a 6 px gap.
            y += GradeRowHeight + 6;
        }

        // The note follows the last row 4 px further down, so it moves with the number of grades.
        y += 4;
        var note = WantedBoardWindow.MakeLabel(_list, "GradesNote", 10, Dim, _body);
        note.Text = Strings.RubanRouge.GradesNote;
        note.SetBounds(0, y, GradeRowWidth, 20);
        _items.Add(note);
    }

    private void BuildRules()
    {
        var karma = Options.Instance.Karma;
        // Two 405 px blocks and the 12 px gap make 822, the width of a content row.
        var blockWidth = 405;

        //Four blocks - two columns - so the rules read at a glance. Both columns
        //hold two blocks, so rows pair up.
        var y = 0;
        // The first row's height moves y down; the second row's return is discarded because
        // nothing is placed below it.
        y += RulesRow(
            y,
            blockWidth,
            ("rouge", RibbonRed, Strings.RubanRouge.RulesContracts.ToString(), [
                Strings.RubanRouge.RuleOutlaws.ToString(),
                Strings.RubanRouge.RuleDaily.ToString(Math.Max(1, karma.RibbonMaxContracts), Math.Max(1, karma.RibbonContractsPerDay)),
                Strings.RubanRouge.RuleSabotage.ToString(),
                Strings.RubanRouge.RuleSmuggling.ToString(),
                Strings.RubanRouge.RuleHero.ToString(Math.Max(0, karma.RibbonHeroLevelGap)),
            ]),
            ("or", Gold, Strings.RubanRouge.RulesPay.ToString(), [
                Strings.RubanRouge.RuleZeniOnly.ToString(),
                Strings.RubanRouge.RuleMore.ToString(),
                Strings.RubanRouge.RuleShare.ToString(),
                Strings.RubanRouge.RuleSpend.ToString(),
            ])
        );

        _ = RulesRow(
            y,
            blockWidth,
            ("bleu", PoliceBlue, Strings.RubanRouge.RulesCaught.ToString(), [
                Strings.RubanRouge.RuleHunted.ToString(),
                Strings.RubanRouge.RuleArrested.ToString(Math.Max(0, karma.RibbonArrestReputationLoss)),
                Strings.RubanRouge.RuleSeized.ToString(),
            ]),
            ("ki", Ki, Strings.RubanRouge.RulesGrades.ToString(), [
                Strings.RubanRouge.RuleRise.ToString(),
                Strings.RubanRouge.RuleGradeGives.ToString(),
            ])
        );
    }

    //Two blocks side by side, as tall as the taller of them so the pair lines up.
    private int RulesRow(int y, int width, (string Key, Color Color, string Title, string[] Rules) left, (string Key, Color Color, string Title, string[] Rules) right)
    {
        // Each side's height comes from its own wrapped rules, and both blocks take the taller.
        var height = Math.Max(BlockHeight(width, left.Rules), BlockHeight(width, right.Rules));
        RuleBlock(0, y, width, left.Key, left.Color, left.Title, left.Rules, height);
        RuleBlock(width + CardGap, y, width, right.Key, right.Color, right.Title, right.Rules, height);

        // Returns the height plus the gap, so the next row starts clear of this one.
        return height + CardGap;
    }

    /// <summary>
    /// 40 for the heading, then each rule's wrapped lines at 16 px plus 6, then 4: two rules of one
    /// and two lines give 40 + 22 + 38 + 4 = 104. The wrap width matches RuleBlock's 28 px indent
    /// and 14 px right margin.
    /// </summary>
    private int BlockHeight(int width, string[] rules) => 40 + rules.Sum(rule => WantedBoardWindow.Wrap(rule, width - 28 - 14, 10, _body).Count * 16 + 6) + 4;

    private void RuleBlock(int x, int y, int width, string key, Color color, string title, string[] rules, int height)
    {
        var content = GameContentManager.Current;

        var block = new ImagePanel(_list, $"Rules_{key}")
        {
            MouseInputEnabled = false,
            Texture = content.GetTexture(TextureType.Gui, $"panneau_bloc_{key}.png"),
            TextureNinePatchMargin = new Margin(8),
        };
        // The block is never shorter than its own rules need, even if handed a smaller height;
        // from RulesRow it is already at least that.
        block.SetBounds(x, y, width, Math.Max(height, BlockHeight(width, rules)));
        _items.Add(block);

        var heading = WantedBoardWindow.MakeLabel(block, "Title", 14, color, _strong);
        heading.Text = title.ToUpperInvariant();
        heading.SetBounds(14, 8, width - 28, 24);

        // Rules start at 38; each bullet sits 5 px below its rule's first line, lines step 16 px
        // and each rule ends with 6 more, the same steps BlockHeight counts.
        var ruleY = 38;
        foreach (var rule in rules)
        {
            var bullet = new ImagePanel(block, "Diamond")
            {
                MouseInputEnabled = false,
                Texture = content.GetTexture(TextureType.Gui, $"panneau_losange_{key}.png"),
            };
            bullet.SetBounds(14, ruleY + 5, 7, 7);

            foreach (var line in WantedBoardWindow.Wrap(rule, width - 28 - 14, 10, _body))
            {
                var label = WantedBoardWindow.MakeLabel(block, "Rule", 10, Soft, _body);
                label.Text = line;
                label.SetBounds(28, ruleY - 1, width - 28 - 14, 18);
                ruleY += 16;
            }

            ruleY += 6;
        }
    }

    /// <summary>
    /// Converts a y measured from the top of the window art by subtracting the title bar height
    /// last laid out: with a 24 px bar the tabs at 76 go to 52.
    /// </summary>
    private int FrameY(int windowY) => windowY - _laidOutTitleBarHeight;

    private void Layout()
    {
        // Recorded first, so Think can spot a later change and every FrameY below uses this
        // height.
        _laidOutTitleBarHeight = TitleBarBounds.Height;

        _title.SetSize(420, 36);
        _title.SetPosition(Margin, FrameY(12));
        _subtitle.SetSize(420, 20);
        _subtitle.SetPosition(26, FrameY(52));

        //The close button's 24px slot in the top-right corner.
        _close.SetSize(24, 24);
        _close.SetPosition(836, FrameY(14));

        //The standing grade in the header: its name, the reputation toward the
        //next grade, the gauge below it and what the next grade is.
        _gradeChip.SetSize(220, 58);
        _gradeChip.SetPosition(604, FrameY(12));
        // The name takes 120 px from x 12 and the reputation is right-aligned in the 88 px from
        // 120, ending at 208, the same right edge as the 196 px track.
        _gradeName.SetBounds(12, 4, ContentY, 22);
        _gradeReputation.SetBounds(ContentY, 4, 88, 22);
        _gradeTrack.SetBounds(12, 28, 196, 4);
        // Only positioned here; RefreshHeader sets its width from the reputation ratio.
        _gradeFill.SetPosition(12, 28);
        _gradeNext.SetBounds(12, 34, 196, 18);

        for (var i = 0; i < _tabs.Length; i++)
        {
            // Tabs step 166 px from 24: 24, 190, 356 and 522, the last ending at 682.
            _tabs[i].SetPosition(Margin + i * (TabWidth + TabGap), FrameY(TabsY));
        }

        // The list runs from 24 to 856; content rows placed in it are at most 822 wide.
        _list.SetSize(832, ContentHeight);
        _list.SetPosition(Margin, FrameY(ContentY));

        _footerLeft.SetSize(300, 22);
        _footerLeft.SetPosition(Margin, FrameY(FooterY));

        _footerBounty.SetSize(522, 22);
        // The bounty runs from 334 to 856, right-aligned to the same edge as the list.
        _footerBounty.SetPosition(334, FrameY(FooterY));
    }

    /// <summary>
    /// The members' order is the tab buttons' order from left to right and their index in _tabs.
    /// </summary>
    private enum Tab
    {
        Contracts,
        Market,
        Grades,
        Rules,
    }

}
