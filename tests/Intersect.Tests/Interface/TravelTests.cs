/*
 * Drives the travel windows of an in-game client fixture through server packets, clicks and key
 * presses, and checks the packets the client sends back. Each test gets its own InGame, entered as
 * a player in the constructor and disposed afterwards. The first test follows the world map from
 * the packet that opens it to a teleport request, then to the single reply sent when it is closed.
 * The second covers the waypoint list and the K and M keys.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.WorldMap;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

using static Intersect.Tests.Interface.ShopsTests;

namespace Intersect.Tests.Interface;

/// <summary>Travel: the world map, the waypoints and the calendar, opened by their packets and keys.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class TravelTests : IDisposable
{
    private readonly InGame _game = new();

    public TravelTests()
    {
        // Replaces the active controls before entering, so bindings left by another test do not
        // reach the K and M presses below.
        Intersect.Client.Core.Controls.Controls.ActiveControls = new();
        _game.EnterAsPlayer();
    }

    public void Dispose() => _game.Dispose();

    /// <summary>
    /// Name mirrors Id, so each destination needs only one string in the assertions.
    /// </summary>
    private static WorldMapDestination Place(string id, bool unlocked) => new() { Id = id, Name = id, Unlocked = unlocked };

    [Fact]
    public void TheWorldMapTravelsToAnOpenPlaceChosenAndTheReturnFromEnmaAnswersOnceWhenClosed()
    {
        PacketHandler.HandlePacket(new WorldMapPacket([Place("village", true), Place("grotte", false)], []));
        var map = _game.Game.WorldMapWindow!;
        Assert.True(map.IsOpen);
        // Lets 50 ms of fixture time pass before the window's controls are searched.
        _game.Wait(50);
        // No place is selected yet, so Travel starts disabled.
        var travel = Descendants(map).OfType<Button>().Single(button => button.Name == "Travel");
        Assert.True(travel.IsDisabled);

        // A locked place cannot be chosen; an open one can, and the trip is asked for it.
        _game.Click(Descendants(map).Single(control => control.Name == "Place_grotte"));
        Assert.True(travel.IsDisabled);
        _game.Click(Descendants(map).Single(control => control.Name == "Place_village"));
        _game.Click(Descendants(map).OfType<Button>().Single(button => button.Name == "Travel"));
        Assert.Equal("village", _game.Sent<WorldMapTeleportPacket>().DestinationId);

        // A second WorldMapPacket with retourDEnma set reopens the same window. Closing it twice
        // is expected to add exactly one request with an empty destination, so the list reads
        // "village" then "".
        PacketHandler.HandlePacket(new WorldMapPacket([Place("village", true)], [], retourDEnma: true));
        Assert.True(map.IsOpen);
        map.Close();
        map.Close();
        Assert.Equal(["village", string.Empty], _game.Requests<WorldMapTeleportPacket>().Select(packet => packet.DestinationId));
    }

    [Fact]
    public void TheWaypointsTheServerListsAreEachATripAndTheKeysOpenTheMapAndTheCalendar()
    {
        var south = Guid.NewGuid();
        var east = Guid.NewGuid();
        PacketHandler.HandlePacket(new WaypointListPacket
        {
            WaypointIds = [south, east], WaypointNames = ["Village du Sud", "Plaine de l'Est"], CostItemIds = [Guid.Empty, Guid.Empty], CostAmounts = [0, 0],
        });
        _game.Wait(50);
        var waypoints = _game.Game.WaypointWindow!;
        _game.Click(Descendants(waypoints).OfType<Button>().Single(button => button.Text == "Plaine de l'Est"));
        Assert.Equal(east, _game.Sent<WaypointTeleportPacket>().WaypointId);
        // Choosing a waypoint sends its Guid, here the second one, and hides the list.
        Assert.True(waypoints.IsHidden);

        // K toggles the calendar open and then shut. M opens the world map although this test sent
        // no WorldMapPacket.
        _game.Press(Keys.K);
        Assert.True(_game.Game.CalendarWindow!.IsOpen);
        _game.Press(Keys.K);
        Assert.False(_game.Game.CalendarWindow.IsOpen);
        _game.Press(Keys.M);
        Assert.True(_game.Game.WorldMapWindow!.IsOpen);
    }
}
