/*
 * Builds and runs an input-blocking wanted board from server board packets. It has a criminals tab
 * and a police-bounty tab drawn as posters three to a row, a police grade ladder and a rules page,
 * under a header gauge for police reputation. Every packet goes through the static Open, which
 * either updates the one open window, keeps a background packet for OpenStored, or creates a new
 * window. The static _open, _stored and suppression timestamp are shared by these paths. Packets
 * only flag a rebuild, which Think carries out on the next frame, while tab clicks rebuild at
 * once. Contract buttons send take or abandon requests through PacketSender and disable themselves
 * until fresh content replaces them.
 */
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Client.Networking;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Titles;
using Intersect.Models;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// Le tableau des avis de recherche : les criminels et les primes de police du jour
/// en affiches, trois par rangee, puis les grades de police et les regles.
/// </summary>
public sealed class WantedBoardWindow : WindowControl
{
    /// <summary>
    /// Window-space layout in pixels. Layout shifts the vertical values with FrameY. ContentY works
    /// out to 76 + 30 + 14 = 120 and FooterY to 120 + 422 + 18 = 560.
    /// </summary>
    private const int WindowWidth = 880;
    private const int WindowHeight = 600;
    private const int Margin = 24;
    private const int TabsY = 76;
    private const int TabWidth = 160;
    private const int TabHeight = 30;
    private const int TabGap = 6;
    private const int ContentY = TabsY + TabHeight + 14;
    private const int ContentHeight = 422;
    private const int FooterY = ContentY + ContentHeight + 18;
    /// <summary>
    /// Three posters of 266 plus two 12-pixel gaps make 822, exactly RowWidth, so a full row of
    /// posters spans the same width as the text rows.
    /// </summary>
    private const int PosterWidth = 266;
    private const int PosterHeight = 268;
    private const int PosterGap = 12;
    private const int Columns = 3;
    private const int GradeRowWidth = 812;
    private const int GradeRowHeight = 46;
    private const int LineHeight = 15;
    /// <summary>
    /// 880 - 2 * 24 - 10 = 822, which is ten pixels narrower than the 832-wide scroll list that
    /// holds every row.
    /// </summary>
    private const int RowWidth = WindowWidth - Margin * 2 - 10;

    /// <summary>
    /// The colours pass alpha first. All are opaque except AbsentTint, whose alpha of 210 fades the
    /// portrait of an offline criminal.
    /// </summary>
    private static readonly Intersect.Color White = new(255, 242, 242, 242);
    private static readonly Intersect.Color Soft = new(255, 166, 177, 200);
    private static readonly Intersect.Color Muted = new(255, 176, 186, 206);
    private static readonly Intersect.Color Dim = new(255, 138, 150, 176);
    private static readonly Intersect.Color Night = new(255, 11, 14, 23);
    private static readonly Intersect.Color Gold = new(255, 255, 208, 106);
    private static readonly Intersect.Color Ki = new(255, 255, 122, 26);
    private static readonly Intersect.Color PoliceBlue = new(255, 108, 184, 255);
    private static readonly Intersect.Color PoliceLight = new(255, 214, 235, 255);
    private static readonly Intersect.Color CriminalLight = new(255, 255, 217, 210);
    private static readonly Intersect.Color CriminalRed = new(255, 240, 80, 60);
    private static readonly Intersect.Color Salmon = new(255, 255, 154, 134);
    private static readonly Intersect.Color Green = new(255, 78, 200, 120);
    private static readonly Intersect.Color GreenLight = new(255, 140, 235, 170);
    private static readonly Intersect.Color AbsentTint = new(210, 150, 156, 168);
    private static readonly Intersect.Color SaboteurRed = new(255, 255, 122, 70);

    /// <summary>
    /// The one window that Open updates. It can still point at a hidden window, so Current filters
    /// it and Open closes it before creating a replacement.
    /// </summary>
    private static WantedBoardWindow? _open;
    /// <summary>
    /// The last background packet. It is kept until OpenStored shows it or a foreground packet
    /// clears it.
    /// </summary>
    private static WantedBoardPacket? _stored;
    /// <summary>
    /// L'instant ou l'on a ferme nous-memes le tableau : le panneau qui arrive juste
    /// apres ne doit pas le rouvrir.
    /// </summary>
    private static long _abandonDuJournalA = long.MinValue / 2;

    /// <summary>
    /// Body and bold fonts are loaded once by name. Every label, every Measure call and every Wrap
    /// call in this window uses one of these two.
    /// </summary>
    private readonly Framework.Graphics.IFont _body;
    private readonly Framework.Graphics.IFont _strong;
    private readonly Label _title;
    private readonly Label _subtitle;
    private readonly ImagePanel _gradeChip;
    private readonly Label _gradeName;
    private readonly Label _gradeReputation;
    private readonly ImagePanel _gradeTrack;
    private readonly ImagePanel _gradeFill;
    private readonly Label _gradeNext;
    private readonly Button _close;
    /// <summary>
    /// Indexed by the values of the Tab enum, so its length of four has to match the enum's member
    /// count.
    /// </summary>
    private readonly Button[] _tabs = new Button[4];
    private readonly ScrollControl _list;
    private readonly Label _footerCount;
    private readonly Label _footerHint;
    /// <summary>
    /// Top-level controls of the current tab's content, which Rebuild removes. Labels and panels
    /// created inside a poster, grade row, gain chip or rules block are not listed, because they
    /// belong to that parent control.
    /// </summary>
    private readonly List<Base> _items = [];
    /// <summary>
    /// The packet on display. The builders dereference it with the null-forgiving operator; the
    /// constructor assigns it before anything reads it.
    /// </summary>
    private WantedBoardPacket? _board;
    private Tab _tab;
    /// <summary>
    /// Set once by CloseBoard. It turns a second close into a no-op and hides this instance from
    /// Current.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// Starts true because the constructor never builds the tab content, so the first Think builds
    /// it.
    /// </summary>
    private bool _needsRebuild = true;
    // Hauteur de la barre de titre lors du dernier Layout() - voir FrameY().
    private int _laidOutTitleBarHeight = -1;

    /// <summary>
    /// The constructor is private, so windows are created only through Open, which records the
    /// instance in _open. It registers the window as input-blocking, turns off the stock close and
    /// resizing, creates and lays out the fixed controls, and centres the window. The scrolled tab
    /// content is left to the first Think.
    /// </summary>
    private WantedBoardWindow(WantedBoardPacket board) : base(
        Interface.CurrentInterface.Root,
        string.Empty,
        true,
        nameof(WantedBoardWindow)
    )
    {
        _board = board;
        var content = GameContentManager.Current;
        _body = content.GetFont("chakrapetch");
        _strong = content.GetFont("rajdhanibold");

        // Paired with the removals in both CloseBoard and Dispose, so the window stops blocking
        // input whichever way it goes away.
        Interface.InputBlockingComponents.Add(this);
        DeleteOnClose = true;
        DisableResizing();
        // The stock close is off. The custom _close button goes through CloseBoard, which also
        // clears the static slot.
        IsClosable = false;

        Titlebar.ShouldDrawBackground = false;
        TitleLabel.IsHidden = true;
        SetSize(WindowWidth, WindowHeight);

        var fenetre = content.GetTexture(
            Framework.Content.TextureType.Gui,
            "galvoria_panneau.png"
        );
        SetImage(fenetre, "galvoria_panneau.png", ControlState.Active);
        SetImage(fenetre, "galvoria_panneau.png", ControlState.Inactive);

        _title = MakeLabel(this, "Title", 20, White, content.GetFont("refuel"));
        _title.Text = Strings.WantedBoard.Title.ToString().ToUpperInvariant();
        WindowTitle.Apply(_title);
        _subtitle = MakeLabel(this, "Subtitle", 10, Dim, _body);
        // Names the zone of the player's current map when ZoneOf returns a non-empty name. With no
        // local player, Guid.Empty is looked up; an empty result shows the generic station string.
        _subtitle.Text = WantedPlaces.ZoneOf(Globals.Me?.MapId ?? Guid.Empty) is { Length: > 0 } zone
            ? Strings.WantedBoard.StationIn.ToString(zone)
            : Strings.WantedBoard.Station.ToString();

        // Le bloc du grade : le cadre, la piste et, par dessus, la jauge.
        _gradeChip = new ImagePanel(this, "Grade")
        {
            MouseInputEnabled = false,
            Texture = content.GetTexture(Framework.Content.TextureType.Gui, "panneau_grade.png"),
        };
        _gradeName = MakeLabel(_gradeChip, "GradeName", 14, PoliceBlue, _strong);
        _gradeReputation = MakeLabel(_gradeChip, "GradeReputation", 12, Dim, _strong);
        _gradeReputation.TextAlign = Framework.Gwen.Pos.Right | Framework.Gwen.Pos.CenterV;
        _gradeTrack = new ImagePanel(_gradeChip, "GradeTrack")
        {
            MouseInputEnabled = false,
            Texture = content.GetTexture(Framework.Content.TextureType.Gui, "panneau_grade_piste.png"),
        };
        _gradeFill = new ImagePanel(_gradeChip, "GradeFill")
        {
            MouseInputEnabled = false,
            Texture = content.GetTexture(Framework.Content.TextureType.Gui, "panneau_grade_jauge.png"),
        };
        // L'écart au palier suivant, sous la jauge.
        _gradeNext = MakeLabel(_gradeChip, "GradeNext", 8, Dim, _body);

        _close = new Button(this, "Close", true);
        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Active, "galvoria_close_clicked.png");
        // Closing always goes through CloseBoard, never straight to Close, so _finished and _open
        // stay consistent.
        _close.Clicked += (_, _) => CloseBoard();

        foreach (var tab in Enum.GetValues<Tab>())
        {
            var button = new Button(this, $"Tab_{tab}")
            {
                Font = _body,
                FontSize = 11,
                TextAlign = Framework.Gwen.Pos.Center,
                UsesHeadingFace = false,
            };
            button.SetSize(TabWidth, TabHeight);
            // Each handler captures its own tab value, because foreach gives a fresh variable per
            // iteration.
            button.Clicked += (_, _) => Select(tab);
            _tabs[(int)tab] = button;
        }

        _list = new ScrollControl(this, "WantedContent");
        // Vertical scrolling only.
        _list.EnableScroll(false, true);
        _list.VerticalScrollBar.SetBackgroundTemplate(null, "galvoria_scroll_bg.png");
        _list.VerticalScrollBar.SetScrollBarImage(null, "galvoria_scroll_bar.png");
        _list.VerticalScrollBar.SetScrollBarImage(null, "galvoria_scroll_bar_hover.png", ComponentState.Hovered);
        _list.VerticalScrollBar.SetScrollBarImage(null, "galvoria_scroll_bar_hover.png", ComponentState.Active);
        _footerCount = MakeLabel(this, "FooterCount", 10, Muted, _body);
        _footerHint = MakeLabel(this, "FooterHint", 10, Dim, _body);
        _footerHint.TextAlign = Framework.Gwen.Pos.Right | Framework.Gwen.Pos.CenterV;
        _footerHint.Text = Strings.WantedBoard.RadarHint;

        // Layout must run before any FrameY-based position is used. It also records the title bar
        // height that Think later compares against.
        Layout();
        // Centres on the root canvas, clamped at zero. An 800-pixel-wide root gives (800 - 880) /
        // 2 = -40, which becomes 0 so the window's left edge stays on screen.
        SetPosition(
            Math.Max(0, (Interface.CurrentInterface.Root.Width - WindowWidth) / 2),
            Math.Max(0, (Interface.CurrentInterface.Root.Height - WindowHeight) / 2)
        );

        RefreshHeader();
        Show();
        BringToFront();
    }

    /// <summary>Le tableau ouvert - celui qui fait foi quand un panneau arrive.</summary>
    public static WantedBoardWindow? Current
    {
        get
        {
            // Reads the static once into a local. A missing, hidden or already closed window
            // yields null, so callers treat any of them as no window open.
            var open = _open;
            return open == null || open.IsHidden || open._finished ? null : open;
        }
    }

    /// <summary>
    /// On vient de fermer nous-memes le tableau : le panneau qui suit ne doit pas
    /// rouvrir ce que l'on vient de quitter.
    /// </summary>
    internal static void IgnorerLeProchainPanneau()
    {
        // Records the current time in milliseconds. Open compares against it and drops the first
        // foreground packet that arrives within 5000 ms.
        _abandonDuJournalA = Timing.Global.Milliseconds;
    }

    public static void Open(WantedBoardPacket board)
    {
        // A background packet never opens a window. It is stored, and it only refreshes a window
        // that is already showing.
        if (board.Behind)
        {
            // Un panneau en arriere-plan est garde pour plus tard ; il ne fait que
            // rafraichir la fenetre deja ouverte.
            _stored = board;
            if (Current is { } open)
            {
                // The packet is swapped in and the header repainted at once. The content is only
                // flagged, so the next Think rebuilds it with the scroll position kept.
                open._board = board;
                open._needsRebuild = true;
                open.RefreshHeader();
            }

            return;
        }

        // A foreground packet replaces any stored background one, so OpenStored cannot later show
        // stale data.
        _stored = null;
        if (Current is { } current)
        {
            current._board = board;
            current._needsRebuild = true;
            current.RefreshHeader();
            return;
        }

        // Juste apres une fermeture volontaire, le panneau suivant est ignore.
        if (Timing.Global.Milliseconds - _abandonDuJournalA < 5000)
        {
            // Resetting to long.MinValue / 2 means only one packet is dropped. The value is so far
            // below any timestamp that the subtraction gives a large positive number without
            // overflowing.
            _abandonDuJournalA = long.MinValue / 2;
            return;
        }

        // _open may still hold a hidden window that Current ignored. It is closed before the new
        // window takes the slot.
        _open?.CloseBoard();
        _open = new WantedBoardWindow(board);
    }

    /// <summary>
    /// Ouvre le tableau avec le dernier panneau garde en arriere-plan, s'il y en a un.
    /// </summary>
    public static void OpenStored()
    {
        if (_stored is not { } board)
        {
            return;
        }

        // The stored packet is switched to foreground in place before it is passed on, and Open
        // then clears _stored. Open's five-second suppression still applies on this path.
        board.Behind = false;
        Open(board);
    }

    public void CloseBoard()
    {
        if (_finished)
        {
            return;
        }

        _finished = true;
        // Clears the static slot only if it still points at this window, so closing an older
        // window cannot erase a newer one.
        if (ReferenceEquals(_open, this))
        {
            _open = null;
        }

        Interface.InputBlockingComponents.Remove(this);
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        // Repeats CloseBoard's cleanup, so a window disposed without CloseBoard still leaves the
        // input-blocking list and the static slot.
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

        // La barre de titre peut changer de hauteur apres le premier rendu : on
        // rajuste la mise en page et on rebatit le contenu.
        if (TitleBarBounds.Height != _laidOutTitleBarHeight)
        {
            // A new title bar height changes every FrameY offset, so all fixed controls are placed
            // again and the content is flagged for rebuilding.
            Layout();
            _needsRebuild = true;
        }

        // At most one rebuild per frame, however many packets flagged it since the last frame.
        if (_needsRebuild)
        {
            _needsRebuild = false;
            Rebuild();
        }
    }

    private void Select(Tab tab)
    {
        // Clicking the tab that is already active neither restyles the tabs nor rebuilds.
        if (tab == _tab)
        {
            return;
        }

        _tab = tab;
        // The header repaint restyles the tab buttons, so the newly chosen tab shows the active
        // texture.
        RefreshHeader();
        // A tab change starts the list at the top, whereas packet-driven rebuilds keep the scroll
        // offset.
        Rebuild(keepScroll: false);
    }

    /// <summary>
    /// Rewrites the grade gauge, tab captions, tab textures and contract count from _board. It only
    /// updates existing controls, so it runs after every packet and every tab change.
    /// </summary>
    private void RefreshHeader()
    {
        var grades = Options.Instance.Karma;
        var gradeThresholds = KarmaOptions.ParseList(grades.PoliceGradeThresholds);
        // Negative reputation counts as zero, both for the grade lookup and for the gauge.
        var reputation = Math.Max(0, _board!.Reputation);
        var grade = grades.PoliceGradeOf(reputation);

        _gradeName.Text = GradeName(grade).ToUpperInvariant();
        // A next threshold exists only when grade + 1 is a valid index into the parsed list;
        // otherwise the player holds the top grade and the bar is full.
        if (grade + 1 < gradeThresholds.Length)
        {
            // The clamp keeps the index inside the list even for a grade below zero.
            var current = gradeThresholds[Math.Clamp(grade, 0, gradeThresholds.Length - 1)];
            var next = gradeThresholds[grade + 1];
            _gradeReputation.Text = Strings.WantedBoard.Reputation.ToString(
                GalvoriaHud.Amount(reputation),
                GalvoriaHud.Amount(next)
            );
            _gradeNext.Text = Strings.WantedBoard.NextGrade.ToString(
                GradeName(grade + 1),
                GalvoriaHud.Amount(next)
            );
            // Example: thresholds 0, 100, 300 and reputation 150 in grade 1 give (150 - 100) /
            // (300 - 100) = 0.25, so the fill is 49 of the track's 196 pixels. Equal or falling
            // thresholds count as a full bar.
            var fraction = next > current
                ? Math.Clamp((float)(reputation - current) / (next - current), 0f, 1f)
                : 1f;
            // 196 by 4 matches the size of _gradeTrack set in Layout, so a fraction of 1 covers
            // the whole track.
            _gradeFill.SetSize(Math.Max(0, (int)(196 * fraction)), 4);
        }
        else
        {
            _gradeReputation.Text = GalvoriaHud.Amount(reputation);
            _gradeNext.Text = Strings.WantedBoard.TopGrade;
            _gradeFill.SetSize(196, 4);
        }
        // A zero-width fill is hidden rather than drawn.
        _gradeFill.IsHidden = _gradeFill.Width <= 0;

        // The captions carry the number of criminals and bounties in the packet, and show zero
        // when an array is missing.
        _tabs[(int)Tab.Criminals].Text = Strings.WantedBoard.TabCriminals.ToString(
            _board.Criminals?.Length ?? 0
        );
        _tabs[(int)Tab.Police].Text = Strings.WantedBoard.TabPolice.ToString(
            _board.Bounties?.Length ?? 0
        );
        _tabs[(int)Tab.Grades].Text = Strings.WantedBoard.TabGrades;
        _tabs[(int)Tab.Rules].Text = Strings.WantedBoard.TabRules;

        // The active tab uses the same texture in all three states, so hovering it changes
        // nothing. Its text is dark on every state, while inactive tabs brighten on hover.
        foreach (var tab in Enum.GetValues<Tab>())
        {
            var button = _tabs[(int)tab];
            var active = tab == _tab;
            button.SetStateTexture(ComponentState.Normal, active ? "panneau_onglet_actif.png" : "panneau_onglet.png");
            button.SetStateTexture(ComponentState.Hovered, active ? "panneau_onglet_actif.png" : "panneau_onglet_survol.png");
            button.SetStateTexture(ComponentState.Active, active ? "panneau_onglet_actif.png" : "panneau_onglet_survol.png");
            button.SetTextColor(active ? Night : Soft, ComponentState.Normal);
            button.SetTextColor(active ? Night : White, ComponentState.Hovered);
            button.SetTextColor(active ? Night : White, ComponentState.Active);
        }

        // The footer shows MaxContracts floored at 1, the same floor that ContractsFull uses.
        _footerCount.Text = Strings.WantedBoard.ContractsHeld.ToString(
            _board.Contracts,
            Math.Max(1, _board.MaxContracts)
        );
    }

    /// <summary>
    /// Le nom des six paliers de police, repris ailleurs dans l'interface.
    /// </summary>
    internal static string GradeName(int grade) => grade switch
    {
        0 => Strings.WantedBoard.Grade0,
        1 => Strings.WantedBoard.Grade1,
        2 => Strings.WantedBoard.Grade2,
        3 => Strings.WantedBoard.Grade3,
        4 => Strings.WantedBoard.Grade4,
        _ => Strings.WantedBoard.Grade5,
    };

    /// <summary>
    /// Removes and disposes the current tab's top-level controls, then builds the selected tab from
    /// _board. With keepScroll false the list returns to the top.
    /// </summary>
    private void Rebuild(bool keepScroll = true)
    {
        // The offset is captured before the content is replaced, and written back once the new
        // controls exist.
        var position = keepScroll ? _list.VerticalScroll : 0;
        foreach (var item in _items)
        {
            // Items already detached from a parent are skipped; the others are removed with
            // dispose set.
            item.Parent?.RemoveChild(item, dispose: true);
        }

        _items.Clear();
        switch (_tab)
        {
            case Tab.Criminals:
                BuildCriminals();
                break;
            case Tab.Police:
                BuildPolice();
                break;
            case Tab.Grades:
                BuildGrades();
                break;
            // The default branch builds the rules page for Tab.Rules and for any other value.
            default:
                BuildRules();
                break;
        }

        // Les donnees arrivent une seconde apres l'ouverture : on n'envoie pas la
        // liste en haut de page sous les yeux du joueur.
        _list.VerticalScroll = position;
    }

    private void BuildCriminals()
    {
        // Sabotage alerts go first, so the posters and the empty message can be placed below the
        // height that SaboteurAlerts returns.
        var saboteurOffset = SaboteurAlerts();
        var criminals = _board!.Criminals ?? [];
        if (criminals.Length == 0)
        {
            AddEmpty(Strings.WantedBoard.NoCriminal);
            if (saboteurOffset > 0)
            {
                // AddEmpty has just appended the empty label, so the last item is that label. It
                // moves from y 6 to six pixels below the alerts.
                _items.LastOrDefault()?.SetPosition(4, saboteurOffset + 6);
            }
            return;
        }

        for (var i = 0; i < criminals.Length; i++)
        {
            // PosterAt example: index 4 with top 0 is column 1 of row 1, giving x = 1 * 278 = 278
            // and y = 0 + 1 * 280 = 280.
            var (x, y) = PosterAt(i, saboteurOffset);
            _items.Add(BuildCriminalPoster(criminals[i], x, y));
        }
    }

    /// <summary>
    /// Les sabotages recents : une ligne d'alerte par lieu, au-dessus des affiches.
    /// Renvoie la hauteur occupee.
    /// </summary>
    private int SaboteurAlerts()
    {
        // Each alert line is 20 pixels tall on a 22-pixel step. A non-zero total gains a 6-pixel
        // gap, so two sabotages return 44 + 6 = 50 and none return 0.
        var y = 0;
        foreach (var saboteur in _board!.Saboteurs ?? [])
        {
            // Each saboteur entry is passed to ZoneOf. An empty zone name is replaced by
            // UnknownPlace.
            var zone = WantedPlaces.ZoneOf(saboteur);
            var lieu = zone is { Length: > 0 } ? zone : Strings.WantedBoard.UnknownPlace.ToString();
            var line = MakeLabel(_list, "SaboteurAlert", 10, SaboteurRed, _body);
            line.Text = Strings.Recherche.AlerteSaboteur.ToString(lieu);
            line.SetSize(RowWidth, 20);
            line.SetPosition(0, y);
            _items.Add(line);
            y += 22;
        }

        return y == 0 ? 0 : y + 6;
    }

    private void BuildPolice()
    {
        var bounties = _board!.Bounties ?? [];
        // The empty check also protects Min and Max below, which throw on an empty sequence.
        if (bounties.Length == 0)
        {
            AddEmpty(Strings.WantedBoard.NoBounty);
            return;
        }

        // The player's level defaults to 1 when there is no local player.
        var level = Globals.Me?.Level ?? 1;
        var note = MakeLabel(_list, "PoliceNote", 10, Dim, _body);
        // Shows the player's level beside the lowest and highest bounty level in the packet.
        note.Text = Strings.WantedBoard.DrawnAtLevel.ToString(
            level,
            bounties.Min(bounty => bounty.Level),
            bounties.Max(bounty => bounty.Level)
        );
        note.SetSize(RowWidth, 20);
        note.SetPosition(0, 0);
        _items.Add(note);

        for (var i = 0; i < bounties.Length; i++)
        {
            // The note takes the first 28 pixels, so the posters start below it.
            var (x, y) = PosterAt(i, 28);
            _items.Add(BuildPolicePoster(bounties[i], x, y));
        }
    }

    /// <summary>
    /// Où se pose l'affiche numéro <paramref name="index"/> : trois à la rangée,
    /// remplies de gauche à droite et du haut en bas.
    /// </summary>
    private static (int x, int y) PosterAt(int index, int top) =>
    (
        index % Columns * (PosterWidth + PosterGap),
        top + index / Columns * (PosterHeight + PosterGap)
    );

    /// <summary>
    /// Appends one dim message label at (4, 6) with a 24-pixel row height. BuildCriminals relies on
    /// this label being the last item added.
    /// </summary>
    private void AddEmpty(string text)
    {
        var label = MakeLabel(_list, "Empty", 11, Dim, _body);
        label.Text = text;
        label.SetSize(RowWidth, Margin);
        label.SetPosition(4, 6);
        _items.Add(label);
    }

    /// <summary>
    /// Builds one criminal poster at (x, y) inside the list and returns it for _items. Every child
    /// is placed at fixed pixels inside the 266 by 268 poster.
    /// </summary>
    private Base BuildCriminalPoster(WantedCriminalEntryPacket entry, int x, int y)
    {
        var poster = MakePoster("panneau_affiche_criminel.png", x, y);
        Banner(
            poster,
            Strings.WantedBoard.Wanted,
            CriminalLight,
            Strings.WantedBoard.Criminal,
            CriminalRed
        );

        var portrait = new PosterPortrait(poster, "Portrait")
        {
            Sprite = entry.Sprite,
            Face = entry.Face,
            Tint = entry.Online ? GalvoriaHud.White : AbsentTint,
        };
        // A 76-pixel square portrait at (14, 40), sized with the TabsY constant.
        portrait.SetBounds(14, 40, TabsY, TabsY);

        Name(poster, entry.Name);
        // The class name is shown only when it has non-whitespace text; otherwise only the level
        // is shown.
        Who(poster, string.IsNullOrWhiteSpace(entry.ClassName)
            ? Strings.WantedBoard.Level.ToString(entry.Level)
            : Strings.WantedBoard.ClassLevel.ToString(entry.ClassName, entry.Level));

        // Presence : un point vert pour un joueur en ligne, sinon depuis quand il
        // est hors ligne.
        var presence = new ImagePanel(poster, "Status")
        {
            MouseInputEnabled = false,
            Texture = GameContentManager.Current.GetTexture(Framework.Content.TextureType.Gui, "galvoria_amis_pastille.png"),
            RenderColor = entry.Online ? Green : Dim,
        };
        // An 8-pixel status dot at (102, 81), just left of the presence text at x 114.
        presence.SetBounds(102, 81, 8, 8);
        var line = MakeLabel(poster, "Presence", 9, entry.Online ? GreenLight : Dim, _body);
        // A negative OfflineMinutes means the offline time is unknown, so a bare Offline is shown
        // instead of a duration.
        line.Text = entry.Online
            ? Strings.WantedBoard.Online.ToString()
            : entry.OfflineMinutes >= 0
                ? Strings.WantedBoard.OfflineSince.ToString(WantedPlaces.Elapsed(entry.OfflineMinutes))
                : Strings.WantedBoard.Offline.ToString();
        line.SetBounds(114, TabsY, 146, 18);

        // The bounty amount and its unit, drawn at size 20.
        Bounty(poster, GalvoriaHud.Amount(entry.Bounty), Strings.WantedBoard.BountyUnit, 20);

        // Sous la tête : où il a été vu, combien il en a tué, combien le chassent,
        // et la part de prime perdue si l'écart de niveau est trop grand.
        var lines = new List<(string Text, Intersect.Color Color)>();
        var sightingZone = WantedPlaces.ZoneOf(entry.SightingMapId);
        // NeverSeen is shown when the minutes are negative or there is no map. A known map without
        // a zone name prints UnknownPlace with the elapsed time.
        lines.Add((
            entry.SightingMinutes < 0 || entry.SightingMapId == Guid.Empty
                ? Strings.WantedBoard.NeverSeen.ToString()
                : Strings.WantedBoard.LastSeen.ToString(
                    sightingZone is { Length: > 0 } ? sightingZone : Strings.WantedBoard.UnknownPlace.ToString(),
                    WantedPlaces.Elapsed(entry.SightingMinutes)
                ),
            Soft
        ));
        // The murder line appears only for at least one murder, with a singular string for exactly
        // one.
        if (entry.Murders > 0)
        {
            lines.Add((
                entry.Murders is 1 ? Strings.WantedBoard.OneMurder.ToString() : Strings.WantedBoard.Murders.ToString(entry.Murders),
                Soft
            ));
        }
        // Zero or a negative count gives a dim NoHunter line; any positive count is shown in
        // salmon.
        lines.Add(entry.Hunters switch
        {
            1 => (Strings.WantedBoard.OneHunter.ToString(), Salmon),
            > 0 => (Strings.WantedBoard.Hunters.ToString(entry.Hunters), Salmon),
            _ => (Strings.WantedBoard.NoHunter.ToString(), Dim),
        });
        var karma = Options.Instance.Karma;
        // Positive when the player outranks the criminal. With no local player the level counts as
        // 0.
        var levelGap = (Globals.Me?.Level ?? 0) - entry.Level;
        // A BountyLevelGap of zero or less turns the warning off.
        if (karma.BountyLevelGap > 0 && levelGap >= karma.BountyLevelGap)
        {
            // The percent is clamped to 0–100 and applied by multiplying before dividing. A bounty
            // of 1000 at 35 % gives 350, the amount passed to the LevelGap line.
            var share = entry.Bounty * Math.Clamp(karma.BountyLevelGapPercent, 0, 100) / 100;
            lines.Add((Strings.WantedBoard.LevelGap.ToString(levelGap, GalvoriaHud.Amount(share)), Ki));
        }
        Lines(poster, lines);

        // Seuls les joueurs honnetes prennent un contrat : pour les autres, le
        // bouton reste en place mais grisé.
        var canTake = Globals.Me?.KarmaTier is KarmaTier.Hero or KarmaTier.Good;
        // A taken contract stays usable so it can be abandoned; otherwise the player must qualify
        // and have a free slot. The disabled caption says Full to a qualifying player and
        // HonestOnly to anyone else.
        ContractButton(
            poster,
            taken: entry.Taken,
            enabled: entry.Taken || canTake && !ContractsFull,
            disabledText: canTake ? Strings.WantedBoard.Full : Strings.WantedBoard.HonestOnly,
            kind: WantedContractKind.Criminal,
            targetId: entry.Id
        );
        return poster;
    }

    /// <summary>
    /// Builds one police bounty poster in the same layout as the criminal poster, with the reward,
    /// sighting place and daily completion state filled in.
    /// </summary>
    private Base BuildPolicePoster(PoliceBountyEntryPacket entry, int x, int y)
    {
        var poster = MakePoster("panneau_affiche_police.png", x, y);
        // The right side of the banner shows the time left before the board's reset.
        Banner(
            poster,
            Strings.WantedBoard.PoliceBounty,
            PoliceLight,
            Strings.WantedBoard.ExpiresIn.ToString(WantedPlaces.Duration(_board!.ResetInMinutes)),
            PoliceBlue
        );

        // No Face is set here, so the portrait always falls through to the sprite crop.
        var portrait = new PosterPortrait(poster, "Portrait")
        {
            Sprite = entry.Sprite,
            Tint = GalvoriaHud.White,
        };
        portrait.SetBounds(14, 40, TabsY, TabsY);

        Name(poster, entry.Name);
        Who(poster, Strings.WantedBoard.EliteLevel.ToString(entry.Level));
        // Zeni and experience share one string at size 17, with no unit label after it.
        Bounty(poster,
            Strings.WantedBoard.Reward.ToString(GalvoriaHud.Amount(entry.Zeni), GalvoriaHud.Amount(entry.Experience)),
            string.Empty,
            17
        );

        // La zone, et le lieu par-dessus quand il en donne un de plus precis - on
        // n'ecrit pas deux fois le meme nom.
        var zone = WantedPlaces.ZoneOf(entry.MapId);
        var place = entry.Place?.Trim() ?? string.Empty;
        // Example: zone "Port" with place "" gives "Port". A place "Old Port Docks" contains
        // "Port" ignoring case and is used alone. A place "Lighthouse" gives "Port, Lighthouse".
        // With no zone, the place is used as is, and an empty result prints UnknownPlace.
        var target = zone.Length == 0
            ? place
            : place.Length == 0 || place.Contains(zone, StringComparison.OrdinalIgnoreCase)
                ? place.Length == 0 ? zone : place
                : $"{zone}, {place}";
        var notes = new List<(string, Intersect.Color)>
        {
            (Strings.WantedBoard.Spotted.ToString(target.Length > 0 ? target : Strings.WantedBoard.UnknownPlace.ToString()), Soft),
            (Strings.WantedBoard.PaidByPolice.ToString(), Dim),
        };

        // Faite et encore prise : la recompense reste a encaisser.
        var fulfilled = entry.Done && entry.Taken;
        // Done and still taken adds a gold line, and the button below is disabled with ToCashIn.
        if (fulfilled)
        {
            notes.Add((Strings.WantedBoard.FulfilledLine.ToString(), Gold));
        }
        else if (entry.Done)
        {
            // Done but not taken adds a green line and a disabled Done button.
            notes.Add((Strings.WantedBoard.DoneToday.ToString(), GreenLight));
        }
        Lines(poster, notes);

        var canTake = Globals.Me?.KarmaTier is KarmaTier.Hero or KarmaTier.Good;
        // There are four cases. Taken and not done shows the taken button, which can abandon. Done
        // and taken is disabled with ToCashIn. Done alone is disabled with Done. Otherwise Take is
        // enabled only for a qualifying player with a free slot. The contract targets the NPC id.
        ContractButton(
            poster,
            taken: entry.Taken && !fulfilled,
            enabled: entry.Taken && !fulfilled || (!entry.Done && canTake && !ContractsFull),
            disabledText: fulfilled ? Strings.WantedBoard.ToCashIn
                : entry.Done ? Strings.WantedBoard.Done
                : canTake ? Strings.WantedBoard.Full
                : Strings.WantedBoard.HonestOnly,
            kind: WantedContractKind.Police,
            targetId: entry.NpcId
        );
        return poster;
    }

    /// <summary>
    /// The slot count is floored at 1, like the footer: with MaxContracts 0, one held contract
    /// already counts as full.
    /// </summary>
    private bool ContractsFull => _board!.Contracts >= Math.Max(1, _board.MaxContracts);

    /// <summary>
    /// Posters are direct children of _list, so they scroll with it and are tracked in _items by
    /// their callers.
    /// </summary>
    private ImagePanel MakePoster(string texture, int x, int y)
    {
        var poster = new ImagePanel(_list, "Poster")
        {
            Texture = GameContentManager.Current.GetTexture(Framework.Content.TextureType.Gui, texture),
        };
        poster.SetBounds(x, y, PosterWidth, PosterHeight);
        return poster;
    }

    /// <summary>
    /// The left title is 150 pixels wide from x 10, and the right caption is right-aligned between
    /// x 126 and 256. Both sit in the 26-pixel header strip and are upper-cased.
    /// </summary>
    private void Banner(Base poster, string left, Intersect.Color leftColor, string right, Intersect.Color rightColor)
    {
        var wanted = MakeLabel(poster, "Banner", 13, leftColor, _strong);
        wanted.Text = left.ToUpperInvariant();
        wanted.SetBounds(10, 0, 150, 26);

        var kind = MakeLabel(poster, "BannerRight", 8, rightColor, _body);
        kind.Text = right.ToUpperInvariant();
        kind.TextAlign = Framework.Gwen.Pos.Right | Framework.Gwen.Pos.CenterV;
        kind.SetBounds(126, 0, 130, 26);
    }

    private void Name(Base poster, string name)
    {
        var label = MakeLabel(poster, "Name", 15, White, _strong);
        label.Text = name;
        label.SetBounds(102, 36, 154, 22);
    }

    private void Who(Base poster, string text)
    {
        var label = MakeLabel(poster, "Who", 9, Dim, _body);
        label.Text = text;
        label.SetBounds(102, 58, 154, 18);
    }

    /// <summary>
    /// The coin is placed at (102, 101), 12 pixels square through the PosterGap constant.
    /// </summary>
    private void Bounty(Base poster, string amount, string unit, int size)
    {
        var coin = new ImagePanel(poster, "Coin")
        {
            MouseInputEnabled = false,
            Texture = GameContentManager.Current.GetTexture(Framework.Content.TextureType.Gui, "galvoria_echange_coin.png"),
        };
        coin.SetBounds(102, 101, PosterGap, PosterGap);

        var label = MakeLabel(poster, "Amount", size, Gold, _strong);
        label.Text = amount;
        // The width is measured from the rendered text plus 4. The amount label is capped at 138
        // pixels, while the unit is placed from the measured width.
        var amountWidth = Measure(_strong, size, amount) + 4;
        label.SetBounds(118, 92, Math.Min(amountWidth, 138), TabHeight);

        if (unit.Length == 0)
        {
            return;
        }

        var suffix = MakeLabel(poster, "Unit", 8, Dim, _body);
        suffix.Text = unit;
        // Example: an amount measuring 60 gives amountWidth 64, so the unit starts at 118 + 64 + 2
        // = 184 with width 148 - 64 - 10 = 74. A wider amount shrinks it to zero.
        suffix.SetBounds(118 + amountWidth + 2, 96, Math.Max(0, 148 - amountWidth - 2 - 8), Margin);
    }

    /// <summary>
    /// Starts at y 124, below the bounty, and wraps each entry to 240 pixels (266 - 14 - 12).
    /// Wrapped lines step 15 pixels, with 2 more between entries.
    /// </summary>
    private void Lines(Base poster, List<(string Text, Intersect.Color Color)> lines)
    {
        var y = 124;
        const int width = PosterWidth - 14 - 12;
        foreach (var (text, color) in lines)
        {
            foreach (var raw in Wrap(text, width, 9, _body))
            {
                var label = MakeLabel(poster, "Line", 9, color, _body);
                label.Text = raw;
                label.SetBounds(14, y, width, 17);
                y += LineHeight;
            }

            y += 2;
        }
    }

    private void ContractButton(
        Base poster,
        bool taken,
        bool enabled,
        string disabledText,
        WantedContractKind kind,
        Guid targetId
    )
    {
        // One button per poster, 150 by 30 at (104, 226), near the bottom of the 268-pixel poster.
        var button = new Button(poster, "Contract", false)
        {
            Font = _body,
            FontSize = 10,
            TextAlign = Framework.Gwen.Pos.Center,
            UsesHeadingFace = false,
        };
        button.SetBounds(104, 226, 150, TabHeight);

        // The taken branch returns early, so the enabled flag and disabledText are ignored for a
        // held contract.
        if (taken)
        {
            button.SetStateTexture(ComponentState.Normal, "panneau_pris_150x30.png");
            button.SetStateTexture(ComponentState.Hovered, "panneau_pris_150x30_hover.png");
            button.SetStateTexture(ComponentState.Active, "panneau_pris_150x30_hover.png");
            button.Text = Strings.WantedBoard.Taken.ToString();
            button.SetTextColor(Gold, ComponentState.Normal);
            button.SetTextColor(Salmon, ComponentState.Hovered);
            button.SetTextColor(Salmon, ComponentState.Active);

            // Hovering swaps the caption to show that a click abandons the contract.
            button.HoverEnter += (_, _) => button.Text = Strings.WantedBoard.Abandon.ToString();
            button.HoverLeave += (_, _) => button.Text = Strings.WantedBoard.Taken.ToString();
            button.Clicked += (_, _) =>
            {
                // Disabled at once so a second click cannot send another request. Only a rebuild,
                // from a new packet or a tab change, creates a fresh button.
                button.IsDisabled = true;
                PacketSender.SendWantedContract(kind, targetId, take: false);
            };
            return;
        }

        button.SetStateTexture(ComponentState.Normal, "panneau_cta_150x30.png");
        button.SetStateTexture(ComponentState.Hovered, "panneau_cta_150x30_hover.png");
        button.SetStateTexture(ComponentState.Active, "panneau_cta_150x30_clicked.png");
        button.SetStateTexture(ComponentState.Disabled, "panneau_cta_150x30_disabled.png");
        button.SetTextColor(Night, ComponentState.Normal);
        button.SetTextColor(Night, ComponentState.Hovered);
        button.SetTextColor(Night, ComponentState.Active);
        button.SetTextColor(Dim, ComponentState.Disabled);
        button.Text = enabled ? Strings.WantedBoard.Take.ToString() : disabledText;
        button.IsDisabled = !enabled;
        button.Clicked += (_, _) =>
        {
            // Stops a disabled button from sending anything.
            if (button.IsDisabled)
            {
                return;
            }

            // Disabled before sending, so repeated clicks send one take request per button.
            button.IsDisabled = true;
            PacketSender.SendWantedContract(kind, targetId, take: true);
        };
    }

    /// <summary>
    /// Builds one 46-pixel row per parsed threshold on a 52-pixel step, followed by a gains
    /// heading, one chip per gain and a closing note.
    /// </summary>
    private void BuildGrades()
    {
        var grades = Options.Instance.Karma;
        var thresholds = KarmaOptions.ParseList(grades.PoliceGradeThresholds);
        var reputation = Math.Max(0, _board!.Reputation);
        var grade = grades.PoliceGradeOf(reputation);
        var y = 0;

        for (var i = 0; i < thresholds.Length; i++)
        {
            // The state picks the row texture: done for lower grades, current for the player's
            // grade, future for higher ones. Higher rows also dim their text.
            var state = i < grade ? "fait" : i == grade ? "actuel" : "futur";
            var locked = i > grade;
            var line = new ImagePanel(_list, $"Grade_{i}")
            {
                MouseInputEnabled = false,
                Texture = GameContentManager.Current.GetTexture(Framework.Content.TextureType.Gui, $"panneau_grade_ligne_{state}.png"),
            };
            line.SetBounds(0, y, GradeRowWidth, GradeRowHeight);
            _items.Add(line);

            var name = GradeName(i).ToUpperInvariant();
            var title = MakeLabel(line, "Name", 15, locked ? Dim : i == grade ? PoliceBlue : White, _strong);
            title.Text = name;
            title.SetBounds(16, 0, 170, GradeRowHeight);
            if (i == grade)
            {
                // Le badge « toi » se pose juste apres le nom du palier actuel.
                var badgeX = 16 + Measure(_strong, 15, name) + 10;
                // The badge sits 10 pixels after the measured name. A name measuring 90 puts it at
                // 16 + 90 + 10 = 116.
                var badge = new ImagePanel(line, "You")
                {
                    MouseInputEnabled = false,
                    Texture = GameContentManager.Current.GetTexture(Framework.Content.TextureType.Gui, "panneau_toi.png"),
                };
                // 34 by 16 at y 15 centres the badge vertically in the 46-pixel row.
                badge.SetBounds(badgeX, 15, 34, 16);
                var badgeText = MakeLabel(badge, "YouText", 8, Night, _body);
                badgeText.Text = Strings.WantedBoard.You.ToString();
                badgeText.TextAlign = Framework.Gwen.Pos.Center;
                badgeText.SetBounds(0, 0, 34, 16);
            }

            var threshold = MakeLabel(line, "Threshold", 14, locked ? Dim : Soft, _strong);
            // The threshold is right-aligned between x 232 and 296.
            threshold.Text = GalvoriaHud.Amount(thresholds[i]);
            threshold.TextAlign = Framework.Gwen.Pos.Right | Framework.Gwen.Pos.CenterV;
            threshold.SetBounds(232, 0, 64, GradeRowHeight);

            // Un palier peut etre habille d'un titre : on le dit sur le palier
            // lui-meme, sous ce qu'il ouvre.
            var titleName = TitleNameOf(GradeTitles.PoliceTitle(i));
            // With a title, the opens line takes 22 pixels from y 3 and the title sits at y 24.
            // Without one, the opens line spans the whole row height, so it is vertically centred.
            var gradeLine = MakeLabel(line, "Opens", 10, locked ? Dim : Soft, _body);
            gradeLine.Text = GradeOpens(i);
            gradeLine.SetBounds(318, titleName.Length > 0 ? 3 : 0, 478, titleName.Length > 0 ? 22 : GradeRowHeight);

            if (titleName.Length > 0)
            {
                var reward = MakeLabel(line, "Title", 9, locked ? Dim : Gold, _body);
                reward.Text = Strings.WantedBoard.GradeTitle.ToString(titleName);
                reward.SetBounds(318, 24, 478, 18);
            }

            y += GradeRowHeight + 6;
        }

        // An 8-pixel gap separates the grade rows from the gains heading.
        y += 8;
        var gains = MakeLabel(_list, "GainsTitle", 10, Dim, _body);
        gains.Text = Strings.WantedBoard.GainsTitle.ToString();
        gains.SetBounds(0, y, GradeRowWidth, 20);
        _items.Add(gains);
        y += 24;

        // Chips run left to right. Each is its measured text width plus 24, followed by an 8-pixel
        // gap, so a 120-pixel text makes a 144-pixel chip and the next starts at 152.
        var chipX = 0;
        foreach (var text in new[]
        {
            Strings.WantedBoard.GainBounty.ToString(grades.ReputationPoliceBounty),
            Strings.WantedBoard.GainCriminal.ToString(grades.ReputationCriminalDown),
        })
        {
            var chipWidth = Measure(_body, 10, text) + 24;
            var chip = new ImagePanel(_list, "Gain")
            {
                MouseInputEnabled = false,
                Texture = GameContentManager.Current.GetTexture(Framework.Content.TextureType.Gui, "panneau_puce.png"),
                TextureNinePatchMargin = new Intersect.Client.Framework.Gwen.Margin(5),
            };
            // The chip is a nine-patch with 5-pixel margins, so its border keeps its shape at any
            // width.
            chip.SetBounds(chipX, y, chipWidth, TabHeight);
            var label = MakeLabel(chip, "GainText", 10, Soft, _body);
            label.Text = text;
            // The text is inset by 12 and is 20 narrower than the chip.
            label.SetBounds(12, 0, chipWidth - 20, TabHeight);
            _items.Add(chip);
            chipX += chipWidth + 8;
        }
        // Moving 40 after a 30-pixel chip leaves a 10-pixel gap before the note.
        y += GradeRowHeight - 6;

        var note = MakeLabel(_list, "GainsNote", 10, Dim, _body);
        note.Text = Strings.WantedBoard.GainsNote.ToString();
        note.SetBounds(0, y, GradeRowWidth, 20);
        _items.Add(note);
    }

    /// <summary>
    /// Le nom d'un titre, vide s'il n'y en a pas ou s'il n'existe plus.
    /// </summary>
    internal static string TitleNameOf(Guid titleId) =>
        titleId != Guid.Empty && TitleDescriptor.TryGet(titleId, out var title)
            ? title.Name?.Trim() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// Builds the unlock sentence for one grade, listing only what improves on the grade below.
    /// With bounties per day of 2, 3, 3, grade 1 lists 3 bounties, and grade 2 lists nothing from
    /// that setting.
    /// </summary>
    internal static string GradeOpens(int grade)
    {
        var grades = Options.Instance.Karma;
        var bits = new List<string>();
        var bounties = KarmaOptions.ForGrade(grades.PoliceGradeBountiesPerDay, grade);
        // Grade 0 always lists its bounty count.
        if (grade == 0 || bounties > KarmaOptions.ForGrade(grades.PoliceGradeBountiesPerDay, grade - 1))
        {
            bits.Add(Strings.WantedBoard.GradeBounties.ToString(bounties));
        }

        var discount = KarmaOptions.ForGrade(grades.PoliceGradeRadarDiscount, grade);
        // A discount of zero is never listed, even at grade 0.
        if (discount > 0 && (grade == 0 || discount > KarmaOptions.ForGrade(grades.PoliceGradeRadarDiscount, grade - 1)))
        {
            bits.Add(Strings.WantedBoard.GradeRadar.ToString(discount));
        }

        // The elite bonus appears only on the configured elite grade, and only when its percent is
        // positive.
        if (grade == grades.PoliceEliteBonusGrade && grades.PoliceEliteBonusPercent > 0)
        {
            bits.Add(Strings.WantedBoard.GradeElite.ToString(grades.PoliceEliteBonusPercent));
        }

        // A grade that improves nothing gets the GradeRespect line instead of an empty sentence.
        if (bits.Count == 0)
        {
            return Strings.WantedBoard.GradeRespect.ToString();
        }

        // The parts are joined with a middle dot, and the first character is upper-cased with
        // invariant rules.
        var sentence = string.Join(" · ", bits);
        return char.ToUpperInvariant(sentence[0]) + sentence[1..];
    }

    /// <summary>
    /// Lays out two rows of paired rule blocks and one full-width block, with numbers taken from
    /// the karma options.
    /// </summary>
    private void BuildRules()
    {
        var grades = Options.Instance.Karma;
        var daily = KarmaOptions.ParseList(grades.PoliceGradeBountiesPerDay);
        // The minimum is grade 0's daily count and the maximum is the largest entry; an empty
        // setting shows 0 and 0.
        var minimum = daily.Length > 0 ? daily[0] : 0;
        var maximum = daily.Length > 0 ? daily.Max() : 0;
        // The contract duration is floored at one hour.
        var hours = Math.Max(1, grades.WantedContractHours);
        // (822 - 12) / 2 = 405 pixels per column, so the pair fills RowWidth with one 12-pixel
        // gap.
        var column = (RowWidth - PosterGap) / 2;
        var y = 0;

        // Each key string picks both the block texture and the diamond texture of that block.
        y += RulesRow(y, column,
            ("rouge", CriminalRed, Strings.WantedBoard.RulesCriminals,
            [
                Strings.WantedBoard.RuleRace,
                Strings.WantedBoard.RuleShare.ToString(grades.BountyShareSeconds),
                Strings.WantedBoard.RuleZone,
                Strings.WantedBoard.RuleNobody,
                Strings.WantedBoard.RuleCloses.ToString(hours),
                Strings.WantedBoard.RuleGap.ToString(grades.BountyLevelGap, Math.Clamp(grades.BountyLevelGapPercent, 0, 100)),
            ]),
            ("bleu", PoliceBlue, Strings.WantedBoard.RulesPolice,
            [
                Strings.WantedBoard.RuleDaily.ToString(minimum, maximum),
                Strings.WantedBoard.RuleOnce,
                Strings.WantedBoard.RuleTogether.ToString(grades.PoliceBountyMinSharePercent),
                Strings.WantedBoard.RuleNoContract,
            ])
        );

        y += RulesRow(y, column,
            ("ki", Ki, Strings.WantedBoard.RulesLogout,
            [
                Strings.WantedBoard.RuleCombat,
                Strings.WantedBoard.RuleOutlaw.ToString(grades.OutlawLogoutSeconds),
                Strings.WantedBoard.RuleChase,
                Strings.WantedBoard.RuleOffline.ToString(hours),
            ]),
            ("vert", GreenLight, Strings.WantedBoard.RulesGrades,
            [
                Strings.WantedBoard.RuleRise,
                Strings.WantedBoard.RuleGradeGives,
                Strings.WantedBoard.RuleReset,
            ])
        );

        // A height of 0 lets RuleBlock size the full-width block to its own content.
        RuleBlock(0, y, RowWidth, "or", Gold, Strings.WantedBoard.RulesGood,
        [
            Strings.WantedBoard.RuleContracts.ToString(Math.Max(1, grades.WantedMaxContracts)),
            Strings.WantedBoard.RuleHour,
        ], 0);
    }

    /// <summary>Deux blocs côte à côte, à la hauteur du plus grand.</summary>
    private int RulesRow(
        int y,
        int width,
        (string Key, Intersect.Color Color, string Title, string[] Rules) left,
        (string Key, Intersect.Color Color, string Title, string[] Rules) right
    )
    {
        // Both blocks of a row take the taller one's height, and the return value adds the
        // 12-pixel gap before the next row.
        var height = Math.Max(BlockHeight(width, left.Rules), BlockHeight(width, right.Rules));
        RuleBlock(0, y, width, left.Key, left.Color, left.Title, left.Rules, height);
        RuleBlock(width + PosterGap, y, width, right.Key, right.Color, right.Title, right.Rules, height);
        return height + PosterGap;
    }

    /// <summary>
    /// Mirrors RuleBlock's stepping: 40 for the heading, each rule 16 per wrapped line plus 6, then
    /// 4 at the bottom. In a 405 column, text wraps at 363; three one-line rules and one two-line
    /// rule give 40 + 3 * 22 + 38 + 4 = 148.
    /// </summary>
    private int BlockHeight(int width, string[] rules) =>
        40
        + rules.Sum(rule => Wrap(rule, width - 28 - 14, 10, _body).Count * 16 + 6)
        + 4;

    private int RuleBlock(int x, int y, int width, string key, Intersect.Color color, string title, string[] rules, int height)
    {
        // The given height can only grow the block, never shrink it below its own content.
        height = Math.Max(height, BlockHeight(width, rules));
        var block = new ImagePanel(_list, $"Rules_{key}")
        {
            MouseInputEnabled = false,
            Texture = GameContentManager.Current.GetTexture(
                Framework.Content.TextureType.Gui,
                $"panneau_bloc_{key}.png"
            ),
            TextureNinePatchMargin = new Intersect.Client.Framework.Gwen.Margin(8),
        };
        block.SetBounds(x, y, width, height);
        _items.Add(block);

        var heading = MakeLabel(block, "Title", 14, color, _strong);
        heading.Text = title.ToUpperInvariant();
        heading.SetBounds(14, 8, width - 28, Margin);

        // The first rule line starts at y 38, below the 24-pixel heading placed at y 8.
        var lineY = 36 + 2;
        foreach (var rule in rules)
        {
            var diamond = new ImagePanel(block, "Diamond")
            {
                MouseInputEnabled = false,
                Texture = GameContentManager.Current.GetTexture(
                    Framework.Content.TextureType.Gui,
                    $"panneau_losange_{key}.png"
                ),
            };
            // One diamond beside the first wrapped line of each rule.
            diamond.SetBounds(14, lineY + 5, 7, 7);

            foreach (var raw in Wrap(rule, width - 28 - 14, 10, _body))
            {
                var line = MakeLabel(block, "Rule", 10, Soft, _body);
                line.Text = raw;
                // Each label is drawn one pixel above its step and 18 tall on a 16-pixel step, so
                // neighbouring labels overlap slightly.
                line.SetBounds(28, lineY - 1, width - 28 - 14, 18);
                lineY += 16;
            }

            lineY += 6;
        }

        return height;
    }

    /// <summary>
    /// Ramene une ordonnee de la fenetre sous la barre de titre, ou commence le
    /// corps de la fenetre.
    /// </summary>
    private int FrameY(int windowY) => windowY - _laidOutTitleBarHeight;

    private void Layout()
    {
        // Recorded first, because every FrameY call below reads it. With a 30-pixel title bar,
        // FrameY(76) places the tabs at 46.
        _laidOutTitleBarHeight = TitleBarBounds.Height;
        _title.SetSize(420, 36);
        _title.SetPosition(Margin, FrameY(12));
        _subtitle.SetSize(420, 20);
        _subtitle.SetPosition(26, FrameY(52));
        _close.SetSize(24, 24);
        _close.SetPosition(836, FrameY(14));
        _gradeChip.SetSize(220, 58);
        // The grade block spans x 604 to 824, clear of the close button at 836 to 860.
        _gradeChip.SetPosition(604, FrameY(12));
        _gradeName.SetBounds(12, 4, 120, 22);
        _gradeReputation.SetBounds(120, 4, 88, 22);
        // The track is 196 wide, the same figure RefreshHeader uses for a full fill.
        _gradeTrack.SetBounds(12, 28, 196, 4);
        // Only the fill's position is set here; RefreshHeader sets its width.
        _gradeFill.SetPosition(12, 28);
        _gradeNext.SetBounds(12, 34, 196, 18);

        for (var i = 0; i < _tabs.Length; i++)
        {
            // Tabs are 166 pixels apart, at x 24, 190, 356 and 522.
            _tabs[i].SetPosition(Margin + i * (TabWidth + TabGap), FrameY(TabsY));
        }

        _list.SetSize(WindowWidth - Margin * 2, ContentHeight);
        _list.SetPosition(Margin, FrameY(ContentY));
        _footerCount.SetSize(300, 22);
        _footerCount.SetPosition(Margin, FrameY(FooterY));
        _footerHint.SetSize(522, 22);
        // The hint ends at 334 + 522 = 856, the window width minus the margin.
        _footerHint.SetPosition(334, FrameY(FooterY));
    }

    /// <summary>
    /// Creates a fixed-size, mouse-transparent label, left-aligned and vertically centred. The
    /// colour is set for the Normal state only, and callers set the text and bounds.
    /// </summary>
    internal static Label MakeLabel(
        Base parent,
        string name,
        int size,
        Intersect.Color color,
        Framework.Graphics.IFont font
    )
    {
        var label = new Label(parent, name, false)
        {
            Font = font,
            FontSize = size,
            AutoSizeToContents = false,
            MouseInputEnabled = false,
            TextAlign = Framework.Gwen.Pos.Left | Framework.Gwen.Pos.CenterV,
        };
        label.SetTextColor(color, ComponentState.Normal);
        return label;
    }

    /// <summary>
    /// La largeur du texte telle que le rendu la mesure - c'est elle qui fait foi,
    /// pas la superficie estimee du controle.
    /// </summary>
    internal static int Measure(Framework.Graphics.IFont font, int size, string text) =>
        (int)Math.Ceiling(Graphics.Renderer?.MeasureText(text, font, size, 1).X ?? text.Length * size * 0.6f);

    /// <summary>
    /// Coupe un texte sur ses espaces pour qu'aucune ligne ne depasse <paramref name="width"/>.
    /// </summary>
    internal static List<string> Wrap(string text, int width, int size, Framework.Graphics.IFont font)
    {
        // Wraps greedily on spaces only. A word wider than the width gets a line of its own,
        // unbroken, and repeated spaces collapse. Null or blank text yields one empty string, so
        // every caller still reserves one row.
        var lines = new List<string>();
        var current = string.Empty;
        foreach (var word in (text ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = current.Length == 0 ? word : current + " " + word;
            // The first word of a line is always accepted. Measure uses the renderer's width
            // rounded up; with no renderer it guesses 0.6 of the size per character, so 10
            // characters at size 10 count as 60.
            if (current.Length > 0 && Measure(font, size, candidate) > width)
            {
                lines.Add(current);
                current = word;
            }
            else
            {
                current = candidate;
            }
        }

        // Adds the last partial line, or the single empty line for empty input.
        if (current.Length > 0 || lines.Count == 0)
        {
            lines.Add(current);
        }

        return lines;
    }

    /// <summary>
    /// La photo de l'affiche : le visage s'il existe, sinon la tete du personnage
    /// decoupee dans sa planche, en pose de repos.
    /// </summary>
    internal sealed class PosterPortrait : Base
    {
        /// <summary>
        /// Head centres keyed by texture name and frame origin, shared by every portrait and never
        /// cleared.
        /// </summary>
        private static readonly Dictionary<string, int> HeadCenters = new(StringComparer.OrdinalIgnoreCase);

        public PosterPortrait(Base parent, string name) : base(parent, name)
        {
            MouseInputEnabled = false;
        }

        /// <summary>
        /// Applied to both the face image and the sprite crop.
        /// </summary>
        public Intersect.Color Tint { get; set; } = GalvoriaHud.White;

        public string? Sprite { get; set; }

        public string? Face { get; set; }

        /// <summary>
        /// Draws the face when its texture loads with a non-zero size; otherwise it draws a head
        /// crop of the standing pose, or nothing if no pose is found.
        /// </summary>
        protected override void Render(Intersect.Client.Framework.Gwen.Skin.Base skin)
        {
            base.Render(skin);
            var renderer = skin.Renderer;

            if (!string.IsNullOrWhiteSpace(Face) &&
                GameContentManager.Current.GetTexture(Framework.Content.TextureType.Face, Face) is { } face &&
                face.Width > 0 && face.Height > 0)
            {
                // Fits the face inside the control and keeps its aspect ratio. A 96 by 64 face in
                // a 76 square scales by min(0.79, 1.19) = 0.79 to 76 by 50, and is drawn 13 pixels
                // down.
                var scale = Math.Min((float)Width / face.Width, (float)Height / face.Height);
                var (faceWidth, faceHeight) = ((int)(face.Width * scale), (int)(face.Height * scale));
                GalvoriaHud.Draw(
                    renderer,
                    face,
                    (Width - faceWidth) / 2,
                    (Height - faceHeight) / 2,
                    faceWidth,
                    faceHeight,
                    Tint
                );
                return;
            }

            // Sans pose de repos trouvee, on ne dessine rien.
            if (SpriteSheets.StandingBody(Sprite) is not { IsEmpty: false } pose)
            {
                return;
            }

            var texture = pose.Texture;
            var frame = new Rectangle(
                pose.Frame.Item1,
                pose.Frame.Item2,
                pose.Frame.Item3,
                pose.Frame.Item4
            );

            // Un cadrage carre sur 60 % de la largeur du cadre, jamais moins de
            // huit pixels.
            var content = Math.Clamp((int)Math.Round(frame.Width * 0.6f), 8, frame.Width);

            // On part du sommet reel du personnage, un pixel au-dessus.
            var topInset = GalvoriaHud.TopMargin(texture, frame);
            // Starts one pixel above the first visible row, but never above the top of the frame.
            var sourceY = frame.Y + Math.Max(0, topInset - 1);
            // The crop is at most content pixels tall and stops at the bottom of the frame.
            var sourceHeight = Math.Min(content, frame.Y + frame.Height - sourceY);

            // Et horizontalement sur la tete, pas sur le milieu brut du cadre.
            var centerX = HeadCenter(texture, frame, topInset);
            // The clamp keeps the content-wide crop inside the frame even when the head is near
            // its edge.
            var sourceX = Math.Clamp(centerX - content / 2, frame.X, frame.X + frame.Width - content);

            if (sourceHeight <= 0)
            {
                return;
            }

            // An integer scale of at least 1. A 29-pixel crop in a 76 control gives 76 / 29 = 2,
            // so the box is 58 pixels.
            var scaleMax = Math.Max(1, Math.Min(Width, Height) / content);
            var (boxWidth, boxHeight) = (content * scaleMax, sourceHeight * scaleMax);
            // The vertical offset uses boxWidth, so a crop cut short by the frame bottom keeps the
            // top edge of a full square. The source rectangle is converted into texture
            // coordinates from 0 to 1.
            GalvoriaHud.Draw(
                renderer,
                texture,
                (Width - boxWidth) / 2,
                (Height - boxWidth) / 2,
                boxWidth,
                boxHeight,
                Tint,
                (float)sourceX / texture.Width,
                (float)sourceY / texture.Height,
                (float)(sourceX + content) / texture.Width,
                (float)(sourceY + sourceHeight) / texture.Height
            );
        }

        /// <summary>
        /// Le milieu de la tête dans <paramref name="frame"/> : le milieu des pixels
        /// visibles les plus a gauche et a droite sur les premieres lignes a partir
        /// de <paramref name="top"/>. Le resultat est garde en cache.
        /// </summary>
        private static int HeadCenter(Framework.Graphics.IGameTexture texture, Rectangle frame, int top)
        {
            // The key leaves out top, so the first call's top decides the value cached for that
            // frame.
            var key = $"{texture.Name}:{frame.X},{frame.Y}";
            if (HeadCenters.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var center = frame.X + frame.Width / 2;
            // If the pixels cannot be read, the frame midpoint is returned without caching, so
            // later calls try again.
            if (!PixelsPlanche.Lire(texture, out var pixels) ||
                pixels.Length < texture.Width * texture.Height)
            {
                return center;
            }

            var left = int.MaxValue;
            var right = int.MinValue;
            // Scans up to 18 rows from top, without going past the frame's height.
            for (var row = top; row < Math.Min(frame.Height, top + 18); row++)
            {
                var line = (frame.Y + row) * texture.Width + frame.X;
                for (var col = 0; col < frame.Width; col++)
                {
                    // Alpha of 8 or less counts as transparent.
                    if (pixels[line + col].A <= 8)
                    {
                        continue;
                    }

                    left = Math.Min(left, col);
                    right = Math.Max(right, col);
                }
            }

            if (left <= right)
            {
                // Example: visible columns 10 to 25 give frame.X + (10 + 25 + 1) / 2 = frame.X +
                // 18.
                center = frame.X + (left + right + 1) / 2;
            }

            // When no visible pixel was found, the midpoint is cached as it is.
            HeadCenters[key] = center;
            return center;
        }
    }

    /// <summary>
    /// The values index _tabs and set the left-to-right order of the buttons; Criminals, the first
    /// member, is the default tab.
    /// </summary>
    private enum Tab
    {
        Criminals,
        Police,
        Grades,
        Rules,
    }
}
