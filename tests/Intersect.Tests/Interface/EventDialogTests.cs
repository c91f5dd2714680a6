/*
 * Tests how event packets drive the player and the EventWindow. A hold packet marks the player
 * busy until a release. A dialog packet queues a dialogue in Globals.EventDialogs and shows it. A
 * digit key or Enter sends an EventResponsePacket. Texts comes from ShopsTests through the static
 * using.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Networking;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

using static Intersect.Tests.Interface.ShopsTests;

namespace Intersect.Tests.Interface;

/// <summary>A map event's dialogue and hold, as their packets open them and the keys answer them.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class EventDialogTests : IDisposable
{
    private readonly InGame _game = new();

    public EventDialogTests() => _game.EnterAsPlayer();

    public void Dispose() => _game.Dispose();

    [Fact]
    public void AHeldPlayerAnswersTheDialogueWithTheKeyOfTheSecondOption()
    {
        var evenement = Guid.NewGuid();
        PacketHandler.HandlePacket(new EventHoldPacket(evenement, Guid.NewGuid(), false));
        // Held, the player stays busy until a hold packet carrying true releases it.
        Assert.True(Globals.Me!.IsBusy);

        PacketHandler.HandlePacket(new EventDialogPacket(evenement, "Que viens-tu chercher ?", string.Empty, ["M'entraîner", "Faire des affaires", string.Empty, string.Empty]));
        var window = EventWindow.Current!;
        Assert.False(window.IsHidden);
        // Empty texts are filtered out, so of the four options only the two given show.
        Assert.Equal(["Que viens-tu chercher ?", "M'entraîner", "Faire des affaires"], Texts(window).Where(text => text.Length > 0));

        _game.Press(Keys.D2);
        var response = _game.Sent<EventResponsePacket>();
        // D2 answers 2, so the response byte is the option's number counted from 1.
        Assert.Equal((evenement, (byte)2), (response.EventId, response.Response));
        Assert.Empty(Globals.EventDialogs);
        Assert.True(window.IsHidden);

        PacketHandler.HandlePacket(new EventHoldPacket(evenement, Guid.Empty, true));
        Assert.False(Globals.Me.IsBusy);
    }

    [Fact]
    public void WithoutAnswersEnterGoesOnRatherThanOpeningTheChatAndTheNextDialogueShows()
    {
        var premier = Guid.NewGuid();
        // The first dialogue has no options, and the second waits in the queue behind it.
        PacketHandler.HandlePacket(new EventDialogPacket(premier, "Bonjour.", string.Empty, []));
        PacketHandler.HandlePacket(new EventDialogPacket(Guid.NewGuid(), "Encore toi ?", string.Empty, ["Oui"]));

        // No option 1 to pick: the key does nothing.
        _game.Press(Keys.D1);
        Assert.Empty(_game.Requests<EventResponsePacket>());

        _game.Press(Keys.Enter);
        var response = _game.Sent<EventResponsePacket>();
        // With no options, Enter answers 0 and the chat field stays closed.
        Assert.Equal((premier, (byte)0), (response.EventId, response.Response));
        Assert.False(_game.Game.ChatFocussed);
        // Answering removes the first dialogue, so only the second is left and the window shows
        // it.
        Assert.Equal("Encore toi ?", Assert.Single(Globals.EventDialogs).Prompt);
        Assert.False(EventWindow.Current!.IsHidden);
        Assert.Contains("Encore toi ?", Texts(EventWindow.Current));
    }
}
