using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;

using Intersect.Client.Interface.Game;
using Intersect.Client.Localization;

using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// Modal to choose the quantity of an item. Editable field, guided controls, slider, remaining
/// quantity and, when the trade has one, the total, the wallet balance and the confirm button.
/// </summary>
/// <remarks>One at a time, matching the transaction in progress: a new window replaces
/// whatever was open before.</remarks>
public sealed partial class QuantityWindow : WindowControl
{
    /// <summary>
    /// The two heights differ only by the pricing band; every other coordinate is shared, so
    /// growing one means moving the buttons, which sit 52 below the bottom.
    /// </summary>
    private const int WindowWidth = 440;
    private const int PlainHeight = 326;
    private const int PricedHeight = 408;

    /// <summary>Page margin.</summary>
    private const int Margin = 24;

    /// <summary>Width of the usable area between the margins.</summary>
    private const int ContentWidth = Margin * 2 + 344;

    /// <summary>Vertical alignment of the selector row.</summary>
    private const int StepY = 144;

    /// <summary>Side of the step and slot buttons.</summary>
    private const int StepHeight = 40;

    /// <summary>Vertical alignment of the slider.</summary>
    private const int SliderY = 198;

    /// <summary>Size of the slider knob art.</summary>
    private const int KnobSize = 20;

    /// <summary>Height of the progress bar.</summary>
    private const int RailHeight = 10;

    /// <summary>
    /// Colors are built as alpha first, then red, green and blue; every entry here is fully opaque.
    /// </summary>
    private static readonly Color White = new(255, 242, 242, 242);
    private static readonly Color Entry = new(255, 196, 204, 220);
    private static readonly Color Muted = new(255, 176, 186, 206);
    private static readonly Color Dim = new(255, 150, 160, 182);
    private static readonly Color Night = new(255, 11, 14, 23);

    // The hovered button label, the total, and the total and balance once the balance is short
    // (which holds back the confirmation).
    private static readonly Color OrangeLight = new(255, 255, 172, 82);
    /// <summary>
    /// Gold is the normal colour of the total, and Alert replaces it on both the total and the
    /// balance when the balance would go below zero.
    /// </summary>
    private static readonly Color Gold = new(255, 245, 190, 90);
    private static readonly Color Alert = new(255, 255, 120, 110);

    /// <remarks>
    /// The coin strip is four cells long: a long rest on the first cell, then the other three
    /// in quick succession.
    /// </remarks>
    private const int CoinFrames = 4;
    /// <summary>
    /// One cycle lasts 1600 + 3 × 90 = 1870 ms. Cell zero shows for the first 1600 ms, then cells
    /// one to three show for 90 ms each.
    /// </summary>
    private const int CoinRestMs = 1600;
    private const int CoinFrameMs = 90;

    /// <summary>
    /// This is the single open window. A new one cancels it, and Finish or Dispose clears it, but
    /// only when it still points at that same instance.
    /// </summary>
    private static QuantityWindow? _open;

    private readonly QuantityPricing? _pricing;
    private readonly Action<int> _onConfirm;
    /// <summary>
    /// This is polled from Think on every frame while the window is visible and not yet finished.
    /// </summary>
    private readonly Func<bool>? _stillValid;

    private readonly IFont _body;

    private readonly Label _title;
    private readonly Button _close;

    private readonly ImagePanel _slot;
    private readonly Label _name;
    private readonly Label _kind;

    private readonly ImagePanel _topRule;

    private readonly Button _minus;
    private readonly QuantityField _field;
    private readonly Button _plus;
    private readonly Button _max;

    private readonly ImagePanel _rail;
    private readonly ImagePanel _fill;
    private readonly Slider _slider;

    private readonly Label _limit;
    private readonly Label _maxLegend;

    private readonly Button _cancel;
    private readonly Button _confirm;

    private readonly IGameTexture? _coinStrip;
    private readonly List<ImagePanel> _coins = [];

    private readonly Label? _unitCaption;
    private readonly Label? _unitAmount;
    private readonly ImagePanel? _unitMark;
    private readonly ImagePanel? _priceRule;
    private readonly Label? _totalCaption;
    private readonly Label? _totalAmount;
    private readonly ImagePanel? _totalMark;

    private readonly Label? _balanceCaption;
    private readonly Label? _balanceAmount;
    private readonly ImagePanel? _balanceMark;

    private readonly int _maximum;
    private readonly int _windowHeight;

    private int _quantity;
    private bool _finished;
    private bool _syncing;
    /// <summary>
    /// Starts at -1 so that the first Think after the skin is applied always triggers a new layout.
    /// </summary>
    private int _laidOutTitleBarHeight = -1;
    /// <summary>
    /// This is the fill's share of the rail, from 0 to 1, and it is set only by SetQuantity.
    /// </summary>
    private double _fillRatio;
    /// <summary>
    /// Starts at -1, which is never a real cell, so the first AnimateCoins call always sets the
    /// texture rectangle.
    /// </summary>
    private int _coinFrame = -1;
    /// <summary>
    /// Holds the quantity:owned key from the last time the prices were drawn. Setting it to "?"
    /// forces the next RefreshPrices to redraw.
    /// </summary>
    private string _shownPrices = "?";

    /// <summary>The quantity window on display, if any.</summary>
    public static QuantityWindow? Current
    {
        get
        {
            // The field is copied into a local so the null check and the hidden check both look at
            // the same instance.
            var window = _open;
            return window is null || window.IsHidden ? null : window;
        }
    }

    /// <param name="confirmLabel">The confirm button's label, with the amount attached
    /// (“Sell 320 000 Zeni”, “Retirer 5”...).</param>
    /// <param name="quantity">The initial selection's value.</param>
    /// <param name="onConfirm">Called with the chosen quantity; the window is closed beforehand.</param>
    /// <param name="pricing">How much the trade costs per unit; null for an action without a price,
    /// which then shows no pricing band.</param>
    /// <param name="limitHint">The conditions explaining <paramref name="maximum"/>; null to omit the line.</param>
    /// <param name="stillValid">Checked every frame ; the window closes on its own if the transaction
    /// is no longer possible (the item sold has ended up somewhere else...).</param>
    public QuantityWindow(
        string title, ItemDescriptor item, string confirmLabel, int quantity, int maximum,
        Action<int> onConfirm, QuantityPricing? pricing = null, string? limitHint = null, Func<bool>? stillValid = null
    ) : base(Interface.CurrentInterface.Root, string.Empty, true, nameof(QuantityWindow))
    {
        // Cancelling the previous window removes it from the input blockers and closes it before
        // this window takes its place.
        _open?.Cancel();
        _open = this;

        _pricing = pricing;
        _onConfirm = onConfirm;
        _stillValid = stillValid;
        // The maximum is at least 1, so the clamps below never get an empty range. A maximum of 0
        // or less behaves like a maximum of 1.
        _maximum = Math.Max(1, maximum);
        _windowHeight = pricing == null ? PlainHeight : PricedHeight;

        var content = GameContentManager.Current;
        _body = content.GetFont("chakrapetch");
        var amount = content.GetFont("rajdhanibold");
        var heading = content.GetFont("refuel");

        // Modal, like the input dialog.
        Interface.InputBlockingComponents.Add(this);

        // The close button and every close path go through Cancel or Confirm, so that the blocker
        // list and the open-window slot are released.
        DeleteOnClose = true;
        DisableResizing();
        IsClosable = false;
        Titlebar.ShouldDrawBackground = false;
        TitleLabel.IsHidden = true;

        SetSize(WindowWidth, _windowHeight);

        // The plate with the pricing band is taller; both plates share every other coordinate.
        var plate = pricing == null ? "galvoria_quantite.png" : "galvoria_quantite_prix.png";
        var texture = content.GetTexture(TextureType.Gui, plate);
        SetImage(texture, plate, ControlState.Active);
        SetImage(texture, plate, ControlState.Inactive);

        // The strip holds the four cells of the animated coin.
        _coinStrip = content.GetTexture(TextureType.Item, "zeni_anime.png");

        _title = MakeLabel(this, "Title", 18, White, heading);
        _title.Text = title.ToUpperInvariant();
        WindowTitle.Apply(_title);

        _close = new Button(this, "Close", true);
        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Active, "galvoria_close_clicked.png");
        _close.Clicked += (_, _) => Cancel();

        _slot = MakeImage(this, "Slot", "galvoria_slot.png");
        _slot.TextureNinePatchMargin = new Margin(6);
        var icon = MakeImage(_slot, "Icon");
        icon.Texture = content.GetTexture(TextureType.Item, item.Icon);
        icon.SetSize(32, 32);
        icon.SetPosition(5, 5);

        _name = MakeLabel(this, "Name", 12, RarityColor(item), _body);
        _name.Text = item.Name;

        _kind = MakeLabel(this, "Kind", RailHeight, Muted, _body);
        _kind.Text = Classification(item);

        if (pricing != null)
        {
            _unitCaption = MakeLabel(this, "UnitCaption", 9, Muted, _body);
            _unitCaption.Text = (pricing.Earning ? Strings.Quantity.BuybackPrice : Strings.Quantity.UnitPrice).ToString().ToUpperInvariant();
            _unitCaption.TextAlign = Pos.Right | Pos.CenterV;

            _unitAmount = MakeLabel(this, "UnitAmount", 14, White, amount);
            _unitAmount.Text = MarketWindow.FormatAmount(pricing.UnitPrice);
            _unitAmount.TextAlign = Pos.Right | Pos.CenterV;

            _unitMark = MakeCurrencyMark("UnitMark", pricing.Currency, 18);
        }

        // --- The adjustment band ---

        _topRule = MakeImage(this, "TopRule", "hdv_filet.png");

        _minus = MakeStepButton("Minus", "galvoria_pas_moins");
        // Clicking minus at 1 leaves the quantity at 1. Clicking plus at the maximum leaves it at
        // the maximum, and SetQuantity clamps either way.
        _minus.Clicked += (_, _) => SetQuantity(Math.Max(1, _quantity - 1));

        // Seven digits allow up to 9,999,999. Longer values cannot be typed, and anything above
        // the maximum is clamped when it is parsed.
        _field = new QuantityField(this, "Field")
        {
            Font = heading,
            FontSize = 20,
            TextAlign = Pos.Center,
            MaximumLength = 7,
        };
        _field.SetTextColor(White);
        var fieldTexture = content.GetTexture(TextureType.Gui, "galvoria_field_216x40.png");
        if (fieldTexture != null)
        {
            _field.SetBackgroundTemplate(fieldTexture, "galvoria_field_216x40.png");
        }

        _field.TextChanged += (_, _) => OnFieldEdited();
        // Pressing Enter goes through Confirm, so it respects the same affordability check as the
        // button, even while the button is disabled.
        _field.SubmitPressed += (_, _) => Confirm();

        _plus = MakeStepButton("Plus", "galvoria_pas_plus");
        _plus.Clicked += (_, _) => SetQuantity(Math.Min(_maximum, _quantity + 1));

        _max = MakeButton("Max", "galvoria_btn_72x40", 11, Entry);
        _max.Text = Strings.Quantity.Max;
        _max.Clicked += (_, _) => SetQuantity(_maximum);

        _rail = MakeImage(this, "Rail", "galvoria_bar_track.png");
        _rail.TextureNinePatchMargin = new Margin(5);
        _fill = MakeImage(this, "Fill", "galvoria_bar_fill.png");
        _fill.TextureNinePatchMargin = new Margin(5);

        // The slider draws only its knob; the track and fill above show the progress, kept in
        // sync with the quantity.
        _slider = new Slider(this, "Slider")
        {
            BackgroundImageName = "galvoria_vide.png",
            NotchCount = 0,
            SnapToNotches = false,
        };
        _slider.DraggerSize = new Point(KnobSize, KnobSize);
        _slider.SetDraggerImage(content.GetTexture(TextureType.Gui, "galvoria_curseur.png"), ComponentState.Normal);
        _slider.SetDraggerImage(content.GetTexture(TextureType.Gui, "galvoria_curseur_hover.png"), ComponentState.Hovered);
        _slider.SetDraggerImage(content.GetTexture(TextureType.Gui, "galvoria_curseur_clicked.png"), ComponentState.Active);
        _slider.SetDraggerImage(content.GetTexture(TextureType.Gui, "galvoria_curseur.png"), ComponentState.Disabled);
        // With a maximum of 1 the range becomes 0 to 1, so the range is never degenerate. The
        // slider is then disabled, and the quantity stays at 1.
        _slider.SetRange(_maximum > 1 ? 1 : 0, _maximum);
        _slider.IsDisabled = _maximum <= 1;
        _slider.ValueChanged += (_, e) =>
        {
            if (!_syncing)
            {
                // Skipped while SetQuantity is pushing a value into the slider, because otherwise
                // the value would feed back into the quantity. Drag values are rounded to the
                // nearest whole number.
                SetQuantity((int)Math.Round(e.Value), fromSlider: true);
            }
        };

        _limit = MakeLabel(this, "Limit", RailHeight, Dim, _body);
        _limit.Text = limitHint ?? string.Empty;

        _maxLegend = MakeLabel(this, "MaxLegend", RailHeight, Muted, _body);
        _maxLegend.Text = Strings.Quantity.MaxLegend.ToString(MarketWindow.FormatAmount(_maximum));
        _maxLegend.TextAlign = Pos.Right | Pos.CenterV;

        if (pricing != null)
        {
            _priceRule = MakeImage(this, "PriceRule", "hdv_filet.png");

            _totalCaption = MakeLabel(this, "TotalCaption", 12, Entry, _body);
            _totalCaption.Text = pricing.Earning ? Strings.Quantity.Earnings : Strings.Quantity.Total;

            _totalAmount = MakeLabel(this, "TotalAmount", 20, Gold, amount);
            _totalAmount.TextAlign = Pos.Right | Pos.CenterV;

            _totalMark = MakeCurrencyMark("TotalMark", pricing.Currency, 22);

            // The balance line only for the Zeni wallet.
            if (IsWallet(pricing.Currency))
            {
                _balanceCaption = MakeLabel(this, "BalanceCaption", RailHeight, Muted, _body);
                _balanceCaption.Text = pricing.Earning ? Strings.Quantity.BalanceAfterSale : Strings.Quantity.BalanceAfterPurchase;

                _balanceAmount = MakeLabel(this, "BalanceAmount", 13, Muted, amount);
                _balanceAmount.TextAlign = Pos.Right | Pos.CenterV;

                _balanceMark = MakeCurrencyMark("BalanceMark", pricing.Currency, 16);
            }
        }

        _cancel = MakeButton("Cancel", "galvoria_btn_128x34", 11, Entry);
        _cancel.Text = Strings.InputBox.Cancel;
        _cancel.Clicked += (_, _) => Cancel();

        // The confirm plate is bright: its label stays dark, hovered included.
        _confirm = MakeButton("Confirm", "galvoria_cta_244x34", 11, Night);
        _confirm.SetTextColor(Night, ComponentState.Hovered);
        _confirm.Text = confirmLabel;
        _confirm.Clicked += (_, _) => Confirm();

        Layout();
        // The window is centred on the root and clamped to 0, so it never starts off-screen, even
        // when the root is smaller than the window.
        this.SetPosition(Math.Max(0, (Interface.CurrentInterface.Root.Width - WindowWidth) / 2), Math.Max(0, (Interface.CurrentInterface.Root.Height - _windowHeight) / 2));

        // This runs after Layout, because SetQuantity sizes the fill, and the fill's position was
        // already set by Layout.
        SetQuantity(quantity);

        Show();
        BringToFront();
        // Focus and select the field so that the first digit typed replaces the initial value.
        _field.Focus();
        _field.SelectAll();
    }

    /// <summary>Confirms with the chosen quantity.</summary>
    public void Confirm()
    {
        if (_finished)
        {
            return;
        }

        // The value is clamped again because an empty field leaves the quantity at 0. In that case
        // Confirm sends 1.
        var value = Math.Clamp(_quantity, 1, _maximum);
        if (!CanAfford(value))
        {
            return;
        }

        // The window is finished before the callback runs, so a callback that opens another
        // quantity window does not get cancelled by this one's cleanup.
        Finish();
        _onConfirm(value);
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
        // Dispose may run without Finish, for example when the window is deleted by its parent.
        // Both removals therefore repeat here, and both do nothing when already done.
        Interface.InputBlockingComponents.Remove(this);
        if (ReferenceEquals(_open, this))
        {
            _open = null;
        }

        base.Dispose(disposing);
    }

    protected override bool OnMouseWheeled(int delta)
    {
        // The wheel event is always reported as handled, so scrolling over the modal never reaches
        // anything behind it.
        if (_finished || delta == 0)
        {
            return true;
        }

        // Each wheel notch changes the quantity by exactly one, whatever the size of the delta.
        SetQuantity(Math.Clamp(_quantity + Math.Sign(delta), 1, _maximum));
        return true;
    }

    public override void Think()
    {
        base.Think();

        if (_finished || IsHidden)
        {
            return;
        }

        // The window closes on its own once the transaction is no longer possible.
        if (_stillValid != null && !_stillValid())
        {
            // Cancel is called, not Confirm, so the callback never runs for a transaction that has
            // gone stale.
            Cancel();
            return;
        }

        // The coordinates depend on the title bar's height, which is only known once the skin is applied.
        if (TitleBarBounds.Height != _laidOutTitleBarHeight)
        {
            Layout();
        }

        RefreshPrices();
        AnimateCoins();
    }
}
