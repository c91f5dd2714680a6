using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Housing;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Shared;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

using static Intersect.Tests.Interface.ShopsTests;

namespace Intersect.Tests.Interface;

/// <summary>The places' screens in the game: a dungeon's entry, and a knock at one's door.</summary>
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
