/*
 * Draws a full-canvas world map window with a map card on the left and a scrollable list of
 * destinations on the right. SetDestinations and SelectPlace only change state and set
 * _needsRebuild. The list is rebuilt later, in Update, which also re-runs Layout whenever the
 * canvas size or title bar height has changed. In normal use, Travel sends a teleport request and
 * closes the window. In the mode opened by OuvrirPourLeRetour, closing without travelling sends an
 * empty destination through the Closed handler.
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
using Intersect.Client.Maps;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.WorldMap;

namespace Intersect.Client.Interface.Game;

public class WorldMapWindow : WindowControl
{
    private const string BodyFont = "chakrapetch";
    /// <summary>
    /// TopY is the window y of the top of both cards, and BottomMargin is also used as the left
    /// margin and as the close button's y.
    /// </summary>
    private const int TopY = 72;
    private const int BottomMargin = 16;
    private const int ListWidth = 276;
    /// <summary>
    /// RowHeight also serves as the list's top offset inside the list card, leaving room for the
    /// heading and rule above it.
    /// </summary>
    private const int RowHeight = 40;
    private const int HintHeight = 30;

    private static readonly Color Gold = new(255, 245, 190, 90);

    private static readonly Color White = new(255, 242, 242, 242);

    private static readonly Color Entry = new(255, 196, 204, 220);

    private static readonly Color Muted = new(255, 176, 186, 206);

    private static readonly Color Dim = new(255, 150, 160, 182);

    private static readonly Color Night = new(255, 11, 14, 23);

    private static readonly Color OrangeLight = new(255, 255, 172, 82);

    private readonly Canvas _gameCanvas;

    private readonly IFont _font;

    private readonly IFont _posterFont;

    private readonly ImagePanel _veil;

    private readonly Label _title;

    private readonly Button _close;

    private readonly ImagePanel _mapCard;

    private readonly CarteMondeVue _map;

    private readonly Label _hint;

    private readonly Label _here;

    private readonly ImagePanel _listCard;

    private readonly Label _listHeading;

    private readonly Label _listCount;

    private readonly ImagePanel _listRule;

    private readonly ScrollControl _list;

    private readonly ImagePanel _footRule;

    private readonly Label _selection;

    private readonly Button _travelButton;

    private readonly List<Base> _rows = [];

    private WorldMapDestination[] _destinations = [];

    private string _selectedId = "";

    /// <summary>
    /// Starts true so the first Update after opening builds the rows.
    /// </summary>
    private bool _needsRebuild = true;

    /// <summary>
    /// Records the title bar height and canvas size from the last Layout, so Update can detect a
    /// change. The -1 start value differs from any real height.
    /// </summary>
    private int _laidOutTitleBarHeight = -1;

    private Point _laidOutCanvas = Point.Empty;

    /// <summary>
    /// True only while the window is open in the return mode. It is cleared by RepondreAEnma or by
    /// Travel, and it decides whether closing sends an empty teleport.
    /// </summary>
    private bool _retourDEnma;

    public WorldMapWindow(Canvas gameCanvas) : base(gameCanvas, "", false, nameof(WorldMapWindow))
    {
        _gameCanvas = gameCanvas;
        _font = GameContentManager.Current.GetFont(BodyFont);
        _posterFont = GameContentManager.Current.GetFont("refuel");

        DisableResizing();
        IsClosable = false;

        if (Titlebar is Titlebar windowTitle)
        {
            windowTitle.Label.IsHidden = true;
        }

        _veil = MakeImage(this, "Veil", "galvoria_voile.png", 8, 8);
        _veil.TextureNinePatchMargin = new Margin(4);
        _veil.SendToBack();

        _title = MakeLabel(this, "Title", 20, White, _posterFont);
        _title.Text = Strings.WorldMap.Title.ToString().ToUpperInvariant();
        WindowTitle.Apply(_title);

        _close = new Button(this, "Close", true);
        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Active, "galvoria_close_clicked.png");
        // Close raises Closed, so this button also goes through RepondreAEnma.
        _close.Clicked += (_, _) => Close();

        _mapCard = MakeCard(this, "MapCard");

        _map = new CarteMondeVue(_mapCard);
        // Pin clicks select without centering, because they come from the map itself.
        _map.EpingleCliquee += (id) => SelectPlace(id, false);

        _hint = MakeLabel(_mapCard, "Hint", 9, Dim, _font);
        _hint.Text = Strings.WorldMap.Hint;

        _here = MakeLabel(_mapCard, "Here", 10, Gold, _font);
        _here.TextAlign = Pos.Right | Pos.CenterV;

        _listCard = MakeCard(this, "ListCard");

        _listHeading = MakeLabel(_listCard, "ListHeading", 9, Muted, _font);
        _listHeading.Text = Strings.WorldMap.Places.ToString().ToUpperInvariant();

        _listCount = MakeLabel(_listCard, "ListCount", 9, Muted, _font);
        _listCount.TextAlign = Pos.Right | Pos.CenterV;

        _listRule = MakeImage(_listCard, "ListRule", "hdv_filet.png", 256, 1);

        _list = new ScrollControl(_listCard, "PlaceList");
        StyleScroll(_list);

        _footRule = MakeImage(_listCard, "FootRule", "hdv_filet.png", 256, 1);

        _selection = MakeLabel(_listCard, "Selection", 10, Gold, _font);
        _selection.TextAlign = Pos.Center;

        _travelButton = MakeButton(_listCard, "Travel", 244, 34, true);
        _travelButton.Text = Strings.WorldMap.TravelButton;
        _travelButton.Clicked += (_, _) => Travel(_selectedId);
        // Each close path runs this handler, including the close button, Toggle, Travel and the
        // forced close in Update.
        Closed += (_, _) => RepondreAEnma();

        Layout();
        Hide();
    }

    public bool IsOpen => !IsHidden;

    public void SetDestinations(WorldMapDestination[] destinations)
    {
        // A null array becomes empty, so the counting and sorting in RebuildList never see null.
        _destinations = destinations ?? [];
        _needsRebuild = true;
    }

    public void Toggle()
    {
        if (IsOpen)
        {
            Close();
        }
        else
        {
            // Layout runs before Show so the window matches the current canvas size at the moment
            // it appears.
            Layout();
            _needsRebuild = true;
            _map.Ouvrir();
            Show();
            BringToFront();
            Focus();
        }
    }

    /// <summary>
    ///     Ouvre la carte sur demande d’Enma : rien n’est envoyé au serveur,
    ///     et la fermeture le prévient de l’annulation exacte.
    /// </summary>
    public void OuvrirPourLeRetour()
    {
        // Clears any earlier selection, so the travel button starts disabled and the player must
        // choose again.
        _retourDEnma = true;
        _selectedId = "";
        AfficherLeMode();
        Layout();
        _needsRebuild = true;

        // If the window is already open, only the mode texts, layout and focus are refreshed, and
        // the map is not reopened.
        if (IsHidden)
        {
            _map.Ouvrir();
            Show();
        }

        BringToFront();
        Focus();
    }

    /// <summary>
    ///     La fermeture de la fenêtre porte la réponse finale d’Enma :
    ///     une destination seulement si le joueur a vraiment choisi.
    /// </summary>
    private void RepondreAEnma()
    {
        if (!_retourDEnma)
        {
            return;
        }

        // The flag is cleared before sending so this reply goes out once per return-mode opening.
        _retourDEnma = false;
        AfficherLeMode();
        PacketSender.SendWorldMapTeleport(string.Empty);
    }

    private void AfficherLeMode()
    {
        var title = _retourDEnma ? Strings.WorldMap.ReturnTitle : Strings.WorldMap.Title;
        _title.Text = title.ToString().ToUpperInvariant();
        _hint.Text = _retourDEnma ? Strings.WorldMap.ReturnHint : Strings.WorldMap.Hint;
    }

    /// <summary>
    ///     Sur la carte du monde des vivants, le point d’un continent d’outre-mort est inutilisable :
    ///     rien n’y sera envoyé depuis le monde des vivants. La carte s’y ferme et n’offre plus de choix.
    /// </summary>
    public static bool AuRoyaumeDesMorts()
    {
        var me = Globals.Me;

        // Returns false when there is no local player or the current map cannot be found.
        // Otherwise the answer comes from Meteo.EstAuDela.
        return me != null &&
               MapInstance.TryGet(me.MapId, out var currentMap) &&
               Meteo.EstAuDela(currentMap);
    }

    public void Update()
    {
        if (IsHidden)
        {
            return;
        }

        // In the return mode the window stays open even in that realm, because the return choice
        // is made there.
        if (AuRoyaumeDesMorts() && !_retourDEnma)
        {
            Close();

            return;
        }

        if (TitleBarBounds.Height != _laidOutTitleBarHeight ||
            _laidOutCanvas != new Point(_gameCanvas.Width, _gameCanvas.Height))
        {
            Layout();
            _needsRebuild = true;
        }

        if (_needsRebuild)
        {
            RebuildList();
            _needsRebuild = false;
        }

        // The map view gets the destinations and selected id on every frame, so it follows changes
        // without a rebuild.
        _map.Destinations = _destinations;
        _map.Choisie = _selectedId;

        var current = Globals.Me?.MapInstance?.Name;
        var here = string.IsNullOrWhiteSpace(current)
            ? string.Empty
            : Strings.WorldMap.YouAreHere.ToString(current);
        // The label is assigned only when its text differs, which avoids resetting the label each
        // frame.
        if (_here.Text != here)
        {
            _here.Text = here;
        }
    }

    private void RebuildList()
    {
        foreach (var row in _rows)
        {
            // Old rows are removed from their parent before new ones are created, so rebuilt rows
            // never pile up in the scroll control.
            row.Parent?.RemoveChild(row, true);
        }

        _rows.Clear();

        var unlocked = _destinations.Count(destination => destination.Unlocked);
        _listCount.Text = Strings.WorldMap.Count.ToString(unlocked, _destinations.Length);

        // Unlocked places come first, then each group is sorted by name. For example, unlocked B
        // and D come before locked A and C.
        var ordered = _destinations
            .OrderByDescending(destination => destination.Unlocked)
            .ThenBy(destination => destination.Name)
            .ToList();

        var pin = GameContentManager.Current.GetTexture(TextureType.Image, "tp_worldmap.png");

        var lit = GameContentManager.Current.GetTexture(
            TextureType.Gui, "hdv_ligne_survol.png"
        );
        var pose = GameContentManager.Current.GetTexture(
            TextureType.Gui, "galvoria_slot_selected.png"
        );

        var y = 0;
        foreach (var destination in ordered)
        {
            var id = destination.Id;
            var selected = id == _selectedId;

            // The selected row gets the selected texture with a wider nine-patch margin. Other
            // rows start without a texture.
            var row = new ImagePanel(_list, "Place_" + id)
            {
                TextureNinePatchMargin = new Margin(selected ? 6 : 4),
                Texture = selected ? pose : null,
            };
            row.SetSize(244, RowHeight);
            row.SetPosition(10, y);

            // The selected row gets no hover handlers, because HoverLeave would set its texture to
            // null and erase the selection highlight.
            if (destination.Unlocked && !selected)
            {
                row.HoverEnter += (_, _) => row.Texture = lit;
                row.HoverLeave += (_, _) => row.Texture = null;
            }

            // Locked rows have no click handler and show "?" and the locked marker instead of a
            // pin and the real name.
            if (destination.Unlocked)
            {
                row.Clicked += (_, _) => SelectPlace(id);
                var pinPanel = MakeImage(row, "Pin", null, 20, 17);
                pinPanel.Texture = pin;
                pinPanel.SetPosition(10, 11);
            }
            else
            {
                var unknown = MakeLabel(row, "Unknown", 11, Dim, _font);
                unknown.Text = "?";
                unknown.TextAlign = Pos.Center;
                unknown.SetSize(20, RowHeight);
                unknown.SetPosition(10, 0);
            }

            var label = MakeLabel(row, "Name", 10, destination.Unlocked ? (selected ? Gold : Entry) : Dim, _font);
            label.Text = destination.Unlocked ? destination.Name : Strings.WorldMap.LockedMarker.ToString();
            label.SetSize(198, RowHeight);
            label.SetPosition(38, 0);

            _rows.Add(row);
            // Rows are stacked 40 pixels apart, so the third row sits at y 80.
            y += RowHeight;
        }

        // The button state is refreshed after each rebuild, so it follows the latest selection and
        // destination data.
        RefreshTravelButton();
    }

    private void SelectPlace(string id)
    {
        // List clicks use this overload, which also centers the map on the chosen place.
        SelectPlace(id, true);
    }

    private void SelectPlace(string id, bool centrer)
    {
        _selectedId = id;
        _needsRebuild = true;

        if (centrer)
        {
            _map.Centrer(id);
        }
    }

    private void RefreshTravelButton()
    {
        // A selection only counts if its id matches an unlocked destination. Otherwise the button
        // stays disabled and the no-selection text is shown.
        var selected = _destinations.FirstOrDefault(d => d.Id == _selectedId && d.Unlocked);
        _travelButton.IsDisabled = selected == null;
        _selection.Text = selected?.Name ?? Strings.WorldMap.NoSelection.ToString();
        _selection.SetTextColor(selected == null ? Dim : Gold, ComponentState.Normal);
    }

    private void Travel(string destinationId)
    {
        // An empty id means nothing is selected, so no request is sent.
        if (string.IsNullOrEmpty(destinationId))
        {
            return;
        }

        // Ce voyage-là ne promet rien à Enma : il ne l’annule pas non plus, Enma n’a plus à l’entendre.
        _retourDEnma = false;
        AfficherLeMode();
        PacketSender.SendWorldMapTeleport(destinationId);
        // Close must come after the flag is cleared. Otherwise the Closed handler would send an
        // empty teleport right after the real one.
        Close();
    }

    private int Y(int windowY)
    {
        // Shifts a window y up by the title bar height recorded in Layout. With a 24-pixel title
        // bar, Y(72) gives 48.
        return windowY - _laidOutTitleBarHeight;
    }

    private void Layout()
    {
        var width = _gameCanvas.Width;
        var height = _gameCanvas.Height;

        // The window always covers the whole canvas at the origin. The recorded size and title bar
        // height let Update detect when to lay out again.
        SetSize(width, height);
        SetPosition(0, 0);
        _laidOutTitleBarHeight = TitleBarBounds.Height;
        _laidOutCanvas = new Point(width, height);

        _veil.SetSize(width, height);
        _veil.SetPosition(0, Y(0));

        _title.SetSize(500, 38);
        _title.SetPosition(26, Y(10));

        _close.SetSize(24, 24);
        _close.SetPosition(width - 40, Y(BottomMargin));

        var mapY = Y(TopY);
        // For a 1280 by 720 canvas: mapHeight is 720 - 72 - 16 = 632, listX is 1280 - 276 - 16 =
        // 988, and the map card is 988 - 32 = 956 wide.
        var mapHeight = height - TopY - BottomMargin;

        var listX = width - ListWidth - BottomMargin;

        var cardWidth = listX - 16 - 16;
        _mapCard.SetSize(cardWidth, mapHeight);
        _mapCard.SetPosition(BottomMargin, mapY);

        var mapInnerWidth = cardWidth - 20;
        // With that 632 height, the map view is 936 by 582. The bottom 30 pixels hold the hint and
        // "here" labels.
        var mapInnerHeight = mapHeight - 20 - HintHeight;
        _map.SetSize(mapInnerWidth, mapInnerHeight);
        _map.SetPosition(10, 10);

        _hint.SetSize(mapInnerWidth, 22);
        _hint.SetPosition(14, mapHeight - HintHeight);

        _here.SetSize(mapInnerWidth / 2, 22);
        // Puts the "here" label in the right half of the map card, right aligned. For a 936 inner
        // width it starts at 14 + 936 - 468 - 4 = 478.
        _here.SetPosition(14 + mapInnerWidth - mapInnerWidth / 2 - 4, mapHeight - HintHeight);

        _listCard.SetSize(ListWidth, mapHeight);
        _listCard.SetPosition(listX, mapY);

        _listHeading.SetSize(160, 20);
        _listHeading.SetPosition(14, 8);

        _listCount.SetSize(60, 20);
        _listCount.SetPosition(ListWidth - 74, 8);

        _listRule.SetSize(256, 1);
        _listRule.SetPosition(10, 32);

        // The list fills the space between the heading area and the footer. With mapHeight 632
        // that is 632 - 40 - 88 = 504 pixels.
        _list.SetSize(ListWidth - 4, mapHeight - RowHeight - 88);
        _list.SetPosition(2, RowHeight);

        _footRule.SetSize(256, 1);
        // The footer, selection label and travel button are placed from the card's bottom edge, so
        // they follow mapHeight.
        _footRule.SetPosition(10, mapHeight - 80);

        _selection.SetSize(244, 22);
        _selection.SetPosition(BottomMargin, mapHeight - 74);

        _travelButton.SetPosition(BottomMargin, mapHeight - 44);
    }

    private static void StyleScroll(ScrollControl scroll)
    {
        // Only vertical scrolling is enabled. The hovered thumb image is reused for the active
        // state.
        scroll.EnableScroll(false, true);
        scroll.VerticalScrollBar.SetBackgroundTemplate(null, "galvoria_scroll_bg.png");
        var thumNormal = GameContentManager.Current.GetTexture(TextureType.Gui, "galvoria_scroll_bar.png");
        var thumHover = GameContentManager.Current.GetTexture(TextureType.Gui, "galvoria_scroll_bar_hover.png");
        scroll.VerticalScrollBar.SetScrollBarImage(thumNormal, "galvoria_scroll_bar.png", ComponentState.Normal);
        scroll.VerticalScrollBar.SetScrollBarImage(thumHover, "galvoria_scroll_bar_hover.png", ComponentState.Hovered);
        scroll.VerticalScrollBar.SetScrollBarImage(thumHover, "galvoria_scroll_bar_hover.png", ComponentState.Active);
    }

    private static Label MakeLabel(Base parent, string name, int size, Color color, IFont? font)
    {
        // Labels do not take mouse input, and they keep the size they are given instead of
        // resizing to their text.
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

    private static ImagePanel MakeCard(Base parent, string name)
    {
        return new ImagePanel(parent, name)
        {
            Texture = GameContentManager.Current.GetTexture(TextureType.Gui, "galvoria_card.png"),
            TextureNinePatchMargin = new Margin(8),
            MouseInputEnabled = false,
        };
    }

    private static ImagePanel MakeImage(Base parent, string name, string? texture, int width, int height)
    {
        var image = new ImagePanel(parent, name) { MouseInputEnabled = false };
        // A null texture leaves the panel untextured, and the caller may set one later, as the row
        // pin does.
        if (texture != null)
        {
            image.Texture = GameContentManager.Current.GetTexture(TextureType.Gui, texture);
        }

        image.SetSize(width, height);

        return image;
    }

    private Button MakeButton(Base parent, string name, int width, int height, bool cta = false)
    {
        var button = new Button(parent, name, false)
        {
            Font = _font,
            FontSize = cta ? 11 : 10,
            TextAlign = Pos.Center,
        };

        var prefix = cta ? "galvoria_cta_" : "galvoria_btn_";
        // Button textures are named by size, so a new width or height needs matching files such as
        // galvoria_cta_244x34.png.
        var state = $"{prefix}{width}x{height}";
        button.SetStateTexture(ComponentState.Normal, state + ".png");
        button.SetStateTexture(ComponentState.Hovered, state + "_hover.png");
        button.SetStateTexture(ComponentState.Active, state + "_clicked.png");
        button.SetStateTexture(ComponentState.Disabled, state + "_disabled.png");

        button.SetTextColor(cta ? Night : Entry, ComponentState.Normal);
        button.SetTextColor(cta ? Night : OrangeLight, ComponentState.Hovered);
        button.SetTextColor(Night, ComponentState.Active);
        button.SetTextColor(Dim, ComponentState.Disabled);
        button.SetSize(width, height);

        return button;
    }
}
