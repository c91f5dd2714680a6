/*
 * Shows a window where the player picks one entry from a paged list of wanted people and asks the
 * server to locate that person, which spends a radar. The static Open method creates the window
 * and closes any earlier one first, so only one is tracked in _open. Locate puts the nested
 * RadarScope into Searching and sends the request. The reply comes in through ShowResult and is
 * stored in _pending. Think applies it once the dial has turned for SearchMs, or returns to idle
 * after SearchGiveUpMs. BuildRows, Layout and Refresh rebuild, place and update the controls after
 * every state change, and RadarScope draws the dial each frame from its State and Since.
 */
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Localization;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The tracking radar: pick a wanted person, spend one radar, and it says
/// whether that person could be located.
/// </summary>
public sealed class TrackingRadarWindow : WindowControl
{
    /// <summary>
    /// Idle is used when no search is running. Searching lasts from Locate until a reply is applied
    /// or the search is given up. Found and Jammed are set only by Apply. Choose and Locate refuse
    /// to act while the state is Searching.
    /// </summary>
    private enum ScopeState
    {
        Idle,
        Searching,
        Found,
        Jammed,
    }

    // One wide dial on the left, the list of wanted people to the right.
    private const int WindowWidth = 620;
    private const int WindowHeight = 372;
    /// <summary>
    /// These coordinates are measured in the whole window, title bar included; Layout passes each
    /// one through FrameY before placing a control.
    /// </summary>
    private const int ScopeX = 30;
    private const int ScopeY = 90;
    private const int ScopeSize = 220;
    private const int ListX = 280;
    private const int ListY = 112;
    private const int RowWidth = 316;
    private const int RowHeight = 44;
    /// <summary>
    /// Each row is 44 px high and the step between rows is 48, which leaves a 4 px gap. With ListY
    /// 112, four rows start at 112, 160, 208 and 256.
    /// </summary>
    private const int RowStep = 48;
    /// <summary>
    /// The page count is ceil(entries / 4), so 9 entries make 3 pages: 0 to 3, 4 to 7, and 8.
    /// </summary>
    private const int RowsPerPage = 4;

    /// <summary>
    /// Both delays are measured from _scope.Since. A reply is shown no sooner than 1600 ms after
    /// the search starts, and if none has arrived by 6000 ms the dial stops.
    /// </summary>
    private const long SearchMs = 1600L;
    private const long SearchGiveUpMs = 6000L;

    private static readonly Color White = new(255, 242, 242, 242);
    private static readonly Color Muted = new(255, 176, 186, 206);
    private static readonly Color Dim = new(255, 138, 150, 176);
    private static readonly Color Night = new(255, 11, 14, 23);
    private static readonly Color OrangeLight = new(255, 255, 172, 82);
    private static readonly Color Gold = new(255, 255, 208, 106);
    private static readonly Color Alert = new(255, 255, 154, 134);
    private static readonly Color Green = new(255, 78, 200, 120);
    private static readonly Color GreenLight = new(255, 140, 235, 170);
    private static readonly Color CriminalRed = new(255, 232, 64, 64);
    private static readonly Color AbsentTint = new(210, 150, 156, 168);

    /// <summary>
    /// Holds the single window that Open created. It is cleared by CloseRadar and Dispose, but only
    /// while it still refers to that same window.
    /// </summary>
    private static TrackingRadarWindow _open;

    private readonly IFont _body;
    private readonly IFont _strong;

    /// <summary>
    /// MarkOffline changes these packet objects in place, and rows and the selection match entries
    /// by reference.
    /// </summary>
    private readonly TrackingRadarEntryPacket[] _entries;
    private readonly Label _title;
    private readonly Button _close;
    private readonly Label _stock;
    private readonly RadarScope _scope;
    private readonly ImagePanel _jamBand;
    private readonly Label _jamText;
    private readonly Label _line1;
    private readonly Label _line2;
    private readonly Label _caption;
    private readonly Label _empty;
    private readonly Button _pageUp;
    private readonly Button _pageDown;
    private readonly Button _locate;

    private readonly List<Button> _rows = [];

    private int _radars;
    private int _page;
    /// <summary>
    /// Holds the selected entry, or null when the list is empty.
    /// </summary>
    private TrackingRadarEntryPacket _chosen;
    /// <summary>
    /// Holds a server reply until the dial has turned long enough. Locate, Choose and the give-up
    /// path all clear it so that an old reply is not applied to a later selection.
    /// </summary>
    private (Guid Target, TrackingRadarResult Result, string Map, int Radars)? _pending;
    /// <summary>
    /// Set once by CloseRadar. After that, repeated closes do nothing and both Current and Think
    /// ignore the window.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// Stays at -1 until the constructor's call to Layout records the real title bar height.
    /// </summary>
    private int _laidOutTitleBarHeight = -1;

    private TrackingRadarWindow(TrackingRadarEntryPacket[] entries, int radars) : base(
        Interface.CurrentInterface.Root, string.Empty, true, nameof(TrackingRadarWindow)
    )
    {
        _entries = entries;
        _radars = radars;
        // Prefers the first online entry, falls back to the first entry, and gives null when the
        // array is empty.
        _chosen = entries.FirstOrDefault(entry => entry.Online) ?? entries.FirstOrDefault();

        var contentManager = GameContentManager.Current;
        _body = contentManager.GetFont("chakrapetch");
        _strong = contentManager.GetFont("rajdhanibold");
        IFont display = contentManager.GetFont("refuel");

        // Registered as input-blocking. Both CloseRadar and Dispose remove it again.
        Interface.InputBlockingComponents.Add(this);
        DeleteOnClose = true;
        DisableResizing();
        // The built-in close is turned off. The custom _close button goes through CloseRadar so
        // that _open and the input-blocking list are cleaned up.
        IsClosable = false;
        Titlebar.ShouldDrawBackground = false;
        TitleLabel.IsHidden = true;
        SetSize(WindowWidth, WindowHeight);

        IGameTexture frame = contentManager.GetTexture(TextureType.Gui, "galvoria_radar.png");
        SetImage(frame, "galvoria_radar.png", ControlState.Active);
        SetImage(frame, "galvoria_radar.png", ControlState.Inactive);

        _title = MakeLabel(this, "Title", 18, White, display);
        _title.Text = Strings.TrackingRadar.Title.ToString().ToUpperInvariant();
        WindowTitle.Apply(_title);

        _close = new Button(this, "Close", true);

        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Active, "galvoria_close_clicked.png");
        _close.Clicked += (_, _) => CloseRadar();

        _stock = MakeLabel(this, "Stock", 10, Muted, _body);
        _scope = new RadarScope(this, "Scope");

        // The jam band and its text are created hidden by Refresh and appear only while the scope
        // is Jammed.
        _jamBand = new ImagePanel(this, "JamBand")
        {
            MouseInputEnabled = false,
            Texture = contentManager.GetTexture(TextureType.Gui, "radar_bandeau.png"),
        };

        _jamText = MakeLabel(this, "JamText", 12, Alert, _body);
        _jamText.TextAlign = Pos.Center;
        _jamText.Text = Strings.TrackingRadar.JammedScreen;
        _line1 = MakeLabel(this, "Line1", 11, White, _body);
        _line1.TextAlign = Pos.Center;
        _line2 = MakeLabel(this, "Line2", 10, Muted, _body);
        _line2.TextAlign = Pos.Center;

        _caption = MakeLabel(this, "Caption", 10, Muted, _body);
        _caption.Text = Strings.TrackingRadar.Wanted.ToString().ToUpperInvariant();
        _empty = MakeLabel(this, "Empty", 11, Dim, _body);
        _empty.TextAlign = Pos.Center;
        _empty.Text = Strings.TrackingRadar.NoneWanted;

        _pageUp = MakePageButton("PageUp", "radar_page_haut");
        _pageUp.Clicked += (_, _) => TurnPage(-1);
        _pageDown = MakePageButton("PageDown", "radar_page_bas");
        _pageDown.Clicked += (_, _) => TurnPage(1);

        _locate = new Button(this, "Locate", false)
        {
            Font = _body,
            FontSize = 11,
            TextAlign = Pos.Center,
            UsesHeadingFace = false,
        };

        _locate.SetStateTexture(ComponentState.Normal, "galvoria_cta_244x34.png");
        _locate.SetStateTexture(ComponentState.Hovered, "galvoria_cta_244x34_hover.png");
        _locate.SetStateTexture(ComponentState.Active, "galvoria_cta_244x34_clicked.png");
        _locate.SetStateTexture(ComponentState.Disabled, "galvoria_cta_244x34_disabled.png");
        _locate.SetTextColor(Night, ComponentState.Normal);
        _locate.SetTextColor(Night, ComponentState.Hovered);
        _locate.SetTextColor(Night, ComponentState.Active);
        _locate.SetTextColor(Dim, ComponentState.Disabled);
        _locate.SetSize(244, 34);
        _locate.Clicked += (_, _) => Locate();

        if (_chosen is not null)
        {
            // Opens on the page that holds the chosen entry; index 5 gives page 1. Math.Max turns
            // an IndexOf of -1 into page 0.
            _page = Math.Max(0, Array.IndexOf(_entries, _chosen)) / RowsPerPage;
        }

        // BuildRows has to run before Layout so the rows exist to be placed. ShowIdle and Refresh
        // then fill in the status lines and button states.
        BuildRows();
        Layout();
        // Centres the window on the root control, clamping to 0 when the root is smaller than 620
        // by 372.
        SetPosition(
            Math.Max(0, (Interface.CurrentInterface.Root.Width - WindowWidth) / 2),
            Math.Max(0, (Interface.CurrentInterface.Root.Height - WindowHeight) / 2)
        );

        ShowIdle();
        Refresh();
        Show();
        BringToFront();
    }

    public static TrackingRadarWindow Current
    {
        get
        {
            var window = _open;

            // Returns null for a window that is hidden or finished, so callers only ever get a
            // live window.
            return window is not null && !window.IsHidden && !window._finished ? window : null;
        }
    }

    public static void Open(TrackingRadarEntryPacket[] entries, int radars)
    {
        // Closing the old window sets _open to null before the new window replaces it.
        _open?.CloseRadar();

        _open = new TrackingRadarWindow(entries, radars);
    }

    /// <summary>
    /// The server's answer. It is held until the search dial has turned.
    /// </summary>
    public void ShowResult(Guid target, TrackingRadarResult result, string map, int radars)
    {
        // A new reply replaces any earlier one rather than queueing behind it. Think applies it
        // only while the scope is Searching; otherwise it waits until the next Locate or Choose
        // clears it. A null map becomes an empty string.
        _pending = (target, result, map ?? string.Empty, radars);
    }

    public void CloseRadar()
    {
        // Makes closing idempotent, because the close button, Open and outside callers can all
        // reach this method.
        if (_finished)
        {
            return;
        }

        _finished = true;

        if (ReferenceEquals(_open, this))
        {
            _open = null;
        }

        Interface.InputBlockingComponents.Remove(this);
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        // Repeats the cleanup from CloseRadar so that a window disposed without going through it
        // does not stay input-blocking or stay referenced by _open.
        Interface.InputBlockingComponents.Remove(this);

        if (ReferenceEquals(_open, this))
        {
            _open = null;
        }

        base.Dispose(disposing);
    }

    public override void Think()
    {
        base.Think();

        if (_finished || IsHidden)
        {
            return;
        }

        // Every control position depends on the title bar height through FrameY, so any change in
        // that height calls for a new layout.
        if (TitleBarBounds.Height != _laidOutTitleBarHeight)
        {
            Layout();
        }

        if (_scope.State != ScopeState.Searching)
        {
            return;
        }

        // Time since the scope entered Searching; RadarScope.Set stamps Since.
        var elapsed = Timing.Global.Milliseconds - _scope.Since;

        // A reply that arrives at 300 ms waits until 1600 ms; one that arrives at 2000 ms is
        // applied on that frame. Because 6000 is greater than 1600, the give-up branch runs only
        // when no reply is waiting.
        if (_pending is { } pending && elapsed >= SearchMs)
        {
            _pending = null;
            Apply(pending.Target, pending.Result, pending.Map, pending.Radars);
        }
        else if (elapsed >= SearchGiveUpMs)
        {
            // No answer came back: stop the dial rather than spin it forever.
            _pending = null;
            ShowIdle();
            Refresh();
        }
    }

    private void Locate()
    {
        // These are the same conditions that keep the button enabled in Refresh. Checking them
        // here as well blocks a second request while one is running.
        if (_chosen is not { Online: true } || _radars <= 0 || _scope.State == ScopeState.Searching)
        {
            return;
        }

        // Clears any leftover reply so that only the answer to this request is shown.
        _pending = null;
        _scope.Set(ScopeState.Searching, _chosen.Id);
        SetLines(Strings.TrackingRadar.SearchingSignal, string.Empty, White);
        Refresh();

        // The radar count is not lowered here. Apply takes the new count from the server's reply.
        PacketSender.SendTrackingRadarLocate(_chosen.Id);
    }

    private void Apply(Guid target, TrackingRadarResult result, string map, int radars)
    {
        // Every kind of result carries the server's radar count, and that count replaces the local
        // one.
        _radars = radars;
        // The name is looked up by Id and is empty if the target is no longer in the list.
        var name = _entries.FirstOrDefault(entry => entry.Id == target)?.Name ?? string.Empty;

        switch (result)
        {
            case TrackingRadarResult.Found:
                _scope.Set(ScopeState.Found, target);
                SetLines(
                    Strings.TrackingRadar.Found.ToString(name, map),
                    Strings.TrackingRadar.Used,
                    Gold
                );
                break;

            case TrackingRadarResult.Jammed:
                _scope.Set(ScopeState.Jammed, target);
                SetLines(
                    Strings.TrackingRadar.Jammed,
                    Strings.TrackingRadar.Kept,
                    Alert
                );
                break;

            case TrackingRadarResult.TargetOffline:
                // Rebuilds the target's row as offline with zero minutes, so its presence text
                // reads as offline for 0 min.
                MarkOffline(target);
                _scope.Set(ScopeState.Idle, Guid.Empty);
                SetLines(
                    Strings.TrackingRadar.WentOffline.ToString(name),
                    Strings.TrackingRadar.Kept,
                    White
                );
                break;

            case TrackingRadarResult.TargetNotWanted:
                _scope.Set(ScopeState.Idle, Guid.Empty);
                SetLines(Strings.TrackingRadar.NotWanted.ToString(name), Strings.TrackingRadar.Kept, White);
                break;

            case TrackingRadarResult.NotAllowed:
                _scope.Set(ScopeState.Idle, Guid.Empty);
                SetLines(Strings.TrackingRadar.NotAllowed, string.Empty, Alert);
                break;

            default:
                // Any result value not listed above is shown as having no radar.
                _scope.Set(ScopeState.Idle, Guid.Empty);
                SetLines(Strings.TrackingRadar.NoRadar, string.Empty, Alert);
                break;
        }

        Refresh();
    }

    /// <summary>
    /// Row contents are fixed when the rows are built, so after the packet entry changes in place
    /// the rows are rebuilt and placed again. An unknown target changes nothing.
    /// </summary>
    private void MarkOffline(Guid target)
    {
        var entry = _entries.FirstOrDefault(candidate => candidate.Id == target);

        if (entry is null)
        {
            return;
        }

        entry.Online = false;
        entry.OfflineMinutes = 0;

        BuildRows();
        Layout();
    }

    /// <summary>
    /// Chooses the idle message in this order of priority: no selection, target offline, no radars
    /// left, and finally ready to locate.
    /// </summary>
    private void ShowIdle()
    {
        _scope.Set(ScopeState.Idle, Guid.Empty);

        if (_chosen is null)
        {
            SetLines(Strings.TrackingRadar.NoneWanted, string.Empty, White);
        }
        else if (!_chosen.Online)
        {
            SetLines(
                Strings.TrackingRadar.TargetOffline.ToString(_chosen.Name),
                Strings.TrackingRadar.Kept,
                White
            );
        }
        else if (_radars <= 0)
        {
            SetLines(Strings.TrackingRadar.NoRadar, string.Empty, Alert);
        }
        else
        {
            SetLines(Strings.TrackingRadar.Target.ToString(_chosen.Name), Strings.TrackingRadar.Warned, White);
        }
    }

    /// <summary>
    /// Only the first line's colour changes here; the second line keeps the Muted colour it was
    /// created with.
    /// </summary>
    private void SetLines(string first, string second, Color color)
    {
        _line1.Text = first;
        _line1.SetTextColor(color, ComponentState.Normal);
        _line2.Text = second;
    }

    private void Refresh()
    {
        // The singular string is used only when exactly one radar is left; 0 and 2 or more both
        // use the formatted Stock string.
        _stock.Text = _radars == 1
            ? (string)Strings.TrackingRadar.StockOne
            : Strings.TrackingRadar.Stock.ToString(_radars);

        var searching = _scope.State == ScopeState.Searching;
        var locatable = _chosen is { Online: true };

        // The button reads Searching during a search. It reads Locate when the target can be
        // located or nothing is selected, and Offline when the selected person is offline.
        _locate.Text = searching
            ? Strings.TrackingRadar.Searching
            : locatable || _chosen is null
                ? Strings.TrackingRadar.Locate
                : Strings.TrackingRadar.Offline;
        _locate.IsDisabled = searching || !locatable || _radars <= 0;

        // The page count is ceil(length / 4) with a minimum of 1: 0 or 4 entries give 1 page, and
        // 5 entries give 2 pages.
        var pages = Math.Max(1, (_entries.Length + RowsPerPage - 1) / RowsPerPage);
        // Both paging buttons are hidden when everything fits on one page.
        _pageUp.IsHidden = pages <= 1;
        _pageDown.IsHidden = pages <= 1;
        _pageUp.IsDisabled = _page <= 0;
        _pageDown.IsDisabled = _page >= pages - 1;

        var jammed = _scope.State == ScopeState.Jammed;
        _jamBand.IsHidden = !jammed;
        _jamText.IsHidden = !jammed;
        // The empty-list message is shown only when the packet carried no entries.
        _empty.IsHidden = _entries.Length != 0;
    }

    private void TurnPage(int delta)
    {
        var pages = Math.Max(1, (_entries.Length + RowsPerPage - 1) / RowsPerPage);
        // Clamping keeps the page in range. Pressing down on the last of 3 pages gives 2 again, so
        // the early return skips a needless rebuild.
        var next = Math.Clamp(_page + delta, 0, pages - 1);

        if (next == _page)
        {
            return;
        }

        _page = next;
        BuildRows();
        Layout();
        Refresh();
    }

    private void Choose(TrackingRadarEntryPacket entry)
    {
        // Selection is locked during a search, and clicking the row that is already selected does
        // nothing.
        if (_scope.State == ScopeState.Searching || ReferenceEquals(entry, _chosen))
        {
            return;
        }

        _chosen = entry;
        _pending = null;

        // Rows are rebuilt because the chosen row uses a different texture.
        BuildRows();
        Layout();
        ShowIdle();
        Refresh();
    }

    private void BuildRows()
    {
        // Old row buttons are removed from the window before new ones are made, so rows never pile
        // up.
        foreach (var row in _rows)
        {
            row.Parent?.RemoveChild(row, true);
        }

        _rows.Clear();

        // Takes only the current page's entries; page 1 covers indexes 4 to 7.
        foreach (var entry in _entries.Skip(_page * RowsPerPage).Take(RowsPerPage))
        {
            var chosen = ReferenceEquals(entry, _chosen);
            var row = new Button(this, "Row", true);

            var rowTexture = chosen ? "radar_ligne_choisie.png" : "radar_ligne.png";
            row.SetStateTexture(ComponentState.Normal, rowTexture);
            // The chosen row keeps its own texture when hovered instead of showing the hover
            // texture.
            row.SetStateTexture(ComponentState.Hovered, chosen ? rowTexture : "radar_ligne_survol.png");
            row.SetStateTexture(ComponentState.Active, rowTexture);
            row.SetSize(RowWidth, RowHeight);
            // Each lambda captures the entry from its own loop pass, so each row selects its own
            // entry.
            row.Clicked += (_, _) => Choose(entry);

            var online = entry.Online;

            var avatar = new HexPortrait(row, "Portrait", 18)
            {
                Accent = online ? CriminalRed : Dim,
                SpriteTint = online ? new Color(255, 255, 255, 255) : AbsentTint,
                Sprite = entry.Sprite,
                Face = entry.Face,
                MouseInputEnabled = false,
            };
            avatar.SetPosition(8, 4);

            var name = MakeLabel(row, "Name", 12, White, _body);
            name.Text = entry.Name;
            name.SetSize(170, 22);
            name.SetPosition(58, 2);

            var level = MakeLabel(row, "Level", 9, Dim, _body);
            level.Text = Strings.TrackingRadar.Level.ToString(entry.Level);
            level.SetSize(70, 18);
            level.SetPosition(58, 23);

            var pastille = new ImagePanel(row, "Status")
            {
                MouseInputEnabled = false,
                Texture = GameContentManager.Current.GetTexture(TextureType.Gui, "galvoria_amis_pastille.png"),
                RenderColor = online ? Green : Dim,
            };
            pastille.SetSize(8, 8);
            pastille.SetPosition(130, 28);

            var presence = MakeLabel(row, "Presence", 9, online ? GreenLight : Dim, _body);
            // A negative OfflineMinutes value shows the plain Offline text without a duration.
            presence.Text = online
                ? Strings.TrackingRadar.Online
                : entry.OfflineMinutes >= 0
                    ? (LocalizedString)Strings.TrackingRadar.OfflineSince.ToString(Elapsed(entry.OfflineMinutes))
                    : Strings.TrackingRadar.Offline;
            presence.SetSize(150, 18);
            presence.SetPosition(142, 23);

            var bounty = MakeLabel(row, "Bounty", 13, Gold, _strong);
            bounty.Text = $"{GalvoriaHud.Amount(entry.Bounty)} Z";
            bounty.TextAlign = Pos.Right | Pos.CenterV;
            bounty.SetSize(110, RowHeight);
            bounty.SetPosition(194, 0);

            _rows.Add(row);
        }
    }

    /// <summary>
    /// Uses integer division: 45 gives "45 min", 90 gives "1 h", 2879 gives "47 h", and 2880 gives
    /// "2 j". Hours are shown below 48 hours.
    /// </summary>
    private static string Elapsed(int minutes)
    {
        if (minutes < 60)
        {
            return $"{minutes} min";
        }

        return minutes < 2880 ? $"{minutes / 60} h" : $"{minutes / 1440} j";
    }

    // Window children are placed relative to the title bar's height at the
    // last layout; Think() lays out again whenever that height changes.
    private int FrameY(int windowY) => windowY - _laidOutTitleBarHeight;

    private void Layout()
    {
        // This value has to be recorded first, because every FrameY call below subtracts it. With
        // a 30 px title bar, the title's window y of 9 becomes -21.
        _laidOutTitleBarHeight = TitleBarBounds.Height;

        _title.SetSize(520, 34);
        _title.SetPosition(24, FrameY(9));

        _close.SetSize(24, 24);
        _close.SetPosition(576, FrameY(14));

        _stock.SetSize(360, 20);
        _stock.SetPosition(24, FrameY(48));

        _scope.SetSize(ScopeSize, ScopeSize);
        _scope.SetPosition(ScopeX, FrameY(ScopeY));

        _jamBand.SetSize(190, 38);
        _jamBand.SetPosition(45, FrameY(181));
        _jamText.SetSize(190, 38);
        _jamText.SetPosition(45, FrameY(181));

        _line1.SetSize(252, 20);
        _line1.SetPosition(14, FrameY(316));
        _line2.SetSize(252, 18);
        _line2.SetPosition(14, FrameY(336));

        _caption.SetSize(ScopeSize, 20);
        _caption.SetPosition(ListX, FrameY(88));
        _pageUp.SetPosition(546, FrameY(88));
        _pageDown.SetPosition(572, FrameY(88));

        _empty.SetSize(RowWidth, RowHeight);
        _empty.SetPosition(ListX, FrameY(ListY));

        for (var index = 0; index < _rows.Count; index++)
        {
            // Row buttons are placed in the order BuildRows created them, which is the order of
            // entries on the page.
            _rows[index].SetPosition(ListX, FrameY(ListY + index * RowStep));
        }

        _locate.SetPosition(352, FrameY(316));
    }

    /// <summary>
    /// Labels keep a fixed size and ignore the mouse, so clicks pass through to the row button
    /// beneath them. Callers change the alignment where they need to.
    /// </summary>
    private static Label MakeLabel(Base parent, string name, int size, Color color, IFont font)
    {
        var label = new Label(parent, name)
        {
            Font = font,
            FontSize = size,
            AutoSizeToContents = false,
            MouseInputEnabled = false,
            TextAlign = Pos.Left | Pos.CenterV,
        };

        label.SetTextColor(color, ComponentState.Normal);

        return label;
    }

    /// <summary>
    /// The hovered and pressed states share the "_survol" texture, and the disabled state reuses
    /// the normal one.
    /// </summary>
    private Button MakePageButton(string name, string key)
    {
        var button = new Button(this, name, true);

        button.SetStateTexture(ComponentState.Normal, key + ".png");
        button.SetStateTexture(ComponentState.Hovered, key + "_survol.png");
        button.SetStateTexture(ComponentState.Active, key + "_survol.png");
        button.SetStateTexture(ComponentState.Disabled, key + ".png");
        button.SetSize(24, 20);

        return button;
    }

    /// <summary>
    /// The scope: a dark screen with a turning wedge, snow when jammed and a
    /// pulsing mark on a find.
    /// </summary>
    private sealed class RadarScope : Base
    {
        private static readonly Color White = new(255, 255, 255, 255);

        private Guid _target;

        public RadarScope(Base parent, string name) : base(parent, name)
        {
            MouseInputEnabled = false;
        }

        public ScopeState State { get; private set; }

        public long Since { get; private set; }

        /// <summary>
        /// Every call restarts Since. The search timeout in Think and the pulse of a Found mark
        /// both count from the most recent change.
        /// </summary>
        public void Set(ScopeState state, Guid target)
        {
            State = state;
            _target = target;
            Since = Timing.Global.Milliseconds;
        }

        protected override bool ShouldClip => false;

        protected override void Render(Framework.Gwen.Skin.Base skin)
        {
            base.Render(skin);

            var renderer = skin.Renderer;
            var now = Timing.Global.Milliseconds;
            // Width serves as both sides of the square, since Layout sizes the scope at 220 by
            // 220; the centre is then 110.
            var size = Width;
            var center = size / 2;

            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("radar_ecran.png"), 0, 0, size, size, White);

            // The sweep is drawn only when the renderer supports rotated textures and the sweep
            // texture loads.
            if (renderer is Framework.Gwen.Renderer.IntersectRenderer intersect
                && GalvoriaHud.Texture("radar_balayage.png") is { } sweep)
            {
                // One turn takes 700 ms while searching and 2600 ms otherwise. For example, now
                // 1050 with period 700 gives 350 × 360 / 700 = 180 degrees.
                var period = State == ScopeState.Searching ? 700L : 2600L;

                intersect.DrawColor = White;
                intersect.DrawTextureRotated(sweep, 0, 0, size, size, now % period * 360f / period);
            }

            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("radar_centre.png"), center - 6, center - 6, 12, 12, White);

            if (State == ScopeState.Jammed)
            {
                // Three frames of snow, cycled over the dial.
                var grain = now / 90 % 3;

                GalvoriaHud.Draw(
                    renderer, GalvoriaHud.Texture($"radar_grain_{grain}.png"),
                    0, 0, size, size, White
                );
            }

            if (State != ScopeState.Found)
            {
                return;
            }

            // The mark's position comes from the target's hash, with the sign bit masked off so
            // the value is not negative; within a process the same target always lands on the same
            // spot. For seed 1000, the angle is 1000 % 360 = 280 degrees and the distance is 0.35
            // + (2 % 45) / 100 = 0.37. That gives a radius of 98 × 0.37 ≈ 36, so the mark sits at
            // about (116, 74).
            var seed = _target.GetHashCode() & int.MaxValue;
            var angle = (seed % 360) * MathF.PI / 180f;
            var distance = 0.35f + (seed / 360 % 45) / 100f;
            var markX = center + MathF.Cos(angle) * (center - 12) * distance;
            var markY = center + MathF.Sin(angle) * (center - 12) * distance;

            // The pulse repeats every 1200 ms. At 600 ms the phase is 0.5, the ring is 50 px, and
            // the first colour component is 127, so the ring grows as it fades.
            var phase = (now - Since) % 1200 / 1200f;
            var ring = (int)(20 + 60 * phase);
            var ringColor = new Color((int)(255 * (1 - phase)), 255, 255, 255);

            GalvoriaHud.Draw(
                renderer, GalvoriaHud.Texture("radar_anneau.png"),
                (int)(markX - ring / 2f), (int)(markY - ring / 2f), ring, ring, ringColor
            );

            // The dot switches between white and the warm tint every 300 ms after the find.
            var mark = (now - Since) / 300 % 2 == 0 ? White : new Color(255, 255, 190, 120);
            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("radar_point.png"), (int)markX - 12, (int)markY - 12, 24, 24, mark);
        }
    }
}
