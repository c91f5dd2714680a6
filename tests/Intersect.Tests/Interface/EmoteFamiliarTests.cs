/*
 * Tests the dock's emote and familiar popups. The constructor enters as a player and feeds one
 * emote and one familiar descriptor as JSON game objects. Dispose sends empty owned lists before
 * the fixture goes, so what one test owned doesn't carry into the next. Case finds a dock case by
 * its icon name.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Interface.Game;
using Intersect.Client.Networking;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The dock's two popups: the emotes owned and the familiars.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class EmoteFamiliarTests : IDisposable
{
    /// <summary>
    /// Static, so the ids stay the same across tests, though the constructor feeds them again for
    /// each test.
    /// </summary>
    private static readonly Guid Salut = Guid.NewGuid();

    private static readonly Guid Puerh = Guid.NewGuid();

    private readonly InGame _game = new();

    public EmoteFamiliarTests()
    {
        _game.EnterAsPlayer();
        // In this raw string, doubled braces interpolate the id and single braces stay JSON.
        PacketHandler.HandlePacket(new GameObjectPacket("EmoteDescriptor", [$$"""{"Id":"{{Salut}}","Name":"Salut","Icon":"salut.png","DurationMs":2000}"""]));
        PacketHandler.HandlePacket(new GameObjectPacket("FamiliarDescriptor", [$$"""{"Id":"{{Puerh}}","Name":"Puerh","Sprite":"puerh.png","LevelRequired":1}"""]));
    }

    public void Dispose()
    {
        PacketHandler.HandlePacket(new EmoteListPacket { OwnedEmoteIds = [] });
        PacketHandler.HandlePacket(new FamiliarListPacket { OwnedFamiliarIds = [], SummonedFamiliarId = Guid.Empty });
        _game.Dispose();
    }

    private MenuDockCase Case(string icon) =>
        _game.Canvas.Children.Single(child => child.Name == "MenuDock").Children.OfType<MenuDockCase>().Single(dockCase => dockCase.Icon == icon);

    [Fact]
    public void AnEmoteOwnedIsPlayedFromThePopupAboveItsCase()
    {
        PacketHandler.HandlePacket(new EmoteListPacket { OwnedEmoteIds = [Salut] });
        var dockCase = Case("emote");
        _game.Click(dockCase);
        var popup = _game.Game.EmoteWindow!;
        Assert.False(popup.IsHidden);
        // In canvas coordinates the popup's bottom is at or above the case's top, so the popup
        // opens above its case.
        Assert.True(popup.Y + popup.Height <= dockCase.ToCanvas(new(0, 0)).Y);

        // The icons sit two levels below the popup, and with one emote owned there is one icon.
        var icon = popup.Children.SelectMany(child => child.Children).OfType<ImagePanel>().Single();
        _game.Click(icon);
        Assert.Equal(Salut, _game.Sent<PlayEmotePacket>().EmoteId);
        // Playing the emote sends its id and closes the popup.
        Assert.True(popup.IsHidden);
    }

    [Fact]
    public void AFamiliarIsSummonedAndTheListFollowsTheServer()
    {
        _game.Click(Case("familiar"));
        var window = _game.Game.FamiliarWindow!;
        Assert.False(window.IsHidden);

        PacketHandler.HandlePacket(new FamiliarListPacket { OwnedFamiliarIds = [Puerh], SummonedFamiliarId = Guid.Empty });
        // Wait(50) lets time pass after the new list arrives, before the window's buttons are
        // read.
        _game.Wait(50);
        _game.Click(Buttons(window).Single(button => button.Text == "Invoquer"));
        Assert.Equal(Puerh, _game.Sent<SummonFamiliarPacket>().FamiliarId);

        PacketHandler.HandlePacket(new FamiliarListPacket { OwnedFamiliarIds = [Puerh], SummonedFamiliarId = Puerh });
        _game.Wait(50);
        // Once the familiar is summoned, its Invoquer button gives way to a single Renvoyer.
        Assert.Equal(["Renvoyer"], Buttons(window).Select(button => button.Text));
    }

    /// <summary>
    /// Walks the tree depth first, each child before its descendants. OfType drops the nulls that
    /// non-buttons give.
    /// </summary>
    private static IEnumerable<Button> Buttons(Base root) =>
        root.Children.SelectMany(child => Buttons(child).Prepend(child as Button)).OfType<Button>();
}
