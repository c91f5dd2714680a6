using System.Text;

using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Housing;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Maps;
using Intersect.Client.Networking;
using Intersect.Client.Interface.Shared;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

using static Intersect.Tests.Interface.ShopsTests;

namespace Intersect.Tests.Interface;

/// <summary>The places' screens in the game: a dungeon's entry, a free plot's purchase, and a knock at one's door.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class PlacesTests : IDisposable
{
    private readonly InGame _game = new();

    public PlacesTests()
    {
        Intersect.Client.Core.Controls.Controls.ActiveControls = new();
        _game.EnterAsPlayer();
    }

    public void Dispose() => _game.Dispose();

    [Fact]
    public void EnterAsksForTheDungeonOnceAndTheMenuKeyClosesItsEntryInsteadOfAskingToQuit()
    {
        // Its entrance where the player stands: the entry stays open while the player is near it.
        var me = Intersect.Client.General.Globals.Me!;
        var dungeon = DungeonDescriptor.Get(Descriptor(
            "DungeonDescriptor",
            $$""" "Name":"Caverne du Ruban","EntranceMapId":"{{me.MapId}}","EntranceX":{{me.X}},"EntranceY":{{me.Y}},"Rooms":[{}] """
        ))!;
        DungeonInterface.OpenEntry(dungeon);
        _game.Wait(50);

        _game.Press(Keys.Enter);
        _game.Press(Keys.Enter);
        var enter = Assert.Single(_game.Requests<DungeonEnterPacket>());
        Assert.Equal((dungeon.Id, DungeonDifficulty.Normal), (enter.DungeonId, enter.Difficulty));
        Assert.False(_game.Game.ChatFocussed);

        _game.Press(Keys.Escape);
        Assert.False(DungeonInterface.ConfirmOnEnter());
        Assert.Null(ConfirmCardWindow.Current);
    }

    [Fact]
    public void TheActionKeyBesideAFreePlotOffersItAndBuysItWithTheCheapestCapsuleThatFits()
    {
        // A free plot of 6 by 5 begins the tile right of the player.
        var me = Intersect.Client.General.Globals.Me!;
        var plot = Guid.NewGuid();
        var tiles = from x in Enumerable.Range(me.X + 1, 6)
            from y in Enumerable.Range(me.Y, 5)
            select $$"""{"X":{{x}},"Y":{{y}},"Type":"Terrain","TerrainId":"{{plot}}","Name":"Parcelle du parc","Kind":{{(int)TerrainKind.Lot}},"Price":3000}""";
        MapInstance.Lookup.Set(me.MapId, new MapInstance(me.MapId) { AttributeData = Encoding.UTF8.GetBytes($"[{string.Join(",", tiles)}]") });
        var dome = Descriptor("CapsuleDescriptor", """ "Name":"Capsule dôme","Price":20000,"Width":5,"Height":3,"DoorX":2 """);
        Descriptor("CapsuleDescriptor", """ "Name":"Cabane","Price":2000,"Width":7,"Height":3,"DoorX":3 """);
        me.Zeni = 25000;

        // The action, as the game's frame hands it to the houses, opens the purchase.
        Assert.True(Houses.TryInteract(me));
        var card = _game.Canvas.Children.OfType<HouseBuyWindow>().Single();
        Assert.False(card.IsHidden);
        _game.ClickHit(card, "acheter");

        // The cabin is cheaper but wider than the plot: the dome is the cheapest that fits.
        var buy = _game.Sent<HouseBuyPacket>();
        Assert.Equal((me.MapId, plot, dome), (buy.MapId, buy.TerrainId, buy.CapsuleId));
    }

    [Fact]
    public void InOnesOwnHouseHStartsDecoratingAndEndsItAgainAndAgain()
    {
        var capsule = Descriptor("CapsuleDescriptor", """ "Name":"Capsule dôme","Width":5,"Height":3 """);
        PacketHandler.HandlePacket(new HouseInteriorPacket { HouseId = Guid.NewGuid(), MapId = Intersect.Client.General.Globals.Me!.MapId, CapsuleId = capsule, IsOwner = true });
        _game.Wait(50);

        // The screen that opens ends decorating on H: the key that starts it does not end it too.
        foreach (var active in new[] { true, false, true })
        {
            _game.Press(Keys.H);
            _game.Wait(50);
            Assert.Equal(active, Decoration.Active);
        }
    }

    [Fact]
    public void AKnockAtTheDoorIsAnsweredOnceOpenOrShut()
    {
        var yamcha = Guid.NewGuid();
        Houses.OnKnock(new HouseKnockPacket(yamcha, "Yamcha"));
        Assert.Equal(yamcha, RequestCardWindow.Current!.RequesterId);
        Assert.Contains("Yamcha", Texts(ConfirmCardWindow.Current!));
        ConfirmCardWindow.Current!.Confirm();

        var krilin = Guid.NewGuid();
        Houses.OnKnock(new HouseKnockPacket(krilin, "Krilin"));
        _game.Press(Keys.Escape);
        Assert.Null(RequestCardWindow.Current);

        Assert.Equal([(yamcha, true), (krilin, false)], _game.Requests<HouseKnockAnswerPacket>().Select(answer => (answer.VisitorId, answer.Open)));
    }
}
