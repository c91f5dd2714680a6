using System.Globalization;
using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Items;
using Intersect.Client.General;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.Market;
using Intersect.Models;
using Intersect.Network.Packets.Server;

using Color = Intersect.Color;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The Hôtel des Ventes, on the galvoria frame: rounded frame, sticker title, left column and decorations.
/// </summary>
public class MarketWindow : WindowControl
{
    private const int WindowWidth = 760;
    private const int WindowHeight = 600;
    private const int SidebarX = 16;
    private const int SidebarWidth = 184;
    private const int ContentX = 216;
    private const int ContentWidth = 528;
    private const int TabsY = 72;
    private const int ToolbarY = 118;
    private const int TableY = 156;
    private const int FooterY = 556;
    private const int BottomY = 584;
    private const int TabWidth = 172;
    private const int TabHeight = 34;
    private const int CategoryHeight = 38;
    private const int CategoryGap = 6;
    private const int RowHeight = 46;
    private const int SlotSize = 42;
    private const int SlotGap = 6;
    private const int JetColumnX = 222;
    private const int JetColumnWidth = 58;
    private const int GridColumns = 6;
    private const int FieldHeight = 28;

    private const long SearchDelayMs = 350;

    /// <summary>
    /// The currency the Hoi Poi uses, remembered from a server packet. Known on the client for
    /// the icons and the labels.
    /// </summary>
    private static Guid _knownCurrencyId;

    private readonly Canvas _gameCanvas;
    private readonly IFont _font;
    private readonly IFont _strongFont;
    private readonly IFont _posterFont;

    private readonly Label _title;

    // The wallet, in the top bar beside the title.
    private readonly ImagePanel _wallet;
    private readonly ImagePanel _coin;
    private readonly IGameTexture _coinAnimation;
    private readonly Label _balance;
    private readonly Label _currencyName;
    private readonly Button _close;

    private readonly Label _categoriesLabel;

    // The sidebar's bottom block: the player's own listings.
    private readonly Button _minePanel;
    private readonly Label _mineHeading;
    private readonly Label _mineCount;
    private readonly Label _minePending;

    // The toolbar: search plus sort for the purchase, a summary plus "Tout récupérer"
    // for the gains.
    private readonly ImagePanel _searchBack;
    private readonly ImagePanel _searchGlyph;
    private readonly TextBox _search;
    private readonly Label _searchHint;
    private readonly Button _sortButton;
    private readonly ImagePanel _sortChevron;
    private readonly Label _countLabel;
    private readonly Label _mineSummary;
    private readonly Button _collectButton;

    // The purchase table, on a panel.
    private readonly ImagePanel _tableCard;
    private readonly Label _columnItem;
    private readonly Label _columnRoll;
    private readonly Label _columnPrice;
    private readonly ImagePanel _tableRule;
    private readonly ScrollControl _list;

    private readonly Label _status;
    private readonly Button _previous;
    private readonly Label _pageLabel;
    private readonly Button _next;

    // The sale: inventory grid on a panel, price card on its side.
    private readonly ImagePanel _gridCard;
    private readonly Label _gridHeading;
    private readonly Label _gridCount;
    private readonly ImagePanel _gridRule;
    private readonly ScrollControl _grid;
    private readonly ImagePanel _formCard;
    private readonly Label _formHeading;
    private readonly ImagePanel _formRule;
    private readonly Label _sellHint;
    private readonly ImagePanel _sellSlot;
    private readonly ImagePanel _sellIcon;
    private readonly Label _sellName;
    private readonly Label _sellOwned;
    private readonly Label _quantityLabel;
    private readonly ImagePanel _quantityBack;
    private readonly TextBoxNumeric _quantity;
    private readonly Label _quantityMax;
    private readonly Label _priceLabel;
    private readonly ImagePanel _priceBack;
    private readonly TextBoxNumeric _price;
    private readonly ImagePanel _priceCoin;
    private readonly Button _cheapestHint;
    private readonly Label _cheapestLabel;
    private readonly Label _cheapestValue;
    private readonly Button _sameRollHint;
    private readonly Label _sameRollLabel;
    private readonly Label _sameRollValue;
    private readonly ImagePanel _summaryRule;
    private readonly Label _totalLabel;
    private readonly Label _totalValue;
    private readonly Label _taxLineLabel;
    private readonly Label _taxLineValue;
    private readonly ImagePanel _netRule;
    private readonly Label _netLabel;
    private readonly Label _netValue;
    private readonly ImagePanel _netCoin;
    private readonly Label _sellStatus;
    private readonly Button _sellButton;

    private Mode _mode;
    private MarketCategory _category;
    private MarketSort _sort;
    private int _page;
    private int _totalCount;
    private long _searchDueAt;

    private int _maxListings;
    private int _taxPercent;
    private Guid _selectedItemId;

    /// <summary>
    /// The suggested prices of the selected entry, received from the server.
    /// </summary>
    private MarketPriceInfo? _priceHints;

    private Button? _hoveredHint;

    private readonly List<(Button Tab, Mode Mode)> _modeTabs = new();
    private readonly List<(Button Tab, ImagePanel Glyph, Label Count, MarketCategory Category)> _categoryTabs = new();
    private readonly List<Base> _rows = new();

    private int _pageCount = 1;
    private string _query = string.Empty;
    private MarketListingInfo[] _listings = [];
    private MarketListingInfo[] _mine = [];
    private int _selectedSlot = -1;
    private string _balanceText = string.Empty;
    private string _pageStatusText = string.Empty;
    private bool _needsRebuild = true;
    private int _inventorySignature;

    // The size last seen for the window's own title bar: it is applied by the canvas after a
    // skin change, which happens without the window knowing.
    private int _laidOutTitleBarHeight = -1;

    // The zeni animation takes a while between two uses: it stays with its first frame,
    // then runs through the other three once with a pause before the next run.
    private int _coinFrame = -1;
    private const int CoinSize = 32;
    private const int CoinFrames = 4;
    private const long CoinRestMs = 1600;
    private const long CoinFrameMs = 90;

    private static readonly Color OrangeLight = new(255, 255, 172, 82);
    private static readonly Color Gold = new(255, 245, 190, 90);
    private static readonly Color White = new(255, 242, 242, 242);
    private static readonly Color Entry = new(255, 196, 204, 220);
    private static readonly Color Muted = new(255, 176, 186, 206);
    private static readonly Color Dim = new(255, 150, 160, 182);
    private static readonly Color Green = new(255, 120, 200, 140);
    private static readonly Color RollGreen = new(255, 142, 214, 124);
    private static readonly Color Red = new(255, 225, 95, 95);
    private static readonly Color Night = new(255, 11, 14, 23);

    public MarketWindow(Canvas gameCanvas) : base(gameCanvas, string.Empty, false, nameof(MarketWindow))
    {
        _gameCanvas = gameCanvas;
        _font = Globals.ContentManager.GetFont("chakrapetch");
        _strongFont = Globals.ContentManager.GetFont("rajdhanibold");
        _posterFont = Globals.ContentManager.GetFont("refuel");

        DisableResizing();
        SetSize(WindowWidth, WindowHeight);
        // Centres the window on the canvas: on a 1280 × 720 canvas it sits at (260, 60).
        SetPosition((gameCanvas.Width - WindowWidth) / 2, (gameCanvas.Height - WindowHeight) / 2);

        var frame = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_window_marche.png");
        SetImage(frame, "galvoria_window_marche.png", ControlState.Active);
        SetImage(frame, "galvoria_window_marche.png", ControlState.Inactive);
        IsClosable = false;

        // The titlebar label is replaced by a poster title.
        if (Titlebar is Titlebar titlebar)
        {
            titlebar.Label.IsHidden = true;
        }

        _title = MakeLabel(this, "Title", 20, White, _posterFont);
        _title.Text = Strings.Market.Title.ToString().ToUpperInvariant();
        WindowTitle.Apply(_title);

        // The balance sits in the top bar beside the title: coin, amount, name.
        _wallet = MakeCard(this, "Wallet", "galvoria_slot.png", 6);
        _coin = MakeImage(_wallet, "Coin", null, CoinSize, CoinSize);
        _coinAnimation = Globals.ContentManager.GetTexture(TextureType.Item, "zeni_anime.png");
        _balance = MakeLabel(_wallet, "Balance", 14, Gold, _strongFont);
        _currencyName = MakeLabel(_wallet, "CurrencyName", 10, Muted, _font);

        _close = new Button(this, "Close", true);
        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Clicked, "galvoria_close_clicked.png");
        _close.Clicked += (_, _) => CloseWindow();

        // The modes: three tabs across the top of the content.
        foreach (var mode in new[]{Mode.Buy, Mode.Sell, Mode.Mine})
        {
            var tab = new Button(this, $"Mode_{mode}", false)
            {
                Font = _font,
                FontSize = 11,
                TextAlign = Pos.Center,
            };
            tab.Clicked += (_, _) => SetMode(mode);
            _modeTabs.Add((tab, mode));
        }

        _categoriesLabel = MakeLabel(this, "CategoriesLabel", 10, Muted, _font);
        _categoriesLabel.Text = Strings.Market.Categories.ToString().ToUpperInvariant();

        // Categories become a left column of tabs, the count on each tab.
        foreach (var category in new[] {MarketCategory.All, MarketCategory.Equipment, MarketCategory.Consumables, MarketCategory.Resources})
        {
            var tab = new Button(this, $"Category_{category}", false)
            {
                Font = _font,
                FontSize = 11,
                TextAlign = Pos.Left | Pos.CenterV,
                Padding = new Framework.Gwen.Padding(42, 0, 40, 0),
                Text = CategoryName(category),
            };
            tab.Clicked += (_, _) =>
            {
                _category = category;
                _needsRebuild = true;
                RequestSearch(0);
            };
            var glyph = MakeImage(tab, "Glyph", CategoryGlyph(category), 22, 22);
            var count = MakeLabel(tab, "Count", 9, Muted, _font);
            count.TextAlign = Pos.Right | Pos.CenterV;
            _categoryTabs.Add((tab, glyph, count, category));
        }

        // The player's own listings live in the sidebar, always visible.
        _minePanel = new Button(this, "MinePanel", true);
        _minePanel.SetStateTexture(ComponentState.Normal, "galvoria_card.png");
        _minePanel.SetStateTexture(ComponentState.Hovered, "galvoria_card_hover.png");
        _minePanel.SetStateTexture(ComponentState.Clicked, "galvoria_card_hover.png");
        _minePanel.Clicked += (_, _) => SetMode(Mode.Mine);
        _mineHeading = MakeLabel(_minePanel, "MineHeading", 10, Muted, _font);
        _mineHeading.Text = Strings.Market.MineHeading.ToString().ToUpperInvariant();
        _mineCount = MakeLabel(_minePanel, "MineCount", 13, White, _strongFont);
        _minePending = MakeLabel(_minePanel, "MinePending", 10, Muted, _font);

        // Search: a rounded field, loupe inside.
        (_searchBack, _search) = MakeField(this, "Search", 260, false, 30);
        _searchGlyph = MakeImage(_searchBack, "SearchGlyph", "inv_loupe.png", 14, 14);
        _search.TextChanged += (_, _) =>
        {
            _query = _search.Text ?? string.Empty;
            _searchHint.IsHidden = _query.Length > 0;
            // Debounces the search. Every keystroke pushes the deadline 350 ms further out, so
            // only a pause in typing sends a request. A key at t = 1000 sets the deadline to 1350,
            // and another key at t = 1200 moves it to 1550. Update fires the search once the clock
            // passes the deadline.
            _searchDueAt = Timing.Global.Milliseconds + SearchDelayMs;
        };
        _search.SubmitPressed += (_, _) => RequestSearch(0);
        _searchHint = MakeLabel(_searchBack, "SearchHint", 10, Dim, _font);
        _searchHint.Text = Strings.Market.SearchHint;

        _sortButton = MakeButton(this, "Sort", 176, FieldHeight, "galvoria_btn");
        _sortButton.TextAlign = Pos.Left | Pos.CenterV;
        _sortButton.Padding = new Framework.Gwen.Padding(12, 0, FieldHeight, 0);
        _sortButton.Clicked += (_, _) =>
        {
            // Steps to the next sort and wraps back to the first. This assumes the MarketSort
            // values run from 0 with no gaps. With five values, 4 + 1 = 5 and 5 % 5 = 0, so the
            // last sort wraps to the first. Changing the sort returns to page 0, because the old
            // page number means nothing under a new order.
            _sort = (MarketSort) (((byte) _sort + 1) % Enum.GetValues<MarketSort>().Length);
            _needsRebuild = true;
            RequestSearch(0);
        };

        // The column to right of the sort label is reserved for the caret.
        _sortChevron = MakeImage(_sortButton, "Chevron", "inv_chevron.png", 12, 8);

        _countLabel = MakeLabel(this, "Count", 10, Muted, _font);
        _countLabel.TextAlign = Pos.Right | Pos.CenterV;

        // The player's own listings keep their summary and their collect-all button:
        // that info belongs with the gains, not the purchase.
        _mineSummary = MakeLabel(this, "MineSummary", 13, White, _strongFont);

        _collectButton = MakeButton(this, "Collect", 150, FieldHeight, "galvoria_btn");
        _collectButton.Text = Strings.Market.CollectAll;
        _collectButton.Clicked += (_, _) => PacketSender.SendMarketCollect();

        // The purchase table: column headings, then the rows of `BuildRow`.
        _tableCard = MakeCard(this, "TableCard", "galvoria_card.png", 8);
        _columnItem = MakeLabel(_tableCard, "ColumnItem", 10, Muted, _font);
        _columnItem.Text = Strings.Market.ColumnItem.ToString().ToUpperInvariant();
        _columnRoll = MakeLabel(_tableCard, "ColumnRoll", 10, Muted, _font);
        _columnRoll.Text = Strings.Market.ColumnRoll.ToString().ToUpperInvariant();
        _columnPrice = MakeLabel(_tableCard, "ColumnPrice", 10, Muted, _font);
        _columnPrice.Text = Strings.Market.UnitPriceLabel.ToString().ToUpperInvariant();
        _columnPrice.TextAlign = Pos.Right | Pos.CenterV;
        _tableRule = MakeImage(_tableCard, "Rule", "hdv_filet.png", 8, 1);
        _list = new ScrollControl(_tableCard, "MarketList");
        StyleScroll(_list);

        _status = MakeLabel(this, "Status", 10, Muted, _font);

        // Navigation alone in the footer: those buttons turn page, they are not an action on
        // the listings.
        _previous = MakeButton(this, "Previous", FieldHeight, FieldHeight, "galvoria_btn");
        _previous.Text = "<";
        _previous.Clicked += (_, _) => RequestSearch(_page - 1);
        _pageLabel = MakeLabel(this, "Page", 13, White, _strongFont);
        _pageLabel.TextAlign = Pos.Center;
        _next = MakeButton(this, "Next", FieldHeight, FieldHeight, "galvoria_btn");
        _next.Text = ">";
        _next.Clicked += (_, _) => RequestSearch(_page + 1);

        // The sale: inventory grid on the left, price card on the right, both on panels.
        _gridCard = MakeCard(this, "GridCard", "galvoria_card.png", 8);
        _gridHeading = MakeLabel(_gridCard, "GridHeading", 10, Muted, _font);
        _gridHeading.Text = Strings.Market.InventoryHeading.ToString().ToUpperInvariant();
        _gridCount = MakeLabel(_gridCard, "GridCount", 9, Muted, _font);
        _gridCount.TextAlign = Pos.Right | Pos.CenterV;
        _gridRule = MakeImage(_gridCard, "Rule", "hdv_filet.png", 8, 1);
        _grid = new ScrollControl(_gridCard, "InventoryGrid");
        StyleScroll(_grid);

        _formCard = MakeCard(this, "FormCard", "galvoria_card.png", 8);
        _formHeading = MakeLabel(_formCard, "FormHeading", 10, Muted, _font);
        _formHeading.Text = Strings.Market.SellButton.ToString().ToUpperInvariant();
        _formRule = MakeImage(_formCard, "Rule", "hdv_filet.png", 8, 1);
        _sellHint = MakeLabel(_formCard, "SellHint", 11, Dim, _font);
        _sellHint.Text = Strings.Market.SellHint;
        _sellHint.WrappingBehavior = WrappingBehavior.Wrap;
        _sellHint.TextAlign = Pos.Left | Pos.Top;
        // The chosen item in a slot of its own; hovering it shows the item's tooltip.
        _sellSlot = MakeCard(_formCard, "SellSlot", "galvoria_slot_selected.png", 6);
        _sellSlot.MouseInputEnabled = true;
        _sellSlot.HoverEnter += (_, _) => ShowSelectedTooltip();
        _sellSlot.HoverLeave += (_, _) => HideTooltip();
        _sellIcon = MakeImage(_sellSlot, "SellIcon", null, 32, 32);
        _sellName = MakeLabel(_formCard, "SellName", 11, Entry, _font);
        _sellOwned = MakeLabel(_formCard, "SellOwned", 10, Muted, _font);
        _quantityLabel = MakeLabel(_formCard, "QuantityLabel", 10, Muted, _font);
        _quantityLabel.Text = Strings.Market.Quantity.ToString().ToUpperInvariant();
        (_quantityBack, var quantityField) = MakeField(_formCard, "Quantity", 128, true, 8);
        _quantity = (TextBoxNumeric) quantityField;
        _quantity.TextChanged += (_, _) => UpdateSellSummary();
        _quantityMax = MakeLabel(_formCard, "QuantityMax", 10, Dim, _font);
        _priceLabel = MakeLabel(_formCard, "PriceLabel", 10, Muted, _font);
        _priceLabel.Text = Strings.Market.UnitPriceLabel.ToString().ToUpperInvariant();
        (_priceBack, var priceField) = MakeField(_formCard, "Price", 128, true, 8);
        _price = (TextBoxNumeric) priceField;
        _price.TextChanged += (_, _) => UpdateSellSummary();
        _price.SubmitPressed += (_, _) => SubmitSell();
        _priceCoin = MakeImage(_formCard, "PriceCoin", null, 16, 16);

        // Two suggested prices, one click to fill the field with one of them.
        (_cheapestHint, _cheapestLabel, _cheapestValue) =
            MakePriceHint("CheapestHint", Strings.Market.HintCheapest, () => _priceHints?.Cheapest ?? 0);
        (_sameRollHint, _sameRollLabel, _sameRollValue) =
            MakePriceHint("SameRollHint", Strings.Market.HintSameRoll, () => _priceHints?.CheapestSameRollOrBetter ?? 0);

        // This form can stay on one item for a while before the player sells: the offers on
        // the market move in between, and the suggestions only refresh when asked.
        MarketPrices.Received += OnPricesReceived;

        _summaryRule = MakeImage(_formCard, "SummaryRule", "hdv_filet.png", 8, 1);
        _totalLabel = MakeLabel(_formCard, "TotalLabel", 10, Muted, _font);
        _totalLabel.Text = Strings.Market.Total;
        _totalValue = MakeLabel(_formCard, "TotalValue", 10, Entry, _font);
        _totalValue.TextAlign = Pos.Right | Pos.CenterV;
        _taxLineLabel = MakeLabel(_formCard, "TaxLineLabel", 10, Muted, _font);
        _taxLineValue = MakeLabel(_formCard, "TaxLineValue", 10, Entry, _font);
        _taxLineValue.TextAlign = Pos.Right | Pos.CenterV;
        _netRule = MakeImage(_formCard, "NetRule", "hdv_filet.png", 8, 1);
        _netLabel = MakeLabel(_formCard, "NetLabel", 11, White, _font);
        _netLabel.Text = Strings.Market.SellNetLabel;
        _netValue = MakeLabel(_formCard, "NetValue", 13, Gold, _strongFont);
        _netValue.TextAlign = Pos.Right | Pos.CenterV;
        _netCoin = MakeImage(_formCard, "NetCoin", null, 16, 16);
        _sellStatus = MakeLabel(_formCard, "SellStatus", 10, Muted, _font);
        _sellStatus.WrappingBehavior = WrappingBehavior.Wrap;
        _sellStatus.TextAlign = Pos.Left | Pos.Top;
        _sellButton = MakeCtaButton(_formCard, "SellButton");
        _sellButton.Text = Strings.Market.SellButton;
        _sellButton.Clicked += (_, _) => SubmitSell();

        Layout();
        Hide();
    }

    public bool IsOpen => !IsHidden;

    public void Toggle()
    {
        if (IsOpen)
        {
            CloseWindow();
        }
        else
        {
            // Layout and a rebuild run before showing, so the window opens with the current bar
            // height and data. It then asks for the page, the player's listings and the hints all
            // at once.
            Layout();
            _needsRebuild = true;
            SetStatus(string.Empty, Muted);
            Show();
            BringToFront();
            RequestSearch(_page);
            PacketSender.SendMarketMyListings();
            RequestPriceHints();
        }
    }

    private void CloseWindow()
    {
        HideTooltip();
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribes from the static event, so the disposed window stops receiving prices and is
        // not kept alive by the event.
        MarketPrices.Received -= OnPricesReceived;

        base.Dispose(disposing);
    }

    #region Server packets

    public void OnListings(MarketListingsPacket packet)
    {
        _listings = packet.Listings ?? [];
        _page = packet.Page;
        // At least one page, so the footer never reads "page 1 of 0".
        _pageCount = Math.Max(1, packet.PageCount);
        _totalCount = packet.TotalCount;
        _taxPercent = packet.SaleTaxPercent;
        // Each packet can name the currency. An empty id leaves the one already known.
        RememberCurrency(packet.CurrencyItemId);
        _needsRebuild = true;
    }

    public void OnMyListings(MarketMyListingsResultPacket packet)
    {
        _mine = packet.Listings ?? [];
        _maxListings = packet.MaxListings;
        _taxPercent = packet.SaleTaxPercent;
        RememberCurrency(packet.CurrencyItemId);
        _needsRebuild = true;
    }

    public void OnResult(MarketResultPacket packet, string text, bool success)
    {
        // A purchase plays the shop's sound, open window or not.
        if (packet.Result == MarketResult.Bought)
        {
            Audio.AddGameSound("buy.wav", false);
        }

        // With the window closed the notification is enough.
        if (IsHidden)
        {
            return;
        }

        // A missing-currency result leaves the status empty, since the empty list already shows
        // that hint.
        SetStatus(packet.Result == MarketResult.CurrencyItemId ? string.Empty : text, success ? Green : Red);
        switch (packet.Result)
        {
            case MarketResult.Listed:
                _selectedSlot = -1;
                _selectedItemId = Guid.Empty;
                break;

            case MarketResult.Bought:
            case MarketResult.Cancelled:
            case MarketResult.Collected:
            case MarketResult.Returned:
            case MarketResult.Sold:
            case MarketResult.ListingUnavailable:
                break;

            // Other results, such as refusals, leave the lists as they are and only show their
            // message.
            default:
                return;
        }

        // Only the buy tab reloads its page. The player's listings are always requested again,
        // because the sidebar shows them on every tab.
        if (_mode == Mode.Buy)
        {
            RequestSearch(_page);
        }

        PacketSender.SendMarketMyListings();
        _needsRebuild = true;
    }

    /// <summary>
    /// The currency the Hoi Poi uses, kept so the balance shows under its name.
    /// </summary>
    internal static Guid KnownCurrencyId => _knownCurrencyId;

    /// <summary>
    /// Remembers the currency the Hoi Poi uses from a packet, kept across the operation.
    /// </summary>
    internal static void RememberCurrency(Guid currencyId)
    {
        // Ignores an empty id, so the known currency is never wiped by a packet that does not
        // carry one.
        if (currencyId != Guid.Empty)
        {
            _knownCurrencyId = currencyId;
        }
    }

    /// <summary>
    /// Receives the suggested prices for the item the sell form shows.
    /// </summary>
    private void OnPricesReceived(MarketPricesResultPacket packet)
    {
        // Drops replies for a slot other than the selected one, including late answers to an
        // earlier selection, and replies that arrive while the window is closed.
        if (IsHidden || packet.Slot < 0 || packet.Slot != _selectedSlot || _selectedItemId == Guid.Empty)
        {
            return;
        }

        // Keeps only the entry for the selected item. If the server sends no such entry, an empty
        // one is stored: the hints then read "none" instead of the waiting "...".
        _priceHints = packet.Prices?.FirstOrDefault(info => info?.ItemId == _selectedItemId)
                      ?? new MarketPriceInfo { ItemId = _selectedItemId };
        UpdatePriceHints();
    }

    /// <summary>
    /// Asks the suggested prices for the selected entry, or for nothing when none is
    /// selected.
    /// </summary>
    private void RequestPriceHints()
    {
        // Clearing first puts both hints back to "..." until the answer arrives, so the old item's
        // prices never show beside the new one.
        _priceHints = null;
        if (_selectedSlot >= 0 && _selectedItemId != Guid.Empty)
        {
            MarketPrices.Request([_selectedItemId], _selectedSlot);
        }
    }

    #endregion

    #region Update

    public void Update()
    {
        if (IsHidden)
        {
            return;
        }

        // The bar height is read once the canvas has applied and put the skin in place: until
        // then it would read zero and the whole sidebar would switch up by the bar's height.
        if (TitleBarBounds.Height != _laidOutTitleBarHeight)
        {
            Layout();
            _needsRebuild = true;
        }

        if (_searchDueAt > 0 && Timing.Global.Milliseconds >= _searchDueAt)
        {
            RequestSearch(0);
        }

        // The wallet and the grid follow the live inventory: the sell delay frees slots on
        // its own, between two server packets of the market. The balance itself reads the
        // inventory each rebuild, so a signature of the inventory covers both.
        var signature = InventorySignature();
        if (signature != _inventorySignature)
        {
            _inventorySignature = signature;
            UpdateBalance();
            if (_mode == Mode.Sell)
            {
                _needsRebuild = true;
            }
        }

        AnimateCoin();

        if (_needsRebuild)
        {
            _needsRebuild = false;
            Rebuild();
        }
    }

    /// <summary>
    /// Runs the zeni animation on the balance's coins: held on the first frame, then the
    /// three following ones, then the pause again.
    /// </summary>
    private void AnimateCoin()
    {
        var texture = _coinAnimation;
        if (texture is null || texture.Width <= 0 || _coin.IsHidden)
        {
            return;
        }

        // One cycle is the rest plus three frames: 1600 + 3 × 90 = 1870 ms. Phase 0–1599 holds
        // frame 0. Phases 1600–1689, 1690–1779 and 1780–1869 show frames 1, 2 and 3.
        const long total = CoinRestMs + ((CoinFrames - 1) * CoinFrameMs);
        var phase = Timing.Global.Milliseconds % total;
        var frame = phase < CoinRestMs ? 0 : 1 + (int) ((phase - CoinRestMs) / CoinFrameMs);
        // Clamps against rounding at the very end of the cycle, so the frame index never reaches
        // CoinFrames.
        frame = Math.Min(frame, CoinFrames - 1);
        // The texture rectangle is only rewritten when the frame changes, not on every update.
        if (frame == _coinFrame)
        {
            return;
        }

        _coinFrame = frame;
        // The sheet holds four frames side by side. A 128-pixel-wide sheet gives 32-pixel frames,
        // and frame 2 starts at x = 64.
        var frameWidth = texture.Width / CoinFrames;
        _coin.SetTextureRect(frame * frameWidth, 0, frameWidth, texture.Height);

        // The stretch over the sheet's native size, refilled after a skin change.
        _coin.SetSize(CoinSize, CoinSize);
    }

    private void RequestSearch(int page)
    {
        // Clears the pending debounce, so a search sent directly (submit, tab, page) is not
        // followed by a second, delayed copy.
        _searchDueAt = 0;
        // The query is trimmed so surrounding spaces do not make a different search. A page below
        // zero, such as Previous pressed from page 0, is sent as page 0.
        PacketSender.SendMarketSearch(_query.Trim(), _category, _sort, Math.Max(0, page));
    }

    private void SetMode(Mode mode)
    {
        _mode = mode;

        // The entry changes below, the stale tooltip with it.
        HideTooltip();
        _needsRebuild = true;
        switch (mode)
        {
            case Mode.Buy:
                RequestSearch(_page);
                break;

            case Mode.Mine:
                PacketSender.SendMarketMyListings();
                break;

            default:
                RequestPriceHints();
                break;
        }
    }

    #endregion

    #region Layout

    private static Label MakeLabel(Base parent, string name, int size, Color color, IFont font)
    {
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

    /// <summary>
    /// A frame panel of the Galvoria house: cut corners, edges still stretching.
    /// </summary>
    private static ImagePanel MakeCard(Base parent, string name, string texture, int ninePatch)
    {
        return new ImagePanel(parent, name)
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, texture),
            TextureNinePatchMargin = new Margin(ninePatch),
            MouseInputEnabled = false,
        };
    }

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
    /// The window's main action button: golden plate, dark label.
    /// </summary>
    private Button MakeCtaButton(Base parent, string name)
    {
        var button = MakeButton(parent, name, TabWidth + 8, TabHeight, "galvoria_cta");
        button.FontSize = 12;
        button.SetTextColor(Night, ComponentState.Normal);
        button.SetTextColor(Night, ComponentState.Hovered);
        button.SetTextColor(Night, ComponentState.Clicked);
        button.SetTextColor(Dim, ComponentState.Disabled);

        return button;
    }

    private Button MakeButton(Base parent, string name, int width, int height, string famille = "galvoria_btn")
    {
        var button = new Button(parent, name, false)
        {
            Font = _font,
            FontSize = 11,
            TextAlign = Pos.Center,
        };

        // A family, four states: `<famille>_<width>x<height>` plus `_hover`, `_clicked`,
        // `_disabled`. The families are `galvoria_btn` and `galvoria_cta`.
        var suffix = $"{famille}_{width}x{height}";
        button.SetStateTexture(ComponentState.Normal, suffix + ".png");
        button.SetStateTexture(ComponentState.Hovered, suffix + "_hover.png");
        button.SetStateTexture(ComponentState.Clicked, suffix + "_clicked.png");
        button.SetStateTexture(ComponentState.Disabled, suffix + "_disabled.png");

        button.SetTextColor(White, ComponentState.Normal);
        button.SetTextColor(OrangeLight, ComponentState.Hovered);
        button.SetTextColor(Night, ComponentState.Clicked);
        button.SetTextColor(Dim, ComponentState.Disabled);
        button.SetSize(width, height);

        return button;
    }

    /// <summary>
    /// A rounded-cornered field with an editor inside it: the field carries the membrane,
    /// the editor holds no edge of its own.
    /// </summary>
    private (ImagePanel Back, TextBox Field) MakeField(Base parent, string name, int width, bool numeric, int leading)
    {
        var back = new ImagePanel(parent, name + "Back")
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, $"galvoria_field_{width}x{FieldHeight}.png"),
        };
        back.SetSize(width, FieldHeight);

        TextBox field = numeric
            ? new TextBoxNumeric(back, name)
            : new TextBox(back, name);
        field.Font = _font;
        field.FontSize = 11;
        field.ShouldDrawBackground = false;
        field.SetTextColor(White, ComponentState.Normal);
        // The editor sits inside its frame after the leading space and an 8-pixel right margin. A
        // 128-pixel field with leading 8 gives a 112-pixel editor.
        field.SetSize(width - leading - 8, 22);
        field.SetPosition(leading, 3);
        // Numeric fields take up to 10 characters, and the search takes up to 32.
        field.MaximumLength = numeric ? 10 : 32;

        return (back, field);
    }

    /// <summary>
    /// One suggested price: a label, the amount shown like any other price, and the whole
    /// row as the button that fills the field with it.
    /// </summary>
    private (Button Hit, Label Label, Label Value) MakePriceHint(string name, string text, Func<long> amount)
    {
        var hit = new Button(_formCard, name, true)
        {
            ShouldDrawBackground = false,
        };
        var label = MakeLabel(hit, "Label", 10, Muted, _font);
        label.Text = text;
        var value = MakeLabel(hit, "Value", 12, White, _strongFont);
        value.TextAlign = Pos.Right | Pos.CenterV;

        // The hovered row lights its own texts.
        hit.HoverEnter += (_, _) =>
        {
            _hoveredHint = hit;
            UpdatePriceHints();
        };
        hit.HoverLeave += (_, _) =>
        {
            if (_hoveredHint == hit)
            {
                _hoveredHint = null;
            }

            UpdatePriceHints();
        };
        hit.Clicked += (_, _) => UsePriceHint(amount());

        return (hit, label, value);
    }

    /// <summary>
    /// A scroll holding nothing beyond its own width: always visible bar, step by step.
    /// </summary>
    private static void StyleScroll(ScrollControl scroll)
    {
        scroll.EnableScroll(false, true);
        scroll.VerticalScrollBar.SetBackgroundTemplate(null, "galvoria_scroll_bg.png");
        var barTexture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_scroll_bar.png");
        var barHoverTexture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_scroll_bar_hover.png");
        scroll.VerticalScrollBar.SetScrollBarImage(barTexture, "galvoria_scroll_bar.png", ComponentState.Normal);
        scroll.VerticalScrollBar.SetScrollBarImage(barHoverTexture, "galvoria_scroll_bar_hover.png", ComponentState.Hovered);
        scroll.VerticalScrollBar.SetScrollBarImage(barHoverTexture, "galvoria_scroll_bar_hover.png", ComponentState.Clicked);
    }

    /// <summary>
    /// A mode tab: outlined rounded cut, amber lit when picked.
    /// </summary>
    private static void StyleModeTab(Button tab, bool selected)
    {
        tab.SetStateTexture(ComponentState.Normal, selected ? "inv_onglet_actif.png" : "inv_onglet.png");
        tab.SetStateTexture(ComponentState.Hovered, selected ? "inv_onglet_actif.png" : "inv_onglet_survol.png");
        tab.SetStateTexture(ComponentState.Clicked, "inv_onglet_actif.png");

        tab.SetTextColor(selected ? OrangeLight : Muted, ComponentState.Normal);
        tab.SetTextColor(selected ? OrangeLight : White, ComponentState.Hovered);
        tab.SetTextColor(OrangeLight, ComponentState.Clicked);
    }

    /// <summary>
    /// A category tab of the sidebar: same outlined cut, lit when picked.
    /// </summary>
    private static void StyleCategoryTab(Button tab, bool selected)
    {
        tab.SetStateTexture(ComponentState.Normal, selected ? "galvoria_tab_selected.png" : "galvoria_tab.png");
        tab.SetStateTexture(ComponentState.Hovered, selected ? "galvoria_tab_selected.png" : "galvoria_tab_hover.png");
        tab.SetStateTexture(ComponentState.Clicked, "galvoria_tab_selected.png");

        tab.SetTextColor(selected ? White : Entry, ComponentState.Normal);
        tab.SetTextColor(OrangeLight, ComponentState.Hovered);
        tab.SetTextColor(OrangeLight, ComponentState.Clicked);
    }

    private static string CategoryGlyph(MarketCategory category) => category switch
    {
        MarketCategory.Equipment => "inv_glyphe_equipement.png",
        MarketCategory.Consumables => "inv_glyphe_consommable.png",
        MarketCategory.Resources => "inv_glyphe_ressource.png",
        _ => "inv_glyphe_tout.png",
    };

    // Every position is written for the rendered title bar: the canvas gives the window's
    // own bar its real height, and the construction of the window runs before that, so the
    // cells read in the field would still hold zero.
    private int Y(int windowY) => windowY - _laidOutTitleBarHeight;

    private void Layout()
    {
        // This must be stored before any Y() call below, since every position reads it.
        _laidOutTitleBarHeight = TitleBarBounds.Height;

        _title.SetSize(400, CategoryHeight);
        _title.SetPosition(26, Y(10));

        _close.SetSize(24, 24);
        _close.SetPosition(WindowWidth - 40, Y(16));

        // The balance: wallet label on the right of the title, coin, amount, name.
        _wallet.SetSize(176, 36);
        _wallet.SetPosition(528, Y(11));
        _coin.SetPosition(6, 2);
        _balance.SetSize(90, 36);
        _balance.SetPosition(42, 0);
        _currencyName.SetSize(38, 36);
        _currencyName.SetPosition(128, 0);

        for (var i = 0; i < _modeTabs.Count; i++)
        {
            _modeTabs[i].Tab.SetSize(TabWidth, TabHeight);
            // The three tabs sit 178 pixels apart: at 216, 394 and 572. The last one ends at 744,
            // the right edge of the content.
            _modeTabs[i].Tab.SetPosition(ContentX + (i * (TabWidth + 6)), Y(TabsY));
        }

        // Sidebar: categories first, then the player's own space at its bottom edge.
        _categoriesLabel.SetSize(156, 20);
        _categoriesLabel.SetPosition(30, Y(80));

        var categoryIndex = 0;
        foreach (var (tab, glyph, count, _) in _categoryTabs)
        {
            tab.SetSize(SidebarWidth - 16, CategoryHeight);
            // The category tabs sit 44 pixels apart, at window y 106, 150, 194 and 238.
            tab.SetPosition(SidebarX + 8, Y(106 + (categoryIndex * (CategoryHeight + CategoryGap))));
            glyph.SetPosition(12, 8);
            count.SetSize(34, CategoryHeight);
            count.SetPosition(124, 0);
            categoryIndex++;
        }

        _minePanel.SetSize(SidebarWidth - 16, 76);
        _minePanel.SetPosition(SidebarX + 8, Y(508));
        _mineHeading.SetSize(SidebarWidth - 44, 18);
        _mineHeading.SetPosition(14, 6);
        _mineCount.SetSize(SidebarWidth - 44, 26);
        _mineCount.SetPosition(14, 24);
        _minePending.SetSize(SidebarWidth - 44, SidebarX + 4);
        _minePending.SetPosition(14, 50);

        // Toolbar and footer are shared between tabs: the positions stay put while what they
        // show, and how many of them, changes with the tab.
        _searchBack.SetPosition(ContentX, Y(ToolbarY));
        _searchGlyph.SetPosition(9, 7);
        _searchHint.SetSize(222, 22);
        _searchHint.SetPosition(30, 3);
        _sortButton.SetPosition(484, Y(ToolbarY));
        _sortChevron.SetPosition(152, 10);
        _countLabel.SetSize(100, FieldHeight);
        _countLabel.SetPosition(WindowWidth - 100 - 16, Y(ToolbarY));
        _mineSummary.SetSize(366, FieldHeight);
        _mineSummary.SetPosition(ContentX, Y(ToolbarY));
        _collectButton.SetPosition(WindowWidth - 16 - 150, Y(ToolbarY));

        _status.SetSize(ContentWidth - 132, FieldHeight);
        _status.SetPosition(ContentX, Y(FooterY));
        _next.SetPosition(WindowWidth - 16 - FieldHeight, Y(FooterY));
        _pageLabel.SetSize(60, FieldHeight);
        _pageLabel.SetPosition(WindowWidth - 16 - FieldHeight - 60, Y(FooterY));
        _previous.SetPosition(WindowWidth - 16 - (FieldHeight * 2) - 60, Y(FooterY));

        // The purchase table: column heads over the panel, then the rows of `BuildRow`.
        var tableHeight = FooterY - TableY - 6;
        _tableCard.SetSize(ContentWidth, tableHeight);
        _tableCard.SetPosition(ContentX, Y(TableY));
        _columnItem.SetSize(150, SidebarX + 4);
        _columnItem.SetPosition(62, 8);
        _columnRoll.SetSize(JetColumnWidth, SidebarX + 4);
        _columnRoll.SetPosition(228, 8);
        _columnPrice.SetSize(120, SidebarX + 4);
        _columnPrice.SetPosition(300, 8);
        _tableRule.SetSize(ContentWidth - 20, 1);
        _tableRule.SetPosition(10, CoinSize);
        _list.SetSize(ContentWidth - 12, tableHeight - 40 - 6);
        _list.SetPosition(6, 40);

        // The sale: the inventory grid on its own panel, the price card on the right.
        const int priceCardWidth = 200;
        // The inventory card gets what the price card and a 12-pixel gap leave: 528 − 200 − 12 =
        // 316.
        const int gridCardWidth = ContentWidth - priceCardWidth - 12;
        // Both sale cards run from the toolbar line down to the bottom line: 584 − 118 = 466.
        var gridHeight = BottomY - ToolbarY;
        _gridCard.SetSize(gridCardWidth, gridHeight);
        _gridCard.SetPosition(ContentX, Y(ToolbarY));
        _gridHeading.SetSize(200, SidebarX + 4);
        _gridHeading.SetPosition(14, 8);
        _gridCount.SetSize(70, SidebarX + 4);
        _gridCount.SetPosition(232, 8);
        _gridRule.SetSize(gridCardWidth - 20, 1);
        _gridRule.SetPosition(10, CoinSize);
        _grid.SetSize(gridCardWidth - 16, gridHeight - 40 - 10);
        _grid.SetPosition(12, 40);

        // The price card is flush with the right edge of the content: 216 + 528 − 200 = 544.
        const int priceX = ContentX + ContentWidth - priceCardWidth;
        _formCard.SetSize(priceCardWidth, gridHeight);
        _formCard.SetPosition(priceX, Y(ToolbarY));
        _formHeading.SetSize(priceCardWidth - 28, SidebarX + 4);
        _formHeading.SetPosition(14, 8);
        _formRule.SetSize(priceCardWidth - 20, 1);
        _formRule.SetPosition(10, CoinSize);
        _sellHint.SetSize(priceCardWidth - 28, 80);
        _sellHint.SetPosition(14, 44);

        // The selected item, exactly like the slots of the grid: the 42-pixel frame and the
        // 32-pixel icon inside.
        _sellSlot.SetSize(SlotSize, SlotSize);
        _sellSlot.SetPosition(14, 44);
        _sellIcon.SetPosition(5, 5);
        _sellName.SetSize(priceCardWidth - 66 - 12, SidebarX + 6);
        _sellName.SetPosition(66, 44);
        _sellOwned.SetSize(priceCardWidth - 66 - 12, SidebarX + 4);
        _sellOwned.SetPosition(66, 66);

        // Quantity and unit price: one membrane per field, the stack's maximum on the right.
        _quantityLabel.SetSize(150, SidebarX + 2);
        _quantityLabel.SetPosition(14, 104);
        _quantityBack.SetPosition(14, 124);
        _quantityMax.SetSize(priceCardWidth - 148 - 10, FieldHeight);
        _quantityMax.SetPosition(148, 124);
        _priceLabel.SetSize(150, SidebarX + 2);
        _priceLabel.SetPosition(14, 164);
        _priceBack.SetPosition(14, 184);
        _priceCoin.SetPosition(150, 190);

        // The two suggested prices, one full-width row each.
        foreach (var (hit, label, value, y) in new[]
                 {
                     (_cheapestHint, _cheapestLabel, _cheapestValue, 218),
                     (_sameRollHint, _sameRollLabel, _sameRollValue, 240),
                 })
        {
            hit.SetSize(priceCardWidth - 20, 22);
            hit.SetPosition(10, y);

            label.SetSize(priceCardWidth - 28, 22);
            label.SetPosition(4, 0);
            value.SetSize(priceCardWidth - 28, 22);
            value.SetPosition(4, 0);
        }

        // The summary, then the total after tax in the gold of the window's one price accent.
        _summaryRule.SetSize(priceCardWidth - 20, 1);
        _summaryRule.SetPosition(10, 276);
        _totalLabel.SetSize(100, 22);
        _totalLabel.SetPosition(14, 284);
        _totalValue.SetSize(priceCardWidth - 100 - 14, 22);
        _totalValue.SetPosition(100, 284);
        _taxLineLabel.SetSize(100, 22);
        _taxLineLabel.SetPosition(14, 306);
        _taxLineValue.SetSize(priceCardWidth - 100 - 14, 22);
        _taxLineValue.SetPosition(100, 306);
        _netRule.SetSize(priceCardWidth - 20, 1);
        _netRule.SetPosition(10, 334);
        _netLabel.SetSize(90, FieldHeight);
        _netLabel.SetPosition(14, 340);
        _netValue.SetSize(100, FieldHeight);
        _netValue.SetPosition(priceCardWidth - 14 - SidebarX - 4 - 100, 340);
        _netCoin.SetPosition(priceCardWidth - 14 - SidebarX, 346);
        _sellStatus.SetSize(priceCardWidth - 28, TabHeight);
        _sellStatus.SetPosition(14, 378);
        // The sell button is centred in the card and sits 14 pixels above its bottom edge.
        _sellButton.SetPosition((priceCardWidth - _sellButton.Width) / 2, gridHeight - TabHeight - 14);
    }

    /// <summary>
    /// Redraws the body: tab states, rows a buy or a sale depending on the mode, and
    /// footer. No creation per frame: the window is rebuilt only when its data change.
    /// </summary>
    private void Rebuild()
    {
        // Rows are removed and disposed before new ones are built, since each rebuild creates
        // every row again.
        foreach (var row in _rows)
        {
            row.Parent?.RemoveChild(row, true);
        }

        _rows.Clear();

        // The entry underneath the cursor has just gone: the tooltip is not waiting for a
        // move to clear.
        HideTooltip();
        UpdateBalance();

        foreach (var (tab, mode) in _modeTabs)
        {
            StyleModeTab(tab, mode == _mode);
            tab.Text = mode switch
            {
                Mode.Sell => Strings.Market.TabSell,
                Mode.Mine => Strings.Market.TabMine.ToString(_mine.Count(listing => listing.Quantity > 0)),
                _ => Strings.Market.TabBuy,
            };
        }

        foreach (var (tab, _, count, category) in _categoryTabs)
        {
            var selected = category == _category;
            StyleCategoryTab(tab, selected);
            // The count is shown only on the selected category, and only on the buy tab, where the
            // total matches that category.
            count.Text = selected && _mode == Mode.Buy ? FormatAmount(_totalCount) : string.Empty;
        }

        var activeCount = _mine.Count(listing => listing.Quantity > 0);
        var pendingTotal = _mine.Sum(listing => listing.PendingProceeds);
        _mineCount.Text = Strings.Market.ListingsCount.ToString(activeCount, _maxListings);
        _minePending.Text = pendingTotal > 0
            ? Strings.Market.PendingTotal.ToString(Money(pendingTotal))
            : Strings.Market.NothingPending;
        _minePending.SetTextColor(pendingTotal > 0 ? Gold : Dim, ComponentState.Normal);

        var buy = _mode == Mode.Buy;
        var sell = _mode == Mode.Sell;
        var mine = _mode == Mode.Mine;
        _searchBack.IsHidden = !buy;
        _sortButton.IsHidden = !buy;
        _countLabel.IsHidden = !buy;
        _mineSummary.IsHidden = !mine;
        _collectButton.IsHidden = !mine;
        _tableCard.IsHidden = sell;
        _status.IsHidden = sell;
        _previous.IsHidden = !buy;
        _pageLabel.IsHidden = !buy;
        _next.IsHidden = !buy;
        _gridCard.IsHidden = !sell;
        _formCard.IsHidden = !sell;

        switch (_mode)
        {
            case Mode.Buy:
                BuildBuyRows();
                break;

            case Mode.Mine:
                BuildMineRows();
                break;

            default:
                BuildSellGrid();
                UpdateSellPanel();
                break;
        }
    }

    private void BuildBuyRows()
    {
        _sortButton.Text = Capitalize(SortName(_sort));
        _countLabel.Text = Strings.Market.Count.ToString(FormatAmount(_totalCount));
        _pageLabel.Text = Strings.Market.Page.ToString(_page + 1, _pageCount);

        // The page buttons go grey at either end. Previous is off on page 0, and Next is off on
        // the last page, that is pageCount − 1.
        _previous.IsDisabled = _page <= 0;
        _next.IsDisabled = _page >= _pageCount - 1;

        if (_listings.Length == 0)
        {
            // An empty result before any currency is known shows the currency hint instead of the
            // plain empty text.
            AddEmpty(_knownCurrencyId == Guid.Empty ? Strings.Market.NoCurrencyHint : Strings.Market.Empty);
            return;
        }

        var width = _list.Width - _list.VerticalScrollBar.Width;
        for (var i = 0; i < _listings.Length; i++)
        {
            _rows.Add(BuildRow(_listings[i], i, width, mine: false, last: i == _listings.Length - 1));
        }

        // The current page shows in the footer unless a message holds it.
        var pageText = Strings.Market.PageOf.ToString(_page + 1, _pageCount);
        if (string.IsNullOrEmpty(_status.Text) || _status.Text == _pageStatusText)
        {
            _status.Text = pageText;
            _status.SetTextColor(Muted, ComponentState.Normal);
        }

        _pageStatusText = pageText;
    }

    private void BuildMineRows()
    {
        var activeCount = _mine.Count(listing => listing.Quantity > 0);
        var pendingTotal = _mine.Sum(listing => listing.PendingProceeds);
        // Expired listings count as collectable even without gains, since collecting also returns
        // their items.
        var hasCollectable = pendingTotal > 0 || _mine.Any(listing => listing.State == MarketListingState.Expired);

        _mineSummary.Text = pendingTotal > 0
            ? Strings.Market.ListingsCount.ToString(activeCount, _maxListings) + "   ·   " +
              Strings.Market.PendingTotal.ToString(Money(pendingTotal))
            : Strings.Market.ListingsCount.ToString(activeCount, _maxListings);
        _collectButton.IsDisabled = !hasCollectable;

        // The left-over of a page message is no longer speaking about this tab.
        if (_status.Text == _pageStatusText)
        {
            _status.Text = string.Empty;
        }

        if (_mine.Length == 0)
        {
            AddEmpty(Strings.Market.MineEmpty);
            return;
        }

        var width = _list.Width - _list.VerticalScrollBar.Width;
        for (var i = 0; i < _mine.Length; i++)
        {
            _rows.Add(BuildRow(_mine[i], i, width, mine: true, last: i == _mine.Length - 1));
        }
    }

    private void AddEmpty(string text)
    {
        var label = MakeLabel(_list, "MarketEmpty", 11, Dim, _font);
        label.WrappingBehavior = WrappingBehavior.Wrap;
        label.TextAlign = Pos.Left | Pos.Top;
        label.Text = text;
        label.SetSize(_list.Width - CoinSize, 60);
        label.SetPosition(SidebarX, 12);
        _rows.Add(label);
    }

    /// <summary>
    /// A listing: slot, name over the seller or the state, roll, price in the gold of the
    /// window and the action. Lit under the pointer, a rule under every row but the last.
    /// Mine: the same, plus the pending gains under the price and the withdraw.
    /// </summary>
    private Base BuildRow(MarketListingInfo listing, int index, int width, bool mine, bool last)
    {
        var descriptor = ItemDescriptor.Get(listing.ItemId);
        var row = new ImagePanel(_list, $"Listing_{listing.Id}")
        {
            TextureNinePatchMargin = new Margin(4),
        };
        row.SetSize(width, RowHeight);
        row.SetPosition(0, index * RowHeight);

        var lit = Globals.ContentManager.GetTexture(TextureType.Gui, "hdv_ligne_survol.png");
        row.HoverEnter += (_, _) => row.Texture = lit;
        row.HoverLeave += (_, _) => row.Texture = null;

        // In the player's own tab, a sold-out listing shows no count, not a negative one.
        var icon = ItemSlot(row, descriptor, mine ? Math.Max(listing.Quantity, 0) : listing.Quantity, listing.Properties);
        icon.SetPosition(6, 2);
        icon.HoverEnter += (_, _) => row.Texture = lit;
        icon.HoverLeave += (_, _) => row.Texture = null;

        const int actionWidth = 84;
        // The name area ends before the action button and its margins, at width − 84 − 22. The
        // price column fills what is left after the 284-pixel details block.
        var nameWidth = width - actionWidth - 12 - 10;
        const int detailsWidth = 284;
        var priceWidthTotal = nameWidth - 20 - detailsWidth;

        var name = MakeLabel(row, "Name", 11, RarityColor(descriptor, listing.Properties), _font);
        name.Text = descriptor?.Name ?? "?";
        name.SetSize(160, SidebarX + 6);
        name.SetPosition(56, 3);

        var detail = MakeLabel(row, "Detail", 10, Muted, _font);
        detail.Text = mine ? StateText(listing) : Strings.Market.SoldBy.ToString(listing.SellerName);
        detail.SetSize(160, 18);
        detail.SetPosition(56, 24);

        // Marks in grey any price the player cannot pay, except on the player's own listings.
        var short_ = !mine && !listing.IsMine && listing.UnitPrice > OwnedCurrency(_knownCurrencyId);
        // && binds before ||. The row uses two lines when one's own listing has gains pending, or
        // when any listing holds more than one unit.
        var multi = mine && listing.PendingProceeds > 0 || listing.Quantity > 1;

        var quality = JetDObjet.Qualite(descriptor, listing.Properties);
        var jet = MakeLabel(row, "Jet", 12, quality is null ? Dim : RollColor(quality.Value), _strongFont);
        jet.Text = quality is null ? "—" : Strings.Market.RollPercent.ToString(RollPercent(quality.Value));
        if (multi)
        {
            // On the top half: the line below carries the price detail.
            jet.SetSize(JetColumnWidth, 24);
            jet.SetPosition(JetColumnX, 3);
        }
        else if (quality is not null)
        {
            jet.SetSize(JetColumnWidth, 22);
            jet.SetPosition(JetColumnX, 3);
            var tier = MakeLabel(row, "JetNote", 10, RollColor(quality.Value), _font);
            tier.Text = RollTier(quality.Value) switch
            {
                3 => Strings.Market.RollPerfect,
                2 => Strings.Market.RollGood,
                1 => Strings.Market.RollAverage,
                _ => Strings.Market.RollWeak,
            };
            tier.SetSize(JetColumnWidth, 18);
            tier.SetPosition(JetColumnX, 24);
        }
        else
        {
            jet.SetSize(JetColumnWidth, RowHeight);
            jet.SetPosition(JetColumnX, 0);
        }

        var price = MakeLabel(row, "Price", 13, short_ ? Dim : Gold, _strongFont);
        price.Text = FormatAmount(listing.UnitPrice);
        price.TextAlign = Pos.Right | Pos.CenterV;
        price.SetSize(priceWidthTotal, multi ? 24 : RowHeight);
        price.SetPosition(detailsWidth, multi ? 3 : 0);
        var coin = MakeImage(row, "Coin", null, 16, 16);
        coin.Texture = CurrencyIcon();
        coin.IsHidden = coin.Texture is null;
        // The coin sits in the last 16 pixels of the name area. It is raised to y = 7 on two-line
        // rows and centred at 15 otherwise.
        coin.SetPosition(nameWidth - 16, multi ? 7 : SidebarX - 1);

        // Under the price: the money still owed to the player on his own listings, or the
        // whole lot's price for the stack.
        if (multi)
        {
            var rangeNote = MakeLabel(row, "PriceDetail", 10, Muted, _font);
            rangeNote.TextAlign = Pos.Right | Pos.CenterV;
            rangeNote.SetSize(nameWidth - JetColumnX, SidebarX + 2);
            rangeNote.SetPosition(JetColumnX, 25);
            if (mine && listing.PendingProceeds > 0)
            {
                rangeNote.Text = Strings.Market.Pending.ToString(Money(listing.PendingProceeds));
                rangeNote.SetTextColor(Green, ComponentState.Normal);
            }
            else
            {
                // The lot price is unit price × quantity: 3 units at 1 200 read 3 600.
                rangeNote.Text = Strings.Market.UnitPrice.ToString(
                    FormatAmount(listing.UnitPrice * listing.Quantity), listing.Quantity);
            }
        }

        var action = MakeButton(row, "Action", actionWidth, FieldHeight, "galvoria_btn");
        // Centres the 28-pixel button vertically in a 46-pixel row: (46 − 28) / 2 = 9.
        action.SetPosition(width - actionWidth - 12, 9);
        action.HoverEnter += (_, _) => row.Texture = lit;
        action.HoverLeave += (_, _) => row.Texture = null;

        if (mine)
        {
            action.Text = Strings.Market.Withdraw;
            // A listing with nothing left has nothing to withdraw. The row stays so its gains or
            // its state can still be read.
            action.IsHidden = listing.Quantity <= 0;
            action.Clicked += (_, _) => PromptWithdraw(listing);
        }
        else if (listing.IsMine)
        {
            // The server refuses a purchase of one's own listing: the button says so and
            // stays inert.
            action.Text = Strings.Market.YourListing;
            action.IsDisabled = true;
            action.MouseInputEnabled = false;
        }
        else
        {
            action.Text = Strings.Market.Buy;
            action.Clicked += (_, _) => PromptBuy(listing);
        }

        // The last row has no rule under it, so the card's edge is not doubled.
        if (!last)
        {
            var rule = MakeImage(row, "Rule", "hdv_filet.png", width - 56 - 8, 1);
            rule.SetPosition(56, RowHeight - 1);
        }

        return row;
    }

    /// <summary>
    /// A slot-sized icon frame, exact icon and stock count on it: the form of the inventory cells.
    /// </summary>
    private ImagePanel ItemSlot(Base parent, ItemDescriptor? descriptor, int quantity, ItemProperties? properties)
    {
        var slot = new ImagePanel(parent, "Slot")
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_slot.png"),
        };
        slot.SetSize(SlotSize, SlotSize);

        if (descriptor is null)
        {
            return slot;
        }

        var icon = new ImagePanel(slot, "Icon")
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Item, descriptor.Icon),
            MouseInputEnabled = false,
        };
        icon.SetSize(CoinSize, CoinSize);
        icon.SetPosition(5, 5);

        if (quantity > 1)
        {
            var count = MakeLabel(slot, "Count", 9, White, _strongFont);
            count.Text = FormatAmount(quantity);
            count.TextAlign = Pos.Right | Pos.CenterV;
            count.SetSize(CategoryHeight, SidebarX + 2);
            count.SetPosition(0, 24);
        }

        // The details of the entry, in the inventory window's tooltip instead of a column.
        slot.HoverEnter += (_, _) => Interface.GameUi.ItemDescriptionWindow?.Show(
            descriptor, Math.Max(1, quantity), properties, "");
        slot.HoverLeave += (_, _) => HideTooltip();

        return slot;
    }

    /// <summary>
    /// The inventory as it is, slot by slot, without filter or sort.
    /// </summary>
    private void BuildSellGrid()
    {
        var items = Globals.Me?.Inventory;
        if (items is null)
        {
            return;
        }

        // The bag can change under the window: a selection whose slot no longer holds the
        // same item is dropped.
        if (_selectedSlot >= items.Length || _selectedSlot >= 0 && items[_selectedSlot]?.ItemId != _selectedItemId)
        {
            _selectedSlot = -1;
            _selectedItemId = Guid.Empty;
        }

        // Counts the occupied slots only. The heading reads "occupied / total".
        var count = items.Count(item => item != null && item.ItemId != Guid.Empty);
        _gridCount.Text = Strings.Market.Page.ToString(count, items.Length);

        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            var descriptor = item is { ItemId: var id } && id != Guid.Empty ? ItemDescriptor.Get(id) : null;
            var slotIndex = i;
            var selected = i == _selectedSlot;

            // Every inventory slot is drawn, the empty ones as bare frames.
            ImagePanel slot = descriptor is not null
                ? ItemSlot(_grid, descriptor, item!.Quantity, item.ItemProperties)
                : new ImagePanel(_grid, "Slot")
                {
                    Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_slot.png"),
                };

            // A 42-pixel frame on a 48-pixel pitch: six per row, the rows a pitch apart too.
            slot.SetSize(SlotSize, SlotSize);
            // Lays the slots out six per row on a 48-pixel pitch. Slot 7 sits at (48, 48), and six
            // slots take 6 × 48 − 6 = 282 pixels inside the 300-pixel grid.
            slot.SetPosition((i % GridColumns) * (SlotSize + SlotGap), (i / GridColumns) * (SlotSize + SlotGap));
            _rows.Add(slot);

            if (descriptor is not null)
            {
                // The block reason is computed once per slot. Both the locked overlay and the
                // click handler use it.
                var block = BlockOf(i, item!, descriptor);
                if (selected)
                {
                    slot.Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_slot_selected.png");
                }
                else if (block is null)
                {
                    slot.HoverEnter += (_, _) => slot.Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_slot_hover.png");
                    slot.HoverLeave += (_, _) => slot.Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_slot.png");
                }

                if (block is not null)
                {
                    var shut = new ImagePanel(slot, "Locked")
                    {
                        Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_slot_locked.png"),
                        MouseInputEnabled = false,
                    };
                    shut.SetSize(SlotSize, SlotSize);
                    shut.SetPosition(0, 0);
                }

                // A blocked slot can still be clicked, but it only explains why it cannot be sold.
                slot.Clicked += (_, _) =>
                {
                    if (block is not null)
                    {
                        SetStatus(block, Red);
                        return;
                    }

                    SelectSlot(slotIndex, item!, descriptor);
                };
            }
        }
    }

    /// <summary>
    /// Whether the item may go to the market, and the reason if not: equipped, untradable,
    /// a currency or a bag, a bag in use, or the market's own currency. The server would
    /// refuse it anyway, the grid shows it upfront.
    /// </summary>
    private string? BlockOf(int index, IItem item, ItemDescriptor descriptor)
    {
        // Equipment is matched by inventory index, so an equipped slot is blocked whatever it
        // holds.
        if (Globals.Me?.MyEquipment.Contains(index) == true)
        {
            return Strings.Market.LockedEquipped;
        }

        if (!descriptor.CanTrade ||
            descriptor.ItemType == ItemType.Currency || descriptor.ItemType == ItemType.Bag ||
            descriptor.Id == _knownCurrencyId ||
            item.BagId is { } bagId && bagId != Guid.Empty)
        {
            return Strings.Market.LockedNotTradable;
        }

        return null;
    }

    private void SelectSlot(int index, IItem item, ItemDescriptor descriptor)
    {
        _selectedSlot = index;
        _selectedItemId = item.ItemId;

        // A new selection starts on the whole stack and the item's base price.
        _quantity.SetValue(descriptor.Stackable ? item.Quantity : 1, true);
        // Starts at the item's base price, but never below 1, so a zero-priced item does not start
        // with the sell button disabled.
        _price.SetValue(Math.Max(1, descriptor.Price), true);
        SetStatus(string.Empty, Muted);

        // The suggested prices are asked on selection: the seller sees the current market
        // next to his own asking price from the first moment.
        RequestPriceHints();

        _needsRebuild = true;
    }

    /// <summary>
    /// The slot chosen for selling, or nothing when that slot no longer shows the same item.
    /// </summary>
    private bool TryGetSelected(out IItem? item, out ItemDescriptor? descriptor)
    {
        item = null;
        descriptor = null;
        var items = Globals.Me?.Inventory;
        if (items is null || _selectedSlot < 0 || _selectedSlot >= items.Length)
        {
            return false;
        }

        item = items[_selectedSlot];
        // The slot must still hold the item that was picked and resolve to a descriptor. A swapped
        // or emptied slot reads as no selection.
        if (item is not { } chosen || chosen.ItemId != _selectedItemId ||
            ItemDescriptor.Get(chosen.ItemId) is not { } found)
        {
            return false;
        }

        descriptor = found;
        return true;
    }

    private void UpdateSellPanel()
    {
        var chose = TryGetSelected(out var item, out var descriptor);
        _sellHint.IsHidden = chose;
        foreach (var element in new Base[] {
                     _sellSlot, _sellName, _sellOwned, _quantityLabel, _quantityBack, _quantityMax,
                     _priceLabel, _priceBack, _priceCoin,
                     _cheapestHint, _sameRollHint,
                     _summaryRule, _totalLabel, _totalValue, _taxLineLabel, _taxLineValue, _netRule, _netLabel, _netValue, _netCoin,
                 })
        {
            element.IsHidden = !chose;
        }

        _sellButton.IsDisabled = !chose;
        // Nothing else to fill when no valid item is selected. The hint stays and the form fields
        // stay hidden.
        if (!chose || item is null || descriptor is null)
        {
            return;
        }

        _sellIcon.Texture = Globals.ContentManager.GetTexture(TextureType.Item, descriptor.Icon);
        _sellName.Text = descriptor.Name;
        _sellName.SetTextColor(RarityColor(descriptor, item.ItemProperties), ComponentState.Normal);
        _sellOwned.Text = Strings.Market.Owned.ToString(FormatAmount(item.Quantity));

        // An unstackable goes whole: its quantity field stays out of reach.
        _quantity.IsDisabled = !descriptor.Stackable;
        _quantityMax.Text = descriptor.Stackable ? "/ " + FormatAmount(item.Quantity) : string.Empty;

        _priceCoin.Texture = CurrencyIcon();
        _priceCoin.IsHidden = _priceCoin.Texture is null;
        _netCoin.Texture = _priceCoin.Texture;
        _netCoin.IsHidden = _priceCoin.IsHidden;
        _taxLineLabel.Text = Strings.Market.TaxLine.ToString(_taxPercent);
        // The same-roll suggestion only appears for items that have rolls.
        _sameRollHint.IsHidden = !JetDObjet.ADesJets(descriptor);
        UpdatePriceHints();
        UpdateSellSummary();
    }

    /// <summary>
    /// Shows the suggested prices, the one under the cursor in orange.
    /// </summary>
    private void UpdatePriceHints()
    {
        ShowPriceHint(_cheapestHint, _cheapestLabel, _cheapestValue, _priceHints?.Cheapest);
        ShowPriceHint(_sameRollHint, _sameRollLabel, _sameRollValue, _priceHints?.CheapestSameRollOrBetter);
    }

    private void ShowPriceHint(Button hit, Label label, Label value, long? amount)
    {
        // A hint only lights up under the cursor when it holds a usable amount.
        var hovered = _hoveredHint == hit && amount is > 0;
        label.SetTextColor(hovered ? OrangeLight : Muted, ComponentState.Normal);
        if (amount is > 0)
        {
            // A known amount: bold, orange while hovered.
            value.Font = _strongFont;
            value.FontSize = 12;
            value.Text = FormatAmount(amount.Value);
            value.SetTextColor(hovered ? OrangeLight : White, ComponentState.Normal);
        }
        else
        {
            value.Font = _font;
            value.FontSize = 10;
            // A null amount means no answer has come yet and shows "...". A zero amount means the
            // server found no offer.
            value.Text = amount.HasValue ? Strings.Market.HintNone.ToString() : "...";
            value.SetTextColor(Dim, ComponentState.Normal);
        }
    }

    /// <summary>
    /// A suggested price in the field, one below it so the new listing undercuts that offer.
    /// </summary>
    private void UsePriceHint(long amount)
    {
        if (amount <= 0 || !TryGetSelected(out _, out _))
        {
            return;
        }

        // Undercuts the suggested offer by one, but never drops below 1. A hint of 250 fills 249;
        // a hint of 1 stays 1.
        _price.SetValue(Math.Max(1, amount - 1), true);
        UpdateSellSummary();
    }

    private void UpdateSellSummary()
    {
        if (!TryGetSelected(out var item, out var descriptor) || item is null || descriptor is null)
        {
            return;
        }

        // The quantity is floored and clamped to what the slot holds. Typing 500 with 120 owned
        // counts 120. Unstackable items always count as 1.
        var quantity = descriptor.Stackable
            ? (long) Math.Clamp(Math.Floor(_quantity.Value), 0, item.Quantity)
            : 1;
        var price = (long) Math.Max(0, Math.Floor(_price.Value));

        var total = quantity * price;
        // The tax uses integer division, so it rounds down. A total of 999 at 5 % gives 4995 / 100
        // = 49, and the net is 950. Below 100 units at 1 %, the tax is 0.
        var tax = total * _taxPercent / 100;
        _totalValue.Text = FormatAmount(total);
        _taxLineValue.Text = tax > 0 ? "- " + FormatAmount(tax) : FormatAmount(0);
        _netValue.Text = FormatAmount(total - tax);
        // The button stays disabled until both the quantity and the unit price are at least 1.
        _sellButton.IsDisabled = quantity < 1 || price < 1;
    }

    private void SubmitSell()
    {
        if (!TryGetSelected(out var item, out var descriptor) || item is null || descriptor is null)
        {
            return;
        }

        // This repeats the summary's clamp, so what is sent matches what the form showed. The
        // server receives an int quantity.
        var quantity = descriptor.Stackable
            ? (int) Math.Clamp(Math.Floor(_quantity.Value), 0, item.Quantity)
            : 1;
        var price = (long) Math.Floor(_price.Value);
        if (quantity < 1)
        {
            SetStatus(Strings.Market.ResultInvalidQuantity, Red);

            return;
        }

        if (price < 1)
        {
            SetStatus(Strings.Market.ResultInvalidPrice, Red);

            return;
        }

        // Only a "selling" notice is shown here. The form clears when OnResult receives Listed.
        PacketSender.SendMarketSell(_selectedSlot, quantity, price);
        SetStatus(Strings.Market.Selling, Muted);
    }

    #endregion

    #region Actions

    /// <summary>
    /// Shows the tooltip of the item chosen for sale.
    /// </summary>
    private void ShowSelectedTooltip()
    {
        if (TryGetSelected(out var item, out var descriptor) && item is not null && descriptor is not null)
        {
            Interface.GameUi.ItemDescriptionWindow?.Show(descriptor, item.Quantity, item.ItemProperties, "");
        }
    }

    private static void HideTooltip()
    {
        Interface.GameUi?.ItemDescriptionWindow?.Hide();
    }

    /// <summary>
    /// Buying an object asks how many: the quantity window, capped by the seller's stock
    /// and by the room left in the bag. A single buy stays a bare confirmation.
    /// </summary>
    private void PromptBuy(MarketListingInfo listing)
    {
        var name = ItemDescriptor.Get(listing.ItemId)?.Name ?? "?";
        if (listing.Quantity > 1 && ItemDescriptor.Get(listing.ItemId) is { } descriptor)
        {
            var currency = ItemDescriptor.Get(_knownCurrencyId);
            // How many units the purse pays for: 1 000 zeni at 30 each gives 33. The division is
            // capped at int.MaxValue before the cast. With a unit price of 0, only the stock
            // limits the purchase.
            var purse = listing.UnitPrice > 0
                ? (int) Math.Min(int.MaxValue, OwnedCurrency(_knownCurrencyId) / listing.UnitPrice)
                : listing.Quantity;
            var room = RoomInBag(descriptor);
            // The prompt's maximum is the smallest of the stock, the purse and the bag room.
            var ceiling = Math.Min(listing.Quantity, Math.Min(purse, room));

            // The limit announced is the one that bites: the money first, the bag only when
            // it is tighter than the money.
            string? limit = null;
            // On a tie between money and bag, the money is named as the limit. The bag is named
            // only when it is strictly tighter.
            if (purse < listing.Quantity && purse <= room)
            {
                limit = Strings.Quantity.LimitedBy.ToString(currency?.Name ?? string.Empty);
            }
            else if (room < listing.Quantity && room < purse)
            {
                limit = Strings.Quantity.LimitedByBag;
            }

            // When no unit at all fits, the prompt is skipped and a single-unit buy is sent. The
            // server's answer then reports the refusal.
            if (ceiling < 1)
            {
                PacketSender.SendMarketBuy(listing.Id, 1, listing.UnitPrice);
                return;
            }

            // The prompt stays valid only while the market is open.
            new QuantityWindow(
                Strings.Market.BuyTitle, descriptor,
                Strings.Market.Buy, 1, ceiling,
                quantity =>
                {
                    PacketSender.SendMarketBuy(listing.Id, quantity, listing.UnitPrice);
                },
                currency is not null ? new QuantityPricing(currency, listing.UnitPrice, false) : null,
                limit,
                () => !IsHidden);

            return;
        }

        ConfirmCardWindow.Open(new ConfirmCardRequest
        {
            Title = Strings.ConfirmCard.BuyTitle,
            Icon = "galvoria_carte_icone_echange.png",
            Heading = name,
            Prompt = Strings.ConfirmCard.BuyPrompt,
            Chip = Money(listing.UnitPrice),
            ConfirmLabel = Strings.ConfirmCard.Buy,
            Emblem = ListingIcon(listing),
        }, () => PacketSender.SendMarketBuy(listing.Id, 1, listing.UnitPrice));
    }

    /// <summary>
    /// How many objects the bag still takes of this item, empty slots and missing stack room
    /// of the reference items added together.
    /// </summary>
    private static int RoomInBag(ItemDescriptor descriptor)
    {
        if (Globals.Me is not { } me)
        {
            return 0;
        }

        // Room counts whole empty slots plus the unused part of stacks already held. With a stack
        // size of 99, two empty slots and one stack of 40: 2 × 99 + 1 × 99 − 40 = 257.
        var perSlot = descriptor.IsStackable ? Math.Max(1, descriptor.MaxInventoryStack) : 1;
        var emptySlots = me.Inventory.Count(slot => slot.ItemId == default);
        var referenceStacks = me.Inventory.Count(slot => slot.ItemId == descriptor.Id);
        var room = (long) emptySlots * perSlot + (long) referenceStacks * perSlot -
            me.GetQuantityOfItemInInventory(descriptor.Id);

        // A negative count, for example with stacks over their limit, is reported as 0.
        return (int) Math.Clamp(room, 0, int.MaxValue);
    }

    /// <summary>
    /// The listed item's icon, for the confirmation card's emblem.
    /// </summary>
    private static IGameTexture? ListingIcon(MarketListingInfo listing)
    {
        var descriptor = ItemDescriptor.Get(listing.ItemId);

        return descriptor is null
            ? null
            : Globals.ContentManager.GetTexture(TextureType.Item, descriptor.Icon);
    }

    private void PromptWithdraw(MarketListingInfo listing)
    {
        var name = ItemDescriptor.Get(listing.ItemId)?.Name ?? "?";

        // A confirmation card with the entry's icon before the listing is withdrawn.
        ConfirmCardWindow.Open(new ConfirmCardRequest
        {
            Title = Strings.ConfirmCard.WithdrawTitle,
            Icon = "galvoria_carte_icone_echange.png",
            Heading = name,
            Prompt = Strings.ConfirmCard.WithdrawPrompt,
            Chip = Strings.ConfirmCard.Quantity.ToString(listing.Quantity),
            ConfirmLabel = Strings.ConfirmCard.Withdraw,
            Emblem = ListingIcon(listing),
        }, () => PacketSender.SendMarketCancel(listing.Id));
    }

    /// <summary>
    /// Writes an operation's message in the footer and in the sell form, in one colour.
    /// </summary>
    private void SetStatus(string text, Color color)
    {
        // Its own place and the sell form's one: the notifications survive the switch between
        // the buy page, the gains and the sale.
        _status.Text = text;
        _status.SetTextColor(color, ComponentState.Normal);
        _sellStatus.Text = text;
        _sellStatus.SetTextColor(color, ComponentState.Normal);
    }

    #endregion

    #region Data

    /// <summary>
    /// Refreshes the balance on the window's wallet, never mind the tab: the purchase, the
    /// collection and the sale modify it.
    /// </summary>
    private void UpdateBalance()
    {
        var currencyId = _knownCurrencyId;
        var currency = currencyId == Guid.Empty ? null : ItemDescriptor.Get(currencyId);
        _coin.Texture = _coinAnimation ?? CurrencyIcon();
        _coin.IsHidden = _coin.Texture is null;
        // Resetting the cached frame forces AnimateCoin to cut the sheet again after the texture
        // is reassigned. Without it, the panel would keep the full sheet until the next frame
        // change.
        _coinFrame = -1;

        _currencyName.Text = currency?.Name ?? string.Empty;
        var text = currency is null ? string.Empty : FormatAmount(OwnedCurrency(currencyId));
        if (text != _balanceText)
        {
            _balanceText = text;
            _balance.Text = text;
        }
    }

    /// <summary>
    /// The icon of the currency the Hôtel des Ventes works with: its own once known, the
    /// game's zeni coin otherwise.
    /// </summary>
    private static IGameTexture? CurrencyIcon()
    {
        // Uses the currency's own icon only when its descriptor exists and has an icon name.
        // Otherwise the zeni coin is used.
        if (_knownCurrencyId != Guid.Empty && ItemDescriptor.Get(_knownCurrencyId) is { Icon.Length: > 0 } currency)
        {
            return Globals.ContentManager.GetTexture(TextureType.Item, currency.Icon);
        }

        return Globals.ContentManager.GetTexture(TextureType.Gui, "hud_zeni.png");
    }

    /// <summary>
    /// What the character holds of the currency the Hoi Poi uses: the player's zeni.
    /// </summary>
    private static long OwnedCurrency(Guid currencyId) => Globals.Me?.Zeni ?? 0;

    /// <summary>
    /// A signature of everything the wallet and the grid show: the bag and the balance.
    /// </summary>
    private static int InventorySignature()
    {
        // Returns 0 when there is no player. A window that opens before the player exists then
        // shows no change until the player appears.
        var signature = new HashCode();
        if (Globals.Me is not { } me)
        {
            return 0;
        }

        foreach (var slot in me.Inventory)
        {
            signature.Add(slot?.ItemId ?? Guid.Empty);
            signature.Add(slot?.Quantity ?? 0);
        }

        foreach (var equipped in me.MyEquipment)
        {
            signature.Add(equipped);
        }

        // The balance is part of the hash, so a zeni change alone also refreshes the wallet.
        signature.Add(me.Zeni);

        return signature.ToHashCode();
    }

    /// <summary>
    /// The colour of the object's rarity, or the plain entry colour.
    /// </summary>
    private static Color RarityColor(ItemDescriptor? descriptor, ItemProperties? properties)
    {
        return descriptor is not null &&
               Intersect.CustomColors.Items.Rarities.TryGetValue(JetDObjet.Rarete(descriptor, properties), out var colour) &&
               colour is not null
            ? colour
            : Entry;
    }

    /// <summary>
    /// The state line of one's own listing: active with its time left, expired, or sold.
    /// </summary>
    private static string StateText(MarketListingInfo listing)
    {
        return listing.State switch
        {
            MarketListingState.Active => Strings.Market.StateActive.ToString(FormatAmount(listing.Quantity), TimeLeft(listing.ExpiresAt)),
            MarketListingState.Expired => Strings.Market.StateExpired.ToString(FormatAmount(listing.Quantity)),
            _ => Strings.Market.StateSold,
        };
    }

    /// <summary>
    /// What is left of the time before expiry, in days and hours, hours and minutes, or minutes.
    /// </summary>
    private static string TimeLeft(long expiresAt)
    {
        // ExpiresAt is in Unix milliseconds and is compared with UTC.
        var left = DateTimeOffset.FromUnixTimeMilliseconds(expiresAt) - DateTimeOffset.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            return Strings.Market.TimeMinutes.ToString(0);
        }

        if (left.TotalDays >= 1)
        {
            // One day and five hours reads as days 1, hours 5. The hours come from the remaining
            // part, not the total.
            return Strings.Market.TimeDays.ToString((int) left.TotalDays, left.Hours);
        }

        return left.TotalHours >= 1
            ? Strings.Market.TimeHours.ToString((int) left.TotalHours, left.Minutes)
            : Strings.Market.TimeMinutes.ToString(Math.Max(1, left.Minutes));
    }

    private static string CategoryName(MarketCategory category) => (category switch
    {
        MarketCategory.Equipment => Strings.Market.CategoryEquipment,
        MarketCategory.Consumables => Strings.Market.CategoryConsumables,
        MarketCategory.Resources => Strings.Market.CategoryResources,
        _ => Strings.Market.CategoryAll,
    });

    private static string SortName(MarketSort sort) => (sort switch
    {
        MarketSort.PriceDescending => Strings.Market.SortPriceDescending,
        MarketSort.Newest => Strings.Market.SortNewest,
        MarketSort.Name => Strings.Market.SortName,
        MarketSort.BestRoll => Strings.Market.SortBestRoll,
        _ => Strings.Market.SortPriceAscending,
    });

    /// <summary>
    /// The tier of an item's roll, on 0 to 1: 3 perfect, 2 from 70 per cent, 1 from 35 per
    /// cent, 0 below.
    /// </summary>
    public static int RollTier(double quality) =>
        JetDObjet.EstParfait(quality) ? 3 : quality >= 0.7 ? 2 : quality >= 0.35 ? 1 : 0;

    /// <summary>
    /// The tone of a roll in the table: gold when perfect, green from 70 per cent, the entry
    /// colour from 35 and grey below.
    /// </summary>
    public static Color RollColor(double quality) => RollTier(quality) switch
    {
        3 => Gold,
        2 => RollGreen,
        1 => Entry,
        _ => Dim,
    };

    /// <summary>
    /// The percentage shown for a quality, capped at 99 below perfect: a roll below perfect
    /// never reads as a maximum.
    /// </summary>
    public static int RollPercent(double quality) =>
        JetDObjet.EstParfait(quality) ? 100 : Math.Clamp((int) Math.Round(quality * 100), 0, 99);

    /// <summary>
    /// Upper-cases only the first character and leaves the rest as they are. Empty and null pass
    /// through.
    /// </summary>
    private static string Capitalize(string text) =>
        string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Formats an amount with a space as thousands separator.
    /// </summary>
    public static string FormatAmount(long value) => value.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ');

    /// <summary>
    /// The name of the market's currency, from the id the server announced.
    /// </summary>
    private static string CurrencyName(Guid currencyId)
    {
        // Falls back to the first currency item known, then to the fixed name "Zeni".
        return ItemDescriptor.Get(currencyId)?.Name ??
               ItemDescriptor.Lookup.Values.OfType<ItemDescriptor>().FirstOrDefault(item => item.ItemType == ItemType.Currency)?.Name ?? "Zeni";
    }

    /// <summary>
    /// An amount followed by the market's currency name.
    /// </summary>
    public static string Money(long amount) => FormatAmount(amount) + " " + CurrencyName(_knownCurrencyId);

    /// <summary>
    /// The text of a server answer: the feedback of an operation.
    /// </summary>
    public static (string Text, bool Success, bool Notify) Describe(MarketResultPacket packet, bool windowOpen)
    {
        // A collection carries the currency in its item id.
        if (packet.Result == MarketResult.Collected)
        {
            // A collection's item id is the currency, so it is remembered before being used as an
            // item name below.
            RememberCurrency(packet.ItemId);
        }

        var name = packet.ItemId != Guid.Empty ? ItemDescriptor.Get(packet.ItemId)?.Name ?? "?" : string.Empty;
        var quantity = FormatAmount(packet.Quantity);
        var (text, success) = packet.Result switch
        {
            MarketResult.Listed => (Strings.Market.ResultListed.ToString(quantity, name, Money(packet.Amount)), true),
            MarketResult.Bought => (Strings.Market.ResultBought.ToString(quantity, name, Money(packet.Amount)), true),
            MarketResult.Cancelled => (Strings.Market.ResultCancelled.ToString(quantity, name), true),
            MarketResult.Collected => (Strings.Market.ResultCollected.ToString(Money(packet.Amount)), true),
            MarketResult.Returned => (Strings.Market.ResultReturned.ToString(quantity), true),
            MarketResult.Sold => (Strings.Market.ResultSold.ToString(quantity, name, Money(packet.Amount)), true),
            MarketResult.Pending => (Strings.Market.ResultProceedsWaiting, false),
            MarketResult.Empty => (Strings.Market.ResultNothingToCollect, false),
            MarketResult.Disabled => (Strings.Market.ResultDisabled, false),
            MarketResult.CurrencyItemId => (Strings.Market.NoCurrencyHint, false),
            MarketResult.NotEnoughCurrency => (Strings.Market.ResultNotEnoughCurrency.ToString(CurrencyName(_knownCurrencyId)), false),
            MarketResult.InventoryFull => (Strings.Market.ResultInventoryFull, false),
            MarketResult.InvalidItem => (Strings.Market.ResultInvalidItem, false),
            MarketResult.NotTradable => (Strings.Market.LockedNotTradable, false),
            MarketResult.BoundToAccount => (Strings.Market.LockedEquipped, false),
            MarketResult.TooManyListings => (Strings.Market.ResultTooManyListings, false),
            MarketResult.InvalidPrice => (Strings.Market.ResultInvalidPrice, false),
            MarketResult.InvalidQuantity => (Strings.Market.ResultInvalidQuantity, false),
            MarketResult.ListingUnavailable => (Strings.Market.ResultListingUnavailable, false),
            MarketResult.OwnListing => (Strings.Market.ResultOwnListing, false),
            MarketResult.LinkedToken => (Strings.Market.ResultLinkedAccount, false),
            MarketResult.TokenTooYoung => (Strings.Market.ResultAccountTooYoung, false),
            _ => (Strings.Market.ResultError, false),
        };

        // Done operations always notify; the others only while the window is closed, bar a
        // market that is off or has no currency.
        var isNotification = packet.Result is MarketResult.Listed or MarketResult.Bought or MarketResult.Cancelled
                                              or MarketResult.Collected or MarketResult.Returned or MarketResult.Sold
                                              or MarketResult.Pending;
        // && binds before ||. Completed operations always notify. Other results notify only while
        // the window is closed, except for a disabled market or a missing currency.
        var window = isNotification ||
                     !windowOpen && packet.Result is not (MarketResult.Disabled or MarketResult.CurrencyItemId);

        return (text, success, window);
    }

    #endregion

    /// <summary>
    /// The window's mode: buy an offer, put up one's objects for sale, or manage one's
    /// listings and receive the gains.
    /// </summary>
    private enum Mode
    {
        Buy,
        Sell,
        Mine,
    }
}
