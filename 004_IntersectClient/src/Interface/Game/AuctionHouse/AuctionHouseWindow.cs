/*
 * Drives the auction-house window of the game client, which has four tabs: buy, sell, my active
 * listings, and completed sales. The four tab panels sit at the same bounds, and SetTab keeps
 * exactly one visible; moving to some tabs also sends an auction-house request through
 * PacketSender. Data comes in through the public UpdateListings and UpdateCompletedSales methods.
 * Each of them rebuilds its rows from scratch and keeps a copy of the listings, so a change of
 * sort can redraw without another request. The sell tab keeps the chosen inventory slot together
 * with its item id, and checks that pair again each time the listings or the inventory view are
 * refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.GameObjects.AuctionHouse;
using Intersect.Models;
using Intersect.Network.Packets.Client;

using Color = Intersect.Color;

namespace Intersect.Client.Interface.Game.AuctionHouse;

/// <summary>
/// A fixed-size window of 620×600 with a close button. Every child control is created once in the
/// constructor, and only the rows inside the three scroll containers are destroyed and rebuilt.
/// </summary>
public class AuctionHouseWindow : Window
{
    /// <summary>
    /// Looked up by the title label's font name, and null when no content manager exists. Every
    /// control in the window gets this same font.
    /// </summary>
    private readonly IFont _defaultFont;

    // Tabs
    private readonly Button _btnTabBuy;
    private readonly Button _btnTabSell;
    private readonly Button _btnTabMyListings;
    private readonly Button _btnTabCompletedSales;
    /// <summary>
    /// Holds the index of the visible tab, 0 to 3, and only SetTab writes it. UpdateListings and
    /// OnInventoryItemDropped read it to decide whether sell-tab work is needed.
    /// </summary>
    private int _activeTab;

    // ================================================================
    // TAB 0 : ACHETER
    // ================================================================
    private readonly Panel _panelBuy;
    private readonly TextBox _txtSearch;
    private readonly ComboBox _cmbItemType;
    private readonly ComboBox _cmbSortBy;
    private readonly Button _btnSearch;
    private readonly Label _lblResultsCount;
    /// <summary>
    /// Buy-tab result rows are stacked here at fixed 48-pixel steps, and RenderBuyListings sets
    /// ContentHeight to match.
    /// </summary>
    private readonly ManualScrollPanel _listingsContainer;
    /// <summary>
    /// Starts as an empty array, so RenderBuyListings can run before any data arrives, for example
    /// when the sort combo fires early. UpdateListings replaces the whole array and never merges.
    /// </summary>
    private AuctionListingData[] _cachedListings = Array.Empty<AuctionListingData>();

    // ================================================================
    // TAB 1 : VENDRE
    // ================================================================
    private readonly Panel _panelSell;
    private readonly ComboBox _cmbInventoryItem;
    private readonly TextBoxNumeric _txtQuantity;
    private readonly TextBoxNumeric _txtPrice;
    private readonly Button _btnCreateListing;
    private readonly Label _lblSellInfo;
    private readonly Panel _sellSlotPanel;
    private readonly ImagePanel _sellSlotIcon;
    private readonly Label _sellSlotPlaceholder;
    private readonly Label _sellItemName;
    private readonly Label _sellInventoryQty;
    private readonly Button _btnMaxQuantity;

    // Market suggestion
    private readonly Label _lblMarketPrice;
    private readonly Button _btnUndercut;

    /// <summary>
    /// A value of -1 means nothing is selected. OnCreateListingClicked refuses to send while the
    /// value is negative.
    /// </summary>
    private int _selectedSellSlot = -1;
    /// <summary>
    /// Stored next to the slot index so RefreshSelectedItemUi can detect that the slot now holds a
    /// different item and drop the selection.
    /// </summary>
    private Guid _selectedSellItemId = Guid.Empty;

    // ================================================================
    // TAB 2 : MES ANNONCES
    // ================================================================
    private readonly Panel _panelMyListings;
    private readonly ManualScrollPanel _myListingsContainer;

    // ================================================================
    // TAB 3 : VENTES EFFECTUEES
    // ================================================================
    private readonly Panel _panelCompletedSales;
    private readonly ManualScrollPanel _completedSalesContainer;

    /// <summary>
    /// The constructor builds the tab buttons, then the four panels at identical bounds (5, 70,
    /// 610, 440), and ends with SetTab(0). That call has to come last because SetTab touches all
    /// four panels and the sell controls.
    /// </summary>
    public AuctionHouseWindow(Canvas gameCanvas) : base(gameCanvas, "Hotel de Vente", false, nameof(AuctionHouseWindow))
    {
        DisableResizing();
        Interface.InputBlockingComponents.Add(this);

        Alignment = new[] { Alignments.Center };
        SetSize(620, 600);
        MinimumSize = new Point(620, 600);
        IsResizable = false;
        IsClosable = true;

        // The null-conditional means a missing content manager leaves the font null rather than
        // throwing.
        _defaultFont = GameContentManager.Current?.GetFont(TitleLabel.FontName);
        TitleLabel.FontSize = 14;
        TitleLabel.TextColorOverride = Color.White;

        // ================================================================
        // ONGLETS (y=30)
        // ================================================================
        _btnTabBuy = new Button(this) { Text = "Acheter", Font = _defaultFont };
        _btnTabBuy.SetBounds(5, 30, 148, 30);
        _btnTabBuy.Clicked += (s, e) => SetTab(0);

        _btnTabSell = new Button(this) { Text = "Vendre", Font = _defaultFont };
        _btnTabSell.SetBounds(158, 30, 148, 30);
        _btnTabSell.Clicked += (s, e) => SetTab(1);

        _btnTabMyListings = new Button(this) { Text = "En cours", Font = _defaultFont };
        _btnTabMyListings.SetBounds(311, 30, 148, 30);
        _btnTabMyListings.Clicked += (s, e) => SetTab(2);

        _btnTabCompletedSales = new Button(this) { Text = "Terminees", Font = _defaultFont };
        _btnTabCompletedSales.SetBounds(464, 30, 148, 30);
        _btnTabCompletedSales.Clicked += (s, e) => SetTab(3);

        // ================================================================
        // TAB 0 : ACHETER
        // ================================================================
        _panelBuy = new Panel(this) { ShouldDrawBackground = false };
        _panelBuy.SetBounds(5, 70, 610, 440);

        // Barre de recherche (y=0)
        _txtSearch = new TextBox(_panelBuy) { PlaceholderText = "Rechercher un objet...", Font = _defaultFont };
        _txtSearch.SetBounds(0, 0, 290, 26);
        // The null argument is harmless because OnSearchClicked never reads its arguments.
        _txtSearch.SubmitPressed += (s, e) => OnSearchClicked(s, null);

        _cmbItemType = new ComboBox(_panelBuy) { Font = _defaultFont };
        _cmbItemType.SetBounds(295, 0, 200, 26);
        // The third argument is the string that OnSearchClicked later reads back from
        // SelectedItem.UserData and parses into the itemType sent to the server.
        _cmbItemType.AddItem("Tous les types", "all", "-1");
        _cmbItemType.AddItem("Equipement", "equip", "1");
        _cmbItemType.AddItem("Consommable", "consumable", "2");
        _cmbItemType.AddItem("Sorts", "spell", "4");
        _cmbItemType.AddItem("Autre", "event", "5");
        // Déclencher la recherche dès que le filtre change
        _cmbItemType.ItemSelected += (s, e) => OnSearchClicked(s, null);

        _btnSearch = new Button(_panelBuy) { Text = "Rechercher", Font = _defaultFont };
        _btnSearch.SetBounds(500, 0, 105, 26);
        _btnSearch.Clicked += OnSearchClicked;

        // Ligne tri + résultats (y=36)
        var lblSort = new Label(_panelBuy) { Text = "Trier par :", Font = _defaultFont, FontSize = 10, AutoSizeToContents = true, TextColorOverride = Color.White };
        lblSort.SetPosition(0, 36);

        _cmbSortBy = new ComboBox(_panelBuy) { Font = _defaultFont };
        _cmbSortBy.SetBounds(70, 32, 200, 24);
        _cmbSortBy.AddItem("Plus récent", "newest", "0");
        _cmbSortBy.AddItem("Prix croissant", "price_asc", "1");
        _cmbSortBy.AddItem("Prix décroissant", "price_desc", "2");
        _cmbSortBy.AddItem("Nom (A→Z)", "name_asc", "3");
        _cmbSortBy.AddItem("Nom (Z→A)", "name_desc", "4");
        _cmbSortBy.AddItem("Quantité décroissante", "qty_desc", "5");
        // A change of sort only reorders _cachedListings on the client, with no network request. A
        // filter change, by contrast, sends a new Search.
        _cmbSortBy.ItemSelected += (s, e) => RenderBuyListings();

        _lblResultsCount = new Label(_panelBuy) { Text = "0 offre(s)", Font = _defaultFont, FontSize = 10, AutoSizeToContents = true, TextColorOverride = new Color(255, 180, 180, 180) };
        _lblResultsCount.SetPosition(500, 36);

        // Conteneur résultats (y=62, hauteur = 440-62 = 378)
        _listingsContainer = new ManualScrollPanel(_panelBuy, "_listingsContainer");
        // The container starts at y=62, below the search row and the sort row, and fills the
        // remaining 378 pixels of the 440-pixel panel.
        _listingsContainer.SetBounds(0, 62, 605, 378);

        // ================================================================
        // TAB 1 : VENDRE
        // ================================================================
        _panelSell = new Panel(this) { ShouldDrawBackground = false };
        _panelSell.SetBounds(5, 70, 610, 440);

        // Slot de vente visuel : 100x100 (panel cliquable contenant l'icône)
        _sellSlotPanel = new Panel(_panelSell) { ShouldDrawBackground = true, BackgroundColor = new Color(255, 35, 35, 50) };
        _sellSlotPanel.SetBounds(10, 10, 100, 100);
        _sellSlotPanel.MouseInputEnabled = true;
        // Clicking the slot area is the only way in this window to empty the sell selection by
        // hand.
        _sellSlotPanel.Clicked += (s, e) => ClearSellSelection();

        _sellSlotIcon = new ImagePanel(_sellSlotPanel) { MouseInputEnabled = false, IsHidden = true };
        _sellSlotIcon.SetBounds(18, 18, 64, 64);

        // The placeholder covers the whole 100×100 slot. RefreshSelectedItemUi shows it, or the
        // icon, but never both.
        var placeholderLabel = new Label(_sellSlotPanel) { Text = "Glissez\nun objet\nici", Font = _defaultFont, FontSize = 10, TextColorOverride = new Color(255, 150, 150, 150) };
        placeholderLabel.Alignment = new[] { Alignments.Center };
        _sellSlotPlaceholder = placeholderLabel;
        _sellSlotPlaceholder.SetBounds(0, 0, 100, 100);

        // Infos à droite du slot — spread sur la hauteur du slot (10→110)
        _sellItemName = new Label(_panelSell)
        {
            Text = "Aucun objet sélectionné",
            Font = _defaultFont,
            FontSize = 12,
            AutoSizeToContents = true,
            TextColorOverride = new Color(255, 255, 220, 100)
        };
        _sellItemName.SetPosition(125, 18);

        _sellInventoryQty = new Label(_panelSell)
        {
            Text = "",
            Font = _defaultFont,
            FontSize = 10,
            AutoSizeToContents = true,
            TextColorOverride = new Color(255, 180, 180, 180)
        };
        _sellInventoryQty.SetPosition(125, 42);

        var lblInvItem = new Label(_panelSell) { Text = "Ou choisir dans l'inventaire :", Font = _defaultFont, FontSize = 10, AutoSizeToContents = true, TextColorOverride = Color.White };
        lblInvItem.SetPosition(125, 68);

        _cmbInventoryItem = new ComboBox(_panelSell) { Font = _defaultFont };
        _cmbInventoryItem.SetBounds(125, 86, 415, 24);
        // The combo holds the slot index as its UserData string, so choosing an entry goes through
        // the same SelectSellSlot path as a drag-and-drop.
        _cmbInventoryItem.ItemSelected += OnInventoryComboSelected;

        // Quantité + prix : labels AU-DESSUS des champs, bien alignés en colonnes
        var lblQty = new Label(_panelSell) { Text = "Quantité :", Font = _defaultFont, FontSize = 11, AutoSizeToContents = true, TextColorOverride = Color.White };
        lblQty.SetPosition(10, 130);
        // Starts at 1, and SelectSellSlot overwrites it with the full stack size each time a slot
        // is chosen.
        _txtQuantity = new TextBoxNumeric(_panelSell) { Text = "1", Font = _defaultFont };
        _txtQuantity.SetBounds(10, 152, 150, 26);
        _btnMaxQuantity = new Button(_panelSell) { Text = "Max", Font = _defaultFont };
        _btnMaxQuantity.SetBounds(165, 152, 60, 26);
        _btnMaxQuantity.Clicked += (s, e) => SetQuantityToMax();

        // The currency label falls back to "Monnaie" when the configured currency item has no
        // local descriptor. The label text is fixed at construction.
        var currencyItemInfo = DatabaseObject<ItemDescriptor>.Get(Globals.AuctionHouseCurrencyItemId);
        var currencyName = currencyItemInfo?.Name ?? "Monnaie";
        var lblPrice = new Label(_panelSell) { Text = $"Prix unitaire ({currencyName}) :", Font = _defaultFont, FontSize = 11, AutoSizeToContents = true, TextColorOverride = Color.White };
        lblPrice.SetPosition(10, 195);
        _txtPrice = new TextBoxNumeric(_panelSell) { Text = "1", Font = _defaultFont };
        _txtPrice.SetBounds(10, 217, 150, 26);

        // Suggestion prix marché
        _lblMarketPrice = new Label(_panelSell)
        {
            Text = "Prix min sur le marché : —",
            Font = _defaultFont,
            FontSize = 10,
            AutoSizeToContents = true,
            TextColorOverride = new Color(255, 160, 220, 255)
        };
        _lblMarketPrice.SetPosition(170, 222);

        _btnUndercut = new Button(_panelSell) { Text = "Sous-coter", Font = _defaultFont };
        _btnUndercut.SetBounds(10, 252, 150, 24);
        // Stays hidden until UpdateMarketPriceSuggestion finds at least one listing from another
        // seller for the selected item.
        _btnUndercut.IsHidden = true;
        _btnUndercut.Clicked += (s, e) => UndercutMarket();

        _btnCreateListing = new Button(_panelSell) { Text = "Mettre en vente", Font = _defaultFont };
        _btnCreateListing.SetBounds(10, 295, 250, 40);
        // Clicking only sends the Create request after local validation, and the status label then
        // shows a pending message.
        _btnCreateListing.Clicked += OnCreateListingClicked;

        _lblSellInfo = new Label(_panelSell) { Text = "", Font = _defaultFont, FontSize = 10, AutoSizeToContents = true, TextColorOverride = new Color(255, 200, 200, 200) };
        _lblSellInfo.SetPosition(10, 345);

        // ================================================================
        // TAB 2 : MES ANNONCES
        // ================================================================
        _panelMyListings = new Panel(this) { ShouldDrawBackground = false };
        _panelMyListings.SetBounds(5, 70, 610, 440);

        _myListingsContainer = new ManualScrollPanel(_panelMyListings, "_myListingsContainer");
        _myListingsContainer.SetBounds(0, 0, 605, 440);

        // ================================================================
        // TAB 3 : VENTES EFFECTUEES
        // ================================================================
        _panelCompletedSales = new Panel(this) { ShouldDrawBackground = false };
        _panelCompletedSales.SetBounds(5, 70, 610, 440);

        _completedSalesContainer = new ManualScrollPanel(_panelCompletedSales, "_completedSalesContainer");
        _completedSalesContainer.SetBounds(0, 0, 605, 440);

        // Onglet initial
        SetTab(0);
    }

    protected override void EnsureInitialized()
    {
    }

    // ================================================================
    // GESTION DES ONGLETS
    // ================================================================
    private void SetTab(int tab)
    {
        // Panel visibility, tab colours and a request for the tab's data are switched together.
        _activeTab = tab;

        // Any value outside 0 to 3 hides all four panels, because each check is a separate
        // inequality.
        _panelBuy.IsHidden = tab != 0;
        _panelSell.IsHidden = tab != 1;
        _panelMyListings.IsHidden = tab != 2;
        _panelCompletedSales.IsHidden = tab != 3;

        // Couleurs des onglets
        ((Label)_btnTabBuy).TextColorOverride = tab == 0 ? new Color(255, 255, 220, 100) : Color.White;
        ((Label)_btnTabSell).TextColorOverride = tab == 1 ? new Color(255, 255, 220, 100) : Color.White;
        ((Label)_btnTabMyListings).TextColorOverride = tab == 2 ? new Color(255, 255, 220, 100) : Color.White;
        ((Label)_btnTabCompletedSales).TextColorOverride = tab == 3 ? new Color(255, 255, 220, 100) : Color.White;

        // The sell tab rebuilds the inventory combo and the slot display first, then asks for all
        // listings with empty text and type -1. The market-price suggestion depends on those
        // listings.
        if (tab == 1)
        {
            PopulateInventoryCombo();
            RefreshSelectedItemUi();
            PacketSender.SendAuctionHouseAction(AuctionHouseAction.Search, Guid.Empty, 0, 0, 0, "", -1);
        }

        if (tab == 2)
        {
            // RefreshMyListings sends the same unfiltered Search. The "my listings" rows are built
            // from whatever listings UpdateListings next receives.
            RefreshMyListings();
        }

        if (tab == 3)
        {
            // The completed-sales tab only sends SearchSold here, and its rows are drawn by
            // UpdateCompletedSales.
            PacketSender.SendAuctionHouseAction(AuctionHouseAction.SearchSold, Guid.Empty, 0, 0, 0, "", -1);
        }
    }

    // ================================================================
    // REMPLIR LE COMBO INVENTAIRE
    // ================================================================
    private void PopulateInventoryCombo()
    {
        // The combo is cleared first, so repeated calls never duplicate entries, and it stays
        // empty when there is no local player.
        _cmbInventoryItem.DeleteAll();

        var player = Globals.Me;
        if (player == null)
        {
            return;
        }

        for (var i = 0; i < player.Inventory.Length; i++)
        {
            var item = player.Inventory[i];
            // Empty slots are skipped, as are slots whose descriptor is missing locally and items
            // whose descriptor forbids selling. The combo therefore lists only sellable stacks.
            if (item == default || item.ItemId == Guid.Empty)
            {
                continue;
            }

            var itemDesc = DatabaseObject<ItemDescriptor>.Get(item.ItemId);
            if (itemDesc == null)
            {
                continue;
            }

            if (!itemDesc.CanSell)
            {
                continue;
            }

            var qty = item.Quantity;
            // For example, slot 3 holding 20 of an item shows "[3] <name> x20" with UserData "3".
            // OnInventoryComboSelected parses that string back into the slot.
            _cmbInventoryItem.AddItem($"[{i}] {itemDesc.Name} x{qty}", $"slot_{i}", i.ToString());
        }
    }

    // ================================================================
    // RECHERCHE
    // ================================================================

    private void OnSearchClicked(Base sender, MouseButtonState args)
    {
        // A null search text becomes an empty string. itemType stays -1 when no type is selected
        // or the UserData is not a string.
        var text = _txtSearch.Text?.Trim() ?? "";
        var itemType = -1;

        var selItem = _cmbItemType.SelectedItem;
        if (selItem != null && selItem.UserData is string typeStr)
        {
            // int.TryParse writes 0 into itemType when parsing fails, so an unparsable UserData
            // string sends 0, not -1.
            _ = int.TryParse(typeStr, out itemType);
        }

        // Only search text and item type are sent. Sorting is never sent and happens locally in
        // RenderBuyListings.
        PacketSender.SendAuctionHouseAction(
            AuctionHouseAction.Search, Guid.Empty, 0, 0, 0,
            searchText: text, itemType: itemType
        );
    }

    // ================================================================
    // CREER UN LISTING
    // ================================================================
    private void OnCreateListingClicked(Base sender, MouseButtonState args)
    {
        // The checks run in a fixed order (selection, quantity, price), and the first failure
        // writes a red message and stops. Nothing is sent until all three pass.
        if (_selectedSellSlot < 0)
        {
            _lblSellInfo.Text = "Sélectionnez un objet (glissez-le depuis l'inventaire) !";
            _lblSellInfo.TextColorOverride = Color.Red;
            return;
        }

        // The quantity must parse as an int and be at least 1. It is not compared with the stack
        // size here.
        if (!int.TryParse(_txtQuantity.Text, out var quantity) || quantity <= 0)
        {
            _lblSellInfo.Text = "Quantité invalide.";
            _lblSellInfo.TextColorOverride = Color.Red;
            return;
        }

        // The price is parsed as a long so large amounts fit. Zero and negative values are
        // rejected.
        if (!long.TryParse(_txtPrice.Text, out var price) || price <= 0)
        {
            _lblSellInfo.Text = "Prix invalide.";
            _lblSellInfo.TextColorOverride = Color.Red;
            return;
        }

        // The item is identified only by its inventory slot, not by its item id.
        PacketSender.SendAuctionHouseAction(
            AuctionHouseAction.Create,
            Guid.Empty,
            inventorySlot: _selectedSellSlot,
            quantity: quantity,
            price: price
        );

        // This pending text stays until another validation message or SelectSellSlot replaces it.
        _lblSellInfo.Text = "Mise en vente en cours...";
        _lblSellInfo.TextColorOverride = new Color(255, 100, 255, 100);
    }

    private void OnInventoryComboSelected(Base sender, ItemSelectedEventArgs args)
    {
        // An entry whose UserData is missing or not an integer string is ignored without a
        // message.
        if (args?.SelectedItem?.UserData is not string slotUserData ||
            !int.TryParse(slotUserData, out int slot))
        {
            return;
        }

        SelectSellSlot(slot);
    }

    /// <summary>
    /// A public entry point for a drop from the inventory. It switches to the sell tab first, so
    /// the combo is filled and listings are requested before the slot is selected.
    /// </summary>
    public void OnInventoryItemDropped(int inventorySlot)
    {
        if (_activeTab != 1)
        {
            SetTab(1);
        }

        SelectSellSlot(inventorySlot);
    }

    private void SelectSellSlot(int inventorySlot)
    {
        var player = Globals.Me;
        // An out-of-range index, a missing player, an empty slot or an unknown descriptor returns
        // quietly and keeps the previous selection.
        if (player == null || inventorySlot < 0 || inventorySlot >= player.Inventory.Length)
        {
            return;
        }

        var item = player.Inventory[inventorySlot];
        if (item == default || item.ItemId == Guid.Empty)
        {
            return;
        }

        var itemDesc = DatabaseObject<ItemDescriptor>.Get(item.ItemId);
        if (itemDesc == null)
        {
            return;
        }

        // An item that cannot be sold shows a red message but does not clear an existing
        // selection.
        if (!itemDesc.CanSell)
        {
            _lblSellInfo.Text = $"{itemDesc.Name} ne peut pas être vendu.";
            _lblSellInfo.TextColorOverride = Color.Red;
            return;
        }

        // Slot and item id are always written together, which RefreshSelectedItemUi relies on to
        // spot a stale slot.
        _selectedSellSlot = inventorySlot;
        _selectedSellItemId = item.ItemId;
        // The quantity is prefilled with the whole stack; the Max button does the same thing
        // later.
        _txtQuantity.Text = item.Quantity.ToString();
        _lblSellInfo.Text = string.Empty;
        RefreshSelectedItemUi();
        // The suggestion is recomputed from Globals.AuctionHouseListings as they already are; no
        // new request is sent.
        UpdateMarketPriceSuggestion();
    }

    private void ClearSellSelection()
    {
        // The two fields are reset together, and the UI and the suggestion are refreshed so the
        // hidden undercut button and the placeholder match the empty state.
        _selectedSellSlot = -1;
        _selectedSellItemId = Guid.Empty;
        RefreshSelectedItemUi();
        UpdateMarketPriceSuggestion();
    }

    private void RefreshSelectedItemUi()
    {
        // An empty selection, or no player, resets the slot view to its placeholder state and ends
        // there.
        if (_selectedSellSlot < 0 || _selectedSellItemId == Guid.Empty || Globals.Me == null)
        {
            _sellSlotIcon.IsHidden = true;
            _sellSlotPlaceholder.IsHidden = false;
            _sellItemName.Text = "Aucun objet sélectionné";
            _sellInventoryQty.Text = string.Empty;
            return;
        }

        var itemDesc = DatabaseObject<ItemDescriptor>.Get(_selectedSellItemId);
        // The range check guards against an inventory that got shorter. An out-of-range slot is
        // treated like an empty one.
        var item = _selectedSellSlot < Globals.Me.Inventory.Length ? Globals.Me.Inventory[_selectedSellSlot] : default;
        if (itemDesc == null || item == default || item.ItemId != _selectedSellItemId)
        {
            // If the slot now holds a different item, or nothing, the selection is dropped.
            // ClearSellSelection calls back into this method, and the call ends at the first guard
            // because the slot is now -1.
            ClearSellSelection();
            return;
        }

        _sellSlotPlaceholder.IsHidden = true;
        _sellSlotIcon.IsHidden = false;

        // When no texture is found, the icon panel is still shown but its texture and colour are
        // left as they were.
        var texture = GameContentManager.Current?.GetTexture(Framework.Content.TextureType.Item, itemDesc.Icon);
        if (texture != null)
        {
            _sellSlotIcon.Texture = texture;
            _sellSlotIcon.RenderColor = itemDesc.Color;
        }

        _sellItemName.Text = itemDesc.Name;
        _sellInventoryQty.Text = $"x{item.Quantity} en inventaire";
    }

    private void UpdateMarketPriceSuggestion()
    {
        // With no selected item, or no listings loaded yet, the label shows a dash and the
        // undercut button is hidden.
        if (_selectedSellItemId == Guid.Empty || Globals.AuctionHouseListings == null)
        {
            _lblMarketPrice.Text = "Prix min sur le marché : —";
            _lblMarketPrice.TextColorOverride = new Color(255, 160, 220, 255);
            _btnUndercut.IsHidden = true;
            return;
        }

        long? minPrice = null;
        // Reads Globals.AuctionHouseListings, not _cachedListings or the array passed to
        // UpdateListings. It keeps the lowest price among listings of the same item from other
        // sellers.
        foreach (var listing in Globals.AuctionHouseListings)
        {
            if (listing.ItemId != _selectedSellItemId)
            {
                continue;
            }

            // Exclure ses propres annonces
            if (Globals.Me != null && listing.SellerId == Globals.Me.Id)
            {
                continue;
            }

            // For example, other sellers at 120 and 80 and an own listing at 50 give a minimum of
            // 80, because the player's own listing is skipped.
            if (minPrice == null || listing.Price < minPrice.Value)
            {
                minPrice = listing.Price;
            }
        }

        // When only the player's own listings exist, or none at all, the message is "no offer" and
        // the button is hidden.
        if (minPrice == null)
        {
            _lblMarketPrice.Text = "Aucune offre sur le marché";
            _lblMarketPrice.TextColorOverride = new Color(255, 180, 200, 180);
            _btnUndercut.IsHidden = true;
            return;
        }

        _lblMarketPrice.Text = $"Prix min sur le marché : {minPrice}";
        _lblMarketPrice.TextColorOverride = new Color(255, 160, 220, 255);
        _btnUndercut.IsHidden = false;
        // A minimum above 1 offers one less, so 80 becomes "Sous-coter (79)". A minimum of 1
        // cannot go lower, so the button offers to match at 1.
        _btnUndercut.Text = minPrice > 1 ? $"Sous-coter ({minPrice - 1})" : "Égaler (1)";
    }

    private void UndercutMarket()
    {
        // Recomputes the same minimum as UpdateMarketPriceSuggestion rather than parsing the
        // button text, so the price follows the listings as they are at the time of the click.
        if (_selectedSellItemId == Guid.Empty || Globals.AuctionHouseListings == null)
        {
            return;
        }

        long? minPrice = null;
        foreach (var listing in Globals.AuctionHouseListings)
        {
            if (listing.ItemId != _selectedSellItemId)
            {
                continue;
            }

            // Exclure ses propres annonces
            if (Globals.Me != null && listing.SellerId == Globals.Me.Id)
            {
                continue;
            }

            if (minPrice == null || listing.Price < minPrice.Value)
            {
                minPrice = listing.Price;
            }
        }

        if (minPrice == null)
        {
            return;
        }

        // The price never drops below 1: a minimum of 80 gives 79, and a minimum of 1 stays 1.
        // This keeps OnCreateListingClicked's positive-price check satisfied.
        long undercutPrice = minPrice.Value > 1 ? minPrice.Value - 1 : 1;
        _txtPrice.Text = undercutPrice.ToString();
    }

    private void SetQuantityToMax()
    {
        // The method does nothing without a selection or a player, or when the slot index is past
        // the end of the inventory.
        if (_selectedSellSlot < 0 || Globals.Me == null)
        {
            return;
        }

        if (_selectedSellSlot >= Globals.Me.Inventory.Length)
        {
            return;
        }

        var item = Globals.Me.Inventory[_selectedSellSlot];
        if (item == default)
        {
            return;
        }

        // Copies the slot's current stack size, which may differ from what it was when the slot
        // was selected.
        _txtQuantity.Text = item.Quantity.ToString();
    }

    // ================================================================
    // MISE A JOUR DES DONNEES SERVEUR
    // ================================================================

    public void UpdateListings(AuctionListingData[] listings)
    {
        // A null array is ignored, so the previous rows and cache stay as they were.
        if (listings == null)
        {
            return;
        }

        // The array reference is kept for later local re-sorts by RenderBuyListings.
        _cachedListings = listings;
        var currencyItemInfo = DatabaseObject<ItemDescriptor>.Get(Globals.AuctionHouseCurrencyItemId);
        var currencyName = currencyItemInfo?.Name ?? "Monnaie";

        // One listing array feeds both the buy tab and the "my listings" tab, whichever tab is
        // visible.
        RenderBuyListings();
        RefreshMyListingsFromData(listings, currencyName);

        // On the sell tab, the combo, the slot view and the suggestion are refreshed together, so
        // a slot emptied by a new listing is dropped from the selection.
        if (_activeTab == 1)
        {
            PopulateInventoryCombo();
            RefreshSelectedItemUi();
            UpdateMarketPriceSuggestion();
        }
    }

    // Affiche les offres de l'onglet Acheter, en appliquant filtre + tri côté client
    private void RenderBuyListings()
    {
        // Filters and sorts _cachedListings locally, then rebuilds every buy row from scratch.
        var currencyItemInfo = DatabaseObject<ItemDescriptor>.Get(Globals.AuctionHouseCurrencyItemId);
        var currencyName = currencyItemInfo?.Name ?? "Monnaie";
        var sortMode = 0;
        // A missing or unparsable sort selection falls back to mode 0, which lists the newest
        // first.
        if (_cmbSortBy?.SelectedItem?.UserData is string sortStr && int.TryParse(sortStr, out var sm))
        {
            sortMode = sm;
        }

        // Filtrer uniquement les items dont la description est disponible localement
        IEnumerable<AuctionListingData> filtered = _cachedListings.Where(l => DatabaseObject<ItemDescriptor>.Get(l.ItemId) != null);

        // Trier
        var sorted = sortMode switch
        {
            1 => filtered.OrderBy(l => l.Price).ThenByDescending(l => l.ListedAt),
            2 => filtered.OrderByDescending(l => l.Price).ThenByDescending(l => l.ListedAt),
            3 => filtered.OrderBy(l => DatabaseObject<ItemDescriptor>.Get(l.ItemId).Name, StringComparer.OrdinalIgnoreCase).ThenBy(l => l.Price),
            4 => filtered.OrderByDescending(l => DatabaseObject<ItemDescriptor>.Get(l.ItemId).Name, StringComparer.OrdinalIgnoreCase).ThenBy(l => l.Price),
            5 => filtered.OrderByDescending(l => l.Quantity).ThenBy(l => l.Price),
            _ => filtered.OrderByDescending(l => l.ListedAt)
        };

        // Ties break by the secondary key. For example, in mode 1, prices 50, 20 and 20 give the
        // two 20s first, newest first, then the 50.
        var list = sorted.ToList();

        // Zero results display as "0 offres". Only a count of exactly 1 uses the singular.
        _lblResultsCount.Text = list.Count == 1 ? "1 offre" : $"{list.Count} offres";

        // Every old row and its button handlers are removed before rebuilding, so there are no
        // duplicates across calls.
        _listingsContainer.DeleteAllChildren();
        const int imgSize = 32;
        const int marginX = 6;

        var currentY = 0;
        // Leaves 16 pixels at the right edge, with a 200-pixel floor. The 605-pixel container
        // gives 589-pixel rows, and the Buy button then starts at 489.
        var rowWidth = Math.Max(200, _listingsContainer.Width - 12 - 4);

        for (int i = 0; i < list.Count; i++)
        {
            var listing = list[i];
            var itemDesc = DatabaseObject<ItemDescriptor>.Get(listing.ItemId);

            // The player's own listings get a distinct background instead of the alternating
            // stripes, and they get no Buy button.
            var isMyOwn = Globals.Me != null && listing.SellerId == Globals.Me.Id;
            var rowColor = isMyOwn
                ? new Color(255, 50, 50, 75)
                : (i % 2 == 0 ? new Color(255, 40, 40, 55) : new Color(255, 32, 32, 45));
            // Each row is 44 pixels high, and currentY steps by 48, which leaves a 4-pixel gap
            // between rows.
            var row = _listingsContainer.AddRow(currentY, 44, rowWidth, rowColor);

            // Icône
            AddItemIcon(row, itemDesc);

            // Tooltip au survol
            AddRowTooltip(row, itemDesc, listing.Quantity, listing.ItemPropertiesJson);

            // Nom de l'item
            var lblName = new Label(row)
            {
                Text = $"{itemDesc.Name} x{listing.Quantity}",
                Font = _defaultFont, FontSize = 11,
                AutoSizeToContents = true, TextColorOverride = Color.White
            };
            lblName.SetPosition(marginX + imgSize + 6, 5);

            // Nom du vendeur (ou "(votre offre)" si c'est la nôtre)
            var lblSeller = new Label(row)
            {
                Text = isMyOwn ? "(votre offre)" : $"par {listing.SellerName}",
                Font = _defaultFont, FontSize = 9,
                AutoSizeToContents = true,
                TextColorOverride = isMyOwn ? new Color(255, 220, 180, 100) : new Color(255, 160, 160, 160)
            };
            lblSeller.SetPosition(marginX + imgSize + 6, 24);

            // Prix total + prix unitaire
            var lblPrice = new Label(row)
            {
                Text = $"{listing.Price} {currencyName}",
                Font = _defaultFont, FontSize = 12,
                AutoSizeToContents = true, TextColorOverride = new Color(255, 255, 220, 100)
            };
            lblPrice.SetPosition(330, 5);

            // The per-unit figure uses integer division of Price by Quantity. For example, 10 for
            // 3 items shows "(3/u)".
            if (listing.Quantity > 1)
            {
                var lblUnitPrice = new Label(row)
                {
                    Text = $"({listing.Price / listing.Quantity}/u)",
                    Font = _defaultFont, FontSize = 9,
                    AutoSizeToContents = true, TextColorOverride = new Color(255, 180, 180, 140)
                };
                lblUnitPrice.SetPosition(330, 24);
            }

            // Bouton Acheter (pas pour ses propres annonces)
            if (!isMyOwn)
            {
                var btnBuy = new Button(row) { Text = "Acheter", Font = _defaultFont };
                btnBuy.SetBounds(rowWidth - 100, 8, 92, 30);

                // The id is copied into a local so that each button's handler sends its own row's
                // listing id.
                var listingId = listing.Id;
                btnBuy.Clicked += (s, e) =>
                {
                    PacketSender.SendAuctionHouseAction(AuctionHouseAction.Buy, listingId);
                };
            }

            currentY += 48;
        }

        // The scroll height equals the row count × 48; three rows give 144.
        _listingsContainer.ContentHeight = currentY;
    }

    // ================================================================
    // VENTES EFFECTUEES
    // ================================================================
    public void UpdateCompletedSales(CompletedSaleData[] completedSales)
    {
        // A null array leaves the existing rows in place.
        if (completedSales == null)
        {
            return;
        }

        var currencyItemInfo = DatabaseObject<ItemDescriptor>.Get(Globals.AuctionHouseCurrencyItemId);
        var currencyName = currencyItemInfo?.Name ?? "Monnaie";

        // Completed-sale rows are rebuilt from the incoming array on every call. Unlike listings,
        // they are not cached.
        _completedSalesContainer.DeleteAllChildren();

        const int imgSize = 32;
        const int marginX = 6;

        var currentY = 0;
        var rowWidth = Math.Max(200, _completedSalesContainer.Width - 12 - 4);
        var rowIndex = 0;

        foreach (var sale in completedSales)
        {
            var itemDesc = DatabaseObject<ItemDescriptor>.Get(sale.ItemId);
            // Sales whose item is unknown locally are skipped without advancing rowIndex, so the
            // stripes stay alternating.
            if (itemDesc == null)
            {
                continue;
            }

            // Couleur différente si déjà récupérée
            var rowColor = sale.Collected
                ? (rowIndex % 2 == 0 ? new Color(255, 28, 42, 28) : new Color(255, 22, 35, 22))
                : (rowIndex % 2 == 0 ? new Color(255, 50, 35, 35) : new Color(255, 42, 28, 28));
            // Collected and uncollected sales use two different pairs of alternating colours.
            var row = _completedSalesContainer.AddRow(currentY, 44, rowWidth, rowColor);

            // Icône
            AddItemIcon(row, itemDesc);
            AddRowTooltip(row, itemDesc, sale.Quantity, null);

            // Nom de l'item + quantité
            var lblName = new Label(row)
            {
                Text = $"{itemDesc.Name} x{sale.Quantity}",
                Font = _defaultFont, FontSize = 11,
                AutoSizeToContents = true, TextColorOverride = Color.White
            };
            lblName.SetPosition(marginX + imgSize + 6, 5);

            // Nom de l'acheteur
            var lblBuyer = new Label(row)
            {
                Text = $"Acheteur: {sale.BuyerName}",
                Font = _defaultFont, FontSize = 9,
                AutoSizeToContents = true, TextColorOverride = new Color(255, 160, 160, 160)
            };
            lblBuyer.SetPosition(marginX + imgSize + 6, 24);

            // Prix
            var lblPrice = new Label(row)
            {
                Text = sale.Price > 0 ? $"{sale.Price} {currencyName}" : "—",
                Font = _defaultFont, FontSize = 12,
                AutoSizeToContents = true, TextColorOverride = new Color(255, 255, 220, 100)
            };
            // A price of zero or less displays as a dash instead of an amount.
            lblPrice.SetPosition(330, 5);

            // Bouton récupérer ou indicateur
            if (!sale.Collected)
            {
                // Only uncollected sales get a button, and it sends CollectSale with that sale's
                // id. Collected sales show a fixed label instead.
                var btnCollect = new Button(row) { Text = "Recuperer", Font = _defaultFont };
                btnCollect.SetBounds(rowWidth - 115, 8, 107, 30);

                var saleId = sale.Id;
                btnCollect.Clicked += (s, e) =>
                {
                    PacketSender.SendAuctionHouseAction(AuctionHouseAction.CollectSale, saleId);
                };
            }
            else
            {
                var lblCollected = new Label(row)
                {
                    Text = "Recupere",
                    Font = _defaultFont, FontSize = 11,
                    AutoSizeToContents = true, TextColorOverride = new Color(255, 100, 200, 100)
                };
                lblCollected.SetPosition(rowWidth - 90, 14);
            }

            currentY += 48;
            rowIndex++;
        }

        // The content height follows only the rows actually drawn, with skipped sales excluded.
        _completedSalesContainer.ContentHeight = currentY;
    }

    // ================================================================
    // MES ANNONCES
    // ================================================================
    private void RefreshMyListings()
    {
        // Sends the same unfiltered Search as the sell tab. The tab is redrawn only when
        // UpdateListings calls RefreshMyListingsFromData.
        PacketSender.SendAuctionHouseAction(AuctionHouseAction.Search, Guid.Empty, 0, 0, 0, "", -1);
    }

    private void RefreshMyListingsFromData(AuctionListingData[] listings, string currencyName)
    {
        // The container is cleared before the player check, so the tab ends up empty when there is
        // no local player.
        _myListingsContainer.DeleteAllChildren();

        if (Globals.Me == null)
        {
            return;
        }

        const int imgSize = 32;
        const int marginX = 6;

        var currentY = 0;
        var rowWidth = Math.Max(200, _myListingsContainer.Width - 12 - 4);
        var rowIndex = 0;

        foreach (var listing in listings)
        {
            // Only listings whose SellerId equals the local player's id are shown here.
            if (listing.SellerId != Globals.Me.Id)
            {
                continue;
            }

            var itemDesc = DatabaseObject<ItemDescriptor>.Get(listing.ItemId);
            if (itemDesc == null)
            {
                continue;
            }

            // rowIndex advances only for rows actually drawn, so the stripes alternate without
            // gaps.
            var rowColor = rowIndex % 2 == 0 ? new Color(255, 45, 45, 70) : new Color(255, 35, 35, 55);
            var row = _myListingsContainer.AddRow(currentY, 44, rowWidth, rowColor);

            // Icône
            AddItemIcon(row, itemDesc);

            // Tooltip au survol
            AddRowTooltip(row, itemDesc, listing.Quantity, listing.ItemPropertiesJson);

            // Nom de l'item
            var lblName = new Label(row)
            {
                Text = $"{itemDesc.Name} x{listing.Quantity}",
                Font = _defaultFont, FontSize = 11,
                AutoSizeToContents = true, TextColorOverride = Color.White
            };
            lblName.SetPosition(marginX + imgSize + 6, 5);

            // Expiration
            var expiresIn = (listing.ExpiresAt - DateTime.UtcNow.Ticks) / TimeSpan.TicksPerMillisecond;
            // ExpiresAt is compared with UTC ticks and turned into milliseconds. For example, 90
            // minutes left gives 1.5 hours, shown as "Expire dans 1h 30m". Forty-five minutes
            // gives "Expire dans 45m", and anything at or below zero gives "Expire bientôt".
            var expiresText = expiresIn > 0
                ? TimeSpan.FromMilliseconds(expiresIn).TotalHours >= 1
                    ? $"Expire dans {(int)TimeSpan.FromMilliseconds(expiresIn).TotalHours}h {TimeSpan.FromMilliseconds(expiresIn).Minutes}m"
                    : $"Expire dans {TimeSpan.FromMilliseconds(expiresIn).Minutes}m"
                : "Expire bientôt";
            var lblExpires = new Label(row)
            {
                Text = expiresText,
                Font = _defaultFont, FontSize = 9,
                AutoSizeToContents = true, TextColorOverride = new Color(255, 160, 160, 160)
            };
            lblExpires.SetPosition(marginX + imgSize + 6, 24);

            // Prix
            var lblPrice = new Label(row)
            {
                Text = $"{listing.Price} {currencyName}",
                Font = _defaultFont, FontSize = 12,
                AutoSizeToContents = true, TextColorOverride = new Color(255, 255, 220, 100)
            };
            lblPrice.SetPosition(330, 5);

            // Bouton annuler
            var btnCancel = new Button(row) { Text = "Annuler", Font = _defaultFont };
            btnCancel.SetBounds(rowWidth - 100, 8, 92, 30);

            // The listing id is copied into a local so that each Cancel button sends its own row's
            // id.
            var listingId = listing.Id;
            btnCancel.Clicked += (s, e) =>
            {
                PacketSender.SendAuctionHouseAction(AuctionHouseAction.Cancel, listingId);
            };

            currentY += 48;
            rowIndex++;
        }

        _myListingsContainer.ContentHeight = currentY;
    }

    // ================================================================
    // HELPERS
    // ================================================================

    // Ajoute l'icône de l'item dans une ligne (32×32, juste à gauche du texte)
    private ImagePanel AddItemIcon(Panel row, ItemDescriptor itemDesc)
    {
        // The icon is drawn at a fixed 32×32 position near the row's left edge. Mouse input is off
        // so hovering still reaches the row's tooltip handlers.
        var icon = new ImagePanel(row) { MouseInputEnabled = false };
        icon.SetBounds(6, 4, 32, 32);
        // A missing texture leaves the icon blank instead of failing the row.
        var texture = GameContentManager.Current?.GetTexture(Framework.Content.TextureType.Item, itemDesc.Icon);
        if (texture != null)
        {
            icon.Texture = texture;
            icon.RenderColor = itemDesc.Color;
        }

        return icon;
    }

    // Rend une ligne survolable pour afficher la description de l'item (via le window stats du jeu)
    private void AddRowTooltip(Panel row, ItemDescriptor itemDesc, int quantity, string? itemPropertiesJson = null)
    {
        // Enables mouse input on the row so it receives the hover events that open and close the
        // shared item-description window.
        row.MouseInputEnabled = true;

        // Capturer itemDesc pour garantir l'affichage du bon item (pas de capture de variable de boucle)
        ItemDescriptor desc = itemDesc;
        int qty = quantity;
        string? propsJson = itemPropertiesJson;

        row.HoverEnter += (s, e) =>
        {
            ItemProperties? itemProperties = null;
            // The properties JSON is parsed again on every hover. Empty, missing or invalid JSON
            // passes null properties, so the window shows only the base descriptor.
            if (!string.IsNullOrEmpty(propsJson))
            {
                try { itemProperties = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemProperties>(propsJson); }
                catch { /* Ignore invalid JSON */ }
            }
            // The description window is shared by the whole game UI. This row asks it to show this
            // row's descriptor, quantity and any parsed properties.
            Interface.GameUi.ItemDescriptionWindow?.Show(desc, qty, itemProperties);
        };
        row.HoverLeave += (s, e) =>
        {
            // Leaving the row hides the shared description window.
            Interface.GameUi.ItemDescriptionWindow?.Hide();
        };
    }

    public override void Hide()
    {
        // The shared description window is hidden before the base Hide, so a description opened
        // from a hovered row does not stay on screen after this window closes.
        Interface.GameUi.ItemDescriptionWindow?.Hide();
        base.Hide();
    }
}
