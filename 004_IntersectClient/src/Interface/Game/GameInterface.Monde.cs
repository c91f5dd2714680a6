using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.AuctionHouse;
using Intersect.Client.Interface.Game.Boss;
using Intersect.Client.Interface.Game.Casino;
using Intersect.Client.Interface.Game.DescriptionWindows;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.Hdv;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The world side of the game interface: the market and the shops, the law's panels, travel and
/// maps, the calendar, and the HUD of events. The windows the server opens are created the first
/// time a packet asks for them; the law's windows open themselves from their packets.
/// </summary>
public sealed partial class GameInterface
{
    private ItemDescriptionWindow? _itemDescriptionWindow;

    /// <summary>The item tooltip the windows share, created the first time one asks for it.</summary>
    public ItemDescriptionWindow ItemDescriptionWindow => _itemDescriptionWindow ??= new ItemDescriptionWindow(GameCanvas);

    public MiniMapPanel? MiniMapPanel { get; private set; }

    public HellPanel? HellPanel { get; private set; }

    public RecherchePanel? RecherchePanel { get; private set; }

    internal BossHud? BossHud { get; private set; }

    /// <summary>The HUD layout editor, over the game while it is open.</summary>
    public DispositionEditeur? DispositionEditeur { get; private set; }

    public CalendarWindow? CalendarWindow { get; private set; }

    public WorldMapWindow? WorldMapWindow { get; private set; }

    public CasinoWindow? CasinoWindow { get; private set; }

    /// <summary>The market (the Hôtel des Ventes' counter; MarketWindow is its older window).</summary>
    internal FenetreHdv? Hdv { get; private set; }

    public AuctionHouseWindow? AuctionHouseWindow { get; private set; }

    public WaypointWindow? WaypointWindow { get; private set; }

    /// <summary>
    /// The panels of the world that stay on screen: the minimap, detention, pursuit, world boss.
    /// The dungeons' and the houses' own pieces come with the canvas the first time they update.
    /// </summary>
    private void CreateWorldHud()
    {
        // A new game starts with no pursuit of the last one on screen.
        RecherchePanel.Oublier();
        MiniMapPanel = new MiniMapPanel(GameCanvas);
        HellPanel = new HellPanel(GameCanvas);
        RecherchePanel = new RecherchePanel(GameCanvas);
        BossHud = new BossHud(GameCanvas);
        DispositionEditeur = new DispositionEditeur(GameCanvas);
    }

    /// <summary>Each frame: the HUD pieces follow the game, the open windows their data.</summary>
    private void UpdateWorldUi()
    {
        MiniMapPanel?.Update();
        DungeonInterface.Update();
        HouseInterface.Update();
        HellPanel?.Update();
        RecherchePanel?.Update();
        BossHud?.Update();
        DispositionEditeur?.Update();
        BandesDeCinema.Update();
        DeplacementDesFenetres.Update();
        CalendarWindow?.Update();
        WorldMapWindow?.Update();
        CasinoWindow?.Update();
        Hdv?.Update();
    }

    /// <summary>The menu key closes the dungeons' and the houses' screen in front, before the game takes it.</summary>
    internal static bool HandleWorldKey(Keys modifier, Keys key) =>
        Core.Controls.Controls.GetControlsFor(modifier, key).Contains(Control.OpenMenu) &&
        (DungeonInterface.CloseOnEscape() || HouseInterface.CloseOnEscape());

    /// <summary>Enter confirms the dungeon's entry or the house's choice on screen.</summary>
    internal static bool ConfirmWorldScreen() => DungeonInterface.ConfirmOnEnter() || HouseInterface.ConfirmOnEnter();

    public void ToggleCalendarWindow() => (CalendarWindow ??= new CalendarWindow(GameCanvas)).Toggle();

    public void ToggleWorldMapWindow() => (WorldMapWindow ??= new WorldMapWindow(GameCanvas)).Toggle();

    /// <summary>
    /// The world map the server sends: its destinations, shown at once; on Enma's request, in its
    /// mode of the return from the dead.
    /// </summary>
    public void OpenWorldMap(WorldMapPacket packet)
    {
        var map = WorldMapWindow ??= new WorldMapWindow(GameCanvas);
        map.SetDestinations(packet.Destinations);
        if (packet.RetourDEnma)
        {
            map.OuvrirPourLeRetour();
        }
        else if (!map.IsOpen)
        {
            map.Toggle();
        }
    }

    /// <summary>
    /// The slot machine, opened by the server (its bounds already in <see cref="Globals"/>) or
    /// closed by it. Its bet line is written with the bounds, so new bounds make a new machine.
    /// </summary>
    public void OpenCasino(bool close)
    {
        if (close)
        {
            CasinoWindow?.Close();
            return;
        }

        if (CasinoWindow != null && (_casinoBounds != (Globals.CasinoMinBet, Globals.CasinoMaxBet) || CasinoWindow.IsHidden))
        {
            Interface.InputBlockingComponents.Remove(CasinoWindow);
            CasinoWindow.DelayedDelete();
            CasinoWindow = null;
        }

        _casinoBounds = (Globals.CasinoMinBet, Globals.CasinoMaxBet);
        CasinoWindow ??= new CasinoWindow(GameCanvas);
        CasinoWindow.BringToFront();
    }

    private (long Min, long Max) _casinoBounds;

    /// <summary>The market the server opens: the window shows and asks for its lists.</summary>
    public void OpenMarket()
    {
        var market = Hdv ??= new FenetreHdv(GameCanvas);
        if (!market.IsOpen)
        {
            market.Toggle();
        }
    }

    /// <summary>
    /// The old auction room: the server opens it with its listings, refreshes it after each action,
    /// or closes it.
    /// </summary>
    public void OpenAuctionHouse(AuctionHousePacket packet)
    {
        if (packet.Close)
        {
            AuctionHouseWindow?.Close();
            return;
        }

        var window = AuctionHouseWindow ??= new AuctionHouseWindow(GameCanvas);
        window.UpdateListings(packet.Listings ?? []);
        if (packet.CompletedSales != null)
        {
            window.UpdateCompletedSales(packet.CompletedSales);
        }

        window.Show();
        window.BringToFront();
    }

    /// <summary>The waypoints the server sends (in <see cref="Globals"/>): a new list, shown at once.</summary>
    public void OpenWaypoints()
    {
        if (WaypointWindow != null)
        {
            WaypointWindow.DelayedDelete();
        }

        WaypointWindow = new WaypointWindow(GameCanvas);
        Globals.WaypointWindowOpen = true;
    }
}
