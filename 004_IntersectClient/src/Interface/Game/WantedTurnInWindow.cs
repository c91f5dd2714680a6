/*
 * Shows a modal window for cashing in the bounties listed in a server packet and reports the
 * server's answer. The constructor lays out up to three bounty rows and a grade panel. It also
 * forecasts whether the summed reputation would raise the police grade; that forecast sets the
 * window height, the background image and whether a promotion panel exists. CashIn sends a claim
 * carrying no client data and waits. ShowResult then either gives the button back or starts a 900
 * ms wallet count that Think advances each frame. The static _open holds at most one window;
 * CloseTurnIn and Dispose clear it and leave the input-blocking list.
 */
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// Le guichet d'encaissement des primes.
///
/// La fenêtre naît d'un paquet envoyé par le serveur ; la requête d'encaissement
/// ne porte ensuite aucune donnée saisie côté client.
/// </summary>
public sealed class WantedTurnInWindow : WindowControl
{
    private const int WindowWidth = 640;
    private const int Margin = 24;
    private const int RowsTop = 112;
    private const int RowWidth = 592;
    private const int RowHeight = 84;
    /// <summary>
    /// One row's height plus an 8-pixel gap between rows.
    /// </summary>
    private const int RowStep = 92;
    /// <summary>
    /// Entries past the third get no row of their own, but they still count in the total line.
    /// </summary>
    private const int MaxRows = 3;
    private const int PromoHeight = 70;

    /// <summary>Décompte de l'encaissement : rapide, mais lisible (la fenêtre n'ouvre
    /// jamais des millions d'un bloc — on les voit monter).</summary>
    private const long CountMs = 900;

    private static readonly Color White = new(255, 242, 242, 242);
    private static readonly Color Soft = new(255, 166, 177, 200);
    private static readonly Color Dim = new(255, 138, 150, 176);
    private static readonly Color Night = new(255, 11, 14, 23);
    private static readonly Color Gold = new(255, 255, 208, 106);
    private static readonly Color PoliceBlue = new(255, 108, 184, 255);
    private static readonly Color GreenLight = new(255, 140, 235, 170);

    private readonly IFont _body;
    private readonly IFont _strong;
    private readonly WantedTurnInPacket _turnIn;
    /// <summary>
    /// The entry count clamped to 1..3, so an empty packet still keeps room for one row.
    /// </summary>
    private readonly int _rows;
    /// <summary>
    /// A forecast made at opening. The promotion panel it creates is only revealed if the server's
    /// result confirms a grade rise.
    /// </summary>
    private readonly bool _promotion;
    private readonly int _height;

    private readonly Label _title;
    private readonly Label _subtitle;
    private readonly ImagePanel _gradeChip;
    private readonly Label _gradeName;
    private readonly Label _gradeReputation;
    private readonly ImagePanel _gradeFill;
    private readonly Label _gradeNext;
    private readonly Button _close;

    /// <summary>
    /// These controls exist only when there is more than one entry (total) or a forecast promotion
    /// (promo), so they are null otherwise.
    /// </summary>
    private readonly Label? _totalLabel;
    private readonly Label? _totalValue;
    private readonly Label _walletLabel;
    private readonly Label _walletValue;
    private readonly Label _walletGain;
    private readonly ImagePanel? _promo;
    private readonly Label? _promoTitle;
    private readonly Label? _promoOpens;
    private readonly Label? _promoNext;

    private readonly Button _later;
    private readonly Button _cashIn;

    /// <summary>
    /// Row panels in display order, which Layout repositions.
    /// </summary>
    private readonly List<Base> _lines = new();

    /// <summary>
    /// The wallet as it was at opening; the count animates from here to _walletAfter.
    /// </summary>
    private readonly long _walletBefore;
    private long _walletAfter;
    /// <summary>
    /// Zero means no count is running, and Think skips the animation.
    /// </summary>
    private long _countStartedAt;
    private bool _cashed;
    /// <summary>
    /// True between sending the claim and receiving the server's answer.
    /// </summary>
    private bool _waiting;
    private bool _finished;
    /// <summary>
    /// The title bar height the current layout was built for; -1 until Layout first runs.
    /// </summary>
    private int _laidOutTitleBarHeight = -1;

    private static WantedTurnInWindow? _open;

    /// <summary>L'encaissement encore présent à l'écran, le cas échéant.</summary>
    public static WantedTurnInWindow? Current => _open is { IsHidden: false, _finished: false } ? _open : null;

    /// <summary>Seuls les deux premiers paliers de karma font gagner de la réputation.</summary>
    private static bool Honest => Globals.Me?.KarmaTier is Intersect.Config.KarmaTier.Hero or Intersect.Config.KarmaTier.Neutral;

    /// <summary>La hauteur dépend du nombre de primes et de la promotion.</summary>
    public static int HeightOf(int rows, bool promotion) =>
        196 + RowStep * Math.Clamp(rows, 1, MaxRows) + (rows > 1 ? 40 : 0) + (promotion ? PromoHeight + 8 : 0);

    /// <summary>
    /// Closes any earlier cash-in window and the bounty board, then builds the new window, which
    /// shows itself.
    /// </summary>
    public static void Open(WantedTurnInPacket turnIn)
    {
        // Un seul encaissement à la fois : le précédent fait place au nouveau.
        _open?.CloseTurnIn();
        // Le tableau des primes cède la place à l'encaissement.
        WantedBoardWindow.Current?.CloseBoard();
        _open = new WantedTurnInWindow(turnIn);
    }

    /// <summary>
    /// Builds every control, runs Layout, centres the window on the root and shows it. The modal
    /// flag comes from the base window.
    /// </summary>
    private WantedTurnInWindow(WantedTurnInPacket turnIn)
        : base(Interface.CurrentInterface.Root, string.Empty, modal: true, name: nameof(WantedTurnInWindow))
    {
        _turnIn = turnIn;
        _rows = Math.Clamp(turnIn.Entries?.Length ?? 0, 1, MaxRows);
        // The wallet is 0 if there is no local player.
        _walletBefore = Globals.Me?.Zeni ?? 0;
        _walletAfter = _walletBefore;

        var karma = Options.Instance.Karma;
        // Reputation is only summed for the Hero or Neutral tiers. For example, entries worth 30
        // and 50 give a reward of 80, and a promotion is forecast if PoliceGradeOf(reputation +
        // 80) is higher than PoliceGradeOf(reputation).
        var reward = Honest ? (turnIn.Entries ?? Array.Empty<WantedTurnInEntryPacket>()).Sum(entry => entry.Reputation) : 0;
        _promotion = reward > 0 && karma.PoliceGradeOf(turnIn.Reputation + reward) > karma.PoliceGradeOf(turnIn.Reputation);
        // For example, two entries with a promotion give 196 + 92*2 + 40 + 78 = 498; one entry
        // without a promotion gives 196 + 92 = 288.
        _height = HeightOf(_rows, _promotion);

        var gameContent = GameContentManager.Current;
        _body = gameContent.GetFont("chakrapetch");
        _strong = gameContent.GetFont("rajdhanibold");

        // Removed again in both CloseTurnIn and Dispose.
        Interface.InputBlockingComponents.Add(this);
        DeleteOnClose = true;
        DisableResizing();
        // The window's own close is turned off; the custom cross below calls CloseTurnIn instead.
        IsClosable = false;
        Titlebar.ShouldDrawBackground = false;
        TitleLabel.IsHidden = true;
        SetSize(WindowWidth, _height);

        // The background file name follows the same clamped row count and forecast, for example
        // "galvoria_encaisser_2_promotion.png", so it matches the height set above.
        var background = $"galvoria_encaisser_{_rows}{(_promotion ? "_promotion" : string.Empty)}.png";
        var backgroundTexture = gameContent.GetTexture(Framework.Content.TextureType.Gui, background);
        // The same image is used for the active and inactive states, so the background does not
        // change with focus.
        SetImage(backgroundTexture, background, ControlState.Active);
        SetImage(backgroundTexture, background, ControlState.Inactive);

        _title = WantedBoardWindow.MakeLabel(this, "Title", 20, White, gameContent.GetFont("refuel"));
        // The plural title depends on the full entry count, not on the clamped row count.
        _title.Text = (turnIn.Entries?.Length ?? 0) > 1
            ? Strings.WantedTurnIn.TitleMany.ToString().ToUpperInvariant()
            : Strings.WantedTurnIn.TitleOne.ToString().ToUpperInvariant();
        WindowTitle.Apply(_title);

        _subtitle = WantedBoardWindow.MakeLabel(this, "Subtitle", 10, Dim, _body);
        // The zone comes from the player's current map. A null or empty zone falls back to the
        // generic station text.
        var zone = WantedPlaces.ZoneOf(Globals.Me?.MapId ?? Guid.Empty);
        _subtitle.Text = zone is { Length: > 0 }
            ? Strings.WantedBoard.StationIn.ToString(zone)
            : Strings.WantedBoard.Station.ToString();

        // The grade panel holds the grade name, the reputation, the progress track and the fill;
        // ShowGrade fills in its contents.
        _gradeChip = new ImagePanel(this, "Grade")
        {
            MouseInputEnabled = false,
            Texture = gameContent.GetTexture(Framework.Content.TextureType.Gui, "panneau_grade.png"),
        };
        _gradeName = WantedBoardWindow.MakeLabel(_gradeChip, "GradeName", 14, PoliceBlue, _strong);
        _gradeReputation = WantedBoardWindow.MakeLabel(_gradeChip, "GradeReputation", 12, Dim, _strong);
        _gradeReputation.TextAlign = Pos.Right | Pos.CenterV;
        var gradeTrack = new ImagePanel(_gradeChip, "GradeTrack")
        {
            MouseInputEnabled = false,
            Texture = gameContent.GetTexture(Framework.Content.TextureType.Gui, "panneau_grade_piste.png"),
        };
        // The track is 196 by 4 pixels, at the same spot where Layout places the fill, so the
        // fill's width out of 196 shows progress.
        gradeTrack.SetBounds(12, 28, 196, 4);
        _gradeFill = new ImagePanel(_gradeChip, "GradeFill")
        {
            MouseInputEnabled = false,
            Texture = gameContent.GetTexture(Framework.Content.TextureType.Gui, "panneau_grade_jauge.png"),
        };
        _gradeNext = WantedBoardWindow.MakeLabel(_gradeChip, "GradeNext", 8, Dim, _body);

        _close = new Button(this, "Close", true);
        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Active, "galvoria_close_clicked.png");
        // La croix ferme la fenêtre sans encaisser.
        _close.Clicked += (_, _) => CloseTurnIn();

        // A row is built only for entries that exist; with no entries, no row is built, but the
        // one-row space stays.
        var entries = turnIn.Entries ?? Array.Empty<WantedTurnInEntryPacket>();
        for (var index = 0; index < _rows && index < entries.Length; index++)
        {
            _lines.Add(BuildRow(entries[index]));
        }

        // The totals sum every entry in the packet, including any beyond the third row.
        if ((turnIn.Entries?.Length ?? 0) > 1)
        {
            _totalLabel = WantedBoardWindow.MakeLabel(this, "TotalLabel", 9, Dim, _body);
            _totalLabel.Text = Strings.WantedTurnIn.Total.ToString().ToUpperInvariant();
            _totalValue = WantedBoardWindow.MakeLabel(this, "TotalValue", 16, Gold, _strong);
            _totalValue.TextAlign = Pos.Right | Pos.CenterV;
            _totalValue.Text = Strings.WantedBoard.Reward.ToString(
                GalvoriaHud.Amount(entries.Sum(entry => entry.Zeni)),
                GalvoriaHud.Amount(entries.Sum(entry => entry.Experience))) +
                "   " + (Honest
                    ? Strings.WantedTurnIn.ReputationGain.ToString(reward)
                    : Strings.WantedTurnIn.ReputationFrozen.ToString());
        }

        _walletLabel = WantedBoardWindow.MakeLabel(this, "WalletLabel", 10, Dim, _body);
        _walletLabel.Text = Strings.WantedTurnIn.Wallet;
        _walletValue = WantedBoardWindow.MakeLabel(this, "WalletValue", 14, White, _strong);
        _walletValue.TextAlign = Pos.Right | Pos.CenterV;
        _walletGain = WantedBoardWindow.MakeLabel(this, "WalletGain", 13, GreenLight, _strong);
        _walletGain.TextAlign = Pos.Right | Pos.CenterV;
        // Stays hidden until ShowResult has the paid amount.
        _walletGain.IsHidden = true;

        // The panel is built only when a promotion is forecast, and it starts hidden.
        if (_promotion)
        {
            _promo = new ImagePanel(this, "Promotion")
            {
                MouseInputEnabled = false,
                Texture = gameContent.GetTexture(Framework.Content.TextureType.Gui, "encaisser_promo.png"),
                TextureNinePatchMargin = new Framework.Gwen.Margin(8),
                IsHidden = true,
            };
            _promoTitle = WantedBoardWindow.MakeLabel(_promo, "PromotionTitle", 16, PoliceBlue, _strong);
            _promoOpens = WantedBoardWindow.MakeLabel(_promo, "PromotionOpens", 10, Soft, _body);
            _promoNext = WantedBoardWindow.MakeLabel(_promo, "PromotionNext", 9, Dim, _body);
        }

        _later = new Button(this, "Later", false) { Font = _body, FontSize = 10, TextAlign = Pos.Center, UsesHeadingFace = false };
        _later.SetStateTexture(ComponentState.Normal, "panneau_creux_150x30.png");
        _later.SetStateTexture(ComponentState.Hovered, "panneau_creux_150x30_hover.png");
        _later.SetStateTexture(ComponentState.Active, "panneau_creux_150x30_hover.png");
        _later.SetTextColor(Soft, ComponentState.Normal);
        _later.SetTextColor(White, ComponentState.Hovered);
        _later.SetTextColor(White, ComponentState.Active);
        _later.Text = Strings.WantedTurnIn.Later;
        // This calls the same action before and after cashing; only its label changes to "see
        // board" in ShowResult.
        _later.Clicked += (_, _) => ShowBoard();

        _cashIn = new Button(this, "CashIn", false) { Font = _body, FontSize = 10, TextAlign = Pos.Center, UsesHeadingFace = false };
        _cashIn.SetStateTexture(ComponentState.Normal, "panneau_cta_150x30.png");
        _cashIn.SetStateTexture(ComponentState.Hovered, "panneau_cta_150x30_hover.png");
        _cashIn.SetStateTexture(ComponentState.Active, "panneau_cta_150x30_clicked.png");
        // The Disabled look, a hollow texture with green text, is used both while waiting and as
        // the final cashed state.
        _cashIn.SetStateTexture(ComponentState.Disabled, "panneau_creux_150x30.png");
        _cashIn.SetTextColor(Night, ComponentState.Normal);
        _cashIn.SetTextColor(Night, ComponentState.Hovered);
        _cashIn.SetTextColor(Night, ComponentState.Active);
        _cashIn.SetTextColor(GreenLight, ComponentState.Disabled);
        _cashIn.Text = (turnIn.Entries?.Length ?? 0) > 1 ? Strings.WantedTurnIn.CashInAll : Strings.WantedTurnIn.CashIn;
        _cashIn.Clicked += (_, _) => CashIn();

        // Runs after every control exists, since it positions the optional ones too.
        Layout();

        // Au centre de l'écran.
        SetPosition(Math.Max(0, (Interface.CurrentInterface.Root.Width - WindowWidth) / 2), Math.Max(0, (Interface.CurrentInterface.Root.Height - _height) / 2));

        // Starts from the reputation sent at opening and from the wallet snapshot.
        ShowGrade(turnIn.Reputation);
        ShowWallet(_walletBefore);

        Show();
        BringToFront();
    }

    /// <summary>Le serveur confirme l'encaissement : le chiffre défile, le grade avance, et
    /// une éventuelle promotion se signale.</summary>
    public void ShowResult(WantedTurnInResultPacket result)
    {
        // Cleared whatever the outcome, so the guard in CashIn works again.
        _waiting = false;
        // Unpaid: _cashed stays false and the button is re-enabled, so the claim can be sent
        // again.
        if (!result.Paid)
        {
            // Les conditions ont changé entre l'ouverture et l'encaissement : on redonne la main.
            _cashIn.IsDisabled = false;

            return;
        }

        _cashed = true;
        // Negative amounts add nothing to the count. For example, a wallet of 1200 and 400 paid
        // gives a target of 1600.
        _walletAfter = _walletBefore + Math.Max(0, result.Zeni);
        // A non-zero start time makes Think begin the count.
        _countStartedAt = Timing.Global.Milliseconds;
        _walletGain.Text = "+" + GalvoriaHud.Amount(result.Zeni);
        _walletGain.IsHidden = false;
        // Uses the reputation after cashing as reported by the server, not the forecast.
        ShowGrade(result.ReputationAfter);

        var karma = Options.Instance.Karma;
        var gradeAfter = karma.PoliceGradeOf(result.ReputationAfter);
        // The panel is shown only if it was forecast at opening and the server's before/after
        // grades really differ.
        if (_promo != null && gradeAfter > karma.PoliceGradeOf(result.ReputationBefore))
        {
            // Indexed by grade; ShowGrade treats thresholds[g] as the lowest reputation of grade
            // g.
            var thresholds = KarmaOptions.ParseList(karma.PoliceGradeThresholds);
            _promoTitle!.Text = Strings.WantedTurnIn.Promotion.ToString(WantedBoardWindow.GradeName(gradeAfter)).ToUpperInvariant();
            _promoOpens!.Text = WantedBoardWindow.GradeOpens(gradeAfter);
            // Names the next grade only if a threshold exists for it; otherwise it shows the
            // top-grade text.
            _promoNext!.Text = gradeAfter + 1 < thresholds.Length
                ? Strings.WantedBoard.NextGrade.ToString(WantedBoardWindow.GradeName(gradeAfter + 1), GalvoriaHud.Amount(thresholds[gradeAfter + 1]))
                : Strings.WantedBoard.TopGrade.ToString();
            _promo.IsHidden = false;
        }

        _cashIn.Text = Strings.WantedTurnIn.Cashed;
        // The button stays disabled for good, since _cashed now also blocks CashIn.
        _cashIn.IsDisabled = true;
        _later.Text = Strings.WantedTurnIn.SeeBoard;
    }

    private void CashIn()
    {
        // Blocks a second claim once cashed, while an answer is pending, or while the button is
        // disabled.
        if (_cashed || _waiting || _cashIn.IsDisabled)
        {
            return;
        }

        // Set before sending, so quick repeated clicks send a single claim.
        _waiting = true;
        _cashIn.IsDisabled = true;
        PacketSender.SendWantedTurnInClaim();
    }

    private void ShowBoard()
    {
        // On ferme l'encaissement puis on rouvre le tableau mémorisé.
        CloseTurnIn();
        // The board is reopened only after this window is closed, since Open would otherwise close
        // it again.
        WantedBoardWindow.OpenStored();
    }

    public void CloseTurnIn()
    {
        // Repeated calls do nothing after the first.
        if (_finished)
        {
            return;
        }

        _finished = true;
        // Leaves _open alone if it already refers to a newer window.
        if (ReferenceEquals(_open, this))
        {
            _open = null;
        }

        Interface.InputBlockingComponents.Remove(this);
        base.Close();
    }

    protected override void Dispose(bool disposing)
    {
        // Repeats the cleanup from CloseTurnIn, so a window disposed by another path also leaves
        // the blocking list and _open.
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

        // A finished or hidden window neither re-lays out nor counts.
        if (_finished || IsHidden)
        {
            return;
        }

        // Every y position is offset by the title bar height, so the whole layout is redone when
        // that height differs from the one used last.
        if (TitleBarBounds.Height != _laidOutTitleBarHeight)
        {
            Layout();
        }

        if (_countStartedAt <= 0)
        {
            return;
        }

        // Progress from 0 to 1 over 900 ms.
        var t = Math.Clamp((Timing.Global.Milliseconds - _countStartedAt) / (float)CountMs, 0f, 1f);
        // Ease-out cubic. For example, at 450 ms t is 0.5 and eased is 0.875; going from 1200 to
        // 1600, it shows 1200 + 350 = 1550.
        var eased = 1 - MathF.Pow(1 - t, 3);
        ShowWallet(_walletBefore + (long)MathF.Round((_walletAfter - _walletBefore) * eased));
        if (t >= 1)
        {
            // At t = 1 eased is exactly 1, so the final value is _walletAfter; resetting stops
            // further updates.
            _countStartedAt = 0;
        }
    }

    private void ShowWallet(long zeni)
    {
        _walletValue.Text = GalvoriaHud.Amount(zeni) + " Z";
    }

    private void ShowGrade(int reputation)
    {
        var karma = Options.Instance.Karma;
        // Parsed on every call, so it always matches the current options.
        var thresholds = KarmaOptions.ParseList(karma.PoliceGradeThresholds);
        // A negative reputation is shown and graded as 0.
        reputation = Math.Max(0, reputation);
        var grade = karma.PoliceGradeOf(reputation);
        _gradeName.Text = WantedBoardWindow.GradeName(grade).ToUpperInvariant();
        // A higher grade exists, so the bar shows progress from this grade's threshold to the next
        // one.
        if (grade + 1 < thresholds.Length)
        {
            // The clamp keeps the index in range if the grade is negative.
            var floor = thresholds[Math.Clamp(grade, 0, thresholds.Length - 1)];
            var next = thresholds[grade + 1];
            _gradeReputation.Text = Strings.WantedBoard.Reputation.ToString(GalvoriaHud.Amount(reputation), GalvoriaHud.Amount(next));
            _gradeNext.Text = Strings.WantedBoard.NextGrade.ToString(WantedBoardWindow.GradeName(grade + 1), GalvoriaHud.Amount(next));
            // Equal thresholds give a full bar instead of a division by zero. For example,
            // thresholds [0, 100, 300] at reputation 180, if graded 1, give (180 - 100) / 200 =
            // 0.4, so the fill is 78 pixels wide.
            var ratio = next > floor ? Math.Clamp((float)(reputation - floor) / (next - floor), 0, 1) : 1;
            _gradeFill.SetSize(Math.Max(0, (int)(196 * ratio)), 4);
        }
        else
        {
            _gradeReputation.Text = GalvoriaHud.Amount(reputation);
            _gradeNext.Text = Strings.WantedBoard.TopGrade.ToString();
            _gradeFill.SetSize(196, 4);
        }

        // A zero-width fill, such as when reputation is exactly at a grade's threshold, is hidden.
        _gradeFill.IsHidden = _gradeFill.Width <= 0;
    }

    private Base BuildRow(WantedTurnInEntryPacket entry)
    {
        // A child of the window; Layout sets its position from the row index.
        var row = new ImagePanel(this, "Row")
        {
            MouseInputEnabled = false,
            Texture = GameContentManager.Current.GetTexture(Framework.Content.TextureType.Gui, "encaisser_ligne.png"),
        };
        row.SetSize(RowWidth, RowHeight);

        var portrait = new WantedBoardWindow.PosterPortrait(row, "Portrait") { Sprite = entry.Sprite, Tint = GalvoriaHud.White };
        portrait.SetBounds(13, 11, 62, 62);

        var name = WantedBoardWindow.MakeLabel(row, "Name", 15, White, _strong);
        name.Text = entry.Name;
        name.SetBounds(88, 6, 300, Margin);

        var who = WantedBoardWindow.MakeLabel(row, "Who", 9, Dim, _body);
        who.Text = Strings.WantedBoard.EliteLevel.ToString(entry.Level);
        who.SetBounds(88, 30, 300, 18);

        // La zone vient de la carte ; le détail du lieu s'y ajoute s'il ne la contient pas déjà.
        var zone = WantedPlaces.ZoneOf(entry.MapId);
        var detail = entry.Place?.Trim() ?? string.Empty;
        // For example, with zone "Port", the detail "Port docks" stays as it is, the detail
        // "docks" becomes "Port (docks)", and an empty detail gives "Port". If both are empty, the
        // unknown-place text is used.
        var place = zone.Length == 0
            ? detail
            : detail.Length == 0 || detail.Contains(zone, StringComparison.OrdinalIgnoreCase)
                ? (detail.Length == 0 ? zone : detail)
                : zone + " (" + detail + ")";
        var killed = Strings.WantedTurnIn.Killed.ToString(
            place.Length > 0 ? place : Strings.WantedBoard.UnknownPlace.ToString(),
            WantedPlaces.Elapsed(entry.Minutes));
        // Une seule ligne affichée : la suite est remplacée par une ellipse.
        var lines = WantedBoardWindow.Wrap(killed, 290, 9, _body);
        var where = WantedBoardWindow.MakeLabel(row, "Where", 9, Soft, _body);
        where.Text = lines.Count > 1 ? lines[0] + "…" : lines[0];
        where.SetBounds(88, 50, 300, 20);

        var amount = Strings.WantedBoard.Reward.ToString(
            GalvoriaHud.Amount(entry.Zeni), GalvoriaHud.Amount(entry.Experience));
        var reward = WantedBoardWindow.MakeLabel(row, "Reward", 17, Gold, _strong);
        reward.Text = amount;
        reward.TextAlign = Pos.Right | Pos.CenterV;
        reward.SetBounds(390, 14, 190, 28);

        // La pièce se place juste à gauche du montant.
        var coin = new ImagePanel(row, "Coin")
        {
            MouseInputEnabled = false,
            Texture = GameContentManager.Current.GetTexture(Framework.Content.TextureType.Gui, "galvoria_echange_coin.png"),
        };
        // The reward label's right edge is 390 + 190 = 580. For example, text 100 pixels wide puts
        // the 12-pixel coin at x 462, leaving 6 pixels before the text.
        coin.SetBounds(580 - WantedBoardWindow.Measure(_strong, 17, amount) - 18, 22, 12, 12);

        var reputation = WantedBoardWindow.MakeLabel(row, "Reputation", 12, PoliceBlue, _strong);
        // Only the Hero and Neutral tiers show a gain; others show the frozen notice, as in the
        // total line.
        reputation.Text = Honest
            ? Strings.WantedTurnIn.ReputationGain.ToString(entry.Reputation)
            : Strings.WantedTurnIn.ReputationFrozen.ToString();
        reputation.TextAlign = Pos.Right | Pos.CenterV;
        reputation.SetBounds(390, 44, 190, 22);

        return row;
    }

    /// <summary>
    /// Converts a y measured from the window's top edge into child coordinates by subtracting the
    /// title bar height. For example, with a 24-pixel bar, FrameY(112) is 88.
    /// </summary>
    private int FrameY(int windowY) => windowY - _laidOutTitleBarHeight;

    private void Layout()
    {
        // Recorded so Think can tell when the title bar has changed height.
        _laidOutTitleBarHeight = TitleBarBounds.Height;
        _title.SetSize(340, 36);
        _title.SetPosition(Margin, FrameY(12));
        _subtitle.SetSize(340, 20);
        _subtitle.SetPosition(26, FrameY(52));

        _close.SetSize(Margin, Margin);
        _close.SetPosition(596, FrameY(14));

        _gradeChip.SetSize(220, 58);
        _gradeChip.SetPosition(364, FrameY(12));
        _gradeName.SetBounds(12, 4, 120, 22);
        _gradeReputation.SetBounds(120, 4, 88, 22);
        _gradeFill.SetPosition(12, 28);
        _gradeNext.SetBounds(12, 34, 196, 18);

        for (var index = 0; index < _lines.Count; index++)
        {
            // Rows sit at y 112, 204 and 296 before the title bar offset.
            _lines[index].SetPosition(Margin, FrameY(RowsTop + index * RowStep));
        }

        // Starts 4 pixels below the last row slot. For example, two rows give 112 + 184 + 4 = 300,
        // so the total is at 300, the wallet at 340, the promo at 370 and the buttons at 452.
        var y = RowsTop + _rows * RowStep - 8 + 12;
        if (_totalLabel != null && _totalValue != null)
        {
            _totalLabel.SetBounds(36, FrameY(y), 120, 32);
            _totalValue.SetBounds(164, FrameY(y), 440, 32);
            y += 40;
        }

        _walletLabel.SetBounds(Margin, FrameY(y), 200, Margin);
        // The gain spans x 526 to 616, and the wallet value ends 8 pixels to its left.
        _walletGain.SetBounds(WindowWidth - Margin - 90, FrameY(y), 90, Margin);
        _walletValue.SetBounds(WindowWidth - Margin - 90 - 8 - 200, FrameY(y), 200, Margin);
        y += 30;

        if (_promo != null)
        {
            _promo.SetBounds(Margin, FrameY(y), RowWidth, PromoHeight);
            _promoTitle!.SetBounds(14, 6, 564, Margin);
            _promoOpens!.SetBounds(14, 28, 564, 20);
            _promoNext!.SetBounds(14, 46, 564, 18);
            y += PromoHeight + 8;
        }

        // Action principale à droite, repli juste à sa gauche.
        _cashIn.SetSize(150, 30);
        // Cash-in sits at x 466 and Later at x 306, with a 10-pixel gap between them.
        _cashIn.SetPosition(WindowWidth - Margin - 150, FrameY(y + 4));
        _later.SetSize(150, 30);
        _later.SetPosition(WindowWidth - Margin - 150 - 10 - 150, FrameY(y + 4));
    }
}
