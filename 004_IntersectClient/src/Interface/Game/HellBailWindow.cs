/*
 * Shows a modal bail prompt for a detained player. Open builds a single instance and cancels any
 * earlier one; the static slot that Current reads holds it. The constructor loads fonts and
 * textures, builds the labels, coin images and buttons, lays them out and centres the window. On
 * each Think tick, the window closes itself once the player is no longer detained, lays itself out
 * again if the title bar height changed, refreshes the timer and balance, and steps the coin
 * animation. Confirm and Cancel both end in Finish, but only Confirm sends the pay packet, and
 * only when the balance covers the bail.
 */
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Config;
using Intersect.Framework.Core;

using Color = Intersect.Color;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// Modal window that offers a detained player to pay their bail.
/// </summary>
public sealed class HellBailWindow : WindowControl
{
    /// <summary>
    /// The coin texture is one horizontal strip cut into this many equal frames, each strip.Width /
    /// CoinFrames wide.
    /// </summary>
    private const int CoinFrames = 4;

    /// <summary>
    /// The coin stays on frame 0 for this long, then steps through frames 1..3 at CoinFrameMs each,
    /// so one cycle is 1600 + 3 * 90 = 1870 ms.
    /// </summary>
    private const int CoinRestMs = 1600;

    private const int CoinFrameMs = 90;

    private const int WindowWidth = 440;

    private const int WindowHeight = 286;

    private const int Gutter = 24;

    /// <summary>
    /// 440 - 2 * 24 = 392, the width of the rule between the gutters.
    /// </summary>
    private const int ContentWidth = WindowWidth - Gutter * 2;

    private static readonly Color White = new(255, 242, 242, 242);

    private static readonly Color Entry = new(255, 196, 204, 220);

    private static readonly Color Muted = new(255, 176, 186, 206);

    private static readonly Color Dim = new(255, 150, 160, 182);

    private static readonly Color Night = new(255, 11, 14, 23);

    private static readonly Color OrangeLight = new(255, 255, 172, 82);

    private static readonly Color Gold = new(255, 245, 190, 90);

    private static readonly Color Alert = new(255, 255, 120, 110);

    /// <summary>
    /// Finish and Dispose clear this only while it still points at their own instance, so a
    /// replaced window that is disposed later cannot wipe out the newer one.
    /// </summary>
    private static HellBailWindow? _open;

    private readonly long _bail;

    private readonly IFont _body;

    private readonly IGameTexture? _coinStrip;

    /// <summary>
    /// Every panel made by MakeCoin lands here, so AnimateCoins moves them all to the same frame
    /// together.
    /// </summary>
    private readonly List<ImagePanel> _coins = [];

    private readonly Label _title;

    private readonly Button _close;

    private readonly Label _counter;

    private readonly Label _hint;

    private readonly Label _sentenceCaption;

    private readonly Label _sentence;

    private readonly ImagePanel _rule;

    private readonly Label _bailCaption;

    private readonly Label _bailAmount;

    private readonly ImagePanel _bailMark;

    private readonly Label _balanceCaption;

    private readonly Label _balanceAmount;

    private readonly ImagePanel _balanceMark;

    private readonly Button _wait;

    private readonly Button _pay;

    /// <summary>
    /// Set once by Finish; afterwards Confirm and Cancel return at once and Think stops working, so
    /// one window sends the pay packet at most once.
    /// </summary>
    private bool _finished;

    // The title-bar height the controls were last laid out against. It only
    // moves when the art is rescaled, so this settles after at most a frame or
    // two of Think().
    private int _laidOutTitleBarHeight = -1;

    /// <summary>
    /// -1 matches no frame, so the first AnimateCoins call always sets a texture rect.
    /// </summary>
    private int _coinFrame = -1;

    /// <summary>
    /// Holds the last "seconds:balance" key drawn. "?" has no colon and can never match a real key,
    /// so the first Refresh always draws.
    /// </summary>
    private string _shown = "?";

    // ------------------------------------------------------------- construct

    private HellBailWindow(long bail, DetentionPlace place) : base(
        Interface.CurrentInterface.Root,
        string.Empty,
        modal: true,
        nameof(HellBailWindow)
    )
    {
        _bail = bail;
        // Chooses the prison wording for the title and counter text; the rest of the window is the
        // same for both places.
        var isPrison = place == DetentionPlace.Prison;

        var content = GameContentManager.Current;
        _body = content.GetFont("chakrapetch")!;
        var display = content.GetFont("rajdhanibold")!;
        var heading = content.GetFont("refuel")!;

        // Removed again in Finish and in Dispose, so input is only blocked while the window is up.
        Interface.InputBlockingComponents.Add(this);
        DeleteOnClose = true;
        DisableResizing();
        // Closing goes through the custom close button and Wait, which both call Cancel, so the
        // static slot and input blocking are always released.
        IsClosable = false;

        Titlebar.ShouldDrawBackground = false;
        TitleLabel.IsHidden = true;
        SetSize(WindowWidth, WindowHeight);
        var frame = content.GetTexture(TextureType.Gui, "galvoria_caution.png")!;
        SetImage(frame, "galvoria_caution.png", ControlState.Active);
        SetImage(frame, "galvoria_caution.png", ControlState.Inactive);
        // May be null; MakeCoin and AnimateCoins skip texture rects unless the strip has a
        // positive width.
        _coinStrip = content.GetTexture(TextureType.Item, "zeni_anime.png");

        _title = MakeLabel(this, "Title", 18, White, heading);
        _title.Text = (isPrison
            ? Strings.Hell.PrisonWindowTitle
            : Strings.Hell.WindowTitle
        ).ToString().ToUpperInvariant();
        WindowTitle.Apply(_title);

        _close = new Button(this, "Close", true);
        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Clicked, "galvoria_close_clicked.png");
        _close.Clicked += (_, _) => Cancel();

        _counter = MakeLabel(this, "Counter", 12, White, _body);
        _counter.Text = isPrison
            ? Strings.Hell.PrisonCounterName
            : Strings.Hell.CounterName;

        _hint = MakeLabel(this, "Hint", 10, Muted, _body);
        _hint.Text = Strings.Hell.CounterHint;

        _sentenceCaption = MakeLabel(this, "SentenceCaption", 10, Muted, _body);
        _sentenceCaption.Text = Strings.Hell.SentenceLeft.ToString().ToUpperInvariant();
        _sentenceCaption.TextAlign = Pos.Right | Pos.CenterV;

        _sentence = MakeLabel(this, "Sentence", 14, White, display);
        _sentence.TextAlign = Pos.Right | Pos.CenterV;

        _rule = MakeImage(this, "Rule", "hdv_filet.png");

        _bailCaption = MakeLabel(this, "BailCaption", 12, Entry, _body);
        _bailCaption.Text = Strings.Hell.BailCaption;

        _bailAmount = MakeLabel(this, "BailAmount", 20, Gold, display);
        // The bail is fixed for this window, so its text is set once; Refresh only recolours it.
        _bailAmount.Text = MarketWindow.FormatAmount(bail);
        _bailAmount.TextAlign = Pos.Right | Pos.CenterV;

        // This must come after _coinStrip is assigned, because MakeCoin reads it.
        _bailMark = MakeCoin("BailMark", 22);

        _balanceCaption = MakeLabel(this, "BalanceCaption", 10, Muted, _body);
        _balanceAmount = MakeLabel(this, "BalanceAmount", 13, Muted, display);
        _balanceAmount.TextAlign = Pos.Right | Pos.CenterV;

        _balanceMark = MakeCoin("BalanceMark", 16);

        // The key's last part, 128x34, gives the button size; see MakeButton.
        _wait = MakeButton("Wait", "galvoria_btn_128x34", Entry);
        _wait.Text = Strings.Hell.Wait;
        _wait.Clicked += (_, _) => Cancel();

        _pay = MakeButton("Pay", "galvoria_cta_244x34", Night);
        // Overrides the OrangeLight hover ink that MakeButton sets, so the Pay text stays dark on
        // its bright texture.
        _pay.SetTextColor(Night, ComponentState.Hovered);
        _pay.Text = Strings.Hell.Pay;
        _pay.Clicked += (_, _) => Confirm();

        // Centres the window on the root and clamps it at 0 when the root is smaller. For a
        // 1280x720 root this gives (420, 217).
        Layout();
        SetPosition(
            Math.Max(0, (Interface.CurrentInterface.Root.Width - WindowWidth) / 2),
            Math.Max(0, (Interface.CurrentInterface.Root.Height - WindowHeight) / 2)
        );
        // Fills the timer and balance before the first Show so the window never appears empty.
        Refresh();
        Show();
        BringToFront();
    }

    /// <summary>The bail window the player is looking at, or null.</summary>
    public static HellBailWindow? Current
    {
        get
        {
            var window = _open;
            // A window that exists but is hidden counts as not open.
            return window is { IsHidden: false } ? window : null;
        }
    }

    public static void Open(long bail, DetentionPlace place)
    {
        // Only one bail window can exist; the old one is finished before the new one is stored.
        _open?.Cancel();
        _open = new HellBailWindow(bail, place);
    }

    public void Confirm()
    {
        if (_finished || !CanAfford())
        {
            return;
        }

        // Finish runs before the send, so repeat clicks on Pay hit _finished and return without
        // sending again.
        Finish();
        PacketSender.SendPayHellBail();
    }

    public void Cancel()
    {
        if (_finished)
        {
            return;
        }

        Finish();
    }

    private void Finish()
    {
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
        // Repeats Finish's cleanup for a window disposed without going through Finish. Both steps
        // do nothing harmful if they were already done.
        Interface.InputBlockingComponents.Remove(this);
        if (ReferenceEquals(_open, this))
        {
            _open = null;
        }

        base.Dispose(disposing);
    }

    // --------------------------------------------------------------- life

    public override void Think()
    {
        base.Think();
        if (_finished || IsHidden)
        {
            return;
        }

        var me = Globals.Me;
        if (me is null || !me.IsDetained)
        {
            // The window closes on its own once the sentence ends or bail is paid elsewhere and
            // the player is released.
            Cancel();
            return;
        }

        // Positions depend on the title bar height through FrameY, so a rescaled frame needs a new
        // layout.
        if (TitleBarBounds.Height != _laidOutTitleBarHeight)
        {
            Layout();
        }

        Refresh();
        AnimateCoins();
    }

    private bool CanAfford() => Globals.Me is { } me && me.Zeni >= _bail;

    private void Refresh()
    {
        var me = Globals.Me;
        if (me is null)
        {
            return;
        }

        var remaining = me.HellSentenceRemainingMs;
        var balance = me.Zeni;
        // For 125400 ms left and a balance of 5000, the key is "125:5000". Labels are only
        // rewritten when a whole second passes or the balance changes.
        var key = $"{remaining / 1000}:{balance}";
        if (key == _shown)
        {
            return;
        }

        _shown = key;

        // 125400 ms gives 2 minutes and 125 % 60 = 5 seconds, so "02:05". Minutes are not wrapped
        // into hours, so 3725000 ms shows "62:05".
        _sentence.Text = $"{remaining / 60_000:00}:{(remaining / 1000) % 60:00}";
        // With a bail of 3000, a balance of 5000 shows what remains afterwards (2000). A balance
        // of 1000 shows the shortfall (2000) in Alert red.
        var affordable = balance >= _bail;
        _bailAmount.SetTextColor(affordable ? Gold : Alert, ComponentState.Normal);
        _balanceCaption.Text = affordable ? Strings.Hell.BalanceAfter : Strings.Hell.Missing;
        _balanceAmount.Text = MarketWindow.FormatAmount(
            affordable ? balance - _bail : _bail - balance
        );
        _balanceAmount.SetTextColor(affordable ? Muted : Alert, ComponentState.Normal);

        // Only blocks the click; Confirm still checks CanAfford against the live balance.
        _pay.IsDisabled = !affordable;
    }

    // -------------------------------------------------------------- art

    private void AnimateCoins()
    {
        var strip = _coinStrip;
        // True when the strip is null or its width is zero or negative.
        if (strip?.Width is not > 0)
        {
            return;
        }

        const int cycleMs = CoinRestMs + (CoinFrames - 1) * CoinFrameMs;
        var phase = Timing.Global.Milliseconds % cycleMs;
        // Phase 1650 gives 1 + 50/90 = frame 1, phase 1700 gives 1 + 100/90 = frame 2, and phase
        // 1869 gives frame 3. Math.Min stops the step from ever reaching frame 4.
        var frame = phase < CoinRestMs
            ? 0
            : Math.Min(CoinFrames - 1, 1 + (int)((phase - CoinRestMs) / CoinFrameMs));
        if (frame == _coinFrame)
        {
            return;
        }

        _coinFrame = frame;
        var frameWidth = strip.Width / CoinFrames;
        foreach (var coin in _coins)
        {
            // The on-screen size is saved first so the coin can be restored to it after the
            // texture rect changes.
            var width = coin.Width;
            coin.SetTextureRect(frame * frameWidth, 0, frameWidth, strip.Height);
            coin.SetSize(width, width); // SetTextureRect changes the framework's measured size.
        }
    }

    // --------------------------------------------------------------- layout

    // A WindowControl offsets its title bar, but child controls coming from a
    // declared base position are parented straight to it.
    private int FrameY(int windowY) => windowY - _laidOutTitleBarHeight;

    /// <summary>
    /// Coordinates are written in whole-window pixels and shifted up by the title bar height
    /// through FrameY. The height is recorded so Think can spot a change.
    /// </summary>
    private void Layout()
    {
        // Must be stored before any FrameY call below, which subtracts it.
        _laidOutTitleBarHeight = TitleBarBounds.Height;

        _title.SetSize(340, 34);
        _title.SetPosition(Gutter, FrameY(9));

        _close.SetSize(Gutter, Gutter);
        _close.SetPosition(WindowWidth - Gutter - 20, FrameY(14));

        _counter.SetSize(252, Gutter);
        _counter.SetPosition(Gutter, FrameY(68));
        _hint.SetSize(280, 20);
        _hint.SetPosition(Gutter, FrameY(92));

        _sentenceCaption.SetSize(130, 20);
        _sentenceCaption.SetPosition(WindowWidth - Gutter - 130, FrameY(68));
        _sentence.SetSize(130, 26);
        _sentence.SetPosition(WindowWidth - Gutter - 130, FrameY(90));

        _rule.SetSize(ContentWidth, 1);
        _rule.SetPosition(Gutter, FrameY(128));

        _bailCaption.SetSize(160, 36);
        _bailCaption.SetPosition(Gutter, FrameY(140));
        _bailAmount.SetSize(170, 36);
        _bailAmount.SetPosition(220, FrameY(140));
        // The coin marks are sized in MakeCoin, so only their positions are set here.
        _bailMark.SetPosition(394, FrameY(147));

        _balanceCaption.SetSize(220, Gutter);
        _balanceCaption.SetPosition(Gutter, FrameY(176));
        _balanceAmount.SetSize(140, Gutter);
        _balanceAmount.SetPosition(256, FrameY(176));
        _balanceMark.SetPosition(400, FrameY(180));

        // The buttons take their size from their texture key in MakeButton, so only their
        // positions are set here.
        const int buttonY = 234;
        _wait.SetPosition(Gutter, FrameY(buttonY));
        // 440 - 24 - 244 = 172, which puts Pay's right edge on the right gutter.
        _pay.SetPosition(WindowWidth - Gutter - 244, FrameY(buttonY));
    }

    // ------------------------------------------------------------ building

    // Gwen bakes a control's text size into its geometry at construction, so
    // assigning a font afterwards does not resize it.
    private static Label MakeLabel(Base parent, string name, int size, Color color, IFont? font)
    {
        // AutoSizeToContents is off so the fixed sizes set in Layout are not overridden by the
        // text.
        var label = new Label(parent, name, false)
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

    private static ImagePanel MakeImage(Base parent, string name, string texture)
    {
        return new ImagePanel(parent, name)
        {
            MouseInputEnabled = false,
            Texture = GameContentManager.Current.GetTexture(TextureType.Gui, texture),
        };
    }

    private ImagePanel MakeCoin(string name, int size)
    {
        var panel = new ImagePanel(this, name)
        {
            MouseInputEnabled = false,
            Texture = _coinStrip,
        };
        var strip = _coinStrip;
        if (strip?.Width is > 0)
        {
            // Shows only frame 0 until AnimateCoins takes over; with no strip, the whole texture
            // is used.
            panel.SetTextureRect(0, 0, strip.Width / CoinFrames, strip.Height);
        }

        // Set after SetTextureRect, which changes the measured size.
        panel.SetSize(size, size);
        _coins.Add(panel);

        return panel;
    }

    // The button's size is read from the end of its texture key. Gwen also
    // bakes the text size in at construction, so both are set here.
    private Button MakeButton(string name, string key, Color ink)
    {
        // The last underscore-separated part of the key is WIDTHxHEIGHT; "galvoria_cta_244x34" gives
        // 244 by 34. A key without that suffix makes int.Parse throw.
        var size = key.Split('_')[^1].Split('x');
        var width = int.Parse(size[0]);
        var height = int.Parse(size[1]);

        var button = new Button(this, name, false)
        {
            Font = _body,
            FontSize = 11,
            TextAlign = Pos.Center,
            UsesHeadingFace = false,
        };
        // Each state texture is the key plus a suffix, so every button key needs four matching GUI
        // files.
        button.SetStateTexture(ComponentState.Normal, key + ".png");
        button.SetStateTexture(ComponentState.Hovered, key + "_hover.png");
        button.SetStateTexture(ComponentState.Clicked, key + "_clicked.png");
        button.SetStateTexture(ComponentState.Disabled, key + "_disabled.png");
        button.SetTextColor(ink, ComponentState.Normal);
        button.SetTextColor(OrangeLight, ComponentState.Hovered);
        button.SetTextColor(Night, ComponentState.Clicked);
        button.SetTextColor(Dim, ComponentState.Disabled);
        button.SetSize(width, height);

        return button;
    }
}
